/*
 * Routes choices from the game confirmation dialogs, the login screen and the character selection
 * screen into scene calls, authentication requests and network messages, and drives the
 * disconnect-and-reconnect flow. Each Perform overload returns early on a null action and throws
 * for any value its switch does not handle. Authentication kinds are stored in
 * _pendingAuthentication and either sent at once when the network is ready or left in place while
 * a connection is started. After a disconnect, ContinueAfterDisconnect either connects again
 * straight away or schedules a delayed retry. BeginReconnectCountdown shows a countdown message
 * that UpdateReconnectCountdown refreshes on each call until it expires and ReconnectNow runs.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.AssetLibrary;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Every branch dereferences _gameScene with the null-forgiving operator, so the game scene
    /// must exist whenever a confirmation action reaches this method.
    /// </summary>
    private void Perform(GameConfirmationAction? action)
    {
        if (action is null)
        {
            return;
        }

        switch (action.Value)
        {
            case GameConfirmationAction.ConfirmItemDrop:
                _gameScene!.ConfirmItemDrop();
                break;
            case GameConfirmationAction.ConfirmMountSpending:
                _gameScene!.ConfirmMountSpending();
                break;
            case GameConfirmationAction.ConfirmGemUse:
                _gameScene!.ConfirmGemUse();
                break;
            case GameConfirmationAction.ConfirmOilUse:
                _gameScene!.ConfirmOilUse();
                break;
            case GameConfirmationAction.ConfirmItemRefine:
                _gameScene!.ConfirmItemRefine();
                break;
            case GameConfirmationAction.ConfirmTradeAmount:
                _gameScene!.ConfirmTradeAmount();
                break;
            case GameConfirmationAction.ConfirmLogout:
                // The dialog is closed before logout begins. If the logout request cannot be sent,
                // the failure is only logged and nothing else changes on screen.
                _gameScene!.CloseConfirmation();
                if (!BeginGameLogout())
                {
                    LogSendFailure("GameLogoutRequest");
                }
                break;
            case GameConfirmationAction.ConfirmQuit:
                Close();
                break;
            case GameConfirmationAction.ConfirmReincarnation:
            case GameConfirmationAction.DeclineReincarnation:
                // Each confirm/decline pair shares one branch, and the bool passed in records
                // which button was chosen. The returned answer's Write method serializes the
                // payload into the protocol frame.
                var reincarnationResponse = _gameScene!.TakeReincarnationResponse(
                    action.Value == GameConfirmationAction.ConfirmReincarnation);
                // A failed send is only logged; the answer is not retried or restored.
                if (!_networkClient.Send(ProtocolFrame.Encode(
                        NetworkMessageId.ReincarnationResponse,
                        reincarnationResponse.Write)))
                {
                    LogSendFailure("ReincarnationResponse");
                }
                break;
            case GameConfirmationAction.ConfirmGroupInvite:
            case GameConfirmationAction.DeclineGroupInvite:
                var groupAnswer = _gameScene!.TakeGroupInviteAnswer(
                    action.Value == GameConfirmationAction.ConfirmGroupInvite);
                if (!_networkClient.Send(ProtocolFrame.Encode(
                        NetworkMessageId.GroupInviteAnswer,
                        groupAnswer.Write)))
                {
                    LogSendFailure("GroupInviteAnswer");
                }
                break;
            case GameConfirmationAction.ConfirmGuildInvite:
            case GameConfirmationAction.DeclineGuildInvite:
                var guildAnswer = _gameScene!.TakeGuildInviteAnswer(
                    action.Value == GameConfirmationAction.ConfirmGuildInvite);
                if (!_networkClient.Send(ProtocolFrame.Encode(
                        NetworkMessageId.GuildInviteAnswer,
                        guildAnswer.Write)))
                {
                    LogSendFailure("GuildInviteAnswer");
                }
                break;
            case GameConfirmationAction.ConfirmTradeInvite:
            case GameConfirmationAction.DeclineTradeInvite:
                var tradeAnswer = _gameScene!.TakeTradeInviteAnswer(
                    action.Value == GameConfirmationAction.ConfirmTradeInvite);
                if (!_networkClient.Send(ProtocolFrame.Encode(
                        NetworkMessageId.TradeInviteAnswer,
                        tradeAnswer.Write)))
                {
                    LogSendFailure("TradeInviteAnswer");
                }
                break;
            case GameConfirmationAction.Cancel:
                _gameScene!.CloseConfirmation();
                break;
            default:
                // An enum value with no case here throws instead of being ignored.
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    private void Perform(LoginAction? action)
    {
        if (action is null)
        {
            return;
        }

        switch (action.Value)
        {
            case LoginAction.PatchNotes:
                OpenPatchNotes();
                break;
            case LoginAction.Rankings:
                OpenRankings(MirProfile.Mir2);
                break;
            case LoginAction.Exit:
                Close();
                break;
            case LoginAction.Settings:
                OpenSettings();
                break;
            case LoginAction.Login:
                _externalCredential = null;
                BeginAuthentication(PendingAuthentication.Login);
                break;
            case LoginAction.SavedAccounts:
                RefreshSavedAccounts(true);
                break;
            case LoginAction.LoginSavedAccount:
                LoginSavedAccount();
                break;
            case LoginAction.ForgetSavedAccount:
                ForgetSavedAccount();
                break;
            case LoginAction.ShowManualLogin:
                ShowManualLogin();
                break;
            case LoginAction.GoogleLogin:
                StartProviderLogin(SignInProvider.Google);
                break;
            case LoginAction.DiscordLogin:
                StartProviderLogin(SignInProvider.Discord);
                break;
            case LoginAction.ToggleRememberDetails:
                _loginScene.ToggleRememberDetails();
                break;
            case LoginAction.CreateAccount:
                // Each account dialog first cancels any IME composition still in progress on the
                // current field. It then re-associates the input method context with this window
                // so text typed into the new dialog can receive composed input.
                CancelImeComposition();
                _loginScene.OpenAccountCreation();
                ImeInput.Associate(Handle);
                break;
            case LoginAction.ChangePassword:
                CancelImeComposition();
                _loginScene.OpenAccountDialog(AccountDialogKind.ChangePassword, string.Empty);
                ImeInput.Associate(Handle);
                break;
            case LoginAction.ForgotPassword:
                CancelImeComposition();
                _loginScene.OpenAccountDialog(AccountDialogKind.RequestPasswordReset, string.Empty);
                ImeInput.Associate(Handle);
                break;
            case LoginAction.ConfirmChangePassword:
                // When the two password fields differ, a status is shown and no request is
                // started.
                if (!_loginScene.AccountDialogConfirmationMatches)
                {
                    _loginScene.SetStatus(LoginStatus.PasswordsDoNotMatch);
                    break;
                }

                BeginAuthentication(PendingAuthentication.ChangePassword);
                break;
            case LoginAction.RequestPasswordReset:
                BeginAuthentication(PendingAuthentication.RequestPasswordReset);
                break;
            case LoginAction.ConfirmPasswordReset:
                if (!_loginScene.AccountDialogConfirmationMatches)
                {
                    _loginScene.SetStatus(LoginStatus.PasswordsDoNotMatch);
                    break;
                }

                BeginAuthentication(PendingAuthentication.ResetPassword);
                break;
            case LoginAction.VerifyAccount:
                BeginAuthentication(PendingAuthentication.VerifyAccount);
                break;
            case LoginAction.RequestVerification:
                BeginAuthentication(PendingAuthentication.RequestVerification);
                break;
            case LoginAction.CancelAccountDialog:
                // Cancel checks states in priority order. A pending automatic sign-in is cancelled
                // first. A browser sign-in is cancelled only when no authentication request is in
                // flight. An in-flight request reports Busy instead. Only when nothing is pending
                // is the stored authentication dropped and the dialog closed. For example, with
                // both a browser sign-in and a request pending, the result is Busy.
                if (_automaticSignInPending)
                {
                    CancelAutomaticSignIn(false);
                }
                else if (_browserSignInPending && !_authenticationPending)
                {
                    CancelProviderLogin();
                }
                else if (_authenticationPending)
                {
                    _loginScene.SetStatus(LoginStatus.Busy);
                }
                else
                {
                    CancelImeComposition();
                    _pendingAuthentication = null;
                    _loginScene.CloseAccountDialog();
                }
                break;
            case LoginAction.UseAnotherAccount:
                CancelAutomaticSignIn(true);
                break;
            case LoginAction.ConfirmCreateAccount:
                if (!_loginScene.AccountCreationPasswordsMatch)
                {
                    _loginScene.SetStatus(LoginStatus.PasswordsDoNotMatch);
                    break;
                }

                BeginAuthentication(PendingAuthentication.CreateAccount);
                break;
            case LoginAction.CancelCreateAccount:
                // The creation dialog cannot be closed while a request is in flight; the user sees
                // Busy until it finishes.
                if (_authenticationPending)
                {
                    _loginScene.SetStatus(LoginStatus.Busy);
                }
                else
                {
                    CancelImeComposition();
                    _pendingAuthentication = null;
                    _loginScene.CloseAccountCreation();
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    private void Perform(SelectionAction? action)
    {
        // While game entry is pending, every action is dropped. Once that entry has failed, only
        // LogOut, ExitGame and Settings pass. A null action is also dropped here, because null
        // does not match that pattern.
        if (_gameEntryPending &&
            (!_gameEntryFailed ||
             action is not (
                 SelectionAction.LogOut or
                 SelectionAction.ExitGame or
                 SelectionAction.Settings)))
        {
            return;
        }

        if (action is null)
        {
            return;
        }

        switch (action.Value)
        {
            case SelectionAction.PatchNotes:
                OpenPatchNotes();
                break;
            case SelectionAction.LogOut:
                // Logout clears the external credential and stops session resume first. It then
                // sets _reconnectAfterDisconnect before Disconnect, so the flag is already in
                // place when the disconnect is handled. Login stays disabled while the screen
                // shows Connecting, and pending network events are kept rather than discarded.
                _externalCredential = null;
                StopSessionResume();
                _reconnectAfterDisconnect = true;
                ReturnToLogin();
                _loginScene.SetLoginAvailable(false);
                _networkClient.Disconnect(discardPendingEvents: false);
                _loginScene.SetStatus(LoginStatus.Connecting);
                break;
            case SelectionAction.Settings:
                OpenSettings();
                break;
            case SelectionAction.ExitGame:
                Close();
                break;
            case SelectionAction.CreateCharacter:
                _selectScene!.OpenCharacterCreation();
                ImeInput.Associate(Handle);
                break;
            case SelectionAction.CancelCreateCharacter:
                CancelImeComposition();
                _selectScene!.CloseCharacterCreation();
                break;
            case SelectionAction.ConfirmCreateCharacter:
                SendCreateCharacter();
                break;
            case SelectionAction.StartGame:
                // The failure flag is cleared before the new attempt, so if entry becomes pending
                // again the gate at the top blocks every selection action.
                _gameEntryFailed = false;
                // The status changes to EnteringGame only when the request was actually sent.
                if (SendSelectedStartGame(false))
                {
                    _selectScene!.SetStatus(SelectionStatus.EnteringGame);
                }

                break;
            case SelectionAction.DeleteCharacter:
                _selectScene!.OpenDeleteConfirmation();
                break;
            case SelectionAction.ConfirmDeleteCharacter:
                // The scene returns the index of the confirmed character, and that index goes into
                // the delete request.
                var deletedIndex = _selectScene!.ConfirmDeleteCharacter();
                SendCharacter(NetworkMessageId.DeleteCharacterRequest, deletedIndex);
                break;
            case SelectionAction.CancelDeleteCharacter:
                _selectScene!.CloseDeleteConfirmation();
                break;
            case SelectionAction.ConfirmCharacterTakeover:
                var takeoverCharacterId = _selectScene!.ConfirmCharacterTakeover();
                // A takeover start passes true as the second argument, where a normal start passes
                // false.
                if (SendStartGame(takeoverCharacterId, true))
                {
                    _selectScene!.SetStatus(SelectionStatus.EnteringGame);
                }
                break;
            case SelectionAction.CancelCharacterTakeover:
                _selectScene!.CloseTakeoverConfirmation();
                // Cancelling a takeover forgets the character waiting to start and stops session
                // resume.
                _pendingStartCharacterId = null;
                StopSessionResume();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>
    /// Releases belt shortcuts that are held through active client shortcuts, but skips any slot a
    /// controller still holds. This release happens only when the game scene is active and present.
    /// The map of active shortcuts is cleared in every case.
    /// </summary>
    private void ClearClientShortcutInput()
    {
        if (_activeScene == SceneKind.Game && _gameScene is not null)
        {
            foreach (var action in _activeClientShortcuts.Values)
            {
                if (ClientShortcutCatalog.TryGetBeltSlot(action, out var index) &&
                    !IsControllerBeltHeld(index))
                {
                    _gameScene.ReleaseBeltShortcut(index);
                }
            }
        }

        _activeClientShortcuts.Clear();
    }

    /// <summary>
    /// Marks the key as handled and suppresses the matching KeyPress event, so the key produces no
    /// character input.
    /// </summary>
    private static void Suppress(WinFormsKeyEventArgs e)
    {
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    /// <summary>
    /// A second request while one is in flight, or while selection entry is pending, only shows
    /// Busy and keeps the earlier request. Otherwise the kind is stored first. If the network is
    /// not ready, a connection is started and the stored kind waits for sending later; if it is
    /// ready, the kind is sent now.
    /// </summary>
    private void BeginAuthentication(PendingAuthentication authentication)
    {
        if (_authenticationPending || _selectionEntryPending)
        {
            _loginScene.SetStatus(LoginStatus.Busy);
            return;
        }

        _pendingAuthentication = authentication;
        if (!_networkReady)
        {
            _loginScene.SetStatus(LoginStatus.Connecting);
            _networkClient.Connect();
        }
        else
        {
            SendPendingAuthentication();
        }
    }

    /// <summary>
    /// An immediate reconnect takes priority over a retry. A retry happens only when retries are
    /// enabled, and if neither applies, nothing is done.
    /// </summary>
    private void ContinueAfterDisconnect(bool reconnect, bool retry)
    {
        if (reconnect)
        {
            _loginScene.SetStatus(LoginStatus.Connecting);
            _networkClient.Connect();
        }
        else if (retry && _connectionRetryEnabled)
        {
            _loginScene.SetConnectionMessage("Unable to connect. Retrying...");
            // The delay comes from the attempt count, which is then increased for the next call.
            // Milliseconds are converted to Stopwatch ticks; for example, 2500 ms at a Frequency
            // of 10,000,000 gives 25,000,000 ticks. The shown seconds are rounded up, so (2500 +
            // 999) / 1000 = 3.
            var delay = RecoveryRetry.DelayMilliseconds(_recoveryAttempts++, jitter: null);
            _nextConnectionAttempt = Stopwatch.GetTimestamp() + delay * Stopwatch.Frequency / 1000L;
            RecoveryStatus(
                $"Waiting for the server. Retrying in " +
                $"{(delay + 999) / 1000} seconds...");
        }
    }

    /// <summary>
    /// Uses a fixed five-second countdown. The message does not pause the client, and acknowledging
    /// it calls ReconnectNow. Its id is kept as the recovery message, and the countdown record
    /// starts with 5 as the displayed seconds.
    /// </summary>
    private void BeginReconnectCountdown(string disconnectMessage)
    {
        const int seconds = 5;
        var reconnectAt = Stopwatch.GetTimestamp() + seconds * Stopwatch.Frequency;
        var messageId = ShowMessage(
            "Disconnected",
            FormatReconnectMessage(disconnectMessage, seconds),
            pausesClient: false,
            acknowledged: ReconnectNow);
        _recoveryMessageId = messageId;
        _reconnectCountdown = new ReconnectCountdown(
            messageId,
            disconnectMessage,
            reconnectAt,
            seconds);
    }

    private void UpdateReconnectCountdown()
    {
        if (_reconnectCountdown is not { } countdown)
        {
            return;
        }

        var remainingTicks = countdown.ReconnectAt - Stopwatch.GetTimestamp();
        // On expiry the countdown is cleared before the message is acknowledged, so later calls
        // return early. When Acknowledge returns false, ReconnectNow is called directly.
        if (remainingTicks <= 0L)
        {
            _reconnectCountdown = null;
            if (!_messageBox.Acknowledge(countdown.MessageId, CurrentViewport))
            {
                ReconnectNow();
            }
            return;
        }

        // Ceiling division turns the remaining ticks into whole seconds, so 2.3 seconds left shows
        // as 3. The checked cast throws rather than wrapping if the value does not fit in an int.
        var seconds = checked((int)((remainingTicks + Stopwatch.Frequency - 1L) /
                                    Stopwatch.Frequency));
        // The message body is rewritten only when the whole-second value changes. The record is
        // then replaced with the new displayed value.
        if (seconds == countdown.DisplayedSeconds)
        {
            return;
        }

        _messageBox.UpdateBody(
            countdown.MessageId,
            FormatReconnectMessage(countdown.DisconnectMessage, seconds));
        _reconnectCountdown = countdown with { DisplayedSeconds = seconds };
    }

    private void ReconnectNow()
    {
        // Clearing the countdown stops further updates. A connection is started only when session
        // resume is still enabled; otherwise the countdown simply ends.
        _reconnectCountdown = null;
        if (_resumeSession)
        {
            BeginConnection();
        }
    }

    /// <summary>
    /// Uses the singular form for one, so the text reads "in 1 second..." but "in 5 seconds...".
    /// </summary>
    private static string FormatReconnectMessage(
        string disconnectMessage,
        int seconds) =>
        $"{disconnectMessage}\n\nReconnecting automatically in " +
        $"{seconds} {(seconds == 1 ? "second..." : "seconds...")}" +
        "\nPress Escape to cancel.";
}
