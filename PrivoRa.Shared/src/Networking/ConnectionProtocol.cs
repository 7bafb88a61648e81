/*
 * Defines byte-backed result and reason codes for connecting, signing in, managing accounts and
 * characters, and starting the game, along with a choice of auto-potion style. Most result enums
 * put Success at 0, but their other codes are numbered separately in each enum, so the same byte
 * means different things in different results.
 */
namespace PrivoRa.Shared.Networking;

public enum AutoPotionStyle : byte
{
    BestFit = 0,
    SmallestFirst = 1,
    LargestFirst = 2
}

/// <summary>
/// Codes run from 0 to 10 with no gaps. Because the values are explicit, reordering the members
/// would not change them.
/// </summary>
public enum DisconnectReason : byte
{
    ServerClosed = 0,
    InvalidProtocol = 1,
    InvalidMessage = 2,
    SignedInElsewhere = 3,
    CredentialsChanged = 4,
    TransportFailure = 5,
    CharacterTakenOver = 6,
    Timeout = 7,
    ServerShutdown = 8,
    ConnectionLimitExceeded = 9,
    CharacterDisabled = 10
}

public enum SignInProvider : byte
{
    Password = 0,
    Google = 1,
    Discord = 2
}

/// <summary>
/// Busy is 3 here but 5 in CreateAccountResult and 4 in TokenResult, so a raw byte must be read
/// against the enum it came from.
/// </summary>
public enum LoginResult : byte
{
    Success = 0,
    AccountNotFound = 1,
    IncorrectPassword = 2,
    Busy = 3,
    AccountNotVerified = 4,
    AccountLocked = 5,
    Disabled = 6,
    SavedLoginExpired = 7
}

/// <summary>
/// Has no Success member. Its 0 is OpenBrowser, so a default zero value reads as OpenBrowser.
/// </summary>
public enum ExternalLoginResult : byte
{
    OpenBrowser = 0,
    Failed = 1,
    Unavailable = 2,
    EmailRequired = 3,
    RegistrationDisabled = 4
}

public enum CreateAccountResult : byte
{
    Success = 0,
    VerificationRequired = 1,
    AccountAlreadyExists = 2,
    InvalidAccount = 3,
    InvalidPassword = 4,
    Busy = 5,
    EmailUnavailable = 6,
    Disabled = 7
}

public enum ChangePasswordResult : byte
{
    Success = 0,
    AccountNotFound = 1,
    IncorrectPassword = 2,
    InvalidPassword = 3,
    AccountLocked = 4,
    Busy = 5,
    Disabled = 6
}

public enum EmailRequestResult : byte
{
    Success = 0,
    AccountNotFound = 1,
    AlreadyVerified = 2,
    RequestDelay = 3,
    EmailUnavailable = 4,
    Busy = 5,
    Disabled = 6
}

public enum TokenResult : byte
{
    Success = 0,
    InvalidToken = 1,
    InvalidPassword = 2,
    AccountLocked = 3,
    Busy = 4,
    Disabled = 5
}

public enum CharacterCreateResult : byte
{
    Success = 0,
    InvalidName = 1,
    InvalidProfile = 2,
    InvalidClass = 3,
    InvalidGender = 4,
    CharacterLimit = 5,
    AlreadyExists = 6,
    StartPointUnavailable = 7,
    Busy = 8,
    Disabled = 9
}

public enum CharacterDeleteResult : byte
{
    Success = 0,
    CharacterNotFound = 1,
    Disabled = 2,
    CharacterInUse = 3
}

public enum StartGameResult : byte
{
    Success = 0,
    CharacterNotFound = 1,
    Disabled = 2,
    StartPointUnavailable = 3,
    CharacterInUse = 4
}
