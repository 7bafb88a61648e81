/*
 * Runs the login window: it builds the form's controls and stacked layout, routes pointer and
 * keyboard focus to them, and turns clicks or activations into LoginAction values for the caller.
 * Drawing goes through two texture caches, one for the header buttons laid across the viewport and
 * one for the panel, and each state change invalidates only the cache that shows it. A single
 * focus-order array ties everything together: text boxes first, then the check box and panel
 * buttons, with header buttons last, and pointer, tab and activation code all index into it.
 * Arrange must run before drawing or hit testing, since it sets the scale and all control bounds.
 */
using System.Drawing;
using Vortice.Direct2D1;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

internal sealed class LoginPanel : UiWindow, IDisposable
{
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _inputStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _statusStyle;
    private readonly UiTextBox _accountInput;
    private readonly UiTextBox _passwordInput;
    private readonly UiButton<LoginAction> _loginButton;
    private readonly UiButton<LoginAction> _googleButton;
    private readonly UiButton<LoginAction> _discordButton;
    private readonly UiButton<LoginAction> _savedAccountsButton;
    private readonly ID2D1Bitmap1 _googleIcon;
    private readonly ID2D1Bitmap1 _discordIcon;
    private readonly UiCheckBox<LoginAction> _rememberCheckBox;
    private readonly UiButton<LoginAction> _createButton;
    private readonly UiButton<LoginAction> _changePasswordButton;
    private readonly UiButton<LoginAction> _forgotPasswordButton;
    private readonly UiButton<LoginAction> _closeButton;
    private readonly UiButton<LoginAction> _rankingsButton;
    private readonly UiButton<LoginAction> _patchNotesButton;
    private readonly UiButton<LoginAction> _settingsButton;
    private readonly SceneHeader<LoginAction> _header;
    private readonly UiStackLayout _layout;
    /// <summary>
    /// Tab order and hit-test list. PointerDown hard-wires indices 0 and 1 to the account and
    /// password boxes, and every entry from HeaderStartIndex on must be a header button.
    /// </summary>
    private readonly UiFocusableNode[] _focusOrder;
    private readonly UiLayoutItem _title = new(LoginFormTemplate.PanelWidth, LoginFormTemplate.TitleBarHeight);
    private readonly UiLayoutItem _accountLabel = new(LoginFormTemplate.LabelWidth, LoginFormTemplate.ControlHeight);
    private readonly UiLayoutItem _passwordLabel = new(LoginFormTemplate.LabelWidth, LoginFormTemplate.ControlHeight);
    private readonly UiLayoutItem _status = new(LoginFormTemplate.FormWidth, LoginFormTemplate.StatusHeight);
    private readonly UiFocusScope _focus = new();
    /// <summary>
    /// Header and panel render into separate caches, so a hover or focus change in one does not
    /// rebuild the other; CacheRebuildCount sums both.
    /// </summary>
    private readonly UiTextureCache _headerCache = new();
    private readonly UiTextureCache _panelCache = new();
    /// <summary>
    /// The control captured at PointerDown. PointerUp fires its action only if the release is still
    /// over it, and at most one of this and _pressedCheckBox is set.
    /// </summary>
    private UiButton<LoginAction>? _pressedButton;
    private UiCheckBox<LoginAction>? _pressedCheckBox;
    /// <summary>
    /// Converts client pixel points to logical layout coordinates. It is assigned in Arrange, so
    /// pointer handling before the first Arrange uses the default value.
    /// </summary>
    private UiScale _scale;
    private LoginStatus _loginStatus;
    private RectangleF _panelBounds => Bounds;

    public LoginPanel(
        UiRasterizer renderer,
        InterfaceLanguage language,
        LoginCredentials credentials,
        UiTextInputScope textInput)
        : base(
            LoginFormTemplate.PanelWidth,
            LoginFormTemplate.PanelHeight,
            LoginFormTemplate.TitleBarHeight,
            LoginFormTemplate.PanelWidth,
            LoginFormTemplate.PanelHeight,
            closeButtonInset: 5f)
    {
        _language = language;
        (
            _titleStyle,
            _labelStyle,
            _inputStyle,
            _buttonStyle,
            _statusStyle) = LoginFormTemplate.CreateTextStyles(renderer, language);
        _accountInput = new UiTextBox(
            LoginFormTemplate.InputWidth,
            LoginFormTemplate.ControlHeight,
            credentials.Account,
            _inputStyle,
            false,
            textInput,
            invalidated: _panelCache.Invalidate);
        _passwordInput = new UiTextBox(
            LoginFormTemplate.InputWidth,
            LoginFormTemplate.ControlHeight,
            credentials.Password,
            _inputStyle,
            true,
            textInput,
            invalidated: _panelCache.Invalidate);
        _loginButton = new(LoginFormTemplate.InputWidth, LoginFormTemplate.ControlHeight, language.Login, LoginAction.Login)
        {
            IsPrimary = true
        };
        _rememberCheckBox = new(
            LoginFormTemplate.InputWidth,
            LoginFormTemplate.ControlHeight,
            LoginAction.ToggleRememberDetails);
        const float socialButtonSize = 40f;
        _googleButton = new(
            socialButtonSize,
            socialButtonSize,
            language.ProviderSignIn("Google"),
            LoginAction.GoogleLogin);
        _discordButton = new(
            socialButtonSize,
            socialButtonSize,
            language.ProviderSignIn("Discord"),
            LoginAction.DiscordLogin);
        // Stays disabled until SetSavedAccountsAvailable enables it. While disabled it is neither
        // drawn nor reachable by tab focus.
        _savedAccountsButton = new(150f, socialButtonSize, language.SavedAccounts, LoginAction.SavedAccounts)
        {
            IsEnabled = false
        };
        _googleIcon = LoadProviderIcon(renderer, "GoogleSignIn");
        _discordIcon = LoadProviderIcon(renderer, "DiscordSignIn");
        _rememberCheckBox.Text = language.RememberDetails;
        _createButton = new(LoginFormTemplate.InputWidth, LoginFormTemplate.ControlHeight, language.CreateAccount, LoginAction.CreateAccount);
        _changePasswordButton = new(
            LoginFormTemplate.InputWidth,
            LoginFormTemplate.ControlHeight,
            language.ChangePassword,
            LoginAction.ChangePassword);
        _forgotPasswordButton = new(
            LoginFormTemplate.InputWidth,
            LoginFormTemplate.ControlHeight,
            language.ForgotPassword,
            LoginAction.ForgotPassword);
        _closeButton = new(
            LoginFormTemplate.CloseButtonSize,
            LoginFormTemplate.CloseButtonSize,
            "×",
            LoginAction.Exit);
        _rankingsButton = new(150f, 30f, language.Rankings, LoginAction.Rankings);
        _patchNotesButton = new(150f, 30f, language.PatchNotes, LoginAction.PatchNotes);
        // Rankings and patch notes start disabled and are switched together by
        // SetServerActionsAvailable; nothing here changes the settings button's state.
        _rankingsButton.IsEnabled = false;
        _patchNotesButton.IsEnabled = false;
        _settingsButton = new(150f, 30f, language.Settings, LoginAction.Settings);
        _header = new(new[] { _rankingsButton }, new[]
        {
            _patchNotesButton,
            _settingsButton
        });
        var focusOrder = new List<UiFocusableNode>
        {
            _accountInput,
            _passwordInput,
            _rememberCheckBox,
            _loginButton,
            _googleButton,
            _discordButton,
            _savedAccountsButton,
            _createButton,
            _changePasswordButton,
            _forgotPasswordButton,
            _closeButton
        };
        // Header buttons go last so that HeaderStartIndex, which counts back from the end, marks
        // where they begin.
        focusOrder.AddRange(_header.Buttons);
        _focusOrder = focusOrder.ToArray();
        var accountRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            _accountLabel,
            _accountInput);
        var passwordRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            _passwordLabel,
            _passwordInput);
        // Rows without a label start with an empty label-width item, so their control lines up
        // with the input column.
        var loginRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            new UiLayoutItem(
                LoginFormTemplate.LabelWidth,
                LoginFormTemplate.ControlHeight),
            _loginButton);
        var rememberRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            new UiLayoutItem(
                LoginFormTemplate.LabelWidth,
                LoginFormTemplate.ControlHeight),
            _rememberCheckBox);
        var registerRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            new UiLayoutItem(
                LoginFormTemplate.LabelWidth,
                LoginFormTemplate.ControlHeight),
            _createButton);
        var changePasswordRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            new UiLayoutItem(
                LoginFormTemplate.LabelWidth,
                LoginFormTemplate.ControlHeight),
            _changePasswordButton);
        var forgotPasswordRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            new UiLayoutItem(
                LoginFormTemplate.LabelWidth,
                LoginFormTemplate.ControlHeight),
            _forgotPasswordButton);
        // Centers the two 40-unit icons within the input width: (240 - 80 - 12) / 2 = 74 on each
        // side. The provider row then spans 74 + 40 + 12 + 40 + 74 = 240, and the saved-accounts
        // row spans 150 + 12 + 240 = 402, the full form width.
        float providerGap =
            (LoginFormTemplate.InputWidth - socialButtonSize * 2f - LoginFormTemplate.ColumnSpacing) / 2f;
        var providerRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            0f,
            new UiLayoutItem(providerGap, socialButtonSize),
            new UiStackLayout(UiStackOrientation.Horizontal, LoginFormTemplate.ColumnSpacing, _googleButton, _discordButton),
            new UiLayoutItem(providerGap, socialButtonSize));
        var savedAccountsRow = new UiStackLayout(
            UiStackOrientation.Horizontal,
            LoginFormTemplate.ColumnSpacing,
            _savedAccountsButton,
            providerRow);
        // The rows are stacked top to bottom in this order with 6-unit gaps. The heights must stay
        // in step with LoginFormTemplate.ContentHeight, which sizes the window.
        _layout = new UiStackLayout(
            UiStackOrientation.Vertical,
            LoginFormTemplate.RowSpacing,
            accountRow,
            passwordRow,
            rememberRow,
            loginRow,
            savedAccountsRow,
            registerRow,
            changePasswordRow,
            forgotPasswordRow,
            _status);
    }

    public System.Windows.Forms.Cursor GetCursor(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        // Shows the text cursor over either input box; anywhere else it uses whatever the window
        // base reports.
        return _accountInput.Contains(point) || _passwordInput.Contains(point) ?
            System.Windows.Forms.Cursors.IBeam :
            GetWindowCursor(point);
    }

    public bool RememberDetails { get; private set; }

    public LoginStatus Status => _loginStatus;

    /// <summary>
    /// Sets the stored flag and the check box together. Clicking the box only returns its action
    /// and changes neither.
    /// </summary>
    public void SetRememberDetails(bool value)
    {
        RememberDetails = value;
        _rememberCheckBox.IsChecked = value;
        _panelCache.Invalidate();
    }

    public long CacheRebuildCount => _headerCache.RebuildCount + _panelCache.RebuildCount;

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language, UiViewport viewport)
    {
        // The old styles are kept until the new ones are installed and handed to the text boxes,
        // and only then disposed.
        var oldTitle = _titleStyle;
        var oldLabel = _labelStyle;
        var oldInput = _inputStyle;
        var oldButton = _buttonStyle;
        var oldStatus = _statusStyle;
        _language = language;
        (
            _titleStyle,
            _labelStyle,
            _inputStyle,
            _buttonStyle,
            _statusStyle) = LoginFormTemplate.CreateTextStyles(renderer, language);
        _accountInput.SetTextStyle(_inputStyle);
        _passwordInput.SetTextStyle(_inputStyle);
        _loginButton.Text = language.Login;
        _googleButton.Text = language.ProviderSignIn("Google");
        _discordButton.Text = language.ProviderSignIn("Discord");
        _savedAccountsButton.Text = language.SavedAccounts;
        _rememberCheckBox.Text = language.RememberDetails;
        _createButton.Text = language.CreateAccount;
        _changePasswordButton.Text = language.ChangePassword;
        _forgotPasswordButton.Text = language.ForgotPassword;
        _rankingsButton.Text = language.Rankings;
        _patchNotesButton.Text = language.PatchNotes;
        _settingsButton.Text = language.Settings;
        oldButton.Dispose();
        oldStatus.Dispose();
        oldInput.Dispose();
        oldLabel.Dispose();
        oldTitle.Dispose();
        // Re-layout follows because the new language can change flow direction and text; Arrange
        // also invalidates both caches.
        Arrange(viewport);
    }

    public void SetStatus(LoginStatus status)
    {
        // An unchanged status returns early and causes no panel cache rebuild.
        if (_loginStatus == status) return;
        _loginStatus = status;
        _panelCache.Invalidate();
    }

    public void SetSavedAccountsAvailable(bool available)
    {
        _savedAccountsButton.IsEnabled = available;
        // Disabling the button while it has focus clears focus, so activation cannot reach a
        // control that is no longer drawn.
        if (!available &&
            _savedAccountsButton.IsFocused)
            SetFocus(-1);
        _panelCache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        // Every bound may move, so both caches are invalidated. ArrangeWindow must run before the
        // title bar and layout, because _panelBounds reads the Bounds it sets.
        _headerCache.Invalidate();
        _panelCache.Invalidate();
        _scale = viewport.Scale;
        _header.Arrange(viewport.Bounds, _language.FlowDirection);
        ArrangeWindow(viewport);
        LoginFormTemplate.ArrangeTitleBar(_title, _closeButton, _panelBounds, _language.FlowDirection);
        // The body starts below the title bar plus body spacing, inset by Padding from the panel's
        // left edge, and sized to the layout's own desired size.
        _layout.Arrange(
            new(
                _panelBounds.Left + LoginFormTemplate.Padding,
                _panelBounds.Top + LoginFormTemplate.TitleBarHeight + LoginFormTemplate.BodySpacing,
                _layout.DesiredSize.Width,
                _layout.DesiredSize.Height),
            _language.FlowDirection);
    }

    public void SetServerActionsAvailable(bool value)
    {
        // Only the rankings button is compared, since both buttons change together here. Hover and
        // press are reset so a newly disabled button is not drawn in a stale state.
        if (_rankingsButton.IsEnabled == value) return;
        _rankingsButton.IsEnabled = value;
        _patchNotesButton.IsEnabled = value;
        _rankingsButton.IsHovered = false;
        _rankingsButton.IsPressed = false;
        _patchNotesButton.IsHovered = false;
        _patchNotesButton.IsPressed = false;
        // When disabling, focus is cleared unless it rests on a header button that is still
        // enabled.
        if (!value && _focus.Index >= 0 &&
            (_focus.Index < HeaderStartIndex ||
             _focusOrder[_focus.Index] is UiButton<LoginAction> { IsEnabled: false }))
            SetFocus(-1);
        _headerCache.Invalidate();
    }

    public void DrawHeader(
        GraphicsDevice graphicsDevice,
        InterfacePalette palette)
    {
        graphicsDevice.DrawUiCache(
            _headerCache,
            _header.Bounds,
            _scale.Factor,
            renderer => _header.Draw(renderer, _buttonStyle, palette));
    }

    public void DrawForm(
        GraphicsDevice graphicsDevice,
        InterfacePalette palette,
        bool drawCaret)
    {
        // The window skin is drawn first, then the cached panel content on top of it.
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(
            _panelCache,
            _panelBounds,
            _scale.Factor,
            renderer => DrawPanel(renderer, palette));

        // The caret is drawn outside the cache, so blinking it on and off never rebuilds the
        // panel.
        if (drawCaret &&
            FocusedTextBox is { } focusedTextBox &&
            focusedTextBox.TryGetCaret(out var caret))
            graphicsDevice.DrawSolid(caret, _scale.Factor, palette.Text);
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.Title, _title.Bounds, _titleStyle, palette.Text);
        UiWindowChrome.DrawInsetCloseButton(
            renderer,
            _closeButton.Bounds,
            _titleStyle,
            palette,
            _closeButton.IsHovered || _closeButton.IsFocused,
            _closeButton.IsPressed);
        renderer.Text(
            _language.Account,
            _accountLabel.Bounds,
            _labelStyle,
            palette.Text);
        _accountInput.Draw(renderer, palette);
        renderer.Text(
            _language.Password,
            _passwordLabel.Bounds,
            _labelStyle,
            palette.Text);
        _passwordInput.Draw(renderer, palette);
        _rememberCheckBox.Draw(renderer, _inputStyle, palette);
        _loginButton.Draw(renderer, _buttonStyle, palette);
        DrawProviderButton(renderer, _googleButton, _googleIcon, palette);
        DrawProviderButton(renderer, _discordButton, _discordIcon, palette);
        if (_savedAccountsButton.IsEnabled)
            _savedAccountsButton.Draw(renderer, _buttonStyle, palette);
        _createButton.Draw(renderer, _buttonStyle, palette);
        _changePasswordButton.Draw(renderer, _buttonStyle, palette);
        _forgotPasswordButton.Draw(renderer, _buttonStyle, palette);
        // When choosing which provider name to show, pointer hover takes precedence over keyboard
        // focus, and Google takes precedence over Discord.
        UiButton<LoginAction>? activeProvider = _googleButton.IsHovered ? _googleButton :
            _discordButton.IsHovered ? _discordButton :
            _googleButton.IsFocused ? _googleButton :
            _discordButton.IsFocused ? _discordButton : null;
        // A status other than Ready always takes the status row and is shown in muted text; only
        // when the status is Ready does the row show the active provider's name.
        if (_loginStatus != LoginStatus.Ready)
            renderer.Text(
                _language.GetLoginStatus(_loginStatus),
                _status.Bounds,
                _statusStyle,
                palette.MutedText);
        else if (activeProvider is not null)
            renderer.Text(
                activeProvider.Text,
                _status.Bounds,
                _statusStyle,
                palette.Text);
    }

    private static ID2D1Bitmap1 LoadProviderIcon(UiRasterizer renderer, string name)
    {
        // Loads the icon as an embedded resource by name and throws InvalidDataException if it is
        // missing. The stream is released once the bitmap has been created.
        using var stream = typeof(LoginPanel).Assembly.GetManifestResourceStream(
            $"PrivoRa.Client.Assets.Branding.{name}.png")
            ?? throw new InvalidDataException($"Missing sign-in icon: {name}.");
        return renderer.CreateBitmap(stream);
    }

    private static void DrawProviderButton(
        UiRasterizer renderer,
        UiButton<LoginAction> button,
        ID2D1Bitmap1 icon,
        InterfacePalette palette)
    {
        var rect = button.Bounds;
        // A pressed icon shifts down one unit and a disabled one draws at 45% opacity; hover or
        // focus adds a rounded outline 2 units outside the icon.
        if (button.IsPressed) rect.Offset(0f, 1f);
        renderer.Bitmap(icon, rect, button.IsEnabled ? 1f : 0.45f);
        if (button.IsHovered || button.IsFocused)
        {
            rect.Inflate(2f, 2f);
            renderer.OutlineRounded(rect, 6f, palette.Text, 1.5f);
        }
    }

    public void FocusNext(bool reverse)
    {
        FocusNextWithin(0, _focusOrder.Length, reverse);
    }

    public void FocusNextHeader(bool reverse)
    {
        FocusNextWithin(HeaderStartIndex, _focusOrder.Length, reverse);
    }

    private void FocusNextWithin(
        int startIndex,
        int endIndex,
        bool reverse)
    {
        int itemCount = endIndex - startIndex;
        // With focus outside the range, the start point is chosen so the first step lands on the
        // range's first item going forward, or its last going back. For a 14-item range starting
        // at 0 with no focus, index starts at 13 and steps forward to 0.
        int index = _focus.Index >= startIndex && _focus.Index < endIndex ?
            _focus.Index :
            reverse ? startIndex : endIndex - 1;
        for (int i = 0; i < itemCount; i++)
        {
            // Adding itemCount - 1 under the modulo steps back by one without going negative.
            // Disabled buttons are skipped, and if every item in the range is a disabled button,
            // focus is left unchanged.
            index = startIndex + (index - startIndex +
                (reverse ? itemCount - 1 : 1)) % itemCount;
            if (_focusOrder[index] is not UiButton<LoginAction>
                { IsEnabled: false })
            {
                SetFocus(index);
                return;
            }
        }
    }

    public void PointerDown(UiRasterizer renderer, Point clientPoint, bool extendSelection)
    {
        var point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        _pressedCheckBox = null;
        // Text boxes are tested first at their fixed indices. Every other control, header buttons
        // included, is then scanned from index 2, and the first one hit takes focus and press.
        if (_accountInput.Contains(point))
        {
            SetFocus(0);
            _accountInput.PointerDown(renderer, point, extendSelection);
            return;
        }
        if (_passwordInput.Contains(point))
        {
            SetFocus(1);
            _passwordInput.PointerDown(renderer, point, extendSelection);
            return;
        }
        for (int i = 2; i < _focusOrder.Length; i++)
        {
            if (_focusOrder[i] is UiCheckBox<LoginAction> checkBox)
            {
                if (!checkBox.Contains(point)) continue;
                SetFocus(i);
                // Pressing the check box only marks it pressed; its action is returned on release.
                checkBox.IsPressed = true;
                _panelCache.Invalidate();
                _pressedCheckBox = checkBox;
                return;
            }
            var button = (UiButton<LoginAction>)_focusOrder[i];
            if (!button.Contains(point)) continue;
            SetFocus(i);
            button.IsPressed = true;
            InvalidateButton(button);
            _pressedButton = button;
            return;
        }
        // A click that hits no control clears focus and hands the point to the window base's
        // interaction handling.
        SetFocus(-1);
        BeginWindowInteraction(point);
    }

    public void PointerMove(UiRasterizer renderer, Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(point);
        // While a window interaction is active, the panel is re-arranged at its new position on
        // every move.
        if (IsWindowInteracting) Arrange(WindowViewport);

        for (int i = 2; i < _focusOrder.Length; i++)
        {
            if (_focusOrder[i] is UiCheckBox<LoginAction> checkBox)
            {
                bool hovered = checkBox.Contains(point);
                // A cache is invalidated only when the hover state actually changes.
                if (checkBox.IsHovered == hovered) continue;
                checkBox.IsHovered = hovered;
                _panelCache.Invalidate();
                continue;
            }
            var button = (UiButton<LoginAction>)_focusOrder[i];
            bool isHovered = button.Contains(point);
            if (button.IsHovered == isHovered) continue;
            button.IsHovered = isHovered;
            InvalidateButton(button);
        }
    }

    public void HeaderPointerDown(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        _pressedCheckBox = null;
        for (int i = HeaderStartIndex; i < _focusOrder.Length; i++)
        {
            var button = (UiButton<LoginAction>)_focusOrder[i];
            if (!button.Contains(point)) continue;
            SetFocus(i);
            button.IsPressed = true;
            _headerCache.Invalidate();
            _pressedButton = button;
            return;
        }
        // Unlike PointerDown, a miss in the header starts no window interaction.
        SetFocus(-1);
    }

    public void HeaderPointerMove(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        for (int i = HeaderStartIndex; i < _focusOrder.Length; i++)
        {
            var button = (UiButton<LoginAction>)_focusOrder[i];
            bool isHovered = button.Contains(point);
            if (button.IsHovered == isHovered) continue;
            button.IsHovered = isHovered;
            _headerCache.Invalidate();
        }
    }

    public LoginAction? PointerUp(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        // An action fires only when the release lands on the same control that was pressed, so
        // releasing elsewhere cancels it. A button yields Activate() and the check box yields its
        // Action.
        LoginAction? action = _pressedButton?.Contains(point) == true ?
            _pressedButton.Activate() :
            _pressedCheckBox?.Contains(point) == true ?
                _pressedCheckBox.Action : null;
        // Press state is cleared and the window interaction ended whether or not an action fired.
        if (_pressedButton is { } button)
        {
            button.IsPressed = false;
            InvalidateButton(button);
        }
        if (_pressedCheckBox is { } checkBox)
        {
            checkBox.IsPressed = false;
            _panelCache.Invalidate();
        }
        _pressedButton = null;
        _pressedCheckBox = null;
        EndWindowInteraction();
        return action;
    }

    public LoginAction? ActivateButton()
    {
        // An index below 2 means no focus or a text box, neither of which has an action. A focused
        // check box, panel button or enabled header button yields its action.
        if (_focus.Index < 2 || !IsFocusedControlEnabled) return null;
        return GetAction(_focusOrder[_focus.Index]);
    }

    /// <summary>
    /// Returns the login action whatever has focus, as long as the login button is enabled.
    /// </summary>
    public LoginAction? ActivatePrimary() =>
        _loginButton.IsEnabled ? _loginButton.Activate() : null;

    public LoginAction? ActivateHeaderFocused()
    {
        // Only focus inside the header range counts here.
        return _focus.Index < HeaderStartIndex || !IsFocusedControlEnabled ?
            null : GetAction(_focusOrder[_focus.Index]);
    }

    public void Dispose()
    {
        _googleIcon.Dispose();
        _discordIcon.Dispose();
        _headerCache.Dispose();
        _panelCache.Dispose();
        _passwordInput.Dispose();
        _accountInput.Dispose();
        _buttonStyle.Dispose();
        _statusStyle.Dispose();
        _inputStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Null when nothing is focused or when the focused control is not a text box.
    /// </summary>
    private UiTextBox? FocusedTextBox => _focus.Index < 0 ? null : _focusOrder[_focus.Index] as UiTextBox;

    private int HeaderStartIndex => _focusOrder.Length - _header.Buttons.Length;

    /// <summary>
    /// Callers must check that focus is non-negative first. Text boxes and the check box always
    /// count as enabled.
    /// </summary>
    private bool IsFocusedControlEnabled =>
        _focusOrder[_focus.Index] is not UiButton<LoginAction> { IsEnabled: false };

    private void SetFocus(int index)
    {
        int previous = _focus.Index;
        // Both the old and the new focus holders are redrawn, but only when Set reports a change.
        if (!_focus.Set(index, index >= 0 ? _focusOrder[index] : null)) return;
        InvalidateFocus(previous);
        InvalidateFocus(_focus.Index);
    }

    private void InvalidateFocus(int index)
    {
        if (index < 0) return;
        // Indices before the header range are drawn in the panel cache, and the rest in the header
        // cache.
        if (index < _focusOrder.Length - _header.Buttons.Length)
            _panelCache.Invalidate();
        else
            _headerCache.Invalidate();
    }

    private void InvalidateButton(UiButton<LoginAction> button)
    {
        // The cache is chosen by membership in the header buttons, not by focus index.
        if (_header.Buttons.Contains(button)) _headerCache.Invalidate();
        else _panelCache.Invalidate();
    }

    private static LoginAction GetAction(UiFocusableNode node)
    {
        // A text box has no action and throws here; ActivateButton and ActivateHeaderFocused never
        // pass index 0 or 1.
        return node switch
        {
            UiButton<LoginAction> button => button.Activate(),
            UiCheckBox<LoginAction> checkBox => checkBox.Action,
            _ => throw new InvalidOperationException("The focused login control has no action."),
        };
    }
}
