/*
 * Routes network traffic between the connection and the client's scenes: each frame it drains
 * queued transport events, answers a new connection with the client hello, and passes every server
 * frame to a handler picked by message id once the registry has allowed that id in the current
 * connection stage. Account commands wait in _pendingAuthentication until the handshake marks the
 * connection ready, and then go out one at a time. Frames of the current connection set the
 * disconnect reason, status and message fields, and ProcessTransportDisconnected reads and clears
 * them when the socket closes. That step also decides whether to resume the same character,
 * reconnect, or show the login screen.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Upper bound on events handled in one call of ProcessNetwork. A batch that reaches it is
        /// reported to diagnostics as cut short by count rather than by time.
        /// </summary>
        private const int MaximumNetworkEventsPerFrame = 64;

        /// <summary>
        /// Drains the connection's events in bounded batches: at most 64 events or about 5 ms of
        /// work (Frequency / 200) per frame, so a burst of frames spreads over several frames
        /// instead of stalling one. Frames stay queued while a parked GameReady waits for its map.
        /// </summary>
        private void ProcessNetwork()
        {
            // One timestamp both starts the time budget and goes into the batch record, so the
            // reported duration and the budget are measured from the same point.
            var startedAt = Stopwatch.GetTimestamp();
            // The budget is a fifth of a hundredth of the tick rate. With a Frequency of
            // 10,000,000 ticks per second the deadline is 50,000 ticks, or 5 ms, after startedAt.
            var deadline = startedAt + Stopwatch.Frequency / 200;
            // The queue length before the batch is kept only for the diagnostics record, so the
            // record can show how much of the backlog this frame cleared.
            var queuedBefore = _networkClient.QueuedEventCount;
            var processed = 0;
            // The count and time checks come before TryDequeue, and && stops at the first false
            // one. Once the budget is spent, no event is taken off the queue, so none is lost
            // between frames. When a GameReady is parked, frames are deferred and stay queued.
            while (processed < MaximumNetworkEventsPerFrame
                && Stopwatch.GetTimestamp() < deadline
                && _networkClient.TryDequeue(out var networkEvent, deferFrames: _pendingGameReady is not null))
            {
                // The counter goes up before dispatch, so an event whose handler throws is still
                // counted against the limit of 64.
                processed++;
                switch (networkEvent)
                {
                    // Each new transport starts from empty knowledge caches, so revisions restart
                    // at 1, and the hello is the first frame of the handshake.
                    case TransportConnected:
                        _worldKnowledge.Reset();
                        _monsterKnowledge.Reset();
                        _networkClient.SetStage(ConnectionStage.Handshake);
                        // The hello carries the client's protocol version, its core version and
                        // the content language taken from the current settings. The server answers
                        // with ServerHello or UpdateRequired.
                        var hello = new ClientHelloMessage(NetworkProtocol.Version, NetworkProtocol.CoreVersion, ToContentLanguage(_settings.Language));
                        // A failed send is only logged. The stage is already Handshake, so no
                        // other message is accepted until a hello reply arrives or the connection
                        // drops.
                        if (!_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ClientHello, hello.Write))) LogSendFailure("client hello");
                        break;
                    case ServerFrameReceived received:
                        // One dispatch timestamp is shared by both diagnostics records and
                        // ProcessServerFrame, so every latency measured for this frame uses the
                        // same instant.
                        var dispatchedAt = Stopwatch.GetTimestamp();
                        _networkClient.RecordLoginFrameDispatched(received.Frame.MessageId, received.ReceivedAt, dispatchedAt);
                        // The size recorded is the payload length plus a fixed 6. For example, a
                        // frame with a 10-byte payload is recorded as 16.
                        _networkDiagnostics.RecordInboundDispatched(
                            received.Generation,
                            received.PacketNumber,
                            received.Frame.MessageId,
                            6 + received.Frame.Payload.Length,
                            _networkClient.Stage,
                            received.ReceivedAt,
                            dispatchedAt,
                            _networkClient.QueuedEventCount);
                        // Only InvalidDataException is caught here. Any other exception from a
                        // handler, such as an OverflowException from the checked ranking refresh,
                        // leaves ProcessNetwork.
                        try
                        {
                            ProcessServerFrame(received.PacketNumber, received.Frame, received.ReceivedAt, dispatchedAt);
                        }
                        catch (System.IO.InvalidDataException exception)
                        {
                            // A frame that breaks the protocol ends the connection; the disconnect
                            // event that follows runs the usual recovery.
                            ReportRecoverableError(exception, $"Processing the server message {received.Frame.MessageId}.");
                            // Passing discardPendingEvents: true drops the frames already queued
                            // behind the bad one, so nothing else from the broken connection is
                            // dispatched.
                            _networkClient.Disconnect(discardPendingEvents: true);
                        }
                        break;
                    case TransportDisconnected disconnected:
                        ProcessTransportDisconnected(disconnected);
                        break;
                    default:
                        // The queue only ever holds the three event kinds above. Any other event
                        // type throws, and that exception is not caught in this loop.
                        throw new ArgumentOutOfRangeException(nameof(networkEvent));
                }
            }
            var completedAt = Stopwatch.GetTimestamp();
            // The last two flags record why the batch ended: true when the count limit of 64 was
            // hit, and true when the clock reached the deadline. Both can be true at once. Both
            // are false when the queue simply ran empty, or when TryDequeue held frames back for a
            // parked GameReady.
            _networkDiagnostics.RecordDispatchBatch(
                startedAt,
                completedAt,
                queuedBefore,
                processed,
                _networkClient.QueuedEventCount,
                processed >= MaximumNetworkEventsPerFrame,
                completedAt >= deadline);
        }

        /// <summary>
        /// Ends the session state of a closed connection and decides what comes next: a connection
        /// lost in the world resumes the same character after a countdown, a logout reconnects at
        /// once, and anything else shows its status and retries with back-off. The disconnect
        /// fields set by the frames of this connection are read once and cleared.
        /// </summary>
        private void ProcessTransportDisconnected(TransportDisconnected disconnected)
        {
            // Each disconnect field is copied before being cleared below. The fields describe only
            // the connection that just closed, and the next connection must start with them empty.
            var reconnect = _reconnectAfterDisconnect;
            var reason = _serverDisconnectReason;
            var serverMessage = _serverDisconnectMessage;
            // SignedInElsewhere wins over any status set earlier. Otherwise the status comes from
            // the frames, such as UpdateRequired from a version mismatch or CharacterDisabled from
            // a Disconnect frame. A socket that closed with no explaining frame gets
            // ConnectionFailed.
            var status = reason == DisconnectReason.SignedInElsewhere
                ? LoginStatus.SignedInElsewhere
                : _disconnectStatus ?? LoginStatus.ConnectionFailed;
            _disconnectStatus = null;
            _serverDisconnectMessage = null;
            _serverDisconnectReason = null;
            _reconnectAfterDisconnect = false;

            // Only a loss the server did not explain, or one of the unexpected reasons, resumes
            // the character; a logout, a close or a deliberate server decision does not.
            var resumeNow = !_resumeSession && _activeScene == SceneKind.Game && !_gameLogoutPending
                && !_closeAfterLogout && !_recoveryCancelled && _connectionRetryEnabled
                && (reason is null or DisconnectReason.Timeout or DisconnectReason.ServerShutdown or DisconnectReason.ConnectionLimitExceeded)
                && _gameScene?.CharacterId is not null;
            // The check !_resumeSession in resumeNow means only the first loss starts a resume. A
            // second loss during a resume that is already running does not capture the character
            // again.
            if (resumeNow)
            {
                // Setting Login as the pending command makes the ServerHello handler send the
                // login by itself once the next handshake succeeds. _resumeCharacterId and
                // _resumeStartGame keep the character to re-enter afterwards.
                _resumeSession = true;
                _resumeStartGame = true;
                _resumeCharacterId = _gameScene!.CharacterId;
                // The auto-play state is captured now, while the old game scene still holds it.
                // The GroupAllowState handler restores it once the resumed session reaches that
                // frame.
                _resumeAutoPlay = _gameScene.CaptureAutoPlayRecovery();
                _pendingAuthentication = PendingAuthentication.Login;
            }

            // All per-connection flags go back to their defaults, so a command or game entry left
            // in flight on the old socket cannot block the next connection.
            _networkReady = false;
            _authenticationPending = false;
            _gameEntryPending = false;
            _gameEntryFailed = false;
            _gameLogoutPending = false;
            _pendingStartCharacterId = null;
            _networkClient.CancelLoginDiagnostics();
            // A browser sign-in still waiting for its result is cancelled, because the connection
            // it expected the answer on is gone.
            if (_browserSignInPending) CancelProviderLogin();
            // Login stays disabled until the next ServerHello enables it again.
            _loginScene.SetLoginAvailable(false);
            if (_activeScene != SceneKind.Login) ReturnToLogin();
            // The status is set after ReturnToLogin, so the login scene shows the status of this
            // disconnect.
            _loginScene.SetStatus(status);

            // A recovery the player cancelled while the socket was still open reconnects only now
            // that it has stopped, after the same 3 seconds CancelRecovery uses.
            if (_recoveryCancelled)
            {
                // Without _connectAfterRecoveryCancel, the method returns with retries left as
                // they were, and nothing schedules a new attempt.
                if (_connectAfterRecoveryCancel)
                {
                    _recoveryCancelled = false;
                    _connectionRetryEnabled = true;
                    // The next attempt is due 3 seconds of ticks after now. With a Frequency of
                    // 10,000,000 that is 30,000,000 ticks.
                    _nextConnectionAttempt = Stopwatch.GetTimestamp() + 3 * Stopwatch.Frequency;
                }
                return;
            }

            // A resume shows the countdown either when it has just begun (resumeNow) or when the
            // server explained the loss. A resume that was already running and is lost again with
            // no server message falls through to the normal path below.
            if (_resumeSession && (resumeNow || serverMessage is not null))
            {
                // A server message is shown as it is. Otherwise the fixed text is used, with the
                // transport error appended after a blank line when one exists. For example, an
                // error "reset by peer" produces the lost-connection text, a blank line, then
                // "reset by peer".
                BeginReconnectCountdown(serverMessage ?? (string.IsNullOrWhiteSpace(disconnected.Error)
                    ? "The connection to the server was lost."
                    : $"The connection to the server was lost.\n\n{disconnected.Error}"));
                return;
            }

            // The server's explanation is shown in a dialog before the normal reconnect or retry
            // path runs.
            if (serverMessage is not null) ShowMessage("Disconnected", serverMessage, false);
            // The reconnect flag was captured at the start, before it was cleared, so a logout
            // still reconnects at once here.
            ContinueAfterDisconnect(reconnect, retry: true);
        }

        /// <summary>
        /// Turns the pending account command into its request. It is sent only on a ready
        /// connection with nothing else in flight; a failed send keeps it pending for a retry.
        /// </summary>
        private void SendPendingAuthentication()
        {
            // The is-not pattern both checks for null and binds the command's value. A call made
            // before ServerHello, or while another request awaits its response, therefore leaves
            // the command in place.
            if (_pendingAuthentication is not { } authentication || !_networkReady || _authenticationPending) return;
            // Each command becomes a frame from the values in the login scene at the moment of
            // sending, not at the moment the command was queued. An edit made while waiting for
            // the handshake is therefore included.
            var frame = authentication switch
            {
                // A saved or browser sign-in carries its token instead of a password.
                PendingAuthentication.Login => _externalCredential is { } credential
                    ? ProtocolFrame.Encode(NetworkMessageId.SavedLoginRequest, new SavedLoginRequestMessage(credential.Token).Write)
                    : ProtocolFrame.Encode(NetworkMessageId.LoginRequest, new LoginRequestMessage(_loginScene.Account, _loginScene.Password).Write),
                PendingAuthentication.ExternalLogin => ProtocolFrame.Encode(NetworkMessageId.ExternalLoginRequest,
                    new ExternalLoginRequestMessage(_externalProvider, BrowserCallbackUri()).Write),
                PendingAuthentication.CreateAccount => ProtocolFrame.Encode(NetworkMessageId.CreateAccountRequest,
                    new CreateAccountRequestMessage(_loginScene.AccountCreationAccount, _loginScene.AccountCreationPassword).Write),
                // The change-password dialog holds email, current, new and confirmation; the
                // confirmation was already compared with the new password.
                PendingAuthentication.ChangePassword => ProtocolFrame.Encode(NetworkMessageId.ChangePasswordRequest,
                    new ChangePasswordRequestMessage(_loginScene.AccountDialogValue(0), _loginScene.AccountDialogValue(1), _loginScene.AccountDialogValue(2)).Write),
                PendingAuthentication.RequestPasswordReset => ProtocolFrame.Encode(NetworkMessageId.RequestPasswordResetRequest,
                    new EmailRequestMessage(_loginScene.AccountDialogValue(0)).Write),
                PendingAuthentication.ResetPassword => ProtocolFrame.Encode(NetworkMessageId.ResetPasswordRequest,
                    new ResetPasswordRequestMessage(_loginScene.AccountDialogValue(0), _loginScene.AccountDialogValue(1)).Write),
                PendingAuthentication.VerifyAccount => ProtocolFrame.Encode(NetworkMessageId.VerifyAccountRequest,
                    new TokenRequestMessage(_loginScene.AccountDialogValue(0)).Write),
                PendingAuthentication.RequestVerification => ProtocolFrame.Encode(NetworkMessageId.RequestVerificationRequest,
                    new EmailRequestMessage(_loginScene.AccountDialogValue(0)).Write),
                _ => throw new ArgumentOutOfRangeException(nameof(authentication))
            };
            // After a failed send nothing below runs. The command stays pending and the status
            // does not change to Authenticating.
            if (!_networkClient.Send(frame))
            {
                LogSendFailure("account request");
                return;
            }
            // The in-flight flag is set before the pending command is cleared. Together they make
            // any further call return early until the flag is reset.
            _authenticationPending = true;
            _pendingAuthentication = null;
            _loginScene.SetStatus(LoginStatus.Authenticating);
            // Only the login command starts login diagnostics, using the encoded frame's length as
            // the request size.
            if (authentication == PendingAuthentication.Login) _networkClient.BeginLoginDiagnostics(frame.Length);
        }

        /// <summary>
        /// Validates the frame against its registered stages, then decodes the payload with the
        /// message type for that id and passes it to its handler. Any InvalidDataException thrown
        /// here or by a Read call ends the connection in ProcessNetwork.
        /// </summary>
        private void ProcessServerFrame(long packetNumber, InboundFrame frame, long receivedAt, long dispatchedAt)
        {
            // The registry lists, for each message id, the connection stages in which the server
            // may send it.
            MessageDescriptor directions = ProtocolMessageRegistry.Get(frame.MessageId);
            // A message outside its permitted stage is a protocol violation, not something to
            // ignore. For example, a world message arriving while the connection is still
            // in the Login stage throws here instead of touching a game scene that may not exist yet.
            if (!directions.Allows(_networkClient.Stage)) throw new System.IO.InvalidDataException("The server message is invalid for the current connection stage.");
            // After a failed game entry, every frame except Disconnect is dropped without being
            // handled. This check comes after the stage check, so a frame in the wrong stage still
            // ends the connection.
            if (_gameEntryFailed && frame.MessageId != NetworkMessageId.Disconnect) return;
            switch (frame.MessageId)
            {
                case NetworkMessageId.ClientIncidentReceipt:
                    // A receipt from the server is passed to the incident store, matching it with
                    // an incident report the client sent earlier.
                    _incidents.Acknowledge(ClientIncidentReceiptMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ServerHello:
                    ServerHelloMessage serverHello = ServerHelloMessage.Read(frame.Payload);
                    // The client accepts exactly protocol version 291. Any other value, older or
                    // newer, is treated as needing a client update, and the connection stays in
                    // its Handshake stage.
                    if (serverHello.ProtocolVersion != 291)
                    {
                        _disconnectStatus = LoginStatus.UpdateRequired;
                        // This path passes false, unlike the protocol-error path in
                        // ProcessNetwork. The status UpdateRequired set above is what the
                        // disconnect step later shows.
                        _networkClient.Disconnect(false);
                        break;
                    }
                    // The stage moves to Login before the ready flag is set, so
                    // SendPendingAuthentication sees both a ready connection and the Login stage.
                    _networkClient.SetStage(ConnectionStage.Login);
                    _networkReady = true;
                    // A successful handshake turns automatic retries back on.
                    _connectionRetryEnabled = true;
                    _loginScene.SetLoginAvailable(true);
                    _loginScene.SetStatus(LoginStatus.None);
                    // Credentials entered before the handshake finished are held until now and
                    // sent only after the stage is Login.
                    if (_pendingAuthentication != null) SendPendingAuthentication();
                    break;
                case NetworkMessageId.UpdateRequired:
                    UpdateRequiredMessage.Read(frame.Payload);
                    // The status is set first, so it is in place on both branches below: the one
                    // that gives up and the one that waits for a patch.
                    _disconnectStatus = LoginStatus.UpdateRequired;
                    // Recovery is abandoned when the patcher is inactive or program updates have
                    // been stopped. In that case this frame does not disconnect.
                    if (!Patching.PatchClient.Active || _programUpdatesStopped)
                    {
                        CancelRecovery("A client update is required, but automatic patching is unavailable. Restart with patching enabled.");
                        break;
                    }
                    // The manifest is refreshed and retries are enabled before disconnecting, so
                    // the reconnect after the socket closes can find the required update.
                    Patching.PatchClient.RefreshManifest();
                    _connectionRetryEnabled = true;
                    RecoveryStatus("Checking for the required client update...");
                    _networkClient.Disconnect(false);
                    break;
                case NetworkMessageId.LoginResponse:
                    ProcessLoginResponse(LoginResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.ExternalLoginResponse:
                    ProcessExternalLoginResponse(ExternalLoginResponseMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.SavedLogin:
                    ReceiveSavedLogin(SavedLoginMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.SavedLoginRevoked:
                    // The sign-out frame must carry no payload. Any bytes make it a protocol
                    // error, which ends the connection and discards the queued frames.
                    if (frame.Payload.Length != 0) throw new System.IO.InvalidDataException("Unexpected sign-out payload.");
                    // A revoked saved login simply closes the connection. The disconnect step then
                    // shows the login screen with whatever status is set.
                    _networkClient.Disconnect(false);
                    break;
                case NetworkMessageId.CreateAccountResponse:
                    ProcessCreateAccountResponse(CreateAccountResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.ChangePasswordResponse:
                    ProcessChangePasswordResponse(ChangePasswordResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.RequestPasswordResetResponse:
                    // The flag tells ProcessEmailResponse which request is being answered: false
                    // for a password reset here, true for a verification request below.
                    ProcessEmailResponse(EmailRequestResponseMessage.Read(frame.Payload).Result, false);
                    break;
                case NetworkMessageId.ResetPasswordResponse:
                    // The same flag rule holds for ProcessTokenResponse: false answers a password
                    // reset, true answers an account verification.
                    ProcessTokenResponse(TokenResponseMessage.Read(frame.Payload).Result, false);
                    break;
                case NetworkMessageId.RequestVerificationResponse:
                    ProcessEmailResponse(EmailRequestResponseMessage.Read(frame.Payload).Result, true);
                    break;
                case NetworkMessageId.VerifyAccountResponse:
                    ProcessTokenResponse(TokenResponseMessage.Read(frame.Payload).Result, true);
                    break;
                case NetworkMessageId.CharacterList:
                    ProcessCharacterList(CharacterListMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PvpLogPage:
                    _gameScene.Apply(PvpLogPageMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.RankingPage:
                    RankingPageMessage rankings = RankingPageMessage.Read(frame.Payload);
                    _rankingWindow.Apply(rankings);
                    // The refresh delay in seconds is turned into ticks. With RefreshSeconds 30
                    // and a Frequency of 10,000,000 the next refresh is due 300,000,000 ticks from
                    // now. The checked multiplication throws OverflowException instead of wrapping
                    // to an earlier time.
                    _nextRankingRefresh = Stopwatch.GetTimestamp() + checked(rankings.RefreshSeconds * Stopwatch.Frequency);
                    break;
                case NetworkMessageId.ObservableState:
                    ObservableStateMessage observableState = ObservableStateMessage.Read(frame.Payload);
                    _rankingWindow.Apply(observableState);
                    break;
                case NetworkMessageId.WorldKnowledgeBegin:
                    // World knowledge arrives as a begin frame, any number of batch and chunk
                    // frames, and a ready frame. Each frame is applied to _worldKnowledge as it
                    // arrives.
                    _worldKnowledge.Begin(WorldKnowledgeBeginMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldMapHistoryBatch:
                    _worldKnowledge.Apply(WorldMapHistoryBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldPortalRemovalBatch:
                    _worldKnowledge.Apply(WorldPortalRemovalBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldPortalChunk:
                    _worldKnowledge.Apply(WorldPortalChunkMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldNpcPlacementBatch:
                    _worldKnowledge.Apply(WorldNpcPlacementBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldMapMonsterBatch:
                    _worldKnowledge.Apply(WorldMapMonsterBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.WorldKnowledgeReady:
                    // The ?. lets the world knowledge become complete before any game scene
                    // exists. The data still stays in _worldKnowledge, and the scene receives it
                    // only when one is present.
                    _worldKnowledge.Complete(WorldKnowledgeReadyMessage.Read(frame.Payload));
                    _gameScene?.ApplyWorldKnowledge(_worldKnowledge);
                    break;
                case NetworkMessageId.MonsterKnowledgeBegin:
                    // Monster knowledge follows the same begin, batch and ready order as world
                    // knowledge, in its own _monsterKnowledge store.
                    _monsterKnowledge.Begin(MonsterKnowledgeBeginMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterDefinitionBatch:
                    _monsterKnowledge.Apply(MonsterDefinitionBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.AccountBestiaryBatch:
                    _monsterKnowledge.Apply(AccountBestiaryBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterKnowledgeReady:
                    // As with world knowledge, the completed store is handed on only if a game
                    // scene already exists.
                    _monsterKnowledge.Complete(MonsterKnowledgeReadyMessage.Read(frame.Payload));
                    _gameScene?.ApplyMonsterKnowledge(_monsterKnowledge);
                    break;
                case NetworkMessageId.CreateCharacterResponse:
                    ProcessCreateCharacterResponse(CreateCharacterResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.DeleteCharacterResponse:
                    ProcessDeleteCharacterResponse(DeleteCharacterResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.StartGameResponse:
                    // Only the result code is passed on; the response carries nothing else that
                    // this handler reads.
                    ProcessStartGameResponse(StartGameResponseMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.GameReady:
                    GameReadyMessage gameReady = GameReadyMessage.Read(frame.Payload);
                    // The object id, map and position are logged before ProcessGameReady runs, so
                    // the record is kept even if entering the game then fails.
                    _networkDiagnostics.RecordGameplayEvent($"GameReady object={gameReady.ObjectId} map={gameReady.MapId} x={gameReady.X} y={gameReady.Y}", false);
                    ProcessGameReady(gameReady);
                    break;
                case NetworkMessageId.GameLogoutResponse:
                    GameLogoutMessage.Read(frame.Payload);
                    ProcessGameLogoutResponse();
                    break;
                case NetworkMessageId.InventorySnapshot:
                    // From here on, each frame is parsed into its own message type and passed to
                    // the GameScene.Apply overload that the compiler picks for that type.
                    _gameScene.Apply(InventorySnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.BeltShortcutSnapshot:
                    _gameScene.Apply(BeltShortcutSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ItemDefinitionBatch:
                    _gameScene.Apply(ItemDefinitionBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ItemFilterState:
                    _gameScene.Apply(ItemFilterStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.QuickBuyTargetsSnapshot:
                    _gameScene.Apply(QuickBuyTargetsSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MountState:
                    _gameScene.Apply(MountStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MountPurchaseResult:
                    // For the mount purchase, upgrade and equip frames, only the Result field is
                    // applied, while the toggle frame below is applied whole.
                    _gameScene.Apply(MountPurchaseResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.MountUpgradeResult:
                    _gameScene.Apply(MountUpgradeResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.MountEquipResult:
                    _gameScene.Apply(MountEquipResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.MountToggleResult:
                    _gameScene.Apply(MountToggleResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerMountChanged:
                    _gameScene.Apply(PlayerMountChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerRankingChanged:
                    _gameScene.Apply(PlayerRankingChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.CompanionState:
                    _gameScene.Apply(CompanionStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.CompanionUnlockResult:
                    _gameScene.Apply(CompanionUnlockResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.CompanionSelectResult:
                    _gameScene.Apply(CompanionSelectResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.CompanionAdoptResult:
                    _gameScene.Apply(CompanionAdoptResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.CompanionAppearanceResult:
                    _gameScene.Apply(CompanionAppearanceResultMessage.Read(frame.Payload).Result);
                    break;
                case NetworkMessageId.CompanionRerollState:
                    CompanionRerollStateMessage rerollState = CompanionRerollStateMessage.Read(frame.Payload);
                    // The reroll state is applied to the scene before any sound plays. Only the
                    // Accepted and Discarded outcomes play a sound; every other outcome is silent.
                    _gameScene.Apply(rerollState);
                    if (rerollState.Outcome == CompanionRerollOutcome.Accepted)
                        _audioDevice.PlaySystemSound(_rerollAcceptedSound);
                    else if (rerollState.Outcome == CompanionRerollOutcome.Discarded)
                        _audioDevice.PlaySystemSound(_rerollDiscardedSound);
                    break;
                case NetworkMessageId.MagicState:
                    _gameScene.Apply(MagicStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.LearnedMagicChanged:
                    _gameScene.Apply(LearnedMagicChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ItemMoveResult:
                    _gameScene.Apply(ItemMoveResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ItemDropResult:
                    _gameScene.Apply(ItemDropResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ItemUseResult:
                    ItemUseResultMessage itemUse = ItemUseResultMessage.Read(frame.Payload);
                    // The use result and its cooldown type and remaining milliseconds are logged
                    // before the scene applies the result.
                    _networkDiagnostics.RecordGameplayEvent($"ItemUseResult result={itemUse.Result} cooldown={itemUse.CooldownType} remainingMs={itemUse.CooldownRemainingMilliseconds}", false);
                    _gameScene.Apply(itemUse);
                    break;
                case NetworkMessageId.AutoPotionSettingsSnapshot:
                    _gameScene.Apply(AutoPotionSettingsSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.AutoReturnSettingsSnapshot:
                    _gameScene.Apply(AutoReturnSettingsSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.AutoTownSettingsSnapshot:
                    _gameScene.Apply(AutoTownSettingsSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterTargetPreferencesSnapshot:
                    _gameScene.Apply(MonsterTargetPreferencesSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.BeltShortcutConfigureResult:
                    _gameScene.Apply(BeltShortcutConfigureResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.FloorItemPickupResult:
                    _gameScene.Apply(FloorItemPickupResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerAppearance:
                    _gameScene.Apply(PlayerAppearanceMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ChatReceived:
                    _gameScene.Apply(ChatReceivedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketList:
                    // Ticket frames cover the list, one ticket's detail, submission and archive
                    // results, updates, removals and support-log replies. Each goes to its own
                    // Apply overload.
                    _gameScene.Apply(TicketListMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketDetail:
                    _gameScene.Apply(TicketDetailMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketSubmitResult:
                    _gameScene.Apply(TicketSubmitResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketLogArchiveResult:
                    _gameScene.Apply(TicketLogArchiveResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketUpdated:
                    _gameScene.Apply(TicketUpdatedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketRemoved:
                    _gameScene.Apply(TicketRemovedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketSupportLogDecisionResult:
                    _gameScene.Apply(TicketSupportLogDecisionResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TicketSupportLogContent:
                    _gameScene.Apply(TicketSupportLogContentMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildCreateResult:
                    // Guild frames follow the same pattern: the scene receives the full state, a
                    // cleared state, or a change to one member, the notice, settings or storage.
                    _gameScene.Apply(GuildCreateResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildState:
                    _gameScene.Apply(GuildStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildStateCleared:
                    _gameScene.Apply(GuildStateClearedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildInviteReceived:
                    _gameScene.Apply(GuildInviteReceivedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildNoticeChanged:
                    _gameScene.Apply(GuildNoticeChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildMemberUpdated:
                    _gameScene.Apply(GuildMemberUpdatedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildSettingsState:
                    _gameScene.Apply(GuildSettingsStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildStorageState:
                    _gameScene.Apply(GuildStorageStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GuildMemberRemoved:
                    _gameScene.Apply(GuildMemberRemovedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupAllowState:
                    _gameScene.Apply(GroupAllowStateMessage.Read(frame.Payload));
                    // During a session resume, this frame ends the resume. The group allow state
                    // is applied first, then the auto-play state captured at disconnect is
                    // restored when one was captured, and then the resume is stopped.
                    if (_resumeAwaitingGroup)
                    {
                        AutoPlayRecovery recovery = _resumeAutoPlay;
                        if (recovery != null) _gameScene.RestoreAutoPlayRecovery(recovery);
                        StopSessionResume();
                    }
                    break;
                case NetworkMessageId.GroupState:
                    // Group frames mirror the guild frames: full state, cleared state, invites,
                    // and per-member updates, removals and locations.
                    _gameScene.Apply(GroupStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupStateCleared:
                    _gameScene.Apply(GroupStateClearedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupInviteReceived:
                    _gameScene.Apply(GroupInviteReceivedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupMemberUpdated:
                    _gameScene.Apply(GroupMemberUpdatedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupMemberRemoved:
                    _gameScene.Apply(GroupMemberRemovedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GroupMemberLocation:
                    _gameScene.Apply(GroupMemberLocationMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TradeAllowState:
                    // Trade frames carry the allow setting, incoming invites, the current trade
                    // window state, and its closing.
                    _gameScene.Apply(TradeAllowStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TradeInviteReceived:
                    _gameScene.Apply(TradeInviteReceivedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TradeState:
                    _gameScene.Apply(TradeStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TradeClosed:
                    _gameScene.Apply(TradeClosedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.SafeZoneAccess:
                    _gameScene.Apply(SafeZoneAccessMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.SafeZoneGeometry:
                    _gameScene.Apply(SafeZoneGeometryMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MarketplaceAccountState:
                    // Marketplace and store frames cover account state, store state, search
                    // results, listing changes and history, each applied separately.
                    _gameScene.Apply(MarketplaceAccountStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GameStoreState:
                    _gameScene.Apply(GameStoreStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MarketplaceSearchResult:
                    _gameScene.Apply(MarketplaceSearchResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MarketplaceMutationResult:
                    _gameScene.Apply(MarketplaceMutationResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MarketplaceHistoryResult:
                    _gameScene.Apply(MarketplaceHistoryResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MailboxSummary:
                    // Mail frames give a summary, a page of the mailbox, single changes and
                    // operation results.
                    _gameScene.Apply(MailboxSummaryMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MailboxPage:
                    _gameScene.Apply(MailboxPageMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MailChanged:
                    _gameScene.Apply(MailChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MailOperationResult:
                    _gameScene.Apply(MailOperationResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ContentLanguageChanged:
                    ContentLanguageMessage.Read(frame.Payload);
                    break;
                case NetworkMessageId.MovementResult:
                    MovementResultMessage movementResult = MovementResultMessage.Read(frame.Payload);
                    // The user's movement state is captured at dispatch time, before Apply, so the
                    // diagnostics record shows the state the server result arrived against, not
                    // the corrected one.
                    _networkDiagnostics.RecordMovementResult(packetNumber, movementResult, _gameScene.CaptureUserMovementDiagnosticState(dispatchedAt), receivedAt, dispatchedAt);
                    _gameScene.Apply(movementResult);
                    break;
                case NetworkMessageId.AttackResult:
                    _gameScene.Apply(AttackResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MagicCastResult:
                    MagicCastResultMessage castResult = MagicCastResultMessage.Read(frame.Payload);
                    // The cast's sequence number is logged with its result and position, so a
                    // reply can be matched with the cast request it answers.
                    _networkDiagnostics.RecordGameplayEvent($"MagicCastResult sequence={castResult.Sequence} magic={castResult.Magic} result={castResult.Result} x={castResult.X} y={castResult.Y}", false);
                    _gameScene.Apply(castResult);
                    break;
                case NetworkMessageId.MagicCooldownState:
                    _gameScene.Apply(MagicCooldownStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ActiveItemEffects:
                    _gameScene.Apply(ActiveItemEffectsMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MagicChargeResult:
                    _gameScene.Apply(MagicChargeResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MagicEffectEvent:
                    MagicEffectEventMessage magicEffect = MagicEffectEventMessage.Read(frame.Payload);
                    _networkDiagnostics.RecordGameplayEvent($"MagicEffect object={magicEffect.ObjectId} source={magicEffect.SourceObjectId} magic={magicEffect.Magic} kind={magicEffect.Kind} x={magicEffect.X} y={magicEffect.Y}", false);
                    _gameScene.Apply(magicEffect);
                    break;
                case NetworkMessageId.ObjectHealthReveal:
                    _gameScene.Apply(ObjectHealthRevealMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ReincarnationOffer:
                    _gameScene.Apply(ReincarnationOfferMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.HarvestResult:
                    _gameScene.Apply(HarvestResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MiningResult:
                    _gameScene.Apply(MiningResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GemUseResult:
                    _gameScene.Apply(GemUseResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.UpgradingState:
                    _gameScene.Apply(UpgradingStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MiningSwing:
                    _gameScene.Apply(MiningSwingMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.HarvestManifest:
                    _gameScene.Apply(HarvestManifestMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterSpawn:
                    MonsterSpawnMessage monsterSpawn = MonsterSpawnMessage.Read(frame.Payload);
                    _networkDiagnostics.RecordGameplayEvent($"MonsterSpawn object={monsterSpawn.ObjectId} monster={monsterSpawn.MonsterId} x={monsterSpawn.X} y={monsterSpawn.Y}", false);
                    // The spawn is paired with the definition that _monsterKnowledge holds for its
                    // MonsterId when the spawn arrives.
                    _gameScene.AddMonster(monsterSpawn, _monsterKnowledge.GetDefinition(monsterSpawn.MonsterId));
                    break;
                case NetworkMessageId.CompanionSpawn:
                    _gameScene.AddCompanion(CompanionSpawnMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterHealth:
                    _gameScene.Apply(MonsterHealthMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterStatusSnapshot:
                    MonsterStatusSnapshotMessage monsterStatus = MonsterStatusSnapshotMessage.Read(frame.Payload);
                    _networkDiagnostics.RecordGameplayEvent($"MonsterStatus object={monsterStatus.ObjectId} statuses={monsterStatus.Statuses.Count}", false);
                    _gameScene.Apply(monsterStatus);
                    break;
                case NetworkMessageId.OwnedSummonState:
                    _gameScene.Apply(OwnedSummonStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.OwnedPetState:
                    _gameScene.Apply(OwnedPetStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PetModeState:
                    _gameScene.Apply(PetModeStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.AttackModeState:
                    _gameScene.Apply(AttackModeStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerStatusSnapshot:
                    _gameScene.Apply(PlayerStatusSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.FriendlyPlayerHealth:
                    _gameScene.Apply(FriendlyPlayerHealthMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GameMasterStatus:
                    _gameScene.Apply(GameMasterStatusMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.GameMasterMapPlayers:
                    _gameScene.Apply(GameMasterMapPlayersMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.TemporaryPlayerSpawn:
                    TemporaryPlayerSpawnMessage temporarySpawn = TemporaryPlayerSpawnMessage.Read(frame.Payload);
                    // The owner and source magic are logged with the temporary player's position
                    // before it is added to the scene.
                    _networkDiagnostics.RecordGameplayEvent($"TemporaryPlayerSpawn object={temporarySpawn.ObjectId} owner={temporarySpawn.OwnerObjectId} magic={temporarySpawn.SourceMagic} x={temporarySpawn.X} y={temporarySpawn.Y}", false);
                    _gameScene.AddTemporaryPlayer(temporarySpawn);
                    break;
                case NetworkMessageId.PlayerSpawn:
                    _gameScene.AddPlayer(PlayerSpawnMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerGuildChanged:
                    _gameScene.Apply(PlayerGuildChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerCriminalityChanged:
                    _gameScene.Apply(PlayerCriminalityChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerInspectResult:
                    _gameScene.Apply(PlayerInspectResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcSpawn:
                    _gameScene.AddNpc(NpcSpawnMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.FloorItemSpawn:
                    _gameScene.AddFloorItem(FloorItemSpawnMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcNameChanged:
                    _gameScene.Apply(NpcNameChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcPage:
                    _gameScene.Apply(NpcPageMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcGuide:
                    _gameScene.Apply(NpcGuideMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcDialogueClosed:
                    NpcDialogueCloseMessage.Read(frame.Payload);
                    // Closing the dialogue also closes the shop, sell and repair windows. The
                    // three close frames below each close only their own window.
                    _gameScene.CloseNpcDialogue();
                    _gameScene.CloseNpcShop();
                    _gameScene.CloseNpcSell();
                    _gameScene.CloseNpcRepair();
                    break;
                case NetworkMessageId.NpcShopState:
                    _gameScene.Apply(NpcShopStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcQuickBuyPreview:
                    _gameScene.Apply(NpcQuickBuyPreviewMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcShopClosed:
                    NpcShopClosedMessage.Read(frame.Payload);
                    _gameScene.CloseNpcShop();
                    break;
                case NetworkMessageId.NpcSellState:
                    _gameScene.Apply(NpcSellStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcBuyBackState:
                    _gameScene.Apply(NpcBuyBackStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcSellClosed:
                    NpcSellClosedMessage.Read(frame.Payload);
                    _gameScene.CloseNpcSell();
                    break;
                case NetworkMessageId.NpcRepairState:
                    _gameScene.Apply(NpcRepairStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcTownWorkActionResult:
                    _gameScene.Apply(NpcTownWorkActionResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.NpcRepairClosed:
                    NpcRepairClosedMessage.Read(frame.Payload);
                    _gameScene.CloseNpcRepair();
                    break;
                case NetworkMessageId.ObjectRemove:
                    _gameScene.RemoveObject(ObjectRemoveMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ObjectMovement:
                    ObjectMovementMessage movement = ObjectMovementMessage.Read(frame.Payload);
                    _networkDiagnostics.RecordGameplayEvent($"ObjectMovement object={movement.ObjectId} x={movement.X} y={movement.Y} distance={movement.Distance} direction={movement.Direction}", false);
                    _gameScene.Apply(movement);
                    break;
                case NetworkMessageId.ForcedPlayerMovement:
                    ForcedPlayerMovementMessage forcedMovement = ForcedPlayerMovementMessage.Read(frame.Payload);
                    // As with MovementResult, the movement state is captured before the forced
                    // move is applied, so the record keeps the position the client had before it
                    // was moved.
                    _networkDiagnostics.RecordForcedMovement(packetNumber, forcedMovement, _gameScene.CaptureUserMovementDiagnosticState(dispatchedAt), receivedAt, dispatchedAt);
                    _gameScene.Apply(forcedMovement);
                    break;
                case NetworkMessageId.MonsterOwnerChanged:
                    _gameScene.Apply(MonsterOwnerChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.MonsterTargetChanged:
                    _gameScene.Apply(MonsterTargetChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.ObjectCombatAction:
                    ObjectCombatActionMessage combat = ObjectCombatActionMessage.Read(frame.Payload);
                    // The combat record logs the acting object's own location, not its target's.
                    _networkDiagnostics.RecordGameplayEvent($"ObjectCombat object={combat.ObjectId} action={combat.Action} magic={combat.Magic} target={combat.TargetObjectId} x={combat.ObjectLocation.X} y={combat.ObjectLocation.Y}", false);
                    _gameScene.Apply(combat);
                    break;
                case NetworkMessageId.MonsterFormChanged:
                    _gameScene.Apply(MonsterFormChangedMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerVitals:
                    _gameScene.Apply(PlayerVitalsMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerStats:
                    _gameScene.Apply(PlayerStatsMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.HermitRerollState:
                    _gameScene.Apply(HermitRerollStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.HermitProgression:
                    _gameScene.Apply(HermitProgressionMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.HermitAllocationResult:
                    _gameScene.Apply(HermitAllocationResultMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerProgression:
                    _gameScene.Apply(PlayerProgressionMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.DamageEvent:
                    _gameScene.Apply(DamageEventMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerPvpState:
                    _gameScene.Apply(PlayerPvpStateMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerDeath:
                    // The settings window is closed before the death is applied to the scene.
                    _settingsWindow.Close();
                    _gameScene.Apply(PlayerDeathMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.Disconnect:
                    DisconnectMessage disconnect = DisconnectMessage.Read(frame.Payload);
                    // The reason is stored for the disconnect step, which resumes the character
                    // only when the reason is Timeout, ServerShutdown or ConnectionLimitExceeded.
                    _serverDisconnectReason = disconnect.Reason;
                    // An incident is recorded only for the same three reasons that allow a resume.
                    if (disconnect.Reason is DisconnectReason.Timeout or DisconnectReason.ServerShutdown or DisconnectReason.ConnectionLimitExceeded) _incidents.Capture(ClientIncidentKind.Disconnect, $"Server disconnect: {disconnect.Reason}", null);
                    // Every reason except CharacterDisabled maps to ServerDisconnected.
                    // SignedInElsewhere is then replaced by its own status when the disconnect is
                    // handled.
                    _disconnectStatus = disconnect.Reason == DisconnectReason.CharacterDisabled ? LoginStatus.CharacterDisabled : LoginStatus.ServerDisconnected;
                    // The reason's name is shown only when Detail is blank. For example, Reason
                    // Timeout with no detail gives the fixed text followed by "Reason: Timeout",
                    // while a detail replaces the reason name entirely.
                    _serverDisconnectMessage = string.IsNullOrWhiteSpace(disconnect.Detail) ? $"The server disconnected this client.\n\nReason: {disconnect.Reason}" : "The server disconnected this client.\n\nReason: " + disconnect.Detail;
                    // All explanation fields are set before closing, so the disconnect event that
                    // follows finds them filled in.
                    _networkClient.Disconnect(false);
                    break;
                default:
                    // An id the registry allows in the current stage but that has no case in this
                    // switch is treated as a protocol error, and the connection is closed like any
                    // other invalid frame.
                    throw new System.IO.InvalidDataException("The server message is not handled in its registered stage.");
            }
        }
    }
}
