// Stand-in for the PrivoRa game server: the handshake, accounts, password login, saved logins,
// password changes and the e-mailed tokens (written to this console instead of being mailed).
using System.Security.Cryptography;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private readonly Dictionary<string, Account> _resetTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _verificationTokens = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Tokens handed out in SavedLogin after a provider sign-in, used by SavedLoginRequest.</summary>
    private readonly Dictionary<string, Account> _savedLogins = new(StringComparer.Ordinal);

    private void Hello(Session session, ClientHelloMessage hello)
    {
        session.Language = hello.Language;
        if (updateRequired || hello.ProtocolVersion != NetworkProtocol.Version)
        {
            session.Log($"protocol {hello.ProtocolVersion}: update required");
            session.Send(NetworkMessageId.UpdateRequired, new UpdateRequiredMessage(NetworkProtocol.Version, NetworkProtocol.CoreVersion).Write);
            return;
        }
        session.Send(NetworkMessageId.ServerHello, new ServerHelloMessage(NetworkProtocol.Version, NetworkProtocol.CoreVersion).Write);
        session.Stage = ConnectionStage.Login;
    }

    private void Login(Session session, LoginRequestMessage request)
    {
        var account = _accounts.GetValueOrDefault(request.Account);
        LoginResult result = !settings.AllowLogin ? LoginResult.Disabled
            : account is null ? LoginResult.AccountNotFound
            : account.Password is null || account.Password != request.Password ? LoginResult.IncorrectPassword
            : settings.RequireEmailVerification && !account.Verified ? LoginResult.AccountNotVerified
            : LoginResult.Success;
        session.Log($"login {request.Account}: {result}");
        if (result == LoginResult.Success) SignIn(session, account!);
        else session.Send(NetworkMessageId.LoginResponse, new LoginResponseMessage(result).Write);
    }

    private void SavedLogin(Session session, SavedLoginRequestMessage request)
    {
        if (!_savedLogins.TryGetValue(request.Token, out var account))
        {
            session.Log("saved login: unknown token");
            session.Send(NetworkMessageId.LoginResponse, new LoginResponseMessage(LoginResult.SavedLoginExpired).Write);
            return;
        }
        session.Log($"saved login {account.Email}");
        SignIn(session, account);
    }

    /// <summary>Success moves the client to character selection, where its roster follows.</summary>
    private void SignIn(Session session, Account account)
    {
        session.Send(NetworkMessageId.LoginResponse, new LoginResponseMessage(LoginResult.Success).Write);
        session.Account = account;
        session.Stage = ConnectionStage.CharacterSelection;
        SendCharacterList(session);
    }

    private void CreateAccount(Session session, CreateAccountRequestMessage request)
    {
        CreateAccountResult result = !settings.AllowAccountCreation ? CreateAccountResult.Disabled
            : !IsValidLength(request.Account, NetworkProtocol.MinimumAccountLength, NetworkProtocol.MaximumAccountLength) ? CreateAccountResult.InvalidAccount
            : !IsValidPassword(request.Password) ? CreateAccountResult.InvalidPassword
            : _accounts.ContainsKey(request.Account) ? CreateAccountResult.AccountAlreadyExists
            : settings.RequireEmailVerification ? CreateAccountResult.VerificationRequired
            : CreateAccountResult.Success;
        if (result is CreateAccountResult.Success or CreateAccountResult.VerificationRequired)
            _accounts.Add(request.Account, new Account(request.Account) { Password = request.Password });
        session.Log($"create account {request.Account}: {result}");
        session.Send(NetworkMessageId.CreateAccountResponse, new CreateAccountResponseMessage(result).Write);
    }

    private void ChangePassword(Session session, ChangePasswordRequestMessage request)
    {
        var account = _accounts.GetValueOrDefault(request.Email);
        ChangePasswordResult result = !settings.AllowPasswordChanges ? ChangePasswordResult.Disabled
            : account is null ? ChangePasswordResult.AccountNotFound
            : account.Password is null || account.Password != request.CurrentPassword ? ChangePasswordResult.IncorrectPassword
            : !IsValidPassword(request.NewPassword) ? ChangePasswordResult.InvalidPassword
            : ChangePasswordResult.Success;
        if (result == ChangePasswordResult.Success) account!.Password = request.NewPassword;
        session.Log($"change password {request.Email}: {result}");
        session.Send(NetworkMessageId.ChangePasswordResponse, new ChangePasswordResponseMessage(result).Write);
    }

    /// <summary>A password reset or a verification request: the token is "mailed" to this console.</summary>
    private void RequestEmail(Session session, EmailRequestMessage request, bool verification)
    {
        var account = _accounts.GetValueOrDefault(request.Email);
        EmailRequestResult result = !(verification ? settings.AllowEmailVerification : settings.AllowPasswordReset) ? EmailRequestResult.Disabled
            : account is null ? EmailRequestResult.AccountNotFound
            : verification && account.Verified ? EmailRequestResult.AlreadyVerified
            : EmailRequestResult.Success;
        if (result == EmailRequestResult.Success)
        {
            var token = RandomNumberGenerator.GetHexString(8);
            (verification ? _verificationTokens : _resetTokens)[token] = account!;
            Console.WriteLine($"[mail] to {account!.Email}: your {(verification ? "verification" : "password reset")} token is {token}");
        }
        session.Send(verification ? NetworkMessageId.RequestVerificationResponse : NetworkMessageId.RequestPasswordResetResponse,
            new EmailRequestResponseMessage(result).Write);
    }

    private void ResetPassword(Session session, ResetPasswordRequestMessage request)
    {
        TokenResult result = !_resetTokens.TryGetValue(request.Token.Trim(), out var account) ? TokenResult.InvalidToken
            : !IsValidPassword(request.NewPassword) ? TokenResult.InvalidPassword
            : TokenResult.Success;
        if (result == TokenResult.Success)
        {
            _resetTokens.Remove(request.Token.Trim());
            account!.Password = request.NewPassword;
            // The token reached the account's mailbox, which proves the address too.
            account.Verified = true;
        }
        session.Log($"reset password: {result}");
        session.Send(NetworkMessageId.ResetPasswordResponse, new TokenResponseMessage(result).Write);
    }

    private void VerifyAccount(Session session, TokenRequestMessage request)
    {
        var found = _verificationTokens.Remove(request.Token.Trim(), out var account);
        if (found) account!.Verified = true;
        session.Log($"verify account: {(found ? account!.Email : "unknown token")}");
        session.Send(NetworkMessageId.VerifyAccountResponse, new TokenResponseMessage(found ? TokenResult.Success : TokenResult.InvalidToken).Write);
    }

    private static bool IsValidPassword(string password) =>
        IsValidLength(password, NetworkProtocol.MinimumPasswordLength, NetworkProtocol.MaximumPasswordLength);

    private static bool IsValidLength(string value, int minimum, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length >= minimum && value.Length <= maximum;
}
