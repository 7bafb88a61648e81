/*
 * Routes the main form's keyboard events to whichever scene, window or overlay owns input at that
 * moment, and lays them out again when the client area is resized. HandleKeyDown walks a fixed
 * priority chain, and the first branch that matches ends the walk by calling Suppress and
 * returning. Two dictionaries remember keys from their first key-down until HandleKeyUp removes
 * them: _activeMagicShortcutKeys and _activeClientShortcuts. This is how a held key gets one
 * activation per physical press, and how a belt slot is released when its key comes up.
 * HandleKeyPress delivers typed characters, while KeyDown handles caret, clipboard and submission
 * keys.
 */
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Passes the new client size to the graphics device, then to each scene that exists and each
    /// overlay window that is open; the null-conditional calls skip scenes not yet created. Login
    /// and select scenes also receive the aspect-ratio preference from settings, while game and
    /// observation scenes receive only the size.
    /// </summary>
    private void ResizeGraphics(object? sender, EventArgs e)
    {
        // A minimized window or a client area with no width or height returns early, so nothing is
        // resized to an empty size and the last layout is kept.
        if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        _graphicsDevice.Resize(ClientSize);
        var preserveAspectRatio = _settings.SceneScaling == SceneScaling.PreserveAspectRatio;
        _loginScene.Resize(ClientSize, preserveAspectRatio);
        _selectScene?.Resize(ClientSize, preserveAspectRatio);
        _gameScene?.Resize(ClientSize);
        _observationSession?.Scene.Resize(ClientSize);
        // Only open windows are arranged again against the new viewport; closed ones are left
        // untouched.
        if (_settingsWindow.IsOpen)
        {
            _settingsWindow.Arrange(CurrentViewport);
        }

        if (_keyBindingsWindow.IsOpen)
        {
            _keyBindingsWindow.Arrange(CurrentViewport);
        }

        if (_patchNotesWindow.IsOpen)
        {
            _patchNotesWindow.Arrange(CurrentViewport);
        }

        if (_messageBox.IsOpen)
        {
            _messageBox.Arrange(CurrentViewport);
        }

        // The IME candidate window is positioned again after the layout change, but only while
        // this form handles composition itself.
        if (_handlesImeComposition)
        {
            PositionImeCandidate();
        }
    }

    /// <summary>
    /// Branch order is priority: each matching branch calls Suppress and returns, hiding the key
    /// from every later branch. For example, with the message box open in the game scene, Enter
    /// only acknowledges the notice and never reaches the branch that opens chat, unless the
    /// screenshot shortcut or hidden-interface Escape claims it first.
    /// </summary>
    private void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        // Keyboard input supersedes controller input.
        if (!_routingControllerInput)
        {
            // Key events that arrive while _routingControllerInput is set leave the controller
            // presentation as it is.
            SetControllerPresentation(false);
        }

        // Escape cancels a pending automatic sign-in.
        if (_automaticSignInPending && e.KeyCode == Keys.Escape)
        {
            CancelAutomaticSignIn(false);
            Suppress(e);
            return;
        }

        // Escape cancels a pending session recovery.
        if (_resumeSession && e.KeyCode == Keys.Escape)
        {
            CancelRecovery();
            Suppress(e);
            return;
        }

        if (_activeScene == SceneKind.Game || _observationSession is not null)
        {
            // The Control state is forwarded before any branch can return, so the magic bar
            // modifier follows Control even when the key itself is swallowed further down.
            _gameScene?.SetMagicBarControlModifier(e.Control);
        }

        if (TryActivateScreenshotShortcut(e))
        {
            Suppress(e);
            return;
        }

        // In the game scene, Escape while the interface is hidden only shows it again and does
        // nothing else.
        if (_activeScene == SceneKind.Game && _gameScene!.InterfaceHidden && e.KeyCode == Keys.Escape)
        {
            _gameScene.ShowInterface();
            Suppress(e);
            return;
        }

        // The blocking notice receives only acknowledgement input until it is dismissed.
        if (_messageBox.IsOpen)
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape or Keys.Space)
            {
                _messageBox.Acknowledge(CurrentViewport);
            }

            Suppress(e);
            return;
        }

        // An observer cannot command the game. Escape stops observing; otherwise only
        // presentation panels respond once connected.
        if (_observationSession is { } observation)
        {
            // Escape ends observation at any connection stage. Other keys reach the panel toggles
            // only once the stage is Observing, and every key is suppressed either way.
            if (e.KeyCode == Keys.Escape)
            {
                StopObservation();
            }
            else if (observation.Stage == ConnectionStage.Observing)
            {
                TryActivateObservationShortcut(e, observation.Scene);
            }

            Suppress(e);
            return;
        }

        // An open confirmation has priority over ordinary game bindings.
        if (_activeScene == SceneKind.Game && _gameScene!.ConfirmationOpen)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Perform(_gameScene.CancelConfirmation());
            }
            else if (e.KeyCode == Keys.Tab)
            {
                _gameScene.FocusConfirmation(e.Shift);
            }
            else if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                Perform(_gameScene.ActivateConfirmation());
            }

            Suppress(e);
            return;
        }

        // While a requested logout is pending, game input is ignored.
        if (_activeScene == SceneKind.Game && _gameLogoutPending)
        {
            Suppress(e);
            return;
        }

        if (_keyBindingsWindow.IsOpen)
        {
            _keyBindingsWindow.HandleKeyDown(e);
            Suppress(e);
            return;
        }

        // Escape cancels capture and Back or Delete clears the shortcut. Any other key is captured
        // only when Alt and Shift are up, the key is not a bare modifier and its id passes
        // IsValidKeyId; Control is stored with it as part of the binding. Every key is suppressed,
        // so a rejected key is ignored and capture stays open.
        if (_activeScene == SceneKind.Game && _gameScene!.IsCapturingMagicShortcut)
        {
            if (e.KeyCode == Keys.Escape)
            {
                _gameScene.CancelMagicShortcutCapture();
            }
            else if (e.KeyCode is Keys.Back or Keys.Delete)
            {
                _gameScene.ClearMagicShortcut();
            }
            else if (!e.Alt && !e.Shift && e.KeyCode is not (Keys.ControlKey or Keys.Menu or Keys.ShiftKey or Keys.LControlKey or Keys.RControlKey or Keys.LMenu or Keys.RMenu or Keys.LShiftKey or Keys.RShiftKey) &&
                     MagicShortcutRules.IsValidKeyId((int)e.KeyCode))
            {
                _gameScene.CaptureMagicShortcut((int)e.KeyCode, e.Control);
            }

            Suppress(e);
            return;
        }

        if (e.Alt && e.KeyCode == Keys.Enter)
        {
            // Alt+Enter toggles between the two window modes. A form without a border is the
            // borderless fullscreen mode and switches to Windowed; any other border style
            // switches to BorderlessFullscreen.
            var mode = FormBorderStyle == FormBorderStyle.None ? ClientWindowMode.Windowed : ClientWindowMode.BorderlessFullscreen;
            ApplySettings(_settings with { WindowMode = mode });
            Suppress(e);
            return;
        }

        // Function-key magic shortcuts stay available while an entry field has focus.
        if (_activeScene == SceneKind.Game && _gameScene!.HasTextInputFocus && IsMagicFunctionKey(e.KeyCode) && TryActivateMagicShortcut(e))
        {
            Suppress(e);
            return;
        }

        // Every key is suppressed while the settings window is open, even keys that match no
        // branch.
        if (_settingsWindow.IsOpen)
        {
            if (_settingsWindow.HasTextInputFocus)
            {
                // Text input belongs to the settings window while one of its fields has focus.
                if (e.KeyCode == Keys.Escape)
                {
                    // Escape and Enter both end editing the same way, by cancelling composition
                    // and completing the input; Tab does the same and then moves focus.
                    CancelImeComposition();
                    _settingsWindow.CompleteTextInput();
                }
                else if (e.KeyCode == Keys.Enter)
                {
                    CancelImeComposition();
                    _settingsWindow.CompleteTextInput();
                }
                else if (e.KeyCode == Keys.Tab)
                {
                    CancelImeComposition();
                    _settingsWindow.CompleteTextInput();
                    _settingsWindow.FocusNext(e.Shift);
                }
                else if (e.Control)
                {
                    HandleSettingsTextClipboard(e);
                }
                else
                {
                    var command = e.KeyCode switch
                    {
                        Keys.Left => TextCommand.Previous,
                        Keys.Right => TextCommand.Next,
                        Keys.Home => TextCommand.Start,
                        Keys.End => TextCommand.End,
                        Keys.Back => TextCommand.Backspace,
                        Keys.Delete => TextCommand.Delete,
                        _ => default(TextCommand?)
                    };
                    if (command is { } text)
                    {
                        _settingsWindow.HandleText(text, e.Shift);
                    }
                }
            }
            else if (e.KeyCode == Keys.Escape || IsShortcut(ClientShortcutAction.Settings, e) && !_activeClientShortcuts.ContainsKey(e.KeyCode))
            {
                _settingsWindow.Close();
            }
            else if (e.KeyCode == Keys.Tab)
            {
                _settingsWindow.FocusNext(e.Shift);
            }
            else if (e.KeyCode == Keys.Up)
            {
                // Up and Down step the focused combo box by -1 and +1.
                _settingsWindow.MoveComboSelection(_graphicsDevice.Ui, -1);
            }
            else if (e.KeyCode == Keys.Down)
            {
                _settingsWindow.MoveComboSelection(_graphicsDevice.Ui, 1);
            }
            else if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                Perform(_settingsWindow.ActivateFocused());
            }

            Suppress(e);
            return;
        }

        if (e.KeyCode == Keys.Escape && _patchNotesWindow.IsOpen)
        {
            _patchNotesWindow.Close();
            Suppress(e);
            return;
        }

        if (e.KeyCode == Keys.Escape && _rankingWindow.IsOpen)
        {
            _rankingWindow.Close();
            Suppress(e);
            return;
        }

        // While a text field has focus, only shortcuts the catalogue deems safe during
        // text entry are activated.
        if (_activeScene == SceneKind.Game && _gameScene!.HasTextInputFocus && TryActivateClientShortcut(e, textInputFocused: true))
        {
            Suppress(e);
            return;
        }

        // With a game text field focused, this block always returns. Keys that map to no text
        // command return without Suppress.
        if (_activeScene == SceneKind.Game && _gameScene!.HasTextInputFocus)
        {
            if (e.KeyCode == Keys.Escape)
            {
                CancelImeComposition();
                _gameScene.CancelTextInput();
                Suppress(e);
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                CancelImeComposition();
                // A chat frame is sent only when CompleteTextInput returns a message. A failed
                // send is logged and not tried again here.
                if (_gameScene.CompleteTextInput() is { } message && !_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ChatSend, message.Write)))
                {
                    LogSendFailure(nameof(NetworkMessageId.ChatSend));
                }

                Suppress(e);
                return;
            }

            if (e.KeyCode == Keys.Tab)
            {
                CancelImeComposition();
                _gameScene.FocusNextTextInput();
                Suppress(e);
                return;
            }

            if (e.Control)
            {
                HandleGameTextClipboard(e);
                Suppress(e);
                return;
            }

            var command = e.KeyCode switch
            {
                Keys.Left => TextCommand.Previous,
                Keys.Right => TextCommand.Next,
                Keys.Home => TextCommand.Start,
                Keys.End => TextCommand.End,
                Keys.Back => TextCommand.Backspace,
                Keys.Delete => TextCommand.Delete,
                _ => default(TextCommand?)
            };
            if (command is { } textCommand)
            {
                _gameScene.HandleText(_graphicsDevice.Ui, textCommand, e.Shift);
                Suppress(e);
            }

            return;
        }

        // Enter opens the chat input.
        if (_activeScene == SceneKind.Game && e.KeyCode == Keys.Enter)
        {
            // Opening chat also associates the IME with this window handle, so composed text can
            // reach the new field.
            _gameScene!.OpenChatInput();
            ImeInput.Associate(Handle);
            Suppress(e);
            return;
        }

        if (TryActivateMagicShortcut(e))
        {
            Suppress(e);
            return;
        }

        if (_activeScene == SceneKind.Game && e.KeyCode == Keys.Escape)
        {
            // Escape first collapses the expanded mini map or closes open windows.
            if (_gameScene!.TryCollapseMiniMapExpanded() || _gameScene.CloseWindows())
            {
                Suppress(e);
                return;
            }
        }

        if (TryActivateClientShortcut(e, textInputFocused: false))
        {
            Suppress(e);
            return;
        }

        // Escape closes the open login dialog.
        if (_activeScene == SceneKind.Login && e.KeyCode == Keys.Escape)
        {
            // Escape closes the innermost login dialog; closing account creation or the account
            // dialog also drops _pendingAuthentication. With no dialog open it returns without
            // Suppress.
            if (_loginScene.AccountCreationOpen)
            {
                CancelImeComposition();
                _pendingAuthentication = null;
                _loginScene.CloseAccountCreation();
            }
            else if (_loginScene.AccountDialogOpen)
            {
                CancelImeComposition();
                _pendingAuthentication = null;
                _loginScene.CloseAccountDialog();
            }
            else if (_loginScene.SavedAccountsOpen)
            {
                ShowManualLogin();
            }
            else
            {
                return;
            }

            Suppress(e);
            return;
        }

        // Every path in the select scene returns here, so keys it does not match never reach the
        // login handling below.
        if (_activeScene == SceneKind.Select)
        {
            if (_selectScene!.DeleteConfirmationOpen && e.KeyCode == Keys.Escape)
            {
                _selectScene.CloseDeleteConfirmation();
                Suppress(e);
                return;
            }

            if (_selectScene.CharacterCreationOpen && e.KeyCode == Keys.Escape)
            {
                CancelImeComposition();
                _selectScene.CloseCharacterCreation();
                Suppress(e);
                return;
            }

            if (e.KeyCode == Keys.Tab)
            {
                _selectScene.FocusNext(e.Shift);
                if (_selectScene.HasTextInputFocus)
                {
                    ImeInput.Associate(Handle);
                }

                Suppress(e);
                return;
            }

            // Clipboard and caret editing belong to the character creation field.
            if (_selectScene.CharacterCreationOpen && e.Control && HandleSelectionClipboard(e))
            {
                Suppress(e);
                return;
            }

            if (_selectScene.CharacterCreationOpen && _selectScene.HasTextInputFocus &&
                e.KeyCode is Keys.Left or Keys.Right or Keys.Home or Keys.End or Keys.Back or Keys.Delete)
            {
                // The earlier condition already limits the key to these six, so the default arm
                // can only be Delete.
                var command = e.KeyCode switch
                {
                    Keys.Left => TextCommand.Previous,
                    Keys.Right => TextCommand.Next,
                    Keys.Home => TextCommand.Start,
                    Keys.End => TextCommand.End,
                    Keys.Back => TextCommand.Backspace,
                    _ => TextCommand.Delete
                };
                _selectScene.Handle(_graphicsDevice.Ui, command, e.Shift);
                Suppress(e);
                return;
            }

            // Arrow keys move the creation selection.
            if (_selectScene.CharacterCreationOpen && e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            {
                _selectScene.MoveCreationSelection(e.KeyCode is Keys.Left or Keys.Up ? -1 : 1);
                Suppress(e);
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                Perform(_selectScene.ActivatePrimary());
                Suppress(e);
                return;
            }

            // Space is suppressed only when ActivateButton returns an action to perform.
            if (e.KeyCode == Keys.Space && _selectScene.ActivateButton() is { } selectAction)
            {
                Perform(selectAction);
                Suppress(e);
            }

            return;
        }

        if (_activeScene == SceneKind.Game || _observationSession is not null)
        {
            return;
        }

        // While login is unavailable, keys in the login scene are ignored and left unsuppressed.
        if (!_loginScene.LoginAvailable)
        {
            return;
        }

        if (e.KeyCode == Keys.Tab)
        {
            CancelImeComposition();
            _loginScene.FocusNext(e.Shift);
            if (_loginScene.HasTextInputFocus)
            {
                ImeInput.Associate(Handle);
            }

            Suppress(e);
            return;
        }

        if (e.Control)
        {
            // Control combinations that HandleClipboardOrSelection does not recognise are left
            // unsuppressed.
            if (HandleClipboardOrSelection(e))
            {
                Suppress(e);
            }

            return;
        }

        var loginCommand = e.KeyCode switch
        {
            Keys.Left => TextCommand.Previous,
            Keys.Right => TextCommand.Next,
            Keys.Home => TextCommand.Start,
            Keys.End => TextCommand.End,
            Keys.Back => TextCommand.Backspace,
            Keys.Delete => TextCommand.Delete,
            _ => default(TextCommand?)
        };
        if (loginCommand is { } editCommand)
        {
            _loginScene.Handle(_graphicsDevice, editCommand, e.Shift);
            Suppress(e);
            return;
        }

        if (e.KeyCode == Keys.Enter)
        {
            Perform(_loginScene.ActivatePrimary());
            Suppress(e);
            return;
        }

        if (e.KeyCode == Keys.Space && _loginScene.ActivateButton() is { } loginAction)
        {
            Perform(loginAction);
            Suppress(e);
        }
    }

    /// <summary>
    /// Activates the magic shortcut bound to the pressed key; Control selects the alternate target.
    /// Holding the key repeats the activation with the target chosen on the first press. Returns
    /// false when the shortcut could not be activated, so the caller keeps handling the key.
    /// </summary>
    private bool TryActivateMagicShortcut(KeyEventArgs e)
    {
        // Magic shortcuts apply only in the game scene while no settings window is open.
        if (_activeScene != SceneKind.Game || e.Alt || _settingsWindow.IsOpen || _keyBindingsWindow.IsOpen ||
            !MagicShortcutRules.IsValidKeyId((int)e.KeyCode))
        {
            return false;
        }

        // A key already held repeats with the target stored on its first press. For example, press
        // Control+F1, let go of Control and keep holding F1: the repeats still use the alternate
        // target.
        if (_activeMagicShortcutKeys.TryGetValue(e.KeyCode, out var alternateTarget))
        {
            _gameScene!.ActivateMagicShortcut((int)e.KeyCode, alternateTarget, repeat: true);
            return true;
        }

        // A first press that fails to activate is not recorded, so the next key-down is treated as
        // a first press again.
        if (!_gameScene!.ActivateMagicShortcut((int)e.KeyCode, e.Control, repeat: false))
        {
            return false;
        }

        // Add cannot meet a duplicate key here, because TryGetValue above already returned false
        // for it.
        _activeMagicShortcutKeys.Add(e.KeyCode, e.Control);
        return true;
    }

    /// <summary>
    /// Activates the customizable client command resolved from the current bindings. Commands with
    /// a repeat policy activate on every key-down; other client commands receive one activation
    /// per physical press. Text fields suppress commands that are not safe during text entry.
    /// </summary>
    private bool TryActivateClientShortcut(KeyEventArgs e, bool textInputFocused)
    {
        // Client shortcuts apply only in the game scene while no settings window is open.
        if (_activeScene != SceneKind.Game || _settingsWindow.IsOpen || _keyBindingsWindow.IsOpen ||
            !ClientShortcutCatalog.TryResolve(_settings.KeyBindings, e, out var action))
        {
            return false;
        }

        // The binding is looked up so the text-entry safety check can judge this specific binding
        // rather than the action alone.
        var binding = ClientShortcutCatalog.GetBinding(_settings.KeyBindings, action);
        if (textInputFocused && !ClientShortcutCatalog.IsSafeDuringTextEntry(action, binding))
        {
            return false;
        }

        // Repeat-policy actions skip _activeClientShortcuts entirely, so auto-repeat activates
        // them again and HandleKeyUp has nothing recorded to release for them.
        if (ClientShortcutCatalog.GetRepeatPolicy(action) == ClientShortcutRepeatPolicy.Repeat)
        {
            _gameScene!.ActivateShortcut(action);
            return true;
        }

        // First press, not the OS auto-repeat, represents the key in the active set.
        if (!_activeClientShortcuts.TryAdd(e.KeyCode, action))
        {
            return true;
        }

        // Menu first collapses the expanded mini map or closes open windows. Only if neither
        // applies does it reach ActivateShortcut. Either way the key stays recorded until it is
        // released.
        if (action == ClientShortcutAction.Menu)
        {
            if (_gameScene!.TryCollapseMiniMapExpanded() || _gameScene.CloseWindows())
            {
                return true;
            }
        }

        if (ClientShortcutCatalog.TryGetBeltSlot(action, out var slot))
        {
            // A belt slot press is paired with ReleaseBeltShortcut in HandleKeyUp when the same
            // key comes up.
            _gameScene!.PressBeltShortcut(slot);
        }
        else
        {
            _gameScene!.ActivateShortcut(action);
        }

        return true;
    }

    /// <summary>
    /// Observation only toggles presentation panels: inventory, equipment and the expanded mini map.
    /// </summary>
    private bool TryActivateObservationShortcut(KeyEventArgs e, GameScene scene)
    {
        // Only the Inventory, Character and RadarExpand actions are honoured while observing; any
        // other binding returns false.
        if (!ClientShortcutCatalog.TryResolve(_settings.KeyBindings, e, out var action) ||
            action is not (ClientShortcutAction.Inventory or ClientShortcutAction.Character or ClientShortcutAction.RadarExpand))
        {
            return false;
        }

        // Shares _activeClientShortcuts with game shortcuts, so a held key toggles its panel once
        // per press, not on every auto-repeat.
        if (!_activeClientShortcuts.TryAdd(e.KeyCode, action))
        {
            return true;
        }

        switch (action)
        {
            case ClientShortcutAction.Inventory:
                scene.ToggleInventory();
                break;
            case ClientShortcutAction.Character:
                scene.ToggleEquipment();
                break;
            case ClientShortcutAction.RadarExpand:
                scene.ToggleMiniMapExpanded();
                break;
        }

        return true;
    }

    private bool IsShortcut(ClientShortcutAction action, KeyEventArgs key)
        => ClientShortcutCatalog.TryResolve(_settings.KeyBindings, key, out var resolved) && resolved == action;

    /// <summary>
    /// Values 112 to 123 are Keys.F1 through Keys.F12.
    /// </summary>
    private static bool IsMagicFunctionKey(Keys key)
    {
        var value = (int)key;
        return value is >= 112 and <= 123;
    }

    private void HandleKeyUp(object? sender, KeyEventArgs e)
    {
        // Release is deliberately unconditional: otherwise a chat, window, or dialog
        // transition could leave a magic hold in a latched state after the key came up.
        if (_activeScene == SceneKind.Game || _observationSession is not null)
        {
            // Releasing a Control key itself clears the modifier, whatever e.Control reports for
            // that event.
            _gameScene?.SetMagicBarControlModifier(e.Control && e.KeyCode is not (Keys.ControlKey or Keys.LControlKey or Keys.RControlKey));
        }

        // Removed without any scene check, so a held magic key cannot stay latched across a scene
        // or window change.
        _activeMagicShortcutKeys.Remove(e.KeyCode);
        if (_activeClientShortcuts.Remove(e.KeyCode, out var releasedAction))
        {
            // The belt slot is released only in the game scene, and only if the controller is not
            // holding the same slot, so releasing the key does not cut off a controller hold.
            if (_activeScene == SceneKind.Game && ClientShortcutCatalog.TryGetBeltSlot(releasedAction, out var releasedSlot) && !IsControllerBeltHeld(releasedSlot))
            {
                _gameScene!.ReleaseBeltShortcut(releasedSlot);
            }

            // A release whose press was recorded as a shortcut is always suppressed, whichever
            // window has opened since.
            Suppress(e);
            return;
        }

        // The message box captures key releases.
        if (_messageBox.IsOpen)
        {
            Suppress(e);
            return;
        }

        // Observation captures key releases.
        if (_observationSession is not null)
        {
            Suppress(e);
            return;
        }

        if (_keyBindingsWindow.IsOpen || _settingsWindow.IsOpen)
        {
            Suppress(e);
        }
    }

    /// <summary>
    /// Returns true for A, C, X and V even when there was nothing to copy or paste, so those
    /// combinations are always suppressed by the caller.
    /// </summary>
    private bool HandleClipboardOrSelection(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.A:
                _loginScene.Handle(_graphicsDevice, TextCommand.SelectAll, false);
                return true;
            case Keys.C:
                if (_loginScene.Copy() is { } copied)
                {
                    Clipboard.SetText(copied);
                }

                return true;
            case Keys.X:
                if (_loginScene.Cut() is { } cut)
                {
                    Clipboard.SetText(cut);
                }

                return true;
            case Keys.V:
                // Control characters such as line breaks are removed because Enter owns submission.
                var pasted = new string(Clipboard.GetText().Where(character => !char.IsControl(character)).ToArray());
                // For example, clipboard text "ab", a line break, then "cd" pastes as "abcd". Text
                // made only of control characters pastes nothing.
                if (pasted.Length > 0)
                {
                    _loginScene.Paste(pasted);
                }

                return true;
        }

        return false;
    }

    /// <summary>
    /// Branch order mirrors HandleKeyDown: message box, observation and the key bindings window
    /// swallow characters before any scene sees them.
    /// </summary>
    private void HandleKeyPress(object? sender, KeyPressEventArgs e)
    {
        // Modal windows and observation swallow typed characters.
        if (_messageBox.IsOpen)
        {
            e.Handled = true;
            return;
        }

        if (_observationSession is not null)
        {
            e.Handled = true;
            return;
        }

        if (_keyBindingsWindow.IsOpen)
        {
            e.Handled = true;
            return;
        }

        if (_settingsWindow.IsOpen)
        {
            // Control characters such as backspace are dropped here because KeyDown already turns
            // them into text commands.
            if (_settingsWindow.HasTextInputFocus && !char.IsControl(e.KeyChar))
            {
                _settingsWindow.InputText(e.KeyChar.ToString());
            }

            e.Handled = true;
            return;
        }

        // Characters in the login scene are ignored while login is unavailable, and they are then
        // left unhandled.
        if (_activeScene == SceneKind.Login && _loginScene.LoginAvailable && !char.IsControl(e.KeyChar))
        {
            _loginScene.Input(e.KeyChar.ToString());
            e.Handled = true;
            return;
        }

        // Creation names accept ordinary non-control characters, including spaces.
        if (_activeScene == SceneKind.Select && _selectScene!.CharacterCreationOpen && !char.IsControl(e.KeyChar))
        {
            _selectScene.Input(e.KeyChar.ToString());
            e.Handled = true;
            return;
        }

        // Typed characters reach the game's text input; editing commands are handled in KeyDown.
        if (_activeScene == SceneKind.Game && !char.IsControl(e.KeyChar))
        {
            // '!' and '/' open the chat input with that prefix.
            if (!_gameScene!.HasTextInputFocus && e.KeyChar is '!' or '/')
            {
                _gameScene.OpenChatInput(e.KeyChar);
                ImeInput.Associate(Handle);
            }
            else
            {
                _gameScene.InputText(e.KeyChar.ToString());
            }
            e.Handled = true;
        }
    }
}
