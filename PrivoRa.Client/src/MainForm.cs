/*
 * Hosts the client window. This part covers DPI lookup, Win32 constants, window state fields,
 * startup, and translation of game-controller input into the form's own mouse and keyboard
 * handling. Each PollController call picks the topmost open window or scene as the input target
 * and drops all held input whenever that target, the game scene instance, the character or
 * gameplay availability changes. It then reads the pad through the gate and turns stick motion
 * into cursor moves or wheel steps. It fires button chords as bindings, with hold-to-repeat.
 * Synthetic events are dispatched with _routingControllerInput set for their duration. Button
 * layouts are kept per character in the settings, with a shared layout under key 0 and built-in
 * defaults as fallbacks.
 */
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Shared.Networking;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Client.Patching;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Baseline DPI for logical sizes; cursor speed is scaled by CurrentDpi / 96, so 144 DPI moves
    /// the cursor 1.5 times as many pixels.
    /// </summary>
    private const int LogicalDpi = 96;

    /// <summary>
    /// The window's DPI: Control.DeviceDpi on the .NET Framework, whose Windows Forms has it, and
    /// the screen DPI of a Graphics under Mono, whose Windows Forms does not. DeviceDpi is named
    /// only in a method of its own, so Mono never compiles the reference.
    /// </summary>
    private int CurrentDpi
    {
        get
        {
            // Runtime test: only Mono defines the Mono.Runtime type, so a null lookup selects the
            // .NET Framework path.
            if (Type.GetType("Mono.Runtime") is null)
                return FrameworkDeviceDpi();

            // A Graphics is created and disposed on every read, so each call to this property
            // costs a device context.
            using var graphics = CreateGraphics();
            return (int)Math.Round(graphics.DpiX);
        }
    }

    /// <summary>
    /// Inlining would pull the DeviceDpi reference back into the getter, which is JIT-compiled on
    /// Mono as well.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private int FrameworkDeviceDpi() => DeviceDpi;
    /// <summary>
    /// Last gated state; newly pressed buttons are derived as current &amp; ~previous, and
    /// resetting it to default makes a still-held button read as a fresh press.
    /// </summary>
    private ControllerState _previousController;
    /// <summary>
    /// Context recorded at the last poll; a change of any of these four values drops all held
    /// input.
    /// </summary>
    private object? _controllerContext;
    private GameScene? _controllerScene;
    private bool _controllerGameplay;
    private bool _controllerPresentation;
    /// <summary>
    /// Raised only while synthetic mouse or key events are dispatched, and cleared in finally
    /// blocks so an exception cannot leave it raised.
    /// </summary>
    private bool _routingControllerInput;
    private Point _lastControllerPointer;
    /// <summary>
    /// Held modifier subset (LeftStick, LeftTrigger, RightTrigger), passed to the scene to choose
    /// which bound actions are shown.
    /// </summary>
    private ControllerButtons _controllerModifiers;
    /// <summary>
    /// Zero means no earlier poll, which makes the first elapsed time 0.
    /// </summary>
    private long _controllerTimestamp;
    private long _controllerScrollAt;
    /// <summary>
    /// Sub-pixel cursor movement carried between polls so slow stick input still accumulates into
    /// whole pixels.
    /// </summary>
    private Vector2 _controllerCursorRemainder;

    /// <summary>
    /// Win32 message and WM_SYSCOMMAND values; SystemCommandMask clears the low four bits, which
    /// Windows reserves, before a command is compared with SystemCommandKeyMenu.
    /// </summary>
    private const int WindowInputLanguageChange = 0x0051;
    private const int WindowImeStartComposition = 0x010D;
    private const int WindowImeEndComposition = 0x010E;
    private const int WindowImeComposition = 0x010F;
    private const int WindowSystemCommand = 0x0112;
    private const int WindowEnterSizeMove = 0x0231;
    private const int WindowExitSizeMove = 0x0232;
    private const int WindowDpiChanged = 0x02E0;
    private const int WindowGetDpiScaledSize = 0x02E4;
    private const int SystemCommandKeyMenu = 0xF100;
    private const int SystemCommandMask = 0xFFF0;
    private const int ReconnectCountdownSeconds = 5;

    /// <summary>
    /// Computes the full window rectangle needed for a given client rectangle at a given DPI.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AdjustWindowRectExForDpi(
        ref NativeRectangle rectangle,
        uint style,
        bool menu,
        uint extendedStyle,
        uint dpi);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint window,
        nint insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// Flags for SetWindowPos that keep the current Z order and do not activate the window.
    /// </summary>
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    private AudioDevice? _audioDevice;
    private RuntimeAudio? _clickSound;
    private RuntimeAudio? _npcButtonSound;
    private RuntimeAudio? _rerollAcceptedSound;
    private RuntimeAudio? _rerollDiscardedSound;
    private readonly ClientIncidentReporter _incidents;
    /// <summary>
    /// Declared with null!, these are not assigned by the constructor, so members that touch them
    /// are only usable after the client has been initialized.
    /// </summary>
    private GraphicsDevice _graphicsDevice = null!;
    private MapTextureCache _mapTextureCache = null!;
    private LoginScene _loginScene = null!;
    private readonly LoginNetworkClient _networkClient;
    private SettingsWindow _settingsWindow = null!;
    private KeyBindingsWindow _keyBindingsWindow = null!;
    private PatchNotesWindow _patchNotesWindow = null!;
    private RankingWindow _rankingWindow = null!;
    private ObservationControls _observationControls = null!;
    private ApplicationMessageBox _messageBox = null!;
    private DownloadOverlay _downloadOverlay = null!;
    private BootstrapView _bootstrapView = null!;
    private SelectScene _selectScene = null!;
    private GameScene _gameScene = null!;
    private ObservationSession? _observationSession;
    private ClientSettings _settings;
    private InterfacePalette _messagePalette;
    private SceneKind _activeScene;
    private bool _handlesImeComposition;
    private ExternalLoginCredential? _externalCredential;
    private SignInProvider _externalProvider;
    private bool _browserSignInPending;
    private LoginStatus _statusBeforeProviderLogin;
    private ExternalLoginBrowserSession? _externalBrowserSession;
    private long _lastUiCacheRebuildCount;
    private Rectangle _windowedBounds;
    private FormWindowState _windowedState = FormWindowState.Normal;
    private PendingAuthentication? _pendingAuthentication;
    private LoginStatus? _disconnectStatus;
    private bool _automaticSignInPending;
    private bool _authenticationPending;
    private bool _networkReady;
    private bool _reconnectAfterDisconnect;
    private bool _resumeSession;
    private bool _resumeStartGame;
    private long? _resumeCharacterId;
    private AutoPlayRecovery _resumeAutoPlay;
    private bool _resumeAwaitingGroup;
    private int _recoveryAttempts;
    private long _recoveryMessageId;
    private long _nextUpdateProbe;
    private bool _programUpdatesStopped;
    private bool _updateHandoff;
    private bool _closeAfterLogout;
    private bool _closingFinal;
    private long _closeDeadline;
    private bool _recoveryCancelled;
    private bool _connectAfterRecoveryCancel;
    private bool _gameEntryPending;
    private bool _gameEntryFailed;
    private long? _pendingStartCharacterId;
    private GameReadyMessage? _pendingGameReady;
    private GameReadyMessage? _pendingObservationReady;
    private long _seenInstalledRevision;
    private bool _gameLogoutPending;
    private LoginPresentationDiagnostics? _loginPresentationDiagnostics;
    private bool _imeInputReady;
    private bool _inSizeMove;
    private long _nextConnectionAttempt;
    private string? _serverDisconnectMessage;
    private DisconnectReason? _serverDisconnectReason;
    private ReconnectCountdown? _reconnectCountdown;
    private CharacterListMessage? _pendingCharacterList;
    private bool _screenshotRequested;
    private int _screenshotSequence;
    private readonly ControllerDevice _controller = new();
    private readonly ControllerInputGate _controllerGate = new();
    /// <summary>
    /// Starts at -1, which no identity value can match, so the first poll always resets input and
    /// loads the layout.
    /// </summary>
    private long _controllerCharacterId = -1;
    private ControllerBinding[] _controllerBindings = ControllerBindingCatalog.GetDefaults();
    /// <summary>
    /// One entry per physical button that fired a binding, holding that binding and the next repeat
    /// time.
    /// </summary>
    private readonly Dictionary<ControllerButtons, HeldControllerBinding> _controllerHeld = [];
    private readonly FrameMetrics _frameMetrics = new();
    private readonly FrameDiagnostics _frameDiagnostics = new();
    private readonly GameplayNetworkDiagnostics _networkDiagnostics = new();
    private readonly FrameLimiter _frameLimiter = new();
    private readonly WorldKnowledgeCache _worldKnowledge = new();
    private readonly MonsterKnowledgeCache _monsterKnowledge = new(KnowledgeGrade.Details);
    /// <summary>
    /// Keyboard shortcuts currently held; ReleaseControllerButton consults this so that releasing a
    /// pad button does not end a belt shortcut the keyboard still holds.
    /// </summary>
    private readonly Dictionary<Keys, ClientShortcutAction> _activeClientShortcuts = [];
    private readonly Dictionary<Keys, bool> _activeMagicShortcutKeys = [];
    private bool _clientInitialized;
    private bool _selectionEntryPending;
    private bool _windowActive = true;
    private (SessionRecovery Recovery, string Account, string Password)? _startupRecovery;
    private string? _startupRecoveryFailure;
    private bool _connectionRetryEnabled = true;
    /// <summary>
    /// MaxValue means no ranking refresh is scheduled.
    /// </summary>
    private long _nextRankingRefresh = long.MaxValue;

    public MainForm(
        (SessionRecovery Recovery, string Account, string Password)? recovery = default,
        string? recoveryFailure = null)
    {
        _startupRecovery = recovery;
        _startupRecoveryFailure = recoveryFailure;
        // Program updates stay stopped when startup was given a recovery failure message.
        _programUpdatesStopped = recoveryFailure is not null;
        Text = "PrivoRa";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.None;
        // Settings are loaded first because the incident reporter, network client and window size
        // below all read them.
        _settings = ClientSettingsStore.Load();
        _incidents = new ClientIncidentReporter(_settings.SendDiagnosticReports, null, null)
        {
            RecentTrace = _networkDiagnostics.RecentTrace
        };
        ClientCrashReporter.Incidents = _incidents;
        _networkClient = new LoginNetworkClient(
            _settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot),
            _settings.ServerPort,
            _networkDiagnostics);
        // Size is set from the saved resolution, and AutoScaleMode.None keeps Windows Forms from
        // rescaling it.
        ClientSize = WindowResolutionExtensions.ToLogicalSize(_settings.Resolution);
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview lets the form see key events before the focused child control.
        KeyPreview = true;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Guards against a second initialization if Shown is raised again after startup has begun.
        if (_clientInitialized || _bootstrapView is not null)
        {
            return;
        }

        PatchClient.Start(NotifyProgramUpdateReady);
        // The view receives InitializeClient as its callback, which covers the case where the
        // login files are not yet present.
        _bootstrapView = new BootstrapView(ClientBootstrap.RequiredLoginFiles, InitializeClient);
        Controls.Add(_bootstrapView);
        // Paints the bootstrap view before InitializeClient runs, which may take a while.
        Refresh();
        if (ClientBootstrap.LoginFilesAvailable)
        {
            InitializeClient();
        }
    }

    private bool ControllerGameplayAvailable
    {
        get
        {
            // True only in the game scene with the network ready, no logout or session resume
            // pending, no dialog or observation session open, and the scene not blocking the pad.
            return _activeScene == SceneKind.Game
                && _networkReady
                && !_gameLogoutPending
                && !_resumeSession
                && !_messageBox.IsOpen
                && !_settingsWindow.IsOpen
                && !_keyBindingsWindow.IsOpen
                && !_patchNotesWindow.IsOpen
                && !_rankingWindow.IsOpen
                && _observationSession is null
                && !_gameScene.ControllerInputBlocked;
        }
    }

    private void PollController()
    {
        var timestamp = Stopwatch.GetTimestamp();
        // Seconds since the last poll, clamped to 0–0.05; a 200 ms stall counts as 50 ms, so full
        // deflection moves the cursor at most 45 logical pixels at once.
        var elapsed = _controllerTimestamp == 0 ? 0f : Math.Clamp((float)(timestamp - _controllerTimestamp) / Stopwatch.Frequency, 0f, 0.05f);
        _controllerTimestamp = timestamp;
        // The priority order is the message box, then the settings, key bindings, patch notes and
        // ranking windows, then observation, then the active scene.
        object target = _messageBox.IsOpen ? _messageBox :
            _settingsWindow.IsOpen ? _settingsWindow :
            _keyBindingsWindow.IsOpen ? _keyBindingsWindow :
            _patchNotesWindow.IsOpen ? _patchNotesWindow :
            _rankingWindow.IsOpen ? _rankingWindow :
            _observationSession is not null ? _observationSession :
            _activeScene is SceneKind.Login ? _loginScene :
            _activeScene is SceneKind.Select ? _selectScene : _gameScene;
        // The character id counts only in the game scene; elsewhere, or with no character, the
        // identity is 0.
        var identity = _activeScene == SceneKind.Game ? _gameScene.CharacterId ?? 0 : 0;
        if (_controllerCharacterId != identity)
        {
            ResetControllerInput();
            _controllerCharacterId = identity;
            RefreshControllerLayout();
        }

        var availableGameplay = ControllerGameplayAvailable;
        // Dropping held input on a context change keeps a press that began in one window or scene
        // from acting in another.
        if (!ReferenceEquals(target, _controllerContext) ||
            !ReferenceEquals(_gameScene, _controllerScene) ||
            availableGameplay != _controllerGameplay)
        {
            ResetControllerInput();
            _controllerContext = target;
            _controllerScene = _gameScene;
            _controllerGameplay = availableGameplay;
        }

        var focused = _windowActive && WindowState != FormWindowState.Minimized;
        var consumesInput = _settings.ControllerEnabled && focused;
        // The pad is polled only while the window is focused, and only when the controller is
        // enabled or the key bindings window is capturing a button.
        var state = consumesInput || (_keyBindingsWindow.IsCapturingController && focused)
            ? _controller.Poll()
            : null;
        // Capture mode forwards the raw state, including null, and skips all other handling.
        if (_keyBindingsWindow.IsCapturingController)
        {
            ResetControllerInput();
            _keyBindingsWindow.CaptureController(state);
            return;
        }

        // No state means the pad is disabled, unfocused or absent; the presentation returns to
        // keyboard and mouse, and the gate still reads the null state.
        if (state is null)
        {
            ResetControllerInput();
            SetControllerPresentation(false);
        }

        var current = _controllerGate.Read(state, consumesInput);
        var pressed = current.Buttons & ~_previousController.Buttons;
        // LeftStick held without either trigger turns the vertical stick axis into wheel steps
        // past a 0.25 dead zone, at most one step per 150 ms; a negative Y gives a positive delta,
        // which scrolls up.
        if (!current.Held(ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger)
            && current.Held(ControllerButtons.LeftStick))
        {
            if (Math.Abs(current.Cursor.Y) > 0.25f && timestamp >= _controllerScrollAt)
            {
                var point = PointToClient(Cursor.Position);
                HandleMouseWheel(this, new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y,
                    current.Cursor.Y < 0 ? SystemInformation.MouseWheelScrollDelta : -SystemInformation.MouseWheelScrollDelta));
                _controllerScrollAt = timestamp + Stopwatch.Frequency * 150 / 1000;
            }
        }
        else
        {
            // Otherwise the stick moves the cursor; this also runs for a neutral stick, which
            // clears the sub-pixel remainder.
            MoveControllerCursor(current.Cursor, elapsed);
        }

        // Any activity switches the presentation to the controller; on the return to neutral the
        // modifiers are cleared and the presentation is sent again, so the shown layout drops
        // them.
        if (!current.IsNeutral)
        {
            _controllerModifiers = current.Buttons &
                (ControllerButtons.LeftStick | ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger);
            SetControllerPresentation(true);
        }
        else if (!_previousController.IsNeutral)
        {
            _controllerModifiers = ControllerButtons.None;
            SetControllerPresentation(_controllerPresentation);
        }

        if (pressed.HasFlag(ControllerButtons.Start))
        {
            ControllerMenu();
        }

        // A, RightStick and B act as pointer clicks and back only when the gameplay pointer is
        // inactive and no modifier is held; during gameplay these buttons go through the bindings
        // instead.
        var gameplayPointer = ControllerGameplayAvailable && !_gameScene.ControllerPointerOverInterface;
        if (!gameplayPointer && (current.Buttons &
            (ControllerButtons.LeftStick | ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger)) == 0)
        {
            if (pressed.HasFlag(ControllerButtons.A))
            {
                ClickControllerPointer(MouseButtons.Left);
            }

            if (pressed.HasFlag(ControllerButtons.RightStick))
            {
                ClickControllerPointer(MouseButtons.Right);
            }

            if (pressed.HasFlag(ControllerButtons.B))
            {
                ControllerMenu();
            }
        }

        UpdateControllerButtons(current, gameplayPointer, timestamp);
        // Movement direction is passed only while gameplay owns the pointer; the attack flag comes
        // from any held Attack binding, because ActivateControllerBinding does nothing for Attack.
        _gameScene?.SetControllerWorldInput(
            ControllerGameplayAvailable && !_gameScene.ControllerPointerOverInterface ? current.Direction : null,
            current.Run,
            _controllerHeld.Values.Any(held => held.Binding.Target.Command == ControllerCommand.Attack));
        // Saved last, so the edge tests above and in UpdateControllerButtons compare against the
        // previous poll.
        _previousController = current;
    }

    private void ControllerMenu()
    {
        // In gameplay, back first collapses an expanded minimap, then closes open windows, and
        // opens the menu only if neither had anything to close.
        if (ControllerGameplayAvailable)
        {
            if (!_gameScene.TryCollapseMiniMapExpanded() && !_gameScene.CloseWindows())
            {
                _gameScene.ActivateShortcut(ClientShortcutAction.Menu);
            }
        }
        else
        {
            _routingControllerInput = true;
            try
            {
                // Outside gameplay, back is a synthetic Escape press and release through the
                // form's key handlers.
                HandleKeyDown(this, new KeyEventArgs(Keys.Escape));
                HandleKeyUp(this, new KeyEventArgs(Keys.Escape));
            }
            finally
            {
                _routingControllerInput = false;
            }
        }
    }

    private void MoveControllerCursor(Vector2 stick, float elapsed)
    {
        if (stick == Vector2.Zero)
        {
            _controllerCursorRemainder = Vector2.Zero;
            return;
        }

        // Speed is 900 logical pixels per second scaled by DPI. At 144 DPI with the stick at (1,
        // 0) over 0.016 s, the sample is 21.6, giving dx 21 and a remainder of 0.6; the next poll
        // gives 22.2, so 22.
        var sample = stick * (900f * CurrentDpi / LogicalDpi * elapsed) + _controllerCursorRemainder;
        // The int cast truncates toward zero, so the remainder keeps the sign of the motion.
        var dx = (int)sample.X;
        var dy = (int)sample.Y;
        _controllerCursorRemainder = sample - new Vector2(dx, dy);
        var point = PointToClient(Cursor.Position);
        // The point is clamped to the client area; Math.Max keeps the upper bound non-negative
        // when the client size is zero.
        var next = new Point(
            Math.Clamp(point.X + dx, 0, Math.Max(0, ClientSize.Width - 1)),
            Math.Clamp(point.Y + dy, 0, Math.Max(0, ClientSize.Height - 1)));
        _lastControllerPointer = next;
        // Moves the system cursor, then sends a synthetic move so hover state follows it.
        Cursor.Position = PointToScreen(next);
        _routingControllerInput = true;
        try
        {
            HandleMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, next.X, next.Y, 0));
        }
        finally
        {
            _routingControllerInput = false;
        }
    }

    private void ClickControllerPointer(MouseButtons button)
    {
        var point = PointToClient(Cursor.Position);
        // The click is ignored outside the client area or while a physical mouse button is down,
        // so it cannot interleave with a real drag.
        if (!ClientRectangle.Contains(point) || Control.MouseButtons != MouseButtons.None)
        {
            return;
        }

        var args = new MouseEventArgs(button, 1, point.X, point.Y, 0);
        _routingControllerInput = true;
        try
        {
            // A move is sent before the down and up so hover state matches the click position.
            HandleMouseMove(this, args);
            HandleMouseDown(this, args);
            HandleMouseUp(this, args);
        }
        finally
        {
            _routingControllerInput = false;
        }
    }

    private void UpdateControllerButtons(ControllerState state, bool gameplay, long now)
    {
        foreach (var button in ControllerBindingCatalog.Buttons)
        {
            // Buttons that are not held, or any button outside gameplay, release their binding.
            if (!gameplay || !state.Held(button))
            {
                ReleaseControllerButton(button);
                continue;
            }

            if (_controllerHeld.TryGetValue(button, out var held))
            {
                // A held binding repeats every 150 ms after the initial 350 ms delay set when it
                // first fired.
                if (now >= held.RepeatAt)
                {
                    ActivateControllerBinding(held.Binding, true);
                    _controllerHeld[button] = held with { RepeatAt = now + Stopwatch.Frequency * 150 / 1000 };
                }
            }
            else if (!_previousController.Held(button))
            {
                var chord = new ControllerChord(button,
                    state.Buttons & (ControllerButtons.LeftStick | ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger));
                var binding = _controllerBindings.FirstOrDefault(binding => binding.Chord == chord);
                if (binding is null)
                {
                    continue;
                }

                _controllerHeld.Add(button, new HeldControllerBinding(binding, now + Stopwatch.Frequency * 350 / 1000));
                ActivateControllerBinding(binding, false);
            }

            // A binding may open a window or move the pointer onto the interface; input is then
            // reset and the remaining buttons are not processed in this poll.
            if (!ControllerGameplayAvailable || _gameScene.ControllerPointerOverInterface)
            {
                ResetControllerInput();
                return;
            }
        }
    }

    private void ActivateControllerBinding(ControllerBinding binding, bool repeat)
    {
        var target = binding.Target;
        // Spells are forwarded on both the first press and repeats, and the scene receives the
        // repeat flag.
        if (target.Command == ControllerCommand.Spell)
        {
            _gameScene.ActivateControllerMagic(target.Magic, repeat);
            return;
        }

        // Other repeats act only for shortcuts whose policy is Repeat.
        if (repeat && (target.Command != ControllerCommand.Shortcut ||
            ClientShortcutCatalog.GetRepeatPolicy(target.Shortcut) != ClientShortcutRepeatPolicy.Repeat))
        {
            return;
        }

        switch (target.Command)
        {
            // Attack has no one-shot action; its effect comes from the held flag passed to
            // SetControllerWorldInput.
            case ControllerCommand.Attack:
                break;
            case ControllerCommand.Interact:
                ClickControllerPointer(MouseButtons.Left);
                break;
            case ControllerCommand.SecondaryClick:
                ClickControllerPointer(MouseButtons.Right);
                break;
            case ControllerCommand.PreviousTarget:
                _gameScene.CycleControllerTarget(-1);
                break;
            case ControllerCommand.NextTarget:
                _gameScene.CycleControllerTarget(1);
                break;
            case ControllerCommand.Shortcut:
                if (target.Shortcut == ClientShortcutAction.Menu)
                {
                    ControllerMenu();
                }
                else if (ClientShortcutCatalog.TryGetBeltSlot(target.Shortcut, out var beltSlot))
                {
                    _gameScene.PressBeltShortcut(beltSlot);
                }
                else
                {
                    _gameScene.ActivateShortcut(target.Shortcut);
                }

                break;
        }
    }

    private bool IsControllerBeltHeld(int slot)
    {
        return _controllerHeld.Values.Any(held =>
            held.Binding.Target.Command == ControllerCommand.Shortcut &&
            ClientShortcutCatalog.TryGetBeltSlot(held.Binding.Target.Shortcut, out var heldSlot) &&
            heldSlot == slot);
    }

    private void ReleaseControllerButton(ControllerButtons button)
    {
        // A button with no recorded binding needs no release.
        if (!_controllerHeld.Remove(button, out var held))
        {
            return;
        }

        // A belt slot is released only if no held keyboard shortcut maps to the same slot.
        if (held.Binding.Target.Command == ControllerCommand.Shortcut &&
            ClientShortcutCatalog.TryGetBeltSlot(held.Binding.Target.Shortcut, out var slot) &&
            !_activeClientShortcuts.Values.Any(action => ClientShortcutCatalog.TryGetBeltSlot(action, out var activeSlot) && activeSlot == slot))
        {
            // _controllerScene is the scene that received the press, so a release still reaches it
            // after a scene swap, because PollController resets before recording the new scene.
            _controllerScene?.ReleaseBeltShortcut(slot);
        }
    }

    private void ResetControllerInput()
    {
        _controllerScene?.SetControllerWorldInput(null, false, false);
        // The keys are copied with ToArray because ReleaseControllerButton removes entries from
        // the dictionary.
        foreach (var button in _controllerHeld.Keys.ToArray())
        {
            ReleaseControllerButton(button);
        }

        _controllerGate.Reset();
        _previousController = default;
        _controllerCursorRemainder = Vector2.Zero;
        _controllerModifiers = ControllerButtons.None;
        // The presentation mode is kept while the shown modifiers are cleared.
        _controllerScene?.SetControllerPresentation(_controllerPresentation ? _controllerBindings : null, ControllerButtons.None);
    }

    private void SetControllerPresentation(bool controller)
    {
        // Controller presentation is never shown while the controller setting is off.
        _controllerPresentation = controller && _settings.ControllerEnabled;
        _gameScene?.SetControllerPresentation(_controllerPresentation ? _controllerBindings : null, _controllerModifiers);
    }

    /// <summary>
    /// Lookup order: the character's own layout, then the shared layout under key 0, then the
    /// built-in defaults.
    /// </summary>
    private ControllerBinding[] GetControllerLayout(long characterId) =>
        _settings.ControllerLayouts.GetValueOrDefault(characterId)
        ?? _settings.ControllerLayouts.GetValueOrDefault(0)
        ?? ControllerBindingCatalog.GetDefaults();

    private void RefreshControllerLayout()
    {
        // Math.Max maps the initial -1 to the shared layout.
        _controllerBindings = GetControllerLayout(Math.Max(0, _controllerCharacterId));
        SetControllerPresentation(_controllerPresentation);
    }

    private void OpenControllerBindings()
    {
        // All pad, shortcut, magic and IME input is cleared first so nothing stays held while the
        // editor is open.
        ResetControllerInput();
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        CancelImeComposition();
        // The identity is captured by the save callback, so edits go to the character that was
        // active when the editor opened, even if that changes later.
        var identity = _activeScene == SceneKind.Game ? _gameScene.CharacterId ?? 0 : 0;
        _keyBindingsWindow.Open(
            _graphicsDevice.Ui,
            _loginScene.Language,
            new ControllerBindingEditor(
                GetControllerLayout(identity),
                identity != 0 ? _gameScene.ControllerSpells : [],
                _loginScene.Language,
                bindings => SaveControllerBindings(identity, bindings),
                identity != 0),
            CurrentViewport);
    }

    private void SaveControllerBindings(long characterId, ControllerBinding[] bindings)
    {
        ResetControllerInput();
        // A new dictionary is built from a copy of the existing layouts, so the previous settings
        // record is not altered; only this character's entry is replaced with the normalized
        // bindings.
        var layouts = new Dictionary<long, ControllerBinding[]>(_settings.ControllerLayouts)
        {
            [characterId] = ControllerBindingCatalog.Normalize(bindings)
        };
        _settings = _settings with { ControllerLayouts = layouts };
        _settingsWindow.SetControllerLayouts(layouts);
        // The active layout is reloaded before saving, so the new bindings take effect even when
        // the save writes to another character's entry.
        RefreshControllerLayout();
        ClientSettingsStore.Save(_settings);
    }
}
