/*
 * Implements the account-creation form as a fixed-size window with account, password and
 * confirmation text boxes, a create button and a close button. The controls are placed with nested
 * stack layouts and drawn into a texture cache. Every visible change calls `_cache.Invalidate`, so
 * the next `Draw` rebuilds the cache, and the caret is drawn on top of it. Pointer coordinates are
 * turned into logical units through `_scale`, which is set in `Arrange`; `Open` or `Arrange` must
 * run before pointer calls give meaningful points. Focus moves through `_focusOrder`, and several
 * methods depend on its fixed index order.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

internal sealed class AccountCreationPanel : UiWindow, IDisposable
{
    private readonly UiTextBox _accountInput;
    private readonly UiTextBox _passwordInput;
    private readonly UiTextBox _confirmationInput;
    private readonly LoginCredentials _credentials = new();
    private readonly TextEditor _confirmation = new();
    /// <summary>
    /// The title's 458 width matches the window width passed to the base constructor.
    /// </summary>
    private readonly UiLayoutItem _title = new(458, 34);
    private readonly UiLayoutItem _accountLabel = new(150, 30);
    private readonly UiLayoutItem _passwordLabel = new(150, 30);
    private readonly UiLayoutItem _confirmationLabel = new(150, 30);
    private readonly UiButton<LoginAction> _createButton;
    private readonly UiLayoutItem _status = new(402, 22);
    private readonly UiStackLayout _layout;
    private readonly UiFocusScope _focus = new();
    /// <summary>
    /// The index order is relied on elsewhere: 0–2 are the text boxes, 3 is the create button and 4
    /// is the close button.
    /// </summary>
    private readonly UiFocusableNode[] _focusOrder;
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _inputStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _statusStyle;
    private UiButton<LoginAction>? _pressedButton;
    private UiScale _scale;
    private LoginStatus _statusValue;
    private RectangleF _panelBounds => Bounds;
    /// <summary>
    /// This is null when nothing has focus (index -1) or when a button has focus.
    /// </summary>
    private UiTextBox? FocusedTextBox => _focus.Index >= 0 ? _focusOrder[_focus.Index] as UiTextBox : null;

    public AccountCreationPanel(
        UiRasterizer renderer,
        InterfaceLanguage language,
        UiTextInputScope textInput)
        : base(458, LoginFormTemplate.GetPanelHeight(4), 34, 458, LoginFormTemplate.GetPanelHeight(4), 458, LoginFormTemplate.GetPanelHeight(4))
    {
        _language = language;
        (_titleStyle, _labelStyle, _inputStyle, _buttonStyle, _statusStyle) = LoginFormTemplate.CreateTextStyles(renderer, language);
        // Each text box edits a shared editor object, so `Account`, `Password` and
        // `PasswordsMatch` read the live text. The callback marks the cached texture stale on any
        // edit.
        _accountInput = new UiTextBox(240, 30, _credentials.Account, _inputStyle, false, textInput, invalidated: _cache.Invalidate);
        _passwordInput = new UiTextBox(240, 30, _credentials.Password, _inputStyle, true, textInput, invalidated: _cache.Invalidate);
        _confirmationInput = new UiTextBox(240, 30, _confirmation, _inputStyle, true, textInput, invalidated: _cache.Invalidate);
        _createButton = new UiButton<LoginAction>(240, 30, language.CreateAccount, LoginAction.ConfirmCreateAccount) { IsPrimary = true };
        _focusOrder = [
            _accountInput, _passwordInput, _confirmationInput,
            _createButton, CloseButtonNode];
        var passwordRow = new UiStackLayout(UiStackOrientation.Horizontal, 12,
            [
                _passwordLabel,
                _passwordInput
            ]);
        // The blank 150-wide item takes the place of a label, so the button lines up under the
        // input column.
        var buttons = new UiStackLayout(UiStackOrientation.Horizontal, 12,
            [
                new UiLayoutItem(150, 30),
                _createButton
            ]);
        var accountRow = new UiStackLayout(UiStackOrientation.Horizontal, 12,
            [
                _accountLabel,
                _accountInput
            ]);
        var confirmationRow = new UiStackLayout(UiStackOrientation.Horizontal, 12,
            [
                _confirmationLabel,
                _confirmationInput
            ]);
        _layout = new UiStackLayout(UiStackOrientation.Vertical, 6,
            [
                accountRow,
                passwordRow,
                confirmationRow,
                buttons,
                _status
            ]);
    }

    public Cursor GetCursor(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        return _accountInput.Contains(point) || _passwordInput.Contains(point) || _confirmationInput.Contains(point)
            ? Cursors.IBeam
            : GetWindowCursor(point);
    }
    public long CacheRebuildCount => _cache.RebuildCount;
    public string Account => _credentials.Account.Text;
    public string Password => _credentials.Password.Text;
    /// <summary>
    /// This is a plain string comparison, so two empty fields count as matching.
    /// </summary>
    public bool PasswordsMatch => _credentials.Password.Text == _confirmation.Text;

    /// <summary>
    /// Clears all three fields and the status before opening, so a reopened panel never shows
    /// earlier input. Focus then goes to the account box at index 0.
    /// </summary>
    public void Open(UiViewport viewport)
    {
        _credentials.Account.SetText(string.Empty);
        _credentials.Password.SetText(string.Empty);
        _confirmation.SetText(string.Empty);
        _statusValue = LoginStatus.None;
        OpenWindow();
        Arrange(viewport);
        SetFocus(0);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language, UiViewport viewport)
    {
        // The old styles are kept until the text boxes have switched to the new ones, then
        // disposed in the reverse of their creation order.
        var old = (_titleStyle, _labelStyle, _inputStyle, _buttonStyle, _statusStyle);
        _language = language;
        (_titleStyle, _labelStyle, _inputStyle, _buttonStyle, _statusStyle) = LoginFormTemplate.CreateTextStyles(renderer, language);
        _accountInput.SetTextStyle(_inputStyle);
        _passwordInput.SetTextStyle(_inputStyle);
        _confirmationInput.SetTextStyle(_inputStyle);
        _createButton.Text = language.CreateAccount;
        old.Item5.Dispose();
        old.Item4.Dispose();
        old.Item3.Dispose();
        old.Item2.Dispose();
        old.Item1.Dispose();
        Arrange(viewport);
    }

    public void SetStatus(LoginStatus status)
    {
        // Repeating the current status returns early, so no cache rebuild happens.
        if (_statusValue == status)
            return;
        _statusValue = status;
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        _cache.Invalidate();
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        LoginFormTemplate.ArrangeTitleBar(_title, CloseButtonNode, _panelBounds, _language.FlowDirection);
        // The content starts 28 units in from the left edge and 56 units down from the top: the
        // 34-unit title bar plus a 22-unit gap. It is sized to the layout's desired size, not to
        // the window.
        _layout.Arrange(new RectangleF(_panelBounds.Left + 28, _panelBounds.Top + 34 + 22,
            _layout.DesiredSize.Width, _layout.DesiredSize.Height), _language.FlowDirection);
    }

    public void Draw(GraphicsDevice graphicsDevice, InterfacePalette palette, bool drawCaret)
    {
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_cache, _panelBounds, _scale.Factor,
            renderer => DrawPanel(renderer, palette));
        // The caret is drawn directly rather than into the cached texture, so turning `drawCaret`
        // on and off never forces a rebuild.
        if (!drawCaret || FocusedTextBox is not { } input || !input.TryGetCaret(out var caret))
            return;
        graphicsDevice.DrawSolid(caret, _scale.Factor, palette.Text);
    }

    public void FocusNext(bool reverse) => SetFocus(_focus.GetNextIndex(_focusOrder.Length, reverse));

    public void PointerDown(UiRasterizer renderer, Point clientPoint, bool extendSelection)
    {
        var point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        // `Length - 2` limits the loop to the three text boxes at the front of `_focusOrder`,
        // which makes the cast valid.
        for (var i = 0; i < _focusOrder.Length - 2; i++)
        {
            var input = (UiTextBox)_focusOrder[i];
            if (!input.Contains(point))
                continue;

            SetFocus(i);
            input.PointerDown(renderer, point, extendSelection);
            return;
        }

        if (_createButton.Contains(point))
        {
            // Pressing only records the button. `PointerUp` activates it later, and only if the
            // release lands on the same button.
            SetFocus(3);
            _createButton.IsPressed = true;
            _cache.Invalidate();
            _pressedButton = _createButton;
            return;
        }

        if (BeginCloseButtonInteraction(MouseButtons.Left, point, _language.FlowDirection))
        {
            SetFocus(4);
            _cache.Invalidate();
            return;
        }

        // A press on empty space clears focus and hands the point to the base window's interaction
        // handling.
        SetFocus(-1);
        BeginWindowInteraction(point);
    }

    public void PointerMove(UiRasterizer renderer, Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(point);
        // While the window interaction is active, the panel is re-arranged on every move so the
        // children follow the window bounds.
        if (IsWindowInteracting)
            Arrange(WindowViewport);
        var hover = _createButton.Contains(point);
        if (_createButton.IsHovered != hover)
        {
            _createButton.IsHovered = hover;
            _cache.Invalidate();
        }
        if (MoveCloseButtonInteraction(point, _language.FlowDirection))
            _cache.Invalidate();
    }

    public LoginAction? PointerUp(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        // The action fires only when the release point is still inside the pressed button. If the
        // user presses create, drags off and releases, the result is null.
        LoginAction? action = _pressedButton?.Contains(point) == true ? _pressedButton.Activate() : null;
        // This is read before `EndCloseButtonInteraction` so the close button's look can be
        // refreshed after that call.
        var wasClosing = IsCloseButtonInteracting;
        // A completed close-button click replaces any create action with a cancel.
        if (EndCloseButtonInteraction(MouseButtons.Left))
            action = LoginAction.CancelCreateAccount;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }
        _pressedButton = null;
        EndWindowInteraction();
        if (wasClosing)
            _cache.Invalidate();
        return action;
    }

    /// <summary>
    /// Pressing activate while focus is in any text box submits through the create button.
    /// </summary>
    public LoginAction? ActivateFocused() => _focus.Index switch
    {
        0 or 1 or 2 => _createButton.Activate(),
        3 => _createButton.Activate(),
        4 => ActivateCloseButton(LoginAction.CancelCreateAccount),
        _ => null
    };
    /// <summary>
    /// Returns null unless the create button or the close button has focus.
    /// </summary>
    public LoginAction? ActivateButton() => _focus.Index >= 3 ? ActivateFocused() : null;

    public void Dispose()
    {
        // Resources are released in the reverse of their creation order.
        _cache.Dispose();
        _confirmationInput.Dispose();
        _passwordInput.Dispose();
        _accountInput.Dispose();
        _statusStyle.Dispose();
        _buttonStyle.Dispose();
        _inputStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        // Use the static window artwork bar as this panel's fixed title bar.
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.CreateAccount, _title.Bounds, _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        renderer.Text(_language.Account, _accountLabel.Bounds, _labelStyle, palette.Text);
        _accountInput.Draw(renderer, palette);
        renderer.Text(_language.Password, _passwordLabel.Bounds, _labelStyle, palette.Text);
        _passwordInput.Draw(renderer, palette);
        renderer.Text(_language.LoginWindow.ConfirmPassword, _confirmationLabel.Bounds, _labelStyle, palette.Text);
        _confirmationInput.Draw(renderer, palette);
        _createButton.Draw(renderer, _buttonStyle, palette);
        // No status line is drawn while the status is `None`.
        if (_statusValue != LoginStatus.None)
            renderer.Text(_language.LoginWindow.Get(_statusValue), _status.Bounds, _statusStyle, palette.MutedText);
    }

    private void SetFocus(int index)
    {
        // `Set` reports whether focus changed, and the cache is invalidated only then. An index of
        // -1 passes null as the node.
        if (_focus.Set(index, index >= 0 ? _focusOrder[index] : null))
            _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        // A synthetic pointer-up releases any pressed button and ends window or close-button
        // interaction. Any action it returns is discarded because the window is already closed.
        _ = PointerUp(new Point(-1, -1));
        SetFocus(-1);
    }
}
