namespace PrivoRa.Client;

/// <summary>
/// The status line shown by the login form and its account dialogs. None draws no message; the
/// other values are the connection states and the server's account results.
/// </summary>
internal enum LoginStatus
{
    None,
    Connecting,
    Ready,
    Authenticating,
    ConnectionFailed,
    ServerDisconnected,
    UpdateRequired,
    SignedInElsewhere,
    CharacterDisabled,
    AccountCreated,
    AccountNotFound,
    AccountAlreadyExists,
    AccountLocked,
    AccountNotVerified,
    AccountVerified,
    IncorrectPassword,
    InvalidAccount,
    InvalidPassword,
    PasswordsDoNotMatch,
    PasswordChanged,
    PasswordResetSent,
    VerificationSent,
    InvalidToken,
    RequestDelay,
    EmailUnavailable,
    SavedLoginExpired,
    ExternalFailed,
    ExternalUnavailable,
    ProviderEmailRequired,
    RegistrationDisabled,
    Busy,
    Disabled,
}

/// <summary>
/// The account dialogs that the login form opens over itself.
/// </summary>
internal enum AccountDialogKind
{
    ChangePassword,
    RequestPasswordReset,
    ResetPassword,
    RequestVerification,
    VerifyAccount,
    BrowserSignIn,
    AutomaticSignIn,
}
