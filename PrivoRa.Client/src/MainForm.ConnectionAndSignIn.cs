/*
 * Drives the client's link to the server and its sign-in flow. BeginConnection starts the network
 * client, and RetryConnectionWhenDue starts it again once a scheduled timestamp has passed. Saved
 * accounts are listed, read and forgotten per server address and port, and PersistLoginCredentials
 * writes them back or removes them depending on the remember choice. Provider sign-in goes from a
 * server reply naming an HTTPS address, to the opened browser, to a local callback session whose
 * ticket is sent back on the UI thread; CancelProviderLogin unwinds that shared state. Clipboard
 * keys for three text areas and screenshot capture are handled here too.
 */
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Patching;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    private static readonly Color4 ClearColour = new(0.055f, 0.035f, 0.075f, 1.0f);
    private static readonly Size MinimumLogicalSize = new(640, 360);

    /// <summary>
    /// _activeScene holds one of these values; screenshot shortcuts and captures act only while it
    /// is Game.
    /// </summary>
    private enum SceneKind
    {
        Login,
        Select,
        GameLoading,
        Game
    }

    /// <summary>
    /// Kinds of request handed to BeginAuthentication; saved-account and provider sign-in here
    /// start Login and ExternalLogin.
    /// </summary>
    private enum PendingAuthentication
    {
        Login,
        ExternalLogin,
        CreateAccount,
        ChangePassword,
        RequestPasswordReset,
        ResetPassword,
        VerifyAccount,
        RequestVerification
    }

    private sealed record HeldControllerBinding(ControllerBinding Binding, long RepeatAt);

    private readonly record struct ReconnectCountdown(long MessageId, string DisconnectMessage, long ReconnectAt,
        int DisplayedSeconds);

    private readonly record struct LoginPresentationDiagnostics(int CharacterCount,
        long PopulationStartedAt, long PopulationCompletedAt);

    /// <summary>
    /// Sequential layout keeps the four ints in declared order, so the struct matches a native
    /// left, top, right, bottom rectangle when passed to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Wraps a failed enqueue in an exception so it takes the recoverable-error path; for example
    /// "character request" gives "The character request could not be queued for sending."
    /// </summary>
    private void LogSendFailure(string operation) => ReportRecoverableError(new InvalidOperationException($"The {operation} could not be queued for sending."), $"Sending {operation}.");

    /// <summary>
    /// Any language outside the five mapped values throws instead of falling back to a default.
    /// </summary>
    private static ContentLanguage ToContentLanguage(ClientLanguage language) => language switch
    {
        ClientLanguage.English => ContentLanguage.English,
        ClientLanguage.Japanese => ContentLanguage.Japanese,
        ClientLanguage.SimplifiedChinese => ContentLanguage.SimplifiedChinese,
        ClientLanguage.Arabic => ContentLanguage.Arabic,
        ClientLanguage.Greek => ContentLanguage.Greek,
        _ => throw new ArgumentOutOfRangeException(nameof(language))
    };

    private void BeginConnection()
    {
        _recoveryCancelled = false;
        // A resumed session refreshes the patch manifest before reconnecting and reports progress
        // through the recovery status.
        if (_resumeSession)
        {
            PatchClient.RefreshManifest();
            RecoveryStatus("Connecting to the server...");
        }
        _loginScene.SetLoginAvailable(false);
        _loginScene.SetConnectionMessage("Connecting to server...");
        _loginScene.SetStatus(LoginStatus.Connecting);
        // Zero means no retry is scheduled, and RetryConnectionWhenDue does nothing while it stays
        // zero.
        _nextConnectionAttempt = 0;
        _networkClient.Connect();
    }

    private void RetryConnectionWhenDue()
    {
        // Retries only when retries are enabled, the link is not ready, the client is not already
        // running, and a nonzero Stopwatch timestamp has been reached. BeginConnection clears that
        // timestamp, so each scheduled retry fires once.
        if (!_connectionRetryEnabled || _networkReady || _networkClient.IsRunning || _nextConnectionAttempt == 0 || Stopwatch.GetTimestamp() < _nextConnectionAttempt) return;
        BeginConnection();
    }

    private void SendCreateCharacter()
    {
        // The request copies the creation form's current fields, and the server's answer comes
        // back through ProcessCreateCharacterResponse.
        var request = new CreateCharacterRequestMessage(_selectScene.CharacterName, _selectScene.CharacterProfile, _selectScene.CharacterClass, _selectScene.CharacterGender);
        _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CreateCharacterRequest, request.Write));
    }

    private void ProcessCreateCharacterResponse(CharacterCreateResult result)
    {
        if (result == CharacterCreateResult.Success)
        {
            // Any open IME composition is cancelled before the creation window closes.
            CancelImeComposition();
            _selectScene.CloseCharacterCreation();
            return;
        }
        // Any result other than success stays in the window as the localized text for that result.
        _selectScene.SetCharacterCreationStatus(_loginScene.Language.CharacterCreationWindow.Get(result));
    }

    /// <summary>
    /// Returns true for A, C, X and V even when nothing is copied, so the caller treats the key as
    /// handled. A null from Copy or Cut leaves the clipboard unchanged.
    /// </summary>
    private bool HandleSelectionClipboard(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.A:
                _selectScene.Handle(_graphicsDevice.Ui, TextCommand.SelectAll, false);
                return true;
            case Keys.C:
                if (_selectScene.Copy() is { } selectedCopy) Clipboard.SetText(selectedCopy);
                return true;
            case Keys.X:
                if (_selectScene.Cut() is { } selectedCut) Clipboard.SetText(selectedCut);
                return true;
            case Keys.V:
                // Control characters are stripped, so a pasted "a", tab, "b" becomes "ab"; text
                // made only of control characters is ignored.
                string selectedPaste = new(Clipboard.GetText().Where(character => !char.IsControl(character)).ToArray());
                if (selectedPaste.Length > 0) _selectScene.Paste(selectedPaste);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Same key handling as the selection scene, applied to the game scene's text field.
    /// </summary>
    private bool HandleGameTextClipboard(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.A:
                _gameScene.HandleText(_graphicsDevice.Ui, TextCommand.SelectAll, false);
                return true;
            case Keys.C:
                if (_gameScene.CopyText() is { } copy) Clipboard.SetText(copy);
                return true;
            case Keys.X:
                if (_gameScene.CutText() is { } cut) Clipboard.SetText(cut);
                return true;
            case Keys.V:
                string paste = new(Clipboard.GetText().Where(character => !char.IsControl(character)).ToArray());
                if (paste.Length > 0) _gameScene.PasteText(paste);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Same key handling again, applied to the settings window's text field.
    /// </summary>
    private bool HandleSettingsTextClipboard(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.A:
                _settingsWindow.HandleText(TextCommand.SelectAll, false);
                return true;
            case Keys.C:
                string? copy = _settingsWindow.CopyText();
                if (copy is not null) Clipboard.SetText(copy);
                return true;
            case Keys.X:
                string? cut = _settingsWindow.CutText();
                if (cut is not null) Clipboard.SetText(cut);
                return true;
            case Keys.V:
                string paste = new(Clipboard.GetText().Where(character => !char.IsControl(character)).ToArray());
                if (paste.Length > 0) _settingsWindow.PasteText(paste);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Together with ServerPort this keys the saved-account store, so accounts saved for one server
    /// are not listed for another.
    /// </summary>
    private string CredentialServer => _settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot);

    private void PrepareSavedAccounts() => RefreshSavedAccounts(show: true);

    /// <summary>
    /// With the default show of false, the list is refreshed without being opened.
    /// </summary>
    private void RefreshSavedAccounts(bool show = false) => _loginScene.SetSavedAccounts(SavedAccountStore.List(CredentialServer, _settings.ServerPort), show);

    private void PrepareRememberedAccount(RememberedSignIn remembered)
    {
        _loginScene.CloseSavedAccounts();
        // The password is restored only for password sign-ins; for a provider, the stored secret
        // becomes the token of _externalCredential and the password box stays empty.
        _loginScene.RestoreCredentials(remembered.Email, remembered.Provider == SignInProvider.Password ? remembered.Secret : string.Empty, true);
        _externalCredential = remembered.Provider == SignInProvider.Password ? null : new(remembered.Provider, remembered.Email, remembered.Secret);
        _automaticSignInPending = true;
        _loginScene.OpenAutomaticSignIn(remembered.Provider, remembered.Email);
    }

    private void LoginSavedAccount()
    {
        // Ignored while a sign-in or a character-selection entry is still in progress.
        if (_authenticationPending || _selectionEntryPending) return;
        SavedAccount? selected = _loginScene.SelectedSavedAccount;
        if (selected is null) return;
        RememberedSignIn? remembered = SavedAccountStore.Read(CredentialServer, _settings.ServerPort, selected);
        // An entry that can no longer be read is removed and the list is shown again, so no
        // sign-in is attempted with it.
        if (remembered is null)
        {
            SavedAccountStore.Forget(CredentialServer, _settings.ServerPort, selected);
            RefreshSavedAccounts(show: true);
            return;
        }
        PrepareRememberedAccount(remembered);
        BeginAuthentication(PendingAuthentication.Login);
    }

    private void ForgetSavedAccount()
    {
        if (_authenticationPending || _selectionEntryPending) return;
        SavedAccount? selected = _loginScene.SelectedSavedAccount;
        if (selected is null) return;
        SavedAccountStore.Forget(CredentialServer, _settings.ServerPort, selected);
        RefreshSavedAccounts(show: true);
    }

    private void ShowManualLogin()
    {
        _externalCredential = null;
        _loginScene.CloseSavedAccounts();
        _loginScene.RestoreCredentials(string.Empty, string.Empty, _loginScene.RememberDetails);
    }

    /// <summary>
    /// When another account is chosen, the fields are cleared before recovery is cancelled, and the
    /// saved list is reopened afterwards.
    /// </summary>
    private void CancelAutomaticSignIn(bool useAnotherAccount)
    {
        _automaticSignInPending = false;
        _externalCredential = null;
        _loginScene.CloseAccountDialog();
        if (useAnotherAccount) ShowManualLogin();
        CancelRecovery();
        if (useAnotherAccount) RefreshSavedAccounts(show: true);
    }

    private void StartProviderLogin(SignInProvider provider)
    {
        // A second attempt while one is in progress only shows the busy status.
        if (_authenticationPending || _selectionEntryPending)
        {
            _loginScene.SetStatus(LoginStatus.Busy);
            return;
        }
        _externalProvider = provider;
        _externalCredential = null;
        // Saved so that CancelProviderLogin can put the form back the way it was.
        _statusBeforeProviderLogin = _loginScene.FormStatus;
        BeginAuthentication(PendingAuthentication.ExternalLogin);
    }

    private void ProcessExternalLoginResponse(ExternalLoginResponseMessage message)
    {
        // The reply ends the pending request whatever its result.
        _authenticationPending = false;
        _externalProvider = message.Provider;
        if (message.Result == ExternalLoginResult.OpenBrowser)
        {
            // Only an absolute HTTPS address with no user info is accepted; an http address, for
            // example, raises InvalidDataException to the caller before any dialog opens.
            if (!Uri.TryCreate(message.Detail, UriKind.Absolute, out Uri? challenge) || challenge.Scheme != Uri.UriSchemeHttps || challenge.UserInfo.Length != 0)
                throw new InvalidDataException("The sign-in address is invalid.");
            _browserSignInPending = true;
            _loginScene.OpenAccountDialog(AccountDialogKind.BrowserSignIn);
            // Mono's shell execute on Linux never hands an address to xdg-open, so it is started directly.
            try { _ = Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(challenge.AbsoluteUri) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", $"\"{challenge.AbsoluteUri}\"") { UseShellExecute = false }); }
            catch { CancelProviderLogin(); _loginScene.SetStatus(LoginStatus.ExternalFailed); }
            return;
        }
        // Every other result unwinds the attempt, and results not listed below show as
        // ExternalFailed.
        CancelProviderLogin();
        _loginScene.SetStatus(message.Result switch
        {
            ExternalLoginResult.Unavailable => LoginStatus.ExternalUnavailable,
            ExternalLoginResult.EmailRequired => LoginStatus.ProviderEmailRequired,
            ExternalLoginResult.RegistrationDisabled => LoginStatus.RegistrationDisabled,
            _ => LoginStatus.ExternalFailed
        });
    }

    private string BrowserCallbackUri()
    {
        // One callback session is reused while it exists, so repeated calls return the same
        // address.
        if (_externalBrowserSession is not null) return _externalBrowserSession.CallbackUri;
        ExternalLoginBrowserSession? session = null;
        // The session is declared before it is built so the callback can compare itself with the
        // current field. A ticket from a replaced session, or one that arrives while the link is
        // not ready, is dropped.
        session = new(ticket =>
        {
            if (IsDisposed || Disposing) return;
            try
            {
                // The callback can run off the UI thread, so the ticket is sent through
                // BeginInvoke. An InvalidOperationException from a form that cannot take the call
                // is swallowed.
                BeginInvoke(() =>
                {
                    if (!_networkReady || !ReferenceEquals(_externalBrowserSession, session)) return;
                    session.Dispose();
                    _externalBrowserSession = null;
                    _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompleteExternalLogin,
                        new CompleteExternalLoginMessage(ticket).Write));
                });
            }
            catch (InvalidOperationException)
            {
            }
        });
        _externalBrowserSession = session;
        return session.CallbackUri;
    }

    /// <summary>
    /// The cancellation is sent to the server only while connected. Local sign-in state is always
    /// reset, and the status goes back to what it was before the attempt began.
    /// </summary>
    private void CancelProviderLogin()
    {
        // The cancel message has no body, so its writer writes nothing.
        if (_networkReady) _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CancelExternalLogin,
            static _ => { }));
        _externalBrowserSession?.Dispose();
        _externalBrowserSession = null;
        _browserSignInPending = false;
        _authenticationPending = false;
        _pendingAuthentication = null;
        _networkClient.CancelLoginDiagnostics();
        _loginScene.CloseAccountDialog();
        _loginScene.SetStatus(_statusBeforeProviderLogin);
    }

    private void ReceiveSavedLogin(SavedLoginMessage message)
    {
        // The server's saved login replaces any browser session. The email fills the form while
        // the password stays empty, because the token is held in _externalCredential.
        _externalCredential = new(message.Provider, message.Email, message.Token);
        _externalBrowserSession?.Dispose();
        _externalBrowserSession = null;
        _browserSignInPending = false;
        _loginScene.RestoreCredentials(message.Email, string.Empty, _loginScene.RememberDetails);
        _loginScene.CloseAccountDialog();
    }

    private void PersistLoginCredentials()
    {
        // Password sign-ins store the typed account and password, and provider sign-ins store the
        // provider token.
        RememberedSignIn remembered = _externalCredential is null
            ? new(SignInProvider.Password, _loginScene.Account, _loginScene.Password)
            : new(_externalCredential.Provider, _externalCredential.Email, _externalCredential.Token);
        if (_loginScene.RememberDetails) SavedAccountStore.Save(CredentialServer, _settings.ServerPort, remembered);
        else SavedAccountStore.Forget(CredentialServer, _settings.ServerPort, remembered.Provider, remembered.Email);
        RefreshSavedAccounts();
    }

    private void ForgetExpiredExternalLogin()
    {
        // Does nothing without a provider credential; otherwise its stored entry is removed and
        // the credential is cleared.
        if (_externalCredential is null) return;
        SavedAccountStore.Forget(CredentialServer, _settings.ServerPort, _externalCredential.Provider, _externalCredential.Email);
        RefreshSavedAccounts();
        _externalCredential = null;
    }

    private bool TryActivateScreenshotShortcut(KeyEventArgs e)
    {
        if (_activeScene != SceneKind.Game || _keyBindingsWindow.IsOpen || !IsShortcut(ClientShortcutAction.Screenshot, e))
            return false;
        var binding = ClientShortcutCatalog.GetBinding(_settings.KeyBindings, ClientShortcutAction.Screenshot);
        if (ActiveSceneHasTextInputFocus && !ClientShortcutCatalog.IsSafeDuringTextEntry(ClientShortcutAction.Screenshot, binding))
            return false;
        // TryAdd is keyed by key code, so auto-repeat from a held key activates the screenshot
        // once but still reports the key as handled.
        if (_activeClientShortcuts.TryAdd(e.KeyCode, ClientShortcutAction.Screenshot))
            _gameScene.ActivateShortcut(ClientShortcutAction.Screenshot);
        return true;
    }

    private void CaptureRequestedScreenshot()
    {
        if (!_screenshotRequested) return;
        // The flag is cleared before the scene check, so a request made outside the game is
        // discarded, not deferred.
        _screenshotRequested = false;
        if (_activeScene != SceneKind.Game) return;
        var language = InterfaceLanguage.From(_settings.Language);
        try
        {
            // DoNotVerify returns the path even when the folder does not exist yet, and
            // CreateDirectory then creates it.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolderOption.DoNotVerify), "PrivoRa");
            Directory.CreateDirectory(directory);
            // The millisecond timestamp, process id and a per-process counter keep file names
            // unique, both for rapid captures and for several clients running at once. For
            // example: PrivoRa-20240101-120000-123-4321-1.png.
            string path = Path.Combine(directory, $"PrivoRa-{DateTime.Now:yyyyMMdd-HHmmss-fff}-" +
                $"{Environment.ProcessId}-{++_screenshotSequence}.png");
            _graphicsDevice.SaveFrame(path);
            // The saved path is reported as a system chat line in the current interface language.
            _gameScene.Apply(new ChatReceivedMessage(0, ChatMessageType.System, string.Empty, language.ScreenshotSaved(path)));
        }
        catch (Exception exception)
        {
            // Any failure while creating the folder or saving the frame is logged and also shown
            // to the player as a message.
            ReportRecoverableError(exception, "Saving a screenshot");
            ShowMessage(language.Screenshot, language.ScreenshotFailed, false);
        }
    }
}
