namespace PrivoRa.Client.UserInterface;

/// <summary>
/// What a button, key or dialog of the login screen asks the client to do.
/// </summary>
internal enum LoginAction
{
    Login,
    ToggleRememberDetails,
    CreateAccount,
    ConfirmCreateAccount,
    CancelCreateAccount,
    ChangePassword,
    ConfirmChangePassword,
    ForgotPassword,
    RequestPasswordReset,
    ConfirmPasswordReset,
    RequestVerification,
    VerifyAccount,
    CancelAccountDialog,
    GoogleLogin,
    DiscordLogin,
    SavedAccounts,
    LoginSavedAccount,
    ForgetSavedAccount,
    PreviousAccountsPage,
    NextAccountsPage,
    UseAnotherAccount,
    ShowManualLogin,
    PatchNotes,
    Rankings,
    Settings,
    Exit,
}
