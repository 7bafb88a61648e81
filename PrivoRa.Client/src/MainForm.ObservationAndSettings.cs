/*
 * Runs a read-only observation session and applies client settings and scene switches for the main
 * form. Frames from the observation connection pass a stage check in ProcessObservationFrame,
 * which handles session-control messages itself and unwraps ObservationFrame payloads into
 * ApplyObservedFrame, which feeds the session's knowledge stores and its scene. ObservationReady
 * only stores a target in _pendingObservationReady; ProcessObservationLoad later either demands
 * missing map data or loads the scene, and StopObservation clears both the session and that
 * target. ApplySettings normalizes key bindings, pushes audio, language, window mode, size and
 * layouts to every live scene, then saves. The remaining methods move the form between the login,
 * selection and game scenes.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Text.RegularExpressions;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Patching;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// An ID the registry rejects for the current stage, or one that reaches the default case,
    /// leaves as InvalidDataException to the caller. A failure inside a wrapped ObservationFrame
    /// message is caught and reported instead, so one bad inner message does not end the session.
    /// </summary>
    private void ProcessObservationFrame(
        ObservationSession observation,
        InboundFrame frame)
    {
        // Validate every message against the stage at which it arrived. A valid protocol
        // message can still be invalid here. The later ID switch handles that message's fields
        // only after this gate.
        var descriptor = ProtocolMessageRegistry.Get(frame.MessageId);
        if (!descriptor.Allows(observation.Stage))
        {
            throw new InvalidDataException(
                $"The observer message {frame.MessageId} is invalid for observation " +
                $"stage {observation.Stage}.");
        }

        switch (frame.MessageId)
        {
            case NetworkMessageId.ServerHello:
                var hello = ServerHelloMessage.Read(frame.Payload);
                // Only an exact protocol version of 291 moves the session to the login stage and
                // starts it. Any other value stops observation with the update-required text,
                // without throwing.
                if (hello.ProtocolVersion != 291)
                {
                    StopObservation(
                        "A client update is required before observation can start.");
                    return;
                }
                observation.SetLoginStage();
                observation.Start();
                break;

            case NetworkMessageId.UpdateRequired:
                // The parsed fields are not used. The session stops with the same text that a
                // version mismatch shows.
                UpdateRequiredMessage.Read(frame.Payload);
                StopObservation(
                    "A client update is required before observation can start.");
                break;

            case NetworkMessageId.ObservationStartResult:
                var startResult = ObservationStartResultMessage.Read(frame.Payload);
                if (startResult.Result == ObservationStartResult.Success)
                {
                    observation.AcceptStart();
                    break;
                }

                // Any result value other than the three named ones falls back to the generic text.
                // StopObservation then disposes the session and shows the chosen text.
                var startMessage = startResult.Result switch
                {
                    ObservationStartResult.Disabled =>
                        "Observation is disabled.",
                    ObservationStartResult.Offline =>
                        "That character is Offline.",
                    ObservationStartResult.NotObservable =>
                        "That character is not Observable.",
                    _ => "Observation could not start."
                };
                StopObservation(startMessage);
                break;

            case NetworkMessageId.ObservationReady:
                // ObservationReady begins loading and names the world to load. The next update
                // phase loads it.
                observation.BeginLoad();
                // A second ObservationReady that arrives before the load runs overwrites the
                // earlier target, so only the latest one is loaded.
                _pendingObservationReady = ObservationReadyMessage.Read(frame.Payload).Target;
                break;

            case NetworkMessageId.ObservationFrame:
                // The payload carries an inner message ID and payload. They are rebuilt into a
                // frame and handed to ApplyObservedFrame, which does not run the registry stage
                // check used above.
                var encapsulated = ObservationFrameMessage.Read(frame.Payload);
                try
                {
                    ApplyObservedFrame(
                        observation,
                        new InboundFrame(encapsulated.MessageId, encapsulated.Payload));
                }
                catch (InvalidDataException exception)
                {
                    ReportRecoverableError(
                        exception,
                        $"Skipping failed observed message {encapsulated.MessageId} during " +
                        $"observation stage {observation.Stage}.");
                }
                break;

            case NetworkMessageId.ObservationEnded:
                var ended = ObservationEndedMessage.Read(frame.Payload);
                // Reasons outside the five named ones get the generic ended text.
                var endMessage = ended.Reason switch
                {
                    ObservationEndReason.TargetOffline =>
                        "The observed character went Offline.",
                    ObservationEndReason.PermissionRevoked =>
                        "The character is no longer Observable.",
                    ObservationEndReason.FeatureDisabled =>
                        "Observation has been disabled.",
                    ObservationEndReason.ServerShutdown =>
                        "The server is shutting down.",
                    ObservationEndReason.ObserverBackpressure =>
                        "The observation connection could not keep up.",
                    _ => "The observation session ended."
                };
                StopObservation(endMessage);
                break;

            case NetworkMessageId.Disconnect:
                var disconnect = DisconnectMessage.Read(frame.Payload);
                // A Detail with any non-whitespace text is shown as it is. If Detail is null,
                // empty or blank, the enum name of Reason is shown after "Reason: " instead.
                var detail = string.IsNullOrWhiteSpace(disconnect.Detail)
                    ? disconnect.Reason.ToString()
                    : disconnect.Detail;
                StopObservation(
                    "The server disconnected the observation session.\n\nReason: " + detail);
                break;

            default:
                throw new InvalidDataException(
                    $"The observation connection received unsupported message " +
                    $"{frame.MessageId} in stage {observation.Stage}.");
        }
    }

    /// <summary>
    /// Does nothing unless both a session and a pending target exist. While map data is missing, it
    /// demands that data and returns with the target still pending, so a later call retries. Once
    /// the data is present, the target is cleared before the load starts. A failing load is
    /// therefore not retried; the error is reported and the session stops.
    /// </summary>
    private void ProcessObservationLoad()
    {
        if (_observationSession is not { } observation ||
            _pendingObservationReady is not { } ready)
        {
            return;
        }

        // Demand any missing map data before loading the observed world.
        var missingMap = GetMissingGameReadyMap(ready, observation.WorldKnowledge);
        if (missingMap is not null)
        {
            PatchClient.Demand(missingMap);
            return;
        }

        _pendingObservationReady = null;
        try
        {
            observation.Scene.PrepareObservation(ready.CharacterId);
            // A MapId of 0 loads with no history. Any other ID takes its history from the world
            // knowledge this session has received.
            AccountMapHistory? history = ready.MapId == 0
                ? null
                : observation.WorldKnowledge.GetHistory(ready.MapId);

            observation.Scene.Load(_graphicsDevice, ready, history);
            // The LoadId from the same ready message is passed back, which ties completion to this
            // particular load.
            observation.CompleteLoad(ready.LoadId);
        }
        catch (Exception exception)
        {
            ReportRecoverableError(exception, "Loading the observed world.");
            StopObservation("The observed world could not be loaded.");
        }
    }

    /// <summary>
    /// Returns at once when no session is active, so repeated calls are harmless. Both fields are
    /// cleared before Dispose, and a pointer position of (-1, -1), outside the client area, goes to
    /// the observation controls. A message box appears only when the text has non-whitespace
    /// content; ReturnToLogin passes none.
    /// </summary>
    private void StopObservation(string? message = null)
    {
        var observation = _observationSession;
        if (observation is null)
        {
            return;
        }
        _observationSession = null;
        _pendingObservationReady = null;
        observation.Dispose();
        _observationControls.PointerMove(new PointF(-1F, -1F));
        if (!string.IsNullOrWhiteSpace(message))
        {
            ShowMessage("Observation", message, false);
        }
    }

    /// <summary>
    /// World and monster knowledge each follow Begin, then batches through Apply, then Complete.
    /// Only the Ready messages push the finished knowledge into the scene. Item definitions and all
    /// object, player and monster events go straight to the scene.
    /// </summary>
    private void ApplyObservedFrame(ObservationSession observation, InboundFrame frame)
    {
        var scene = observation.Scene;

        switch (frame.MessageId)
        {
            case NetworkMessageId.WorldKnowledgeBegin:
                observation.WorldKnowledge.Begin(
                    WorldKnowledgeBeginMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldMapHistoryBatch:
                observation.WorldKnowledge.Apply(
                    WorldMapHistoryBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldPortalRemovalBatch:
                observation.WorldKnowledge.Apply(
                    WorldPortalRemovalBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldPortalChunk:
                observation.WorldKnowledge.Apply(
                    WorldPortalChunkMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldNpcPlacementBatch:
                observation.WorldKnowledge.Apply(
                    WorldNpcPlacementBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldMapMonsterBatch:
                observation.WorldKnowledge.Apply(
                    WorldMapMonsterBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.WorldKnowledgeReady:
                // Finish the server-authored map/portal representation, then apply it to the
                // observed GameScene.
                observation.WorldKnowledge.Complete(
                    WorldKnowledgeReadyMessage.Read(frame.Payload));
                // Complete runs first, so the scene receives the whole knowledge set built from
                // the Begin and batch messages.
                scene.ApplyWorldKnowledge(observation.WorldKnowledge);
                break;

            case NetworkMessageId.MonsterKnowledgeBegin:
                observation.MonsterKnowledge.Begin(
                    MonsterKnowledgeBeginMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterDefinitionBatch:
                observation.MonsterKnowledge.Apply(
                    MonsterDefinitionBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterKnowledgeReady:
                observation.MonsterKnowledge.Complete(
                    MonsterKnowledgeReadyMessage.Read(frame.Payload));
                scene.ApplyMonsterKnowledge(observation.MonsterKnowledge);
                break;

            case NetworkMessageId.ItemDefinitionBatch:
                scene.Apply(ItemDefinitionBatchMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.InventorySnapshot:
                scene.Apply(InventorySnapshotMessage.Read(frame.Payload));
                // InventorySnapshot and PlayerStats are the only two cases that also mark a
                // bootstrap frame as received on the session.
                observation.MarkBootstrapFrameReceived(frame.MessageId);
                break;

            case NetworkMessageId.MonsterSpawn:
                var monsterSpawn = MonsterSpawnMessage.Read(frame.Payload);
                // The definition comes from whatever monster knowledge the session holds when the
                // spawn arrives, looked up by the spawn's MonsterId.
                scene.AddMonster(
                    monsterSpawn,
                    observation.MonsterKnowledge.GetDefinition(monsterSpawn.MonsterId));
                break;

            case NetworkMessageId.TemporaryPlayerSpawn:
                scene.AddTemporaryPlayer(TemporaryPlayerSpawnMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerSpawn:
                scene.AddPlayer(PlayerSpawnMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.CompanionSpawn:
                scene.AddCompanion(CompanionSpawnMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.NpcSpawn:
                scene.AddNpc(NpcSpawnMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.FloorItemSpawn:
                scene.AddFloorItem(FloorItemSpawnMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ObjectRemove:
                scene.RemoveObject(ObjectRemoveMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ObjectMovement:
                // Movement and combat actions use the scene's ApplyObserved overloads. The other
                // state messages use Apply.
                scene.ApplyObserved(ObjectMovementMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterOwnerChanged:
                scene.Apply(MonsterOwnerChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterTargetChanged:
                scene.Apply(MonsterTargetChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterFormChanged:
                scene.Apply(MonsterFormChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ObjectCombatAction:
                scene.ApplyObserved(ObjectCombatActionMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MiningSwing:
                scene.Apply(MiningSwingMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerVitals:
                scene.Apply(PlayerVitalsMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerStats:
                scene.Apply(PlayerStatsMessage.Read(frame.Payload));
                observation.MarkBootstrapFrameReceived(frame.MessageId);
                break;

            case NetworkMessageId.DamageEvent:
                scene.Apply(DamageEventMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerPvpState:
                scene.Apply(PlayerPvpStateMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerDeath:
                scene.Apply(PlayerDeathMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerAppearance:
                scene.Apply(PlayerAppearanceMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerProgression:
                scene.Apply(PlayerProgressionMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ChatReceived:
                scene.Apply(ChatReceivedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.SafeZoneAccess:
                scene.Apply(SafeZoneAccessMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.SafeZoneGeometry:
                scene.Apply(SafeZoneGeometryMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.NpcNameChanged:
                scene.Apply(NpcNameChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MagicEffectEvent:
                scene.Apply(MagicEffectEventMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ObjectHealthReveal:
                scene.Apply(ObjectHealthRevealMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterHealth:
                scene.Apply(MonsterHealthMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.MonsterStatusSnapshot:
                scene.Apply(MonsterStatusSnapshotMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerStatusSnapshot:
                scene.Apply(PlayerStatusSnapshotMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.ForcedPlayerMovement:
                scene.Apply(ForcedPlayerMovementMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerCriminalityChanged:
                scene.Apply(PlayerCriminalityChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerGuildChanged:
                scene.Apply(PlayerGuildChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerMountChanged:
                scene.Apply(PlayerMountChangedMessage.Read(frame.Payload));
                break;

            case NetworkMessageId.PlayerRankingChanged:
                scene.Apply(PlayerRankingChangedMessage.Read(frame.Payload));
                break;

            default:
                // ProcessObservationFrame catches this InvalidDataException and reports it, so an
                // unhandled inner ID is skipped instead of ending observation.
                throw new InvalidDataException(
                    $"The observed message {frame.MessageId} has no read-only client handler " +
                    $"in stage {observation.Stage}.");
        }
    }

    /// <summary>
    /// From the login or select scene, it releases mouse capture and sends a release at (-1, -1),
    /// outside the client area. Any scene other than login, select or game throws. In the game
    /// scene, after the window opens, the current cursor position decides whether the game gets a
    /// pointer move or is told the pointer left the world.
    /// </summary>
    private void OpenSettings()
    {
        CancelImeComposition();
        _patchNotesWindow.Close();
        if (_activeScene == SceneKind.Login)
        {
            Capture = false;
            _loginScene.PointerUp(new Point(-1, -1));
        }
        else if (_activeScene == SceneKind.Select)
        {
            Capture = false;
            _selectScene!.PointerUp(new Point(-1, -1));
        }
        else if (_activeScene != SceneKind.Game)
        {
            throw new InvalidOperationException(
                "Settings cannot open while the game scene is loading.");
        }

        _settingsWindow.Open(
            _graphicsDevice.Ui,
            _loginScene.Language,
            _settings,
            CurrentViewport);
        if (_activeScene == SceneKind.Game)
        {
            // PointToClient turns the screen cursor position into client coordinates, the same
            // space that the settings window's Contains and the game scene's PointerMove use.
            var screenPosition = PointToClient(Cursor.Position);
            if (_settingsWindow.Contains(screenPosition))
            {
                _gameScene!.PointerOutsideWorld();
            }
            else
            {
                _gameScene!.PointerMove(screenPosition);
            }
        }
    }

    /// <summary>
    /// Clears shortcut input and the active magic shortcut keys before the editor opens, so no key
    /// state from the current bindings carries into it. The editor starts from the settings
    /// window's bindings and calls SaveKeyBindings when saved.
    /// </summary>
    private void OpenKeyBindings()
    {
        CancelImeComposition();
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        _keyBindingsWindow.Open(
            _graphicsDevice.Ui,
            _loginScene.Language,
            new KeyboardBindingEditor(
                _settingsWindow.KeyBindings,
                _loginScene.Language,
                SaveKeyBindings),
            CurrentViewport);
    }

    /// <summary>
    /// Normalizes the edited bindings and clears held shortcut state. It then stores the bindings
    /// in the settings record, the settings window and the game scene if one exists, and finally
    /// persists the whole settings record.
    /// </summary>
    private void SaveKeyBindings(ClientShortcutBinding[] bindings)
    {
        var normalized = ClientShortcutCatalog.Normalize(bindings);
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        _settings = _settings with { KeyBindings = normalized };
        _settingsWindow.SetKeyBindings(normalized);
        _gameScene?.SetShortcutBindings(normalized);
        ClientSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Key bindings are normalized first, so the stored, applied and saved copies all match.
    /// languageChanged must be computed before _settings is overwritten, because it compares
    /// against the old value.
    /// </summary>
    private void ApplySettings(ClientSettings settings)
    {
        settings = settings with { KeyBindings = ClientShortcutCatalog.Normalize(settings.KeyBindings) };
        var languageChanged = settings.Language != _settings.Language;
        // Apply the saved resolution before a bordered window switches to borderless
        // fullscreen, so the restored windowed bounds keep it.
        var returningFromBorderless =
            FormBorderStyle != FormBorderStyle.None &&
            settings.WindowMode == ClientWindowMode.BorderlessFullscreen;
        _settings = settings;
        ResetControllerInput();
        RefreshControllerLayout();
        _incidents.SetEnabled(settings.SendDiagnosticReports);
        _audioDevice.BackgroundSound = settings.BackgroundSound;
        _audioDevice.MusicVolume = settings.MusicVolume;
        _audioDevice.SystemSoundsVolume = settings.SystemSoundsVolume;
        _audioDevice.MonsterEffectsVolume = settings.MonsterEffectsVolume;
        _audioDevice.PlayerEffectsVolume = settings.PlayerEffectsVolume;
        if (languageChanged)
        {
            var interfaceLanguage = InterfaceLanguage.From(
                settings.Language);
            _loginScene.SetLanguage(_graphicsDevice, interfaceLanguage);
            _selectScene?.SetLanguage(
                _graphicsDevice,
                interfaceLanguage,
                ClientSize,
                settings.SceneScaling == SceneScaling.PreserveAspectRatio);
            _gameScene?.SetLanguage(_graphicsDevice.Ui, interfaceLanguage);
            _observationSession?.Scene.SetLanguage(
                _graphicsDevice.Ui,
                interfaceLanguage);
            _rankingWindow.SetLanguage(_graphicsDevice.Ui, interfaceLanguage);
            _observationControls.SetLanguage(
                _graphicsDevice.Ui,
                interfaceLanguage);
            _patchNotesWindow.SetLanguage(
                _graphicsDevice.Ui,
                interfaceLanguage);
            _keyBindingsWindow.SetLanguage(_graphicsDevice.Ui, interfaceLanguage);
            _messageBox.SetLanguage(_graphicsDevice.Ui, interfaceLanguage);
            _downloadOverlay.SetLanguage(_graphicsDevice.Ui, interfaceLanguage);
            // The language message is sent only while the network is ready. It reads _settings,
            // which already holds the new settings at this point.
            if (_networkReady)
            {
                // Tell the server the new content language; a failed send is only logged.
                var languageMessage = new ContentLanguageMessage(
                    ToContentLanguage(_settings.Language));
                if (!_networkClient.Send(ProtocolFrame.Encode(
                        NetworkMessageId.ChangeContentLanguage,
                        languageMessage.Write)))
                {
                    LogSendFailure(nameof(NetworkMessageId.ChangeContentLanguage));
                }
            }
        }

        // Bordered to borderless: the resolution is set first and is kept in the saved windowed
        // bounds. Any change to windowed: SetWindowMode restores those bounds, then the resolution
        // is applied again. Borderless to borderless: the size is left alone.
        if (returningFromBorderless)
        {
            SetClientResolution(settings.Resolution);
        }
        SetWindowMode(settings.WindowMode);
        if (settings.WindowMode == ClientWindowMode.Windowed)
        {
            SetClientResolution(settings.Resolution);
        }
        // Scenes are resized to ClientSize after the window mode change. Only the login and select
        // scenes receive the aspect-ratio flag.
        _loginScene.Resize(
            ClientSize,
            settings.SceneScaling == SceneScaling.PreserveAspectRatio);
        _selectScene?.Resize(
            ClientSize,
            settings.SceneScaling == SceneScaling.PreserveAspectRatio);
        _gameScene?.Resize(ClientSize);
        _observationSession?.Scene.Resize(ClientSize);
        _gameScene?.SetMiniMapLayout(settings.MiniMapLayout);
        _gameScene?.SetMainViewLayout(settings.MainViewLayout);
        _gameScene?.SetMonsterTargetLayout(settings.MonsterTargetLayout);
        _gameScene?.SetBeltLayout(settings.BeltLayout);
        _gameScene?.SetMagicBarLayout(settings.MagicBarLayout);
        _gameScene?.SetMagicBarVisible(settings.ShowMagicBar);
        _observationSession?.Scene.SetMagicBarVisible(settings.ShowMagicBar);
        _gameScene?.SetInventoryLayout(settings.InventoryLayout);
        _gameScene?.SetEquipmentLayout(settings.EquipmentLayout);
        _gameScene?.SetStorageLayout(settings.StorageLayout);
        _gameScene?.SetChatLayout(settings.ChatOverlayLayout);
        _gameScene?.SetBestiaryLayout(settings.BestiaryLayout);
        _gameScene?.SetMapWindowLayout(settings.MapWindowLayout);
        _gameScene?.SetMagicLayout(settings.MagicWindowLayout);
        _gameScene?.SetDoorReentryProtection(settings.DoorReentryProtection);
        _gameScene?.SetWorldNameDisplay(settings.WorldNames);
        _gameScene?.SetShortcutBindings(settings.KeyBindings);
        ClearClientShortcutInput();
        // Saved last, after every scene and window has received the new values.
        ClientSettingsStore.Save(settings);
    }

    /// <summary>
    /// Scales the logical size for the DPI and assigns ClientSize only when the size actually
    /// differs. For example, 1280x720 at 144 DPI becomes 1920x1080.
    /// </summary>
    private void SetClientResolution(
        WindowResolution resolution,
        int dpi)
    {
        var size = ScaleForDpi(resolution.ToLogicalSize(), dpi);
        if (ClientSize != size)
        {
            ClientSize = size;
        }
    }

    private void SetClientResolution(WindowResolution resolution) =>
        SetClientResolution(resolution, CurrentDpi);

    private void ApplyDpiSizing(int dpi) =>
        MinimumSize = ScaleForDpi(MinimumLogicalSize, dpi);

    /// <summary>
    /// 96 DPI is the unscaled baseline. Width times dpi is an int product before the division by
    /// 96.0, and Math.Round uses its default to-even rounding. For example, 1000 at 120 DPI gives
    /// 1250.
    /// </summary>
    private static Size ScaleForDpi(Size logicalSize, int dpi) =>
        new(
            (int)Math.Round(logicalSize.Width * dpi / 96.0),
            (int)Math.Round(logicalSize.Height * dpi / 96.0));

    /// <summary>
    /// Windowed and any other mode that is not BorderlessFullscreen count as bordered.
    /// ToggleFullScreen runs only when the current border state differs from the requested one, so
    /// repeated calls with the same mode do nothing.
    /// </summary>
    private void SetWindowMode(ClientWindowMode mode)
    {
        var currentFullScreen = FormBorderStyle == FormBorderStyle.None;
        var requestedFullScreen = mode == ClientWindowMode.BorderlessFullscreen;
        if (currentFullScreen != requestedFullScreen)
        {
            ToggleFullScreen();
        }
    }

    /// <summary>
    /// Entering fullscreen saves Bounds if the window is normal, or RestoreBounds if it is
    /// maximized or minimized, together with the window state. It then goes normal, drops the
    /// border and covers the bounds of the screen holding the form. Leaving fullscreen restores the
    /// border and bounds first and the saved state last, so a window that was maximized maximizes
    /// again.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (FormBorderStyle != FormBorderStyle.None)
        {
            _windowedBounds = WindowState == FormWindowState.Normal
                ? Bounds
                : RestoreBounds;
            _windowedState = WindowState;
            var screen = Screen.FromControl(this).Bounds;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = _windowedBounds;
            WindowState = _windowedState;
        }
    }

    /// <summary>
    /// Throws if no roster is pending. When the selection files are missing, it demands them and
    /// returns false with the roster still pending. Otherwise it shows the scene, creating it on
    /// first use, applies the roster, and only then clears it.
    /// </summary>
    private bool TryShowSelectionScene()
    {
        // Hold the roster until the selection files exist; demand them otherwise.
        var list = _pendingCharacterList ??
                   throw new InvalidOperationException(
                       "Character selection has no pending roster.");
        if (!ClientBootstrap.SelectionFilesAvailable)
        {
            ClientBootstrap.DemandSelectionFiles();
            return false;
        }

        CancelImeComposition();
        Capture = false;
        _loginScene.PointerUp(new Point(-1, -1));
        _selectScene ??= CreateSelectScene();
        _selectScene.Show(
            _graphicsDevice,
            _loginScene.Language,
            ClientSize,
            _settings.SceneScaling == SceneScaling.PreserveAspectRatio);
        ApplyCharacterList(list);
        _pendingCharacterList = null;
        _activeScene = SceneKind.Select;
        return true;
    }

    private void TryCompleteSelectionEntry()
    {
        // Keep the roster unacknowledged until the client can draw the selection scene.
        if (_selectionEntryPending &&
            _activeScene == SceneKind.Login &&
            _pendingCharacterList is not null &&
            TryShowSelectionScene())
        {
            CompleteSelectionEntry();
        }
    }

    private void CompleteSelectionEntry()
    {
        // The pending flag is cleared before the network client records that the selection scene
        // was shown.
        _selectionEntryPending = false;
        _networkClient.RecordSelectionSceneShown();
    }

    private void ClearPendingSelectionEntry()
    {
        // Clears the pending flag, the held roster and the login presentation diagnostics
        // together, so no later TryCompleteSelectionEntry can act on stale state.
        _selectionEntryPending = false;
        _pendingCharacterList = null;
        _loginPresentationDiagnostics = null;
    }

    private SelectScene CreateSelectScene() =>
        new(
            _graphicsDevice,
            _audioDevice,
            _loginScene.Language,
            ClientSize,
            _settings.SceneScaling == SceneScaling.PreserveAspectRatio);

    /// <summary>
    /// Stops observation without showing a message and clears any pending selection or game entry.
    /// It disposes the game scene but only hides the selection scene, which TryShowSelectionScene
    /// reuses through its ??= check. If the login scene has a text field with focus, IME input is
    /// associated with the form's handle again.
    /// </summary>
    private void ReturnToLogin()
    {
        StopObservation();
        Capture = false;
        // Do not leave a pending roster behind.
        ClearPendingSelectionEntry();
        _pendingGameReady = null;
        _gameScene?.Dispose();
        _gameScene = null;
        _selectScene?.Hide();
        _selectScene?.CloseCharacterCreation();
        _selectScene?.PointerUp(new Point(-1, -1));
        _loginScene.Show();
        RefreshSavedAccounts();
        _activeScene = SceneKind.Login;
        if (_loginScene.HasTextInputFocus)
        {
            ImeInput.Associate(Handle);
        }
    }

    /// <summary>
    /// Stops observation and drops any pending game entry. It closes the settings window, disposes
    /// the game scene and shows the existing selection scene at the current size and scaling.
    /// Session resume is stopped last, after the scene switch.
    /// </summary>
    private void ReturnToCharacterSelection()
    {
        StopObservation();
        Capture = false;
        // Drop any pending game entry.
        _pendingGameReady = null;

        _settingsWindow.Close();
        _gameScene?.Dispose();
        _gameScene = null;
        _selectScene.Show(
            _graphicsDevice,
            _loginScene.Language,
            ClientSize,
            _settings.SceneScaling == SceneScaling.PreserveAspectRatio);
        _activeScene = SceneKind.Select;

        StopSessionResume();
    }

    /// <summary>
    /// Controller and key binding actions open their own windows and return. Every other action,
    /// null included, goes to the settings window, and a non-null result is applied and saved
    /// through ApplySettings.
    /// </summary>
    private void Perform(SettingsAction? action)
    {
        if (action == SettingsAction.ControllerBindings)
        {
            OpenControllerBindings();
            return;
        }

        if (action == SettingsAction.KeyBindings)
        {
            OpenKeyBindings();
            return;
        }

        var settings = _settingsWindow.Perform(_graphicsDevice.Ui, action);
        if (settings is not null)
        {
            ApplySettings(settings);
        }
    }
}
