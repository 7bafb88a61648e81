/*
 * Shows the binding rows of a BindingEditorModel and lets the user capture a keyboard key or
 * controller chord for each action, clear or reset it, reset all, and save or cancel. Open builds
 * one ActionControls per action row and the Tab order. Arrange lays out the list, rows and footer,
 * and every scroll change lays out the rows again. Panel contents are drawn through _cache, so
 * each state change calls Invalidate. The action being captured lives in _capturing; HandleKeyDown
 * or CaptureController finish it, and an error string from the model keeps capture going and
 * appears as the status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

internal sealed partial class KeyBindingsWindow : UiWindow, IDisposable
{
    /// <summary>
    /// Layout sizes are logical units; pointer input is converted with _scale.ToLogical before it
    /// is compared with them.
    /// </summary>
    private const float WindowWidth = 760;
    private const float WindowHeight = 580;
    private const float Inset = 22;
    private const float FooterHeight = 106;
    private const float ActionRowHeight = 40;
    private const float ButtonHeight = 30;
    private const float BindingWidth = 180;
    private const float SmallButtonWidth = 76;
    private const float ButtonGap = 6;
    private const float ScrollBarWidth = 5;
    private const float ScrollStep = 80;
    private InterfaceLanguage _language;
    private readonly UiTextureCache _cache = new();
    private UiTextStyle _titleStyle, _groupStyle, _labelStyle, _buttonStyle, _statusStyle;
    private BindingEditorModel _model;
    private BindingEditorRow[] _rows = [];
    /// <summary>
    /// One entry per row that has an Action, keyed by that action id and rebuilt by Open.
    /// </summary>
    private readonly Dictionary<int, ActionControls> _controls = [];
    private readonly UiButton<KeyBindingsCommand> _resetAllButton = new(150, ButtonHeight, string.Empty, KeyBindingsCommand.ResetAll);
    private readonly UiButton<KeyBindingsCommand> _saveButton = new(112, ButtonHeight, string.Empty, KeyBindingsCommand.Save);
    private readonly UiButton<KeyBindingsCommand> _cancelButton = new(112, ButtonHeight, string.Empty, KeyBindingsCommand.Cancel);
    /// <summary>
    /// Holds Binding, Clear and Reset for each action in _controls enumeration order, then the
    /// footer buttons and the close button; _focusIndex points into it and -1 means nothing is
    /// focused.
    /// </summary>
    private readonly List<UiFocusableNode> _focusOrder = [];
    /// <summary>
    /// Maps only the per-row buttons back to their action, so Activate and EnsureFocusedVisible can
    /// tell row buttons from footer buttons.
    /// </summary>
    private readonly Dictionary<UiFocusableNode, int> _focusActions = [];
    private string _status = string.Empty;
    /// <summary>
    /// The action waiting for input, or null when nothing is being captured.
    /// </summary>
    private int? _capturing;
    /// <summary>
    /// Controller capture accepts a chord only after a neutral state has been seen, so buttons
    /// already held when capture starts are not taken as the binding.
    /// </summary>
    private bool _captureReady;
    private int _focusIndex = -1;
    private UiScale _scale;
    private UiViewport _viewport;
    private RectangleF _listBounds;
    /// <summary>
    /// Kept between 0 and GetMaximumScroll(); rows are placed at _listBounds.Top minus this value.
    /// </summary>
    private float _scrollOffset;
    /// <summary>
    /// The button that got the pointer-down; it activates only if the release lands on the same
    /// button.
    /// </summary>
    private UiButton<KeyBindingsCommand> _pressedButton;

    public KeyBindingsWindow(UiRasterizer renderer, InterfaceLanguage language)
        : base(WindowWidth, WindowHeight, 34, WindowWidth, WindowHeight, WindowWidth, WindowHeight)
    {
        _language = language;
        (_titleStyle, _groupStyle, _labelStyle, _buttonStyle, _statusStyle) = CreateStyles(renderer, language);
        // _controls is still empty here, so only the footer texts are set and the unset _model is
        // not read.
        RefreshText();
    }

    public long CacheRebuildCount => _cache.RebuildCount;
    public bool IsCapturing => _capturing is not null;
    public bool IsCapturingController => IsCapturing && _model.Controller;

    public void Open(UiRasterizer renderer, InterfaceLanguage language, BindingEditorModel model, UiViewport viewport)
    {
        // Focus is cleared while the old _focusOrder still exists, because SetFocus indexes into
        // it to unfocus the previous node.
        SetFocus(-1);
        _model = model;
        _rows = model.Rows;
        _controls.Clear();
        _focusOrder.Clear();
        _focusActions.Clear();
        // Group rows get no controls, and a repeated action id would make Dictionary.Add throw.
        foreach (var row in _rows)
            if (row.Action is int action)
                _controls.Add(action, new ActionControls(action));
        BuildFocusOrder();
        _capturing = null;
        _status = string.Empty;
        _scrollOffset = 0;
        SetFocus(-1);
        // SetLanguage returns early for the same language object, so RefreshText still runs next
        // to fill in the new model's labels.
        SetLanguage(renderer, language);
        RefreshText();
        Arrange(viewport);
        OpenWindow();
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        _viewport = viewport;
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        ArrangeCloseButton(_language.FlowDirection);
        _listBounds = new RectangleF(
            Bounds.Left + Inset, TitleBounds.Bottom + 12,
            Bounds.Width - Inset * 2,
            Bounds.Height - 34 - FooterHeight - 24);
        // Rows and footer depend on _listBounds, so they are laid out after it.
        ArrangeRows();
        ArrangeFooter();
        // A resize can shrink the scroll range, so the offset is clamped again.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, GetMaximumScroll());
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, InterfacePalette palette)
    {
        // The window skin is drawn every frame; the panel contents come from _cache, which is
        // rebuilt through the DrawPanel callback.
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds, 50);
        graphicsDevice.DrawUiCache(_cache, Bounds, _scale.Factor, renderer => DrawPanel(renderer, palette));
    }

    public bool Contains(Point clientPoint) => base.Contains(_scale.ToLogical(clientPoint));
    /// <summary>
    /// Only the sign of delta is used, so each event scrolls 80 units: a delta of 120 gives an
    /// offset 80 lower, a delta of -240 an offset 80 higher.
    /// </summary>
    public void ScrollWheel(int delta) { if (delta != 0) SetScrollOffset(_scrollOffset - Math.Sign(delta) * ScrollStep); }

    public void HandleKeyDown(KeyEventArgs key)
    {
        // During capture every key is consumed. Escape ends capture and keeps the old binding, and
        // Back or Delete clears it. In controller mode other keys are ignored, and a lone modifier
        // waits so a combination can be pressed.
        if (_capturing is int capturing)
        {
            if (key.KeyCode == Keys.Escape) { CompleteCapture(null); return; }
            if (key.KeyCode is Keys.Back or Keys.Delete) { CompleteCapture(_model.Clear(capturing)); return; }
            if (!_model.Controller && !IsModifierOnly(key.KeyCode))
                CompleteCapture(_model.BindKey(capturing, key));
            return;
        }
        // Up and Down move one row height (40); Prior and Next move a full list height.
        switch (key.KeyCode)
        {
            case Keys.Escape: Close(); break;
            case Keys.Tab: FocusNext(key.Shift); break;
            case Keys.Up: SetScrollOffset(_scrollOffset - ActionRowHeight); break;
            case Keys.Down: SetScrollOffset(_scrollOffset + ActionRowHeight); break;
            case Keys.Prior: SetScrollOffset(_scrollOffset - _listBounds.Height); break;
            case Keys.Next: SetScrollOffset(_scrollOffset + _listBounds.Height); break;
            case Keys.Home: SetScrollOffset(0); break;
            case Keys.End: SetScrollOffset(GetMaximumScroll()); break;
            case Keys.Enter or Keys.Space:
                ActivateFocused(); break;
        }
    }

    public void PointerDown(Point clientPoint)
    {
        var p = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        // IndexOf yields -1 if the node is missing, which just clears focus.
        if (BeginCloseButtonInteraction(MouseButtons.Left, p, _language.FlowDirection))
        { SetFocus(_focusOrder.IndexOf(CloseButtonNode)); _cache.Invalidate(); return; }
        // Buttons scrolled out of the list are skipped by IsVisibleButton and cannot be pressed.
        foreach (var button in GetButtons())
            if (IsVisibleButton(button) && button.Contains(p))
            { SetFocus(_focusOrder.IndexOf(button)); button.IsPressed = true; _pressedButton = button; _cache.Invalidate(); return; }
        // A press that hits no button may start moving the window.
        if (BeginWindowInteraction(p)) _cache.Invalidate();
    }

    public void PointerMove(Point clientPoint)
    {
        var p = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(p);
        // While the window is dragged, the whole layout follows its new position, and hover
        // updates wait.
        if (IsDragging) { Arrange(_viewport); return; }
        var changed = MoveCloseButtonInteraction(p, _language.FlowDirection);
        foreach (var button in GetButtons())
        {
            var hovered = IsVisibleButton(button) && button.Contains(p);
            if (button.IsHovered != hovered) { button.IsHovered = hovered; changed = true; }
        }
        if (changed) _cache.Invalidate();
    }

    public void PointerUp(Point clientPoint)
    {
        var p = _scale.ToLogical(clientPoint);
        var close = EndCloseButtonInteraction(MouseButtons.Left);
        EndWindowInteraction();
        var pressed = _pressedButton;
        _pressedButton = null;
        if (pressed is not null)
        {
            // Activation needs the press still active and the release inside the same visible
            // button, so dragging off a button cancels it.
            var activate = pressed.IsPressed && IsVisibleButton(pressed) && pressed.Contains(p);
            pressed.IsPressed = false;
            if (activate) Activate(pressed);
        }
        // Close runs after any button activation from the same release.
        if (close) Close();
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        if (ReferenceEquals(_language, language)) return;
        // New styles are made before the old ones are disposed, so if creation throws the window
        // keeps working styles.
        var (newTitleStyle, newGroupStyle, newLabelStyle, newButtonStyle, newStatusStyle) = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _groupStyle, _labelStyle, _buttonStyle, _statusStyle) = (newTitleStyle, newGroupStyle, newLabelStyle, newButtonStyle, newStatusStyle);
        _language = language;
        RefreshText();
        // The flow direction may have changed, which mirrors the layout.
        if (IsOpen) Arrange(_viewport);
    }

    public void Dispose()
    {
        DisposeStyles();
        _cache.Dispose();
    }

    /// <summary>
    /// Clears capture, status, pointer and focus state so the next Open starts clean; _model and
    /// _controls stay until Open replaces them.
    /// </summary>
    protected override void OnClosed()
    {
        _capturing = null;
        _status = string.Empty;
        _pressedButton = null;
        foreach (var button in GetButtons()) { button.IsHovered = false; button.IsPressed = false; }
        SetFocus(-1);
        _cache.Invalidate();
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_model.Title, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        // Rows are clipped to the list area and walked from the scrolled top; rows wholly outside
        // it are skipped.
        renderer.PushClip(_listBounds);
        var y = _listBounds.Top - _scrollOffset;
        foreach (var row in _rows)
        {
            // The row width leaves room for the scroll bar plus a 10-unit gap.
            var rowBounds = new RectangleF(_listBounds.Left, y, _listBounds.Width - ScrollBarWidth - 10, row.Height);
            // The edge tests are inclusive, so a row that only touches the list edge is still
            // drawn.
            if (rowBounds.Bottom >= _listBounds.Top && rowBounds.Top <= _listBounds.Bottom)
            {
                if (row.Group is not null)
                {
                    renderer.Text(row.Group, new RectangleF(rowBounds.Left + 8, rowBounds.Top, rowBounds.Width - 16, rowBounds.Height), _groupStyle, palette.ButtonBorder);
                    // A 1-unit rule under the group heading, drawn at 34% opacity.
                    renderer.Fill(new RectangleF(rowBounds.Left + 8, rowBounds.Bottom - 2, rowBounds.Width - 16, 1), WithAlpha(palette.ButtonBorder, 0.34F));
                }
                else if (row.Action is int action)
                {
                    var controls = _controls[action];
                    renderer.Text(row.Label, GetActionLabelBounds(rowBounds), _labelStyle, palette.Text);
                    // Button positions come from ArrangeRows, which walks the same y values as
                    // this loop.
                    controls.Binding.Draw(renderer, _buttonStyle, palette);
                    controls.Clear.Draw(renderer, _buttonStyle, palette);
                    controls.Reset.Draw(renderer, _buttonStyle, palette);
                }
            }
            y += row.Height;
        }
        renderer.PopClip();
        DrawScrollBar(renderer, palette);
        _resetAllButton.Draw(renderer, _buttonStyle, palette);
        _saveButton.Draw(renderer, _buttonStyle, palette);
        _cancelButton.Draw(renderer, _buttonStyle, palette);
        if (_status.Length > 0) renderer.Text(_status, GetStatusBounds(), _statusStyle, ItemPresentation.Danger);
    }

    private void ArrangeRows()
    {
        // Must match the y walk in DrawPanel so buttons line up with labels, and must run again
        // after every scroll change.
        var y = _listBounds.Top - _scrollOffset;
        foreach (var row in _rows)
        {
            if (row.Action is int action)
            {
                var rowBounds = new RectangleF(_listBounds.Left, y, _listBounds.Width - ScrollBarWidth - 10, row.Height);
                ArrangeActionControls(_controls[action], rowBounds);
            }
            y += row.Height;
        }
    }

    private void ArrangeActionControls(ActionControls controls, RectangleF row)
    {
        // Positions run inward from the row's end edge. With a 701-wide row, right is 693: Reset
        // sits at 617, Clear at 535 and Binding at 349.
        var right = row.Width - 8;
        var y = row.Top + (row.Height - ButtonHeight) / 2;
        ArrangeLogical(controls.Reset, row, right - SmallButtonWidth, y);
        right -= SmallButtonWidth + ButtonGap;
        ArrangeLogical(controls.Clear, row, right - SmallButtonWidth, y);
        right -= SmallButtonWidth + ButtonGap;
        ArrangeLogical(controls.Binding, row, right - BindingWidth, y);
    }

    private void ArrangeLogical(UiButton<KeyBindingsCommand> button, RectangleF row, float logicalX, float y)
    {
        // In left-to-right, logicalX is measured from row.Left; otherwise it is mirrored, so a
        // 76-wide Reset at 617 in a 701-wide row lands 8 units from row.Left.
        var x = _language.FlowDirection == UiFlowDirection.LeftToRight ? row.Left + logicalX : row.Right - logicalX - button.DesiredSize.Width;
        button.Arrange(new RectangleF(x, y, button.DesiredSize.Width, button.DesiredSize.Height), _language.FlowDirection);
    }

    private void ArrangeFooter()
    {
        var y = _listBounds.Bottom + 18;
        // ResetAll sits at the start edge; Cancel sits at the end edge, with Save next to it
        // toward the centre.
        var left = _language.FlowDirection == UiFlowDirection.LeftToRight ? Bounds.Left + Inset : Bounds.Right - Inset - _resetAllButton.DesiredSize.Width;
        _resetAllButton.Arrange(new RectangleF(left, y, _resetAllButton.DesiredSize.Width, _resetAllButton.DesiredSize.Height), _language.FlowDirection);
        var right = _language.FlowDirection == UiFlowDirection.LeftToRight ? Bounds.Right - Inset - _cancelButton.DesiredSize.Width : Bounds.Left + Inset;
        _cancelButton.Arrange(new RectangleF(right, y, _cancelButton.DesiredSize.Width, _cancelButton.DesiredSize.Height), _language.FlowDirection);
        // In right-to-left, right holds Cancel's left edge, so Save is placed after Cancel's width
        // and a gap.
        var save = _language.FlowDirection == UiFlowDirection.LeftToRight ? right - ButtonGap - _saveButton.DesiredSize.Width : right + _cancelButton.DesiredSize.Width + ButtonGap;
        _saveButton.Arrange(new RectangleF(save, y, _saveButton.DesiredSize.Width, _saveButton.DesiredSize.Height), _language.FlowDirection);
    }

    private RectangleF GetActionLabelBounds(RectangleF row)
    {
        // Labels have a fixed width of 245, inset 12 from the start edge.
        var x = _language.FlowDirection == UiFlowDirection.LeftToRight ? row.Left + 12 : row.Right - 12 - 245;
        return new RectangleF(x, row.Top, 245, row.Height);
    }

    private RectangleF GetStatusBounds() => new(Bounds.Left + Inset, _resetAllButton.Bounds.Bottom + 6, Bounds.Width - Inset * 2, 34);

    private void DrawScrollBar(UiRasterizer renderer, InterfacePalette palette)
    {
        var maximum = GetMaximumScroll();
        // No bar is drawn when all the content fits.
        if (maximum <= 0) return;
        var scroll = new RectangleF(_listBounds.Right - ScrollBarWidth, _listBounds.Top, ScrollBarWidth, _listBounds.Height);
        var height = GetContentHeight();
        // Thumb height is the visible fraction of the track, with a minimum of 24. A 400-high list
        // over 800 of content gives a 200 thumb; at offset 200 of a 400 maximum it sits 100 below
        // the track top.
        var thumbHeight = Math.Max(24, scroll.Height * scroll.Height / height);
        var thumbY = scroll.Top + (scroll.Height - thumbHeight) * (_scrollOffset / maximum);
        renderer.FillRounded(scroll, 2.5F, palette.Field);
        renderer.FillRounded(new RectangleF(scroll.Left, thumbY, scroll.Width, thumbHeight), 2.5F, palette.ButtonBorder);
    }

    private void FocusNext(bool reverse)
    {
        var count = _focusOrder.Count;
        // With nothing focused, the start index makes the first step land on 0 going forward or
        // count-1 going back. An empty order never enters the loop, so modulo by zero cannot
        // happen.
        var index = _focusIndex < 0 ? (reverse ? 0 : count - 1) : _focusIndex;
        for (var attempt = 0; attempt < count; attempt++)
        {
            index = (index + (reverse ? -1 : 1) + count) % count;
            // Disabled buttons are skipped; the close button is not a UiButton and is always
            // accepted. If every candidate is disabled, focus stays where it was.
            if (_focusOrder[index] is not UiButton<KeyBindingsCommand> candidate || candidate.IsEnabled) { SetFocus(index); EnsureFocusedVisible(); return; }
        }
    }

    private void ActivateFocused()
    {
        if (_focusIndex < 0) return;
        var focus = _focusOrder[_focusIndex];
        // Only the close button is not a UiButton in _focusOrder, so the cast below holds.
        if (focus == CloseButtonNode) { ActivateCloseButton(KeyBindingsCommand.Cancel); Close(); }
        else { var b = (UiButton<KeyBindingsCommand>)focus; if (b.IsEnabled) Activate(b); }
    }

    private void Activate(UiButton<KeyBindingsCommand> button)
    {
        button.Activate();
        // Row buttons are found through _focusActions. Capture starts capture and resets readiness
        // so a controller must go neutral first. Clear and Reset go through CompleteCapture, so a
        // model error shows as the status and a success also cancels any capture in progress.
        if (_focusActions.TryGetValue(button, out var action)) switch (button.Action)
        {
            case KeyBindingsCommand.Capture: _capturing = action; _captureReady = false; _status = string.Empty; RefreshText(); return;
            case KeyBindingsCommand.Clear: CompleteCapture(_model.Clear(action)); return;
            case KeyBindingsCommand.Reset: CompleteCapture(_model.Reset(action)); return;
        }
        switch (button.Action)
        {
            // ResetAll also ends any capture in progress.
            case KeyBindingsCommand.ResetAll: _model.ResetAll(); _capturing = null; _status = string.Empty; RefreshText(); break;
            case KeyBindingsCommand.Save: _model.Save(); Close(); break;
            case KeyBindingsCommand.Cancel: Close(); break;
            // A row command on a button missing from _focusActions ends up here and throws.
            default: throw new InvalidOperationException("The key binding command has no target action.");
        }
    }

    public void CaptureController(ControllerState? state)
    {
        if (_capturing is not int capturing || !_model.Controller) return;
        // A null state resets readiness, so the controller must be seen neutral again.
        if (state is null) { _captureReady = false; return; }
        if (!_captureReady) { _captureReady = state.Value.IsNeutral; return; }
        if (state.Value.Held(ControllerButtons.Start)) { CompleteCapture(null); return; }
        // LeftStick and the two triggers act only as modifiers. With LT and A held, the chord is A
        // and the modifier is LT; holding only modifiers binds nothing.
        const ControllerButtons modifiers = ControllerButtons.LeftStick | ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger;
        var chord = state.Value.Buttons & ~modifiers;
        if (chord == 0) return;
        // Readiness is cleared before binding, so after a rejected chord the buttons must be
        // released before the next try.
        _captureReady = false;
        CompleteCapture(_model.BindController(capturing, new ControllerChord(chord, state.Value.Buttons & modifiers)));
    }

    private void CompleteCapture(string error)
    {
        // The model returns null on success, which ends capture. An error keeps the same action in
        // capture and shows the message.
        if (error is null) _capturing = null;
        _status = error ?? string.Empty;
        RefreshText();
    }

    private void RefreshText()
    {
        foreach (var (action, controls) in _controls)
        {
            // The binding button shows a prompt while its action is being captured, otherwise the
            // unbound text or the model's label.
            controls.Binding.Text = _capturing == action
                ? _model.Controller ? "Press button / LT+button" : _language.KeyBindingsPressKey
                : !_model.IsBound(action)
                    ? _language.KeyBindingsUnbound
                    : _model.Label(action);
            controls.Clear.Text = _language.KeyBindingsClear;
            // Clear is disabled for unbound actions, which also makes FocusNext skip it.
            controls.Clear.IsEnabled = _model.IsBound(action);
            controls.Reset.Text = _language.KeyBindingsReset;
        }
        _resetAllButton.Text = _language.KeyBindingsResetAll;
        _saveButton.Text = _language.KeyBindingsSave;
        _cancelButton.Text = _language.KeyBindingsCancel;
        _cache.Invalidate();
    }

    private void SetScrollOffset(float offset)
    {
        var next = Math.Clamp(offset, 0, GetMaximumScroll());
        // Skipping unchanged offsets avoids laying out and redrawing again.
        if (_scrollOffset == next) return;
        _scrollOffset = next;
        // Rows are laid out again so button hit bounds match the drawn positions.
        ArrangeRows();
        _cache.Invalidate();
    }

    private void EnsureFocusedVisible()
    {
        // Only row buttons scroll the list; footer and close buttons are always visible.
        if (_focusIndex < 0 || !_focusActions.TryGetValue(_focusOrder[_focusIndex], out var action)) return;
        // y is measured from the top of the content, not the screen. A row at y 400 with height 40
        // in a 416-high list at offset 0 ends below the view, so the offset becomes 24.
        var y = 0F;
        foreach (var row in _rows)
        {
            if (row.Action == action)
            {
                if (y < _scrollOffset) SetScrollOffset(y);
                else if (y + row.Height > _scrollOffset + _listBounds.Height) SetScrollOffset(y + row.Height - _listBounds.Height);
                return;
            }
            y += row.Height;
        }
    }

    private void SetFocus(int index)
    {
        // The old node loses focus before the index changes; callers must clear focus before
        // emptying _focusOrder.
        if (_focusIndex >= 0) _focusOrder[_focusIndex].SetFocused(false);
        _focusIndex = index;
        if (_focusIndex >= 0) _focusOrder[_focusIndex].SetFocused(true);
        _cache.Invalidate();
    }

    private void BuildFocusOrder()
    {
        foreach (var (action, controls) in _controls)
        {
            AddFocus(controls.Binding, action);
            AddFocus(controls.Clear, action);
            AddFocus(controls.Reset, action);
        }
        // The footer and close nodes come after all rows in Tab order and have no _focusActions
        // entry.
        _focusOrder.Add(_resetAllButton);
        _focusOrder.Add(_saveButton);
        _focusOrder.Add(_cancelButton);
        _focusOrder.Add(CloseButtonNode);
    }

    private void AddFocus(UiFocusableNode node, int action)
    {
        _focusOrder.Add(node);
        // Dictionary.Add throws if the same node is added twice.
        _focusActions.Add(node, action);
    }

    /// <summary>
    /// The close button is left out; the base class handles its hover and press.
    /// </summary>
    private IEnumerable<UiButton<KeyBindingsCommand>> GetButtons()
    {
        foreach (var controls in _controls.Values)
        {
            yield return controls.Binding;
            yield return controls.Clear;
            yield return controls.Reset;
        }
        yield return _resetAllButton;
        yield return _saveButton;
        yield return _cancelButton;
    }

    /// <summary>
    /// Footer buttons always count as visible; row buttons only while they overlap the list area.
    /// </summary>
    private bool IsVisibleButton(UiButton<KeyBindingsCommand> button) => ReferenceEquals(button, _resetAllButton) || ReferenceEquals(button, _saveButton) || ReferenceEquals(button, _cancelButton) || _listBounds.IntersectsWith(button.Bounds);
    /// <summary>
    /// Zero when the content fits, which also hides the scroll bar.
    /// </summary>
    private float GetMaximumScroll() => Math.Max(0, GetContentHeight() - _listBounds.Height);
    private float GetContentHeight() => _rows.Sum(row => row.Height);
    private static bool IsModifierOnly(Keys key) => key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LControlKey or Keys.RControlKey or Keys.LShiftKey or Keys.RShiftKey or Keys.LMenu or Keys.RMenu;

    /// <summary>
    /// Group and label styles are separate objects with the same settings, since DisposeStyles
    /// disposes each one.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Group, UiTextStyle Label, UiTextStyle Button, UiTextStyle Status) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language),
        renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Center, language.ReadingDirection));

    private void DisposeStyles()
    {
        _statusStyle.Dispose();
        _buttonStyle.Dispose();
        _labelStyle.Dispose();
        _groupStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Replaces the alpha outright rather than scaling the existing value.
    /// </summary>
    private static Color4 WithAlpha(Color4 colour, float alpha) => new(colour.R, colour.G, colour.B, alpha);

    /// <summary>
    /// Each button's command says what it does, and the action id is looked up through
    /// _focusActions.
    /// </summary>
    private sealed class ActionControls(int action)
    {
        public int Action { get; } = action;
        public UiButton<KeyBindingsCommand> Binding { get; } = new(BindingWidth, ButtonHeight, string.Empty, KeyBindingsCommand.Capture);
        public UiButton<KeyBindingsCommand> Clear { get; } = new(SmallButtonWidth, ButtonHeight, string.Empty, KeyBindingsCommand.Clear);
        public UiButton<KeyBindingsCommand> Reset { get; } = new(SmallButtonWidth, ButtonHeight, string.Empty, KeyBindingsCommand.Reset);
    }
}
