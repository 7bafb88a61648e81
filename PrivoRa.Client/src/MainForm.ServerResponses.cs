/*
 * Handles server replies for sign-in, account management, character selection and game entry. Each
 * reply becomes a login or selection status, a dialog change or a connection stage change. A
 * successful login moves the connection to character selection. The character list that follows
 * may be held in _pendingCharacterList until selection files exist or the login scene hands over.
 * An accepted start-game builds a new primary game scene and shows GameLoading; the later
 * GameReady loads the map, sends GameLoaded and switches to Game. The _resume* fields carry a
 * reconnect through these steps, and StopSessionResume clears them whenever that path ends.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Patching;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Diagnostics;
using System.IO;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    // Applies an authentication reply to the login dialog and begins entry.
    private void ProcessLoginResponse(LoginResult result)
    {
        // The account dialog is closed on the first reply after an automatic sign-in, whatever the
        // result; clearing the flag first means later replies leave the dialog alone.
        if (_automaticSignInPending)
        {
            _automaticSignInPending = false;
            _loginScene!.CloseAccountDialog();
        }
        // Cleared before any branch, including the Busy-resume early return, so no path through
        // this handler leaves authentication marked as pending.
        _authenticationPending = false;
        // A Busy reply during session resume is treated as the old connection still
        // being held, so the login is queued and the socket dropped instead of showing the Busy
        // status below.
        if (result == LoginResult.Busy && _resumeSession)
        {
            // The original session may still be disconnecting; queue the login
            // so it is attempted again after reconnecting.
            _pendingAuthentication = PendingAuthentication.Login;
            // No status is set on this path; the queued _pendingAuthentication is all that carries
            // the login forward.
            _networkClient.Disconnect();
            return;
        }
        // Failure cleanup runs before the status switch. ReturnToLogin runs only when a resume was
        // in progress, and it runs before StopSessionResume clears _resumeSession.
        if (result != LoginResult.Success)
        {
            // Abandon any browser sign-in so the next attempt starts afresh.
            if (_browserSignInPending) CancelProviderLogin();
            _networkClient.CancelLoginDiagnostics();
            ClearPendingSelectionEntry();
            if (_resumeSession)
            {
                ReturnToLogin();
            }
            StopSessionResume();
        }
        switch (result)
        {
            case LoginResult.Success:
                // Persist only successful credentials to keep retries predictable.
                PersistLoginCredentials();
                // Moves to selection and shows Busy while waiting. If ProcessCharacterList already
                // held a list in _pendingCharacterList, TryCompleteSelectionEntry can finish entry
                // here.
                _networkClient.SetStage(ConnectionStage.CharacterSelection);
                _selectionEntryPending = true;
                _loginScene!.SetStatus(LoginStatus.Busy);
                TryCompleteSelectionEntry();
                break;
            case LoginResult.AccountNotFound:
                _loginScene!.SetStatus(LoginStatus.AccountNotFound);
                break;
            case LoginResult.IncorrectPassword:
                _loginScene!.SetStatus(LoginStatus.IncorrectPassword);
                break;
            case LoginResult.Busy:
                _loginScene!.SetStatus(LoginStatus.Busy);
                break;
            case LoginResult.AccountNotVerified:
                // Opens the verification-request dialog and also shows the unverified status.
                _loginScene!.OpenAccountDialog(AccountDialogKind.RequestVerification);
                _loginScene!.SetStatus(LoginStatus.AccountNotVerified);
                break;
            case LoginResult.AccountLocked:
                _loginScene!.SetStatus(LoginStatus.AccountLocked);
                break;
            case LoginResult.Disabled:
                _loginScene!.SetStatus(LoginStatus.Disabled);
                break;
            case LoginResult.SavedLoginExpired:
                // The stored external login is removed before the status is shown, so it is not
                // offered again.
                ForgetExpiredExternalLogin();
                _loginScene!.SetStatus(LoginStatus.SavedLoginExpired);
                break;
            default:
                // An unmapped result throws instead of leaving the dialog unchanged.
                throw new ArgumentOutOfRangeException(nameof(result));
        }
    }

    // Applies registration, forwarding new accounts to email verification.
    private void ProcessCreateAccountResponse(CreateAccountResult result)
    {
        _authenticationPending = false;
        // Both success results finish the creation form. VerificationRequired then opens the
        // verification-request dialog and starts a RequestVerification exchange, so AccountCreated
        // is not shown; the status is left to that exchange's reply.
        if (result is CreateAccountResult.Success or CreateAccountResult.VerificationRequired)
        {
            _loginScene!.CompleteAccountCreation();
            if (result == CreateAccountResult.VerificationRequired)
            {
                _loginScene!.OpenAccountDialog(AccountDialogKind.RequestVerification);
                BeginAuthentication(PendingAuthentication.RequestVerification);
                return;
            }
            _loginScene!.SetStatus(LoginStatus.AccountCreated);
            return;
        }
        // Failure results map one to one onto login statuses, and the dialog stays as it is.
        _loginScene!.SetStatus(result switch
        {
            CreateAccountResult.AccountAlreadyExists => LoginStatus.AccountAlreadyExists,
            CreateAccountResult.InvalidAccount => LoginStatus.InvalidAccount,
            CreateAccountResult.InvalidPassword => LoginStatus.InvalidPassword,
            CreateAccountResult.Busy => LoginStatus.Busy,
            CreateAccountResult.EmailUnavailable => LoginStatus.EmailUnavailable,
            CreateAccountResult.Disabled => LoginStatus.Disabled,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        });
    }

    // Applies password replacement results; success closes the account dialog.
    private void ProcessChangePasswordResponse(ChangePasswordResult result)
    {
        _authenticationPending = false;
        // The status is mapped before any UI change, so an unmapped result throws while the dialog
        // is still untouched.
        LoginStatus status = result switch
        {
            ChangePasswordResult.Success => LoginStatus.PasswordChanged,
            ChangePasswordResult.AccountNotFound => LoginStatus.AccountNotFound,
            ChangePasswordResult.IncorrectPassword => LoginStatus.IncorrectPassword,
            ChangePasswordResult.InvalidPassword => LoginStatus.InvalidPassword,
            ChangePasswordResult.AccountLocked => LoginStatus.AccountLocked,
            ChangePasswordResult.Busy => LoginStatus.Busy,
            ChangePasswordResult.Disabled => LoginStatus.Disabled,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };
        // Only success closes the dialog; a failure leaves it open with the failure status shown.
        if (result == ChangePasswordResult.Success)
        {
            _loginScene!.CloseAccountDialog();
        }
        _loginScene!.SetStatus(status);
    }

    // Distinguishes verification-token requests from password-reset-token requests.
    private void ProcessEmailResponse(EmailRequestResult result, bool verification)
    {
        _authenticationPending = false;
        // The verification flag only changes the Success status. AlreadyVerified is shown as
        // AccountVerified in both modes.
        LoginStatus status = result switch
        {
            EmailRequestResult.Success => verification
                ? LoginStatus.VerificationSent
                : LoginStatus.PasswordResetSent,
            EmailRequestResult.AccountNotFound => LoginStatus.AccountNotFound,
            EmailRequestResult.AlreadyVerified => LoginStatus.AccountVerified,
            EmailRequestResult.RequestDelay => LoginStatus.RequestDelay,
            EmailRequestResult.EmailUnavailable => LoginStatus.EmailUnavailable,
            EmailRequestResult.Busy => LoginStatus.Busy,
            EmailRequestResult.Disabled => LoginStatus.Disabled,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };
        // On success the next dialog depends on the mode: reset requests open the reset form, and
        // verification requests open the token-entry form. Other results only set the status.
        if (result == EmailRequestResult.Success && !verification)
        {
            _loginScene!.OpenAccountDialog(AccountDialogKind.ResetPassword);
        }
        else if (result == EmailRequestResult.Success)
        {
            _loginScene!.OpenAccountDialog(AccountDialogKind.VerifyAccount);
        }
        _loginScene!.SetStatus(status);
    }

    // Completes verification from an email token or from a password reset token.
    private void ProcessTokenResponse(TokenResult result, bool verification)
    {
        _authenticationPending = false;
        // As above, the mapping runs first. The verification flag picks which success status is
        // shown: AccountVerified or PasswordChanged.
        LoginStatus status = result switch
        {
            TokenResult.Success => verification
                ? LoginStatus.AccountVerified
                : LoginStatus.PasswordChanged,
            TokenResult.InvalidToken => LoginStatus.InvalidToken,
            TokenResult.InvalidPassword => LoginStatus.InvalidPassword,
            TokenResult.AccountLocked => LoginStatus.AccountLocked,
            TokenResult.Busy => LoginStatus.Busy,
            TokenResult.Disabled => LoginStatus.Disabled,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };
        // Success closes the token dialog; failures keep it open so the token or password can be
        // entered again.
        if (result == TokenResult.Success)
        {
            _loginScene!.CloseAccountDialog();
        }
        _loginScene!.SetStatus(status);
    }

    // Presents the result of the character query that follows successful login.
    private void ProcessCharacterList(CharacterListMessage message)
    {
        // There are three outcomes. With no selection files, the list is held and the files are
        // requested. While entry is pending on the login scene, the list is held and
        // TryCompleteSelectionEntry decides. Otherwise the list is applied directly.
        if (!ClientBootstrap.SelectionFilesAvailable)
        {
            _pendingCharacterList = message;
            ClientBootstrap.DemandSelectionFiles();
            return;
        }
        if (_selectionEntryPending && _activeScene == SceneKind.Login)
        {
            _pendingCharacterList = message;
            TryCompleteSelectionEntry();
            return;
        }
        // The selection scene is created on first use and reused for later lists.
        _selectScene ??= CreateSelectScene();
        ApplyCharacterList(message);
        // When no entry is pending, the list only refreshes the existing selection scene.
        if (_selectionEntryPending)
        {
            CompleteSelectionEntry();
            return;
        }
    }

    /// <summary>
    /// Fills the selection scene, records diagnostics and, during a resume, may send start-game
    /// again for the earlier character.
    /// </summary>
    private void ApplyCharacterList(CharacterListMessage message)
    {
        // Timestamps are taken before and after SetCharacters, so the diagnostics record how long
        // the list of message.Characters.Count entries took to show.
        long presentStart = Stopwatch.GetTimestamp();
        // During a resume the earlier character id is passed in; otherwise null. The bool is true
        // only for PreserveAspectRatio scaling.
        _selectScene!.SetCharacters(_graphicsDevice!, message.Characters, ClientSize,
            _settings.SceneScaling == SceneScaling.PreserveAspectRatio,
            _resumeSession ? _resumeCharacterId : null);
        _loginPresentationDiagnostics = new LoginPresentationDiagnostics(
            message.Characters.Count, presentStart, Stopwatch.GetTimestamp());
        // A resume that was not in game ends once the list is shown. A resume into game continues
        // only if the character is still listed.
        if (!_resumeSession) return;
        if (!_resumeStartGame)
        {
            StopSessionResume();
            return;
        }
        // A vanished character cannot be retried safely.
        long characterId = _resumeCharacterId
            ?? throw new InvalidOperationException("Game reconnection has no selected character.");
        if (!message.Characters.Any(character => character.Id == characterId))
        {
            StopSessionResume();
            return;
        }
        // Sent with force false. The EnteringGame status is shown only if the send succeeded;
        // otherwise the status is left as it was.
        if (SendStartGame(characterId, false))
            _selectScene.SetStatus(SelectionStatus.EnteringGame);
    }

    // Converts a character-deletion result into visible progress or failure text.
    private void ProcessDeleteCharacterResponse(CharacterDeleteResult result)
    {
        // Three failure results map to their own statuses. Every other result clears the status to
        // None.
        if (result == CharacterDeleteResult.CharacterNotFound)
        {
            _selectScene!.SetStatus(SelectionStatus.CharacterUnavailable);
            return;
        }
        if (result == CharacterDeleteResult.Disabled)
        {
            _selectScene!.SetStatus(SelectionStatus.ActionsDisabled);
            return;
        }
        if (result == CharacterDeleteResult.CharacterInUse)
        {
            _selectScene!.SetStatus(SelectionStatus.CharacterInUse);
            return;
        }
        _selectScene!.SetStatus(SelectionStatus.None);
    }

    // Enters game only when the server accepts the selected character.
    // Any other result keeps the client on select.
    private void ProcessStartGameResponse(StartGameResult result)
    {
        // Cleared first, so every rejection leaves it false; only the acceptance path below sets
        // it again.
        _gameEntryPending = false;
        if (result == StartGameResult.CharacterNotFound)
        {
            _pendingStartCharacterId = null;
            _selectScene!.SetStatus(SelectionStatus.CharacterUnavailable);
            StopSessionResume();
            return;
        }
        if (result == StartGameResult.CharacterInUse)
        {
            // Unlike the other rejections, _pendingStartCharacterId is kept here, and the takeover
            // confirmation opens for that id. A reply with no pending id throws.
            long characterId = _pendingStartCharacterId
                ?? throw new InvalidOperationException("The occupied character response has no pending character.");
            _selectScene!.SetStatus(SelectionStatus.CharacterInUse);
            _selectScene.OpenTakeoverConfirmation(characterId);
            StopSessionResume();
            return;
        }
        if (result == StartGameResult.Disabled)
        {
            _pendingStartCharacterId = null;
            _selectScene!.SetStatus(SelectionStatus.ActionsDisabled);
            StopSessionResume();
            return;
        }
        if (result == StartGameResult.StartPointUnavailable)
        {
            _pendingStartCharacterId = null;
            _selectScene!.SetStatus(SelectionStatus.StartPointUnavailable);
            StopSessionResume();
            return;
        }
        // Keep world rendering dormant until the server reports the game is ready.
        _pendingStartCharacterId = null;
        _gameEntryPending = true;
        _gameScene?.Dispose();
        _gameScene = CreateGameScene(_worldKnowledge, _monsterKnowledge, primary: true);
        _networkClient.SetStage(ConnectionStage.GameLoading);
        _activeScene = SceneKind.GameLoading;
    }

    // A redirected scene receives the supplied knowledge caches; only the primary scene persists layouts.
    private GameScene CreateGameScene(WorldKnowledgeCache worldKnowledge,
        MonsterKnowledgeCache monsterKnowledge, bool primary)
    {
        // Every saved window layout is passed in. Non-primary scenes are built with observation
        // set to true.
        GameScene scene = new(_audioDevice!, _mapTextureCache!, ClientSize,
            InterfaceLanguage.From(_settings.Language),
            _settings.MiniMapLayout, _settings.MainViewLayout, _settings.MonsterTargetLayout,
            _settings.BeltLayout, _settings.MagicBarLayout, _settings.InventoryLayout,
            _settings.EquipmentLayout, _settings.StorageLayout, _settings.ChatOverlayLayout,
            _settings.BestiaryLayout, _settings.MapWindowLayout, _settings.MagicWindowLayout,
            _settings.DoorReentryProtection, _settings.WorldNames, observation: !primary, worldKnowledge,
            monsterKnowledge);
        scene.SetShortcutBindings(_settings.KeyBindings);
        scene.SetMagicBarVisible(_settings.ShowMagicBar);
        // Only the primary scene has its layout, settings, patch notes, rankings and screenshot
        // events wired to this form.
        if (primary)
        {
            scene.MiniMapLayoutChanged += SaveMiniMapLayout;
            scene.MainViewLayoutChanged += SaveMainViewLayout;
            scene.MonsterTargetLayoutChanged += SaveMonsterTargetLayout;
            scene.BeltLayoutChanged += SaveBeltLayout;
            scene.MagicBarLayoutChanged += SaveMagicBarLayout;
            scene.InventoryLayoutChanged += SaveInventoryLayout;
            scene.EquipmentLayoutChanged += SaveEquipmentLayout;
            scene.StorageLayoutChanged += SaveStorageLayout;
            scene.ChatLayoutChanged += SaveChatLayout;
            scene.BestiaryLayoutChanged += SaveBestiaryLayout;
            scene.MapWindowLayoutChanged += SaveMapWindowLayout;
            scene.MagicLayoutChanged += SaveMagicWindowLayout;
            scene.SettingsRequested += OpenSettings;
            scene.PatchNotesRequested += OpenPatchNotes;
            // The lambda captures the scene and reads its Profile when rankings are requested, not
            // when the handler is attached.
            scene.RankingsRequested += () => OpenRankings(scene.Profile);
            scene.ScreenshotRequested += () => _screenshotRequested = true;
        }
        return scene;
    }

    /// <summary>
    /// Each Save*Layout handler follows the same steps: skip if unchanged, replace the settings
    /// record with a with-copy, mirror the value into the settings window, then save to disk.
    /// </summary>
    private void SaveMiniMapLayout(UiWindowLayout layout)
    {
        if (_settings.MiniMapLayout == layout) return; // Dragging reports the same clamped layout each frame.
        _settings = _settings with { MiniMapLayout = layout };
        _settingsWindow!.SetMiniMapLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveMainViewLayout(UiWindowLayout layout)
    {
        if (_settings.MainViewLayout == layout) return;
        _settings = _settings with { MainViewLayout = layout };
        _settingsWindow!.SetMainViewLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveMonsterTargetLayout(UiWindowLayout layout)
    {
        // Unlike the other handlers, this one does not pass the layout to the settings window; it
        // only updates and saves the settings.
        if (_settings.MonsterTargetLayout == layout) return;
        _settings = _settings with { MonsterTargetLayout = layout };
        ClientSettingsStore.Save(_settings);
    }
    private void SaveBeltLayout(UiWindowLayout layout)
    {
        if (_settings.BeltLayout == layout) return;
        _settings = _settings with { BeltLayout = layout };
        _settingsWindow!.SetBeltLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveMagicBarLayout(UiWindowLayout layout)
    {
        if (_settings.MagicBarLayout == layout) return;
        _settings = _settings with { MagicBarLayout = layout };
        _settingsWindow!.SetMagicBarLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveInventoryLayout(UiWindowLayout layout)
    {
        if (_settings.InventoryLayout == layout) return;
        _settings = _settings with { InventoryLayout = layout };
        _settingsWindow!.SetInventoryLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveEquipmentLayout(UiWindowLayout layout)
    {
        if (_settings.EquipmentLayout == layout) return;
        _settings = _settings with { EquipmentLayout = layout };
        _settingsWindow!.SetEquipmentLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveStorageLayout(UiWindowLayout layout)
    {
        if (_settings.StorageLayout == layout) return;
        _settings = _settings with { StorageLayout = layout };
        _settingsWindow!.SetStorageLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveChatLayout(UiWindowLayout layout)
    {
        if (_settings.ChatOverlayLayout == layout) return;
        _settings = _settings with { ChatOverlayLayout = layout };
        _settingsWindow!.SetChatLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveBestiaryLayout(UiWindowLayout layout)
    {
        if (_settings.BestiaryLayout == layout) return;
        _settings = _settings with { BestiaryLayout = layout };
        _settingsWindow!.SetBestiaryLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveMapWindowLayout(UiWindowLayout layout)
    {
        if (_settings.MapWindowLayout == layout) return;
        _settings = _settings with { MapWindowLayout = layout };
        _settingsWindow!.SetMapWindowLayout(layout);
        ClientSettingsStore.Save(_settings);
    }
    private void SaveMagicWindowLayout(UiWindowLayout layout)
    {
        if (_settings.MagicWindowLayout == layout) return;
        _settings = _settings with { MagicWindowLayout = layout };
        _settingsWindow!.SetMagicWindowLayout(layout);
        ClientSettingsStore.Save(_settings);
    }

    // Returns the expected map path when that file is not installed, or null
    // when no map file is missing.
    private string? GetMissingGameReadyMap(GameReadyMessage message, WorldKnowledgeCache? worldKnowledge = null)
    {
        // A map id of 0 means there is no map file to check, so nothing is reported missing.
        if (message.MapId == 0) return null;
        // A redirected scene can pass its own cache; otherwise the primary _worldKnowledge gives
        // the profile and file name that make up the path.
        AccountMapHistory history = (worldKnowledge ?? _worldKnowledge).GetHistory(message.MapId);
        string path = MapAssetPaths.GetMapPath(ClientAssetPaths.DataDirectory,
            history.Profile, history.FileName);
        return File.Exists(path) ? null : path;
    }

    // The server names the real map asset and entry point before entering play;
    // keep gameplay hidden until the selected presentation is fully resident.
    private void ProcessGameReady(GameReadyMessage message)
    {
        // The stage and scene are set before the file check, so the loading view shows while a
        // missing map is fetched.
        _networkClient.SetStage(ConnectionStage.GameLoading);
        _activeScene = SceneKind.GameLoading;
        if (GetMissingGameReadyMap(message) is { } expectedMap)
        {
            // Request the missing map and finish loading once it arrives.
            PatchClient.Demand(expectedMap);
            _pendingGameReady = message;
            return;
        }
        // Uses the same rule as GetMissingGameReadyMap: map 0 gives no history, and other ids are
        // looked up in the primary cache.
        AccountMapHistory? history = message.MapId == 0 ? null : _worldKnowledge.GetHistory(message.MapId);
        try
        {
            // If Load fails, the scene is disposed and the client returns to selection, with
            // _gameEntryPending and _gameEntryFailed both true. An InvalidDataException is wrapped
            // in an InvalidOperationException; any other exception is rethrown unchanged.
            _gameScene!.Load(_graphicsDevice!, message, history);
        }
        catch (Exception exception)
        {
            // A presentation decode failure must not leave an undisposed scene.
            // Return to selection and leave a retryable state.
            _gameScene?.Dispose();
            _gameScene = null;
            _selectScene!.SetStatus(SelectionStatus.None);
            _activeScene = SceneKind.Select;
            _gameEntryPending = true;
            _gameEntryFailed = true;
            if (exception is InvalidDataException)
            {
                throw new InvalidOperationException("The local game presentation could not be loaded.", exception);
            }
            throw;
        }
        // The confirmation carries back the server's LoadId. If the send fails, the failure is
        // logged and the client stays in GameLoading, with entry flags unchanged.
        GameLoadedMessage confirmation = new(message.LoadId);
        if (!_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GameLoaded, confirmation.Write)))
        {
            LogSendFailure("GameLoaded");
            return;
        }
        // Only after the confirmation is sent is the selection scene hidden, both entry flags
        // cleared and the stage switched to Game.
        _selectScene!.SetStatus(SelectionStatus.None);
        _selectScene.Hide();
        _gameEntryPending = false;
        _gameEntryFailed = false;
        _networkClient.SetStage(ConnectionStage.Game);
        _activeScene = SceneKind.Game;
        // A resumed session stays active while it waits for group state; a normal entry ends any
        // resume bookkeeping here.
        if (_resumeSession)
        {
            _resumeAwaitingGroup = true;
        }
        else
        {
            StopSessionResume();
        }
    }

    // Releases the selected character and returns through an owned logout state.
    private void ProcessGameLogoutResponse()
    {
        // When closing was requested, _closingFinal is set before Close. The logout flag and the
        // stage are then left as they are.
        if (_closeAfterLogout)
        {
            _closingFinal = true;
            Close();
            return;
        }
        _gameLogoutPending = false;
        // Otherwise the stage goes back to character selection before the selection scene is
        // restored.
        _networkClient.SetStage(ConnectionStage.CharacterSelection);
        ReturnToCharacterSelection();
    }

    /// <summary>
    /// Resets every resume field and the recovery attempt count, and cancels the reconnect
    /// countdown. A nonzero _recoveryMessageId means a recovery message is shown; it is
    /// acknowledged, then the id is reset to 0.
    /// </summary>
    private void StopSessionResume()
    {
        _resumeSession = false;
        _resumeStartGame = false;
        _resumeCharacterId = null;
        _resumeAutoPlay = null;
        _resumeAwaitingGroup = false;
        _recoveryAttempts = 0;
        _reconnectCountdown = null;
        if (_recoveryMessageId != 0) _messageBox!.Acknowledge(_recoveryMessageId, CurrentViewport);
        _recoveryMessageId = 0;
    }

    // Keeps dialog callbacks free of network details and shared encoding code.
    private bool SendSelectedCharacter(NetworkMessageId messageId)
    {
        // Returns false when there is no selection scene or no selected character; otherwise
        // returns the result of SendCharacter.
        SelectionCharacter? character = _selectScene?.SelectedCharacter;
        return character is not null && SendCharacter(messageId, character.Id);
    }

    private bool SendSelectedStartGame(bool force)
    {
        // Same guard as SendSelectedCharacter; force is passed through, for example true after a
        // takeover confirmation.
        SelectionCharacter? character = _selectScene?.SelectedCharacter;
        return character is not null && SendStartGame(character.Id, force);
    }

}
