/*
 * Routes mouse, activation and IME events to whichever layer owns input, in a fixed priority: the
 * message box first, then an observation session, then the patch notes, ranking, key bindings and
 * settings windows, and finally the active login, select or game scene. Each handler returns as
 * soon as a layer claims the event, so the order of the checks decides who receives it. A press
 * sets mouse capture and the matching release clears it. Deactivation, showing a message and
 * opening windows reset held input by sending each layer a release at (-1, -1) and clearing
 * shortcut keys. IME composition calls go to the settings window when it is open and otherwise to
 * the active scene. The same partial class also picks the current viewport and palette, draws a
 * message-only frame, drives ranking requests, and starts and pumps observation sessions within a
 * bounded time slice.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// A press that did not come from controller routing leaves controller presentation. The press
    /// then goes to the first layer below that claims it.
    /// </summary>
    private void HandleMouseDown(object? sender, MouseEventArgs e)
    {
        if (!_routingControllerInput)
            SetControllerPresentation(false);
        // The open message box is modal: every button stops here, and only left presses reach it.
        // It takes the raw client location plus the viewport, not a logical point.
        if (_messageBox.IsOpen)
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = true;
                _messageBox.PointerDown(e.Location, CurrentViewport);
            }
            return;
        }

        // While observing, left presses go first to the observation controls in logical
        // coordinates, and a press they consume never reaches the scene. The scene gets presses
        // only in the Observing stage; in any other stage the press is swallowed.
        if (_observationSession is { } observation)
        {
            if (e.Button == MouseButtons.Left)
            {
                var observationPoint = CurrentViewport.Scale.ToLogical(e.Location);
                if (_observationControls.PointerDown(observationPoint))
                    return;
            }

            if (observation.Stage == ConnectionStage.Observing
                && e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                Capture = true;
                observation.Scene.PointerDown(
                    e.Button,
                    e.Location,
                    e.Clicks,
                    ModifierKeys.HasFlag(Keys.Shift),
                    ModifierKeys.HasFlag(Keys.Alt),
                    ModifierKeys.HasFlag(Keys.Control));
            }
            return;
        }

        // Patch notes and rankings claim a press only inside their bounds, tested with the logical
        // point, so presses outside fall through. Patch notes is passed the raw location and
        // rankings the logical one.
        var logicalPoint = CurrentViewport.Scale.ToLogical(e.Location);
        if (_patchNotesWindow.IsOpen && _patchNotesWindow.Contains(logicalPoint))
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = true;
                _patchNotesWindow.PointerDown(e.Location);
            }
            return;
        }
        if (_rankingWindow.IsOpen && _rankingWindow.Contains(logicalPoint))
        {
            if (e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                Capture = true;
                _rankingWindow.PointerDown(
                    e.Button,
                    logicalPoint,
                    e.Clicks,
                    ModifierKeys.HasFlag(Keys.Shift));
            }
            return;
        }
        // Unlike the two windows above, the key bindings window swallows every press while open,
        // wherever it lands.
        if (_keyBindingsWindow.IsOpen)
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = true;
                _keyBindingsWindow.PointerDown(e.Location);
            }
            return;
        }

        if (_activeScene == SceneKind.Game)
        {
            // In game, the settings window claims only presses inside it, tested here with the raw
            // location. Non-left presses inside are swallowed without reaching the window.
            if (_settingsWindow.IsOpen && _settingsWindow.Contains(e.Location))
            {
                if (e.Button == MouseButtons.Left)
                {
                    Capture = true;
                    _settingsWindow.PointerDown(_graphicsDevice.Ui, e.Location);
                    // After the window handles the click, the IME is attached when a text field
                    // took focus. Otherwise any pending composition is cancelled, so it is not
                    // committed into a field that lost focus.
                    if (_settingsWindow.HasTextInputFocus)
                        ImeInput.Associate(Handle);
                    else
                        CancelImeComposition();
                }
                return;
            }
            if (e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                Capture = true;
                _gameScene!.PointerDown(
                    e.Button,
                    e.Location,
                    e.Clicks,
                    ModifierKeys.HasFlag(Keys.Shift),
                    ModifierKeys.HasFlag(Keys.Alt),
                    ModifierKeys.HasFlag(Keys.Control));
                // The game scene can queue text to copy while handling a press. It is taken here
                // and written to the Windows clipboard from the form's UI thread.
                var clipboardText = _gameScene.TakeClipboardText();
                if (clipboardText is not null)
                    Clipboard.SetText(clipboardText);
                if (_gameScene.HasTextInputFocus)
                    ImeInput.Associate(Handle);
                else
                    CancelImeComposition();
            }
            return;
        }

        // Outside the game only the left button matters. The settings window then takes every left
        // press, with no bounds check.
        if (e.Button != MouseButtons.Left)
            return;
        Capture = true;
        if (_settingsWindow.IsOpen)
        {
            _settingsWindow.PointerDown(_graphicsDevice.Ui, e.Location);
            if (_settingsWindow.HasTextInputFocus)
                ImeInput.Associate(Handle);
            else
                CancelImeComposition();
            return;
        }
        switch (_activeScene)
        {
            case SceneKind.Login:
                // When LoginAvailable is set, any composition in progress is cancelled before the
                // login scene sees the press.
                if (_loginScene.LoginAvailable)
                    CancelImeComposition();
                _loginScene.PointerDown(
                    _graphicsDevice,
                    e.Location,
                    ModifierKeys.HasFlag(Keys.Shift));
                // The login scene attaches the IME when a text field gains focus but does not
                // cancel otherwise. The select branch touches neither.
                if (_loginScene.HasTextInputFocus)
                    ImeInput.Associate(Handle);
                break;
            case SceneKind.Select:
                _selectScene!.PointerDown(
                    _graphicsDevice.Ui,
                    e.Location,
                    ModifierKeys.HasFlag(Keys.Shift));
                break;
        }
    }

    private void HandleMouseMove(object? sender, MouseEventArgs e)
    {
        // Comparing with the last controller pointer means a move event at the position the
        // controller left the pointer does not end controller presentation.
        if (!_routingControllerInput && e.Location != _lastControllerPointer)
            SetControllerPresentation(false);
        // The cursor is reset on every move, so only the layer that handles the move decides it.
        Cursor = Cursors.Default;
        if (_messageBox.IsOpen)
        {
            _messageBox.PointerMove(e.Location, CurrentViewport);
            return;
        }

        if (_observationSession is { } observation)
        {
            var observationPoint = CurrentViewport.Scale.ToLogical(e.Location);
            // The observation controls see every move so their hover state stays current. When
            // they report hover, the scene cursor is not applied.
            var observationControlHover = _observationControls.PointerMove(observationPoint);
            if (observation.Stage == ConnectionStage.Observing)
            {
                observation.Scene.PointerMove(e.Location);
                if (!observationControlHover)
                    Cursor = observation.Scene.GetCursor(e.Location);
            }
            return;
        }

        var logicalPoint = CurrentViewport.Scale.ToLogical(e.Location);
        // Patch notes and rankings receive every move while open, so hover and drags can track the
        // pointer outside them. They consume the move only when the pointer is inside or an
        // interaction is in progress.
        if (_patchNotesWindow.IsOpen)
        {
            _patchNotesWindow.PointerMove(e.Location);
            if (_patchNotesWindow.Contains(logicalPoint) || _patchNotesWindow.IsInteracting)
                return;
        }
        if (_rankingWindow.IsOpen)
        {
            _rankingWindow.PointerMove(logicalPoint);
            if (_rankingWindow.Contains(logicalPoint) || _rankingWindow.IsInteracting)
            {
                Cursor = _rankingWindow.GetCursor(logicalPoint);
                return;
            }
        }
        if (_keyBindingsWindow.IsOpen)
        {
            _keyBindingsWindow.PointerMove(e.Location);
            return;
        }
        if (_settingsWindow.IsOpen)
        {
            _settingsWindow.PointerMove(e.Location);
            // With settings open in game, the game scene still gets moves while its interface is
            // mid-interaction or the pointer is outside the settings window. Otherwise
            // PointerOutsideWorld is called instead of a move.
            if (_activeScene == SceneKind.Game
                && (_gameScene!.IsInterfaceInteracting || !_settingsWindow.Contains(e.Location)))
            {
                _gameScene.PointerMove(e.Location);
                Cursor = _gameScene.GetCursor(e.Location);
            }
            else if (_activeScene == SceneKind.Game)
            {
                _gameScene!.PointerOutsideWorld();
            }
            return;
        }
        switch (_activeScene)
        {
            case SceneKind.Login:
                _loginScene.PointerMove(_graphicsDevice, e.Location);
                Cursor = _loginScene.GetCursor(e.Location);
                break;
            case SceneKind.Select:
                _selectScene!.PointerMove(_graphicsDevice.Ui, e.Location);
                Cursor = _selectScene.GetCursor(e.Location);
                break;
            case SceneKind.Game:
                _gameScene!.PointerMove(e.Location);
                Cursor = _gameScene.GetCursor(e.Location);
                break;
        }
    }

    private void HandleMouseWheel(object? sender, MouseEventArgs e)
    {
        // An open message box swallows the wheel, and the settings window swallows it too.
        // Rankings' Scroll returns whether it consumed the delta, and only then does the wheel
        // stop there.
        if (_messageBox.IsOpen)
            return;
        if (_observationSession is { } observation)
        {
            if (observation.Stage == ConnectionStage.Observing)
                observation.Scene.Scroll(e.Location, e.Delta);
            return;
        }

        var logicalPoint = CurrentViewport.Scale.ToLogical(e.Location);
        if (_patchNotesWindow.IsOpen && _patchNotesWindow.Contains(logicalPoint))
        {
            _patchNotesWindow.ScrollWheel(e.Delta);
            return;
        }
        if (_rankingWindow.IsOpen && _rankingWindow.Scroll(logicalPoint, e.Delta))
            return;
        if (_keyBindingsWindow.IsOpen)
        {
            _keyBindingsWindow.ScrollWheel(e.Delta);
            return;
        }
        if (_settingsWindow.IsOpen)
            return;
        if (_activeScene == SceneKind.Game)
            _gameScene!.Scroll(e.Location, e.Delta);
        else if (_activeScene == SceneKind.Select)
            _selectScene!.Scroll(e.Delta);
    }

    private void HandleMouseUp(object? sender, MouseEventArgs e)
    {
        if (_messageBox.IsOpen)
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = false;
                _messageBox.PointerUp(e.Location, CurrentViewport);
            }
            return;
        }

        if (_observationSession is { } observation)
        {
            // In an observation session, capture is released for any button, whatever the stage;
            // only the Observing stage passes the release on.
            Capture = false;
            if (observation.Stage == ConnectionStage.Observing)
                observation.Scene.PointerUp(e.Button);
            return;
        }

        var logicalPoint = CurrentViewport.Scale.ToLogical(e.Location);
        if (_patchNotesWindow.IsOpen)
        {
            // Captured before PointerUp, so the decision reflects the window's state at the moment
            // of release. Releases outside it with no interaction, and non-left releases, fall
            // through to later layers.
            var handlesRelease = _patchNotesWindow.IsInteracting
                || _patchNotesWindow.Contains(logicalPoint);
            if (e.Button == MouseButtons.Left)
            {
                _patchNotesWindow.PointerUp(e.Location);
                if (handlesRelease)
                {
                    Capture = false;
                    return;
                }
            }
        }
        // Rankings' PointerUp reports whether it consumed the release; only then is capture
        // cleared and the event stopped.
        if (_rankingWindow.IsOpen
            && e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle
            && _rankingWindow.PointerUp(e.Button))
        {
            Capture = false;
            return;
        }
        if (_keyBindingsWindow.IsOpen)
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = false;
                _keyBindingsWindow.PointerUp(e.Location);
            }
            return;
        }

        // In game, the scene and, when open, the settings window both receive a left release. Both
        // results go to Perform, scene first.
        if (_activeScene == SceneKind.Game)
        {
            if (e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                Capture = false;
                Perform(_gameScene!.PointerUp(e.Button));
            }
            if (_settingsWindow.IsOpen && e.Button == MouseButtons.Left)
                Perform(_settingsWindow.PointerUp(e.Location));
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;
        Capture = false;
        if (_settingsWindow.IsOpen)
        {
            Perform(_settingsWindow.PointerUp(e.Location));
            return;
        }
        switch (_activeScene)
        {
            case SceneKind.Login:
                Perform(_loginScene.PointerUp(e.Location));
                break;
            case SceneKind.Select:
                Perform(_selectScene!.PointerUp(e.Location));
                break;
        }
    }

    /// <summary>
    /// (-1, -1) stands for a point off the surface, so hover state clears in each layer. Game input
    /// is cleared instead.
    /// </summary>
    private void HandleMouseLeave(object? sender, EventArgs e)
    {
        Cursor = Cursors.Default;
        // The open message box keeps the leave to itself. Patch notes and rankings do not return,
        // so lower layers also see it.
        if (_messageBox.IsOpen)
        {
            _messageBox.PointerMove(new Point(-1, -1), CurrentViewport);
            return;
        }
        if (_patchNotesWindow.IsOpen)
        {
            _patchNotesWindow.PointerMove(new Point(-1, -1));
        }
        if (_rankingWindow.IsOpen)
            _rankingWindow.PointerMove(new PointF(-1f, -1f));
        if (_keyBindingsWindow.IsOpen)
        {
            _keyBindingsWindow.PointerMove(new Point(-1, -1));
            return;
        }
        if (_settingsWindow.IsOpen)
        {
            _settingsWindow.PointerMove(new Point(-1, -1));
            if (_activeScene == SceneKind.Game)
            {
                ClearClientShortcutInput();
                _gameScene!.ClearInput();
            }
            return;
        }
        switch (_activeScene)
        {
            case SceneKind.Login:
                _loginScene.PointerMove(_graphicsDevice, new Point(-1, -1));
                break;
            case SceneKind.Select:
                _selectScene!.PointerMove(_graphicsDevice.Ui, new Point(-1, -1));
                break;
            case SceneKind.Game:
                ClearClientShortcutInput();
                _gameScene!.ClearInput();
                break;
        }
    }

    private void HandleDeactivate(object? sender, EventArgs e)
    {
        // With _windowActive false, HeldModifiers reports no modifiers until the window is
        // activated again.
        _windowActive = false;
        ResetControllerInput();
        _audioDevice.SetApplicationActive(false);
        ClearClientShortcutInput();
        // Releasing Alt/Control while the window has no focus can be reported
        // late. Retaining a master-shortcut key here therefore strands its
        // owner after reactivation.
        _activeMagicShortcutKeys.Clear();
        // Every open window then gets a release at (-1, -1), and rankings cancels its interaction,
        // so no drag stays active after focus moves elsewhere.
        Capture = false;

        if (_messageBox.IsOpen)
            _messageBox.PointerUp(new Point(-1, -1), CurrentViewport);
        if (_patchNotesWindow.IsOpen)
            _patchNotesWindow.PointerUp(new Point(-1, -1));
        if (_rankingWindow.IsOpen)
            _rankingWindow.CancelInteraction();
        if (_settingsWindow.IsOpen)
            _settingsWindow.PointerUp(new Point(-1, -1));
        if (_keyBindingsWindow.IsOpen)
            _keyBindingsWindow.PointerUp(new Point(-1, -1));

        switch (_activeScene)
        {
            case SceneKind.Login:
                _loginScene.PointerUp(new Point(-1, -1));
                break;
            case SceneKind.Select:
                _selectScene!.PointerUp(new Point(-1, -1));
                break;
            case SceneKind.Game:
                _gameScene!.ClearInput();
                break;
        }
        // Composition is cancelled last, after every layer has released its pointer state.
        CancelImeComposition();
    }

    private void HandleActivated(object? sender, EventArgs e)
    {
        // Input state is not restored here; held keys and pointer state come back only through new
        // events.
        _windowActive = true;
        _audioDevice.SetApplicationActive(true);
    }

    /// <summary>
    /// The _handlesImeComposition guard makes repeated calls harmless, and the flag is cleared
    /// before the calls. The system composition is cancelled first, then the current target drops
    /// its preview text.
    /// </summary>
    private void CancelImeComposition()
    {
        if (!_handlesImeComposition)
            return;
        _handlesImeComposition = false;
        ImeInput.Cancel(Handle);
        CancelActiveComposition();
    }

    /// <summary>
    /// ModifierKeys reads the current keyboard state even when the form is inactive. Returning None
    /// then keeps modifiers held for other applications out of the client.
    /// </summary>
    private Keys HeldModifiers =>
        _windowActive ? ModifierKeys : Keys.None;

    /// <summary>
    /// False before initialization and while the message box, patch notes or key bindings window is
    /// open. The ranking window is not checked. An open settings window decides over the scene, and
    /// a scene not yet created counts as having no focus.
    /// </summary>
    private bool ActiveSceneHasTextInputFocus =>
        _clientInitialized
        && !_messageBox.IsOpen
        && !_patchNotesWindow.IsOpen
        && !_keyBindingsWindow.IsOpen
        && (_settingsWindow.IsOpen
            ? _settingsWindow.HasTextInputFocus
            : _activeScene switch
            {
                SceneKind.Login => _loginScene.HasTextInputFocus,
                SceneKind.Select => _selectScene?.HasTextInputFocus == true,
                SceneKind.Game => _gameScene?.HasTextInputFocus == true,
                _ => false
            });

    /// <summary>
    /// A pending composition is cancelled before the IME is detached, so it is discarded rather
    /// than left open.
    /// </summary>
    private void SynchronizeImeAssociation()
    {
        var active = ActiveSceneHasTextInputFocus;
        if (!active)
            CancelImeComposition();
        ImeInput.SetAssociated(Handle, active);
    }

    /// <summary>
    /// Begin, commit, update and cancel all pick their target the same way, settings window first
    /// and then the scene. The target is chosen on each call, so it is whichever layer is current
    /// at that moment. Begin returns false when there is no target.
    /// </summary>
    private bool BeginActiveComposition()
    {
        if (_settingsWindow.IsOpen)
            return _settingsWindow.BeginComposition();
        return _activeScene switch
        {
            SceneKind.Login => _loginScene.BeginComposition(),
            SceneKind.Select => _selectScene?.BeginComposition() == true,
            SceneKind.Game => _gameScene?.BeginTextComposition() == true,
            _ => false
        };
    }

    private void CommitActiveComposition(string text)
    {
        if (_settingsWindow.IsOpen)
            _settingsWindow.CommitComposition(text);
        else if (_activeScene == SceneKind.Login)
            _loginScene.CommitComposition(text);
        else if (_activeScene == SceneKind.Select)
            _selectScene?.CommitComposition(text);
        else if (_activeScene == SceneKind.Game)
            _gameScene?.CommitTextComposition(text);
    }

    private void UpdateActiveComposition(string text, int cursor)
    {
        if (_settingsWindow.IsOpen)
            _settingsWindow.UpdateComposition(text, cursor);
        else if (_activeScene == SceneKind.Login)
            _loginScene.UpdateComposition(text, cursor);
        else if (_activeScene == SceneKind.Select)
            _selectScene?.UpdateComposition(text, cursor);
        else if (_activeScene == SceneKind.Game)
            _gameScene?.UpdateTextComposition(text, cursor);
    }

    private void CancelActiveComposition()
    {
        if (_settingsWindow.IsOpen)
            _settingsWindow.CancelComposition();
        else if (_activeScene == SceneKind.Login)
            _loginScene.CancelComposition();
        else if (_activeScene == SceneKind.Select)
            _selectScene?.CancelComposition();
        else if (_activeScene == SceneKind.Game)
            _gameScene?.CancelTextComposition();
    }

    private void PositionImeCandidate()
    {
        // The scene's candidate position is computed first and replaced by the settings window's
        // when it is open. A null position leaves the candidate window where it is.
        Point? candidate = _activeScene switch
        {
            SceneKind.Login => _loginScene.GetCandidatePosition(_graphicsDevice),
            SceneKind.Select => _selectScene?.GetCandidatePosition(_graphicsDevice.Ui),
            SceneKind.Game => _gameScene?.GetTextCandidatePosition(_graphicsDevice.Ui),
            _ => null
        };
        if (_settingsWindow.IsOpen)
            candidate = _settingsWindow.GetCandidatePosition();
        if (candidate is { } point)
            ImeInput.PositionCandidate(Handle, point);
    }

    /// <summary>
    /// An observation in the Observing stage overrides the scene. During GameLoading the select
    /// scene's palette is used while game entry is pending, otherwise the game scene's. Any other
    /// scene kind throws.
    /// </summary>
    private InterfacePalette CurrentPalette
    {
        get
        {
            if (_observationSession is { Stage: ConnectionStage.Observing } observation)
                return observation.Scene.Palette;
            return _activeScene switch
            {
                SceneKind.Login => _loginScene.Palette,
                SceneKind.Select => _selectScene!.Palette,
                SceneKind.GameLoading => _gameEntryPending ? _selectScene!.Palette : _gameScene!.Palette,
                SceneKind.Game => _gameScene!.Palette,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    /// <summary>
    /// Uses the same selection as CurrentPalette. The mouse handlers use it to turn client points
    /// into logical ones, so before an observation reaches Observing they convert with the active
    /// scene's viewport.
    /// </summary>
    private UiViewport CurrentViewport
    {
        get
        {
            if (_observationSession is { Stage: ConnectionStage.Observing } observation)
                return observation.Scene.Viewport;
            return _activeScene switch
            {
                SceneKind.Login => _loginScene.Viewport,
                SceneKind.Select => _selectScene!.Viewport,
                SceneKind.GameLoading => _gameEntryPending ? _selectScene!.Viewport : _gameScene!.Viewport,
                SceneKind.Game => _gameScene!.Viewport,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    internal void ReportRecoverableError(Exception exception, string context)
    {
        ClientCrashReporter.LogRecoverable(exception, context);
    }

    /// <summary>
    /// False until the client is initialized, whatever the message box holds.
    /// </summary>
    internal bool IsPresentingPausedMessage => _clientInitialized && _messageBox.PausesClient;

    /// <summary>
    /// Returns the message box's ticket. Only the message that opens the box resets input; while it
    /// is already open, a further message is just passed to the box. Patch notes and rankings are
    /// not reset. An unknown scene kind throws after the message is shown.
    /// </summary>
    private long ShowMessage(
        string title,
        string message,
        bool pausesClient,
        Action? acknowledged = null)
    {
        var wasOpen = _messageBox.IsOpen;
        var ticket = _messageBox.Show(title, message, pausesClient, CurrentViewport, acknowledged);
        if (wasOpen)
            return ticket;
        CancelImeComposition();
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        Capture = false;
        if (_settingsWindow.IsOpen)
            _settingsWindow.PointerUp(new Point(-1, -1));
        if (_keyBindingsWindow.IsOpen)
            _keyBindingsWindow.PointerUp(new Point(-1, -1));
        switch (_activeScene)
        {
            case SceneKind.Login:
                _loginScene.PointerUp(new Point(-1, -1));
                break;
            case SceneKind.Select:
                _selectScene!.PointerUp(new Point(-1, -1));
                break;
            case SceneKind.GameLoading:
            case SceneKind.Game:
                _gameScene!.ClearInput();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return ticket;
    }

    private void DrawMessageOnly()
    {
        // While minimized, nothing is drawn and the 1 ms sleep keeps the loop from spinning.
        if (WindowState == FormWindowState.Minimized)
        {
            Thread.Sleep(1);
            return;
        }
        _graphicsDevice.Clear(ClearColour);
        _messageBox.Draw(_graphicsDevice, CurrentViewport, _messagePalette);
        // The present waits for vertical sync only in VSync mode, and the frame limiter then paces
        // with the same setting.
        _graphicsDevice.Present(_settings.FrameRate == FrameRateMode.VSync);
        _frameLimiter.Wait(_settings.FrameRate);
    }

    /// <summary>
    /// Paces loops that draw nothing. Unlimited still sleeps 1 ms to yield. VSync has no present to
    /// block on, so it is paced at 60 frames per second instead.
    /// </summary>
    internal void WaitWithoutPresentation()
    {
        if (_settings.FrameRate == FrameRateMode.Unlimited)
        {
            Thread.Sleep(1);
            return;
        }
        _frameLimiter.Wait(_settings.FrameRate == FrameRateMode.VSync ? FrameRateMode.Fps60 : _settings.FrameRate);
    }

    private void OpenPatchNotes()
    {
        // Settings and key bindings are closed, but an open ranking window stays open under the
        // patch notes. The active scene gets an off-surface release so no drag remains.
        CancelImeComposition();
        Capture = false;
        _settingsWindow.Close();
        _keyBindingsWindow.Close();
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        if (_activeScene == SceneKind.Login)
            _loginScene.PointerUp(new Point(-1, -1));
        else if (_activeScene == SceneKind.Select)
            _selectScene!.PointerUp(new Point(-1, -1));
        else if (_activeScene == SceneKind.Game)
            _gameScene!.ClearInput();
        _patchNotesWindow.Open(_settings.PatchAddress, _graphicsDevice.Ui, _loginScene.Language, CurrentViewport);
    }

    private void OpenRankings(MirProfile profile)
    {
        // Does nothing when the network is not ready or a ranking request is not allowed at the
        // client's current protocol stage.
        if (!_networkReady
            || !ProtocolMessageRegistry.IsAllowed(
                NetworkMessageId.RankingRequest,
                MessageDirection.ClientToServer,
                _networkClient.Stage))
        {
            return;
        }
        CancelImeComposition();
        Capture = false;
        _settingsWindow.Close();
        _keyBindingsWindow.Close();
        _gameScene?.ClearInput();
        // Outside the game, leftover observable state from an earlier opening is cleared before
        // the window opens.
        if (_activeScene != SceneKind.Game)
            _rankingWindow.ClearObservableState();
        _rankingWindow.Open(profile);
        // A zero deadline makes the next ProcessRankingWindow call request a refresh at once,
        // because every timestamp is at least zero.
        _nextRankingRefresh = 0;
    }

    private void ProcessRankingWindow()
    {
        if (!_rankingWindow.IsOpen)
            return;
        // A refresh is requested once, then the deadline becomes long.MaxValue, so no automatic
        // refresh happens until OpenRankings resets it.
        if (Stopwatch.GetTimestamp() >= _nextRankingRefresh)
        {
            _rankingWindow.RequestRefresh();
            _nextRankingRefresh = long.MaxValue;
        }
        // Each call sends at most one request and one observable change. A failed send is logged
        // and not retried.
        if (_rankingWindow.TakeRequest() is { } request
            && !_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.RankingRequest, request.Write)))
        {
            LogSendFailure(nameof(NetworkMessageId.RankingRequest));
        }
        if (_rankingWindow.TakeObservableChange() is { } change
            && !_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ObservableChange, change.Write)))
        {
            LogSendFailure(nameof(NetworkMessageId.ObservableChange));
        }
        // A target id of zero is ignored and starts no observation.
        if (_rankingWindow.TakeObservationTarget() is { } target && target != 0)
            BeginObservation(target);
    }

    private void BeginObservation(long targetCharacterId)
    {
        // Any current session is stopped and every window closed before the new one starts, so no
        // overlay or held input carries over.
        StopObservation(null);
        _rankingWindow.Close();
        _settingsWindow.Close();
        _keyBindingsWindow.Close();
        _patchNotesWindow.Close();
        CancelImeComposition();
        ClearClientShortcutInput();
        _activeMagicShortcutKeys.Clear();
        _gameScene?.ClearInput();
        // Each session gets fresh caches, with monsters at Details grade, shared with the scene
        // built for it.
        var knowledge = new WorldKnowledgeCache();
        var monsters = new MonsterKnowledgeCache(KnowledgeGrade.Details);
        var scene = CreateGameScene(knowledge, monsters, false);
        _observationSession = new ObservationSession(
            _settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot),
            _settings.ServerPort,
            targetCharacterId,
            scene,
            knowledge,
            monsters);
        // Clearing the pending-ready value lets ProcessObservationNetwork handle events from this
        // connection.
        _pendingObservationReady = null;
        _observationSession.Connect();
    }

    private void ProcessObservationNetwork()
    {
        if (_observationSession is { } observation && _pendingObservationReady is null)
        {
            // Each call handles at most 64 events or runs about 5 ms, since Frequency / 200 ticks
            // is one two-hundredth of a second. It does nothing while _pendingObservationReady is
            // set.
            var deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 200;
            for (var count = 0;
                    count < 64
                        && Stopwatch.GetTimestamp() < deadline
                        && observation.TryDequeue(out var networkEvent);
                    count++)
            {
                try
                {
                    switch (networkEvent)
                    {
                        case TransportConnected:
                            // The caches are reset before the hello, so a reconnect starts from
                            // empty knowledge.
                            observation.WorldKnowledge.Reset();
                            observation.MonsterKnowledge.Reset();
                            observation.SendHello(ToContentLanguage(_settings.Language));
                            break;
                        case ServerFrameReceived frame:
                            ProcessObservationFrame(observation, frame.Frame);
                            // Processing a frame can stop or replace the session. If it did, the
                            // loop ends so no further events from the old session are handled.
                            if (!ReferenceEquals(observation, _observationSession))
                                return;
                            break;
                        case TransportDisconnected disconnected:
                            // A disconnect for a session that is no longer current is ignored.
                            if (!ReferenceEquals(observation, _observationSession))
                                return;
                            var reason = string.IsNullOrWhiteSpace(disconnected.Error)
                                ? "The observation connection closed."
                                : $"The observation connection closed.\n\n{disconnected.Error}";
                            StopObservation(reason);
                            return;
                        default:
                            // An unknown event type throws and is caught below, which ends the
                            // session.
                            throw new ArgumentOutOfRangeException(nameof(networkEvent));
                    }
                }
                catch (Exception exception)
                {
                    // Any failure is logged as recoverable and stops the session with a message,
                    // and the loop exits.
                    ReportRecoverableError(exception, "Processing the observation connection.");
                    StopObservation("The observation session could not continue.");
                    break;
                }
            }
        }
    }
}
