/*
 * Shows an account form with up to four labelled text fields, an optional introduction paragraph,
 * one action button, a status line and a close button, drawn through a cached rasterized layer.
 * Open clears the editors and calls Configure, which picks the title, labels, introduction and
 * button action for the dialog kind; Arrange then lays out rows in logical units from the window
 * bounds. Pointer and keyboard handlers share one focus index: 0 to field count minus one are
 * inputs, field count is the action button, field count plus one is the close button, and -1 is
 * none. Each visual change calls _cache.Invalidate so the next Draw rebuilds the layer.
 */
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.UserInterface;

internal sealed class AccountDialogPanel : UiWindow, IDisposable
{
    private const float Width = 448;
    private const float Padding = 24;
    private const float FormWidth = Width - (Padding * 2);
    private const float RowHeight = 70;
    /// <summary>
    /// Height in logical units for a field count: 58 above the rows, 70 per row, then 110 below.
    /// One field gives 58+70+110 = 238 and four give 448.
    /// </summary>
    private static float PanelHeight(int fields) => 58 + (fields * RowHeight) + 50 + 60;

    /// <summary>
    /// Four editors back the four text boxes by index, and Value(index) reads them. Labels from
    /// Configure must have at most four entries, because _editors, _inputs and _labels all hold
    /// four.
    /// </summary>
    private readonly TextEditor[] _editors = [new TextEditor(), new TextEditor(), new TextEditor(), new TextEditor()];
    private readonly UiTextBox[] _inputs;
    private readonly UiLayoutItem[] _labels;
    private readonly UiButton<LoginAction> _actionButton;
    private readonly UiLayoutItem _title = new(Width, 34);
    private readonly UiLayoutItem _status = new(FormWidth, 34);
    private readonly UiFocusScope _focus = new();
    private readonly UiTextureCache _cache = new();
    private readonly UiRasterizer _renderer;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _inputStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _statusStyle;
    private string[] _labelText = Array.Empty<string>();
    private string _titleText = string.Empty;
    private string _detail = string.Empty;
    private SignInProvider _provider;
    private float _introductionHeight;
    private string _introduction = string.Empty;
    private RectangleF _introductionBounds;
    private int _fieldCount;
    private UiButton<LoginAction>? _pressedButton;
    private UiScale _scale;
    private LoginStatus _statusValue;
    private RectangleF _panelBounds => Bounds;

    public AccountDialogPanel(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput)
        : base(Width, PanelHeight(4) + 240, 34, Width, PanelHeight(1), Width, PanelHeight(4) + 240, defaultAnchor: UiWindowAnchor.Center)
    {
        _renderer = renderer;
        _language = language;
        (_titleStyle, _labelStyle, _inputStyle, _buttonStyle, _statusStyle) = CreateTextStyles(renderer, language);
        // Only the first box gets the flag false and the other three get true. Each box gets
        // _cache.Invalidate as its invalidated callback, so changes inside a box rebuild the panel
        // layer.
        _inputs =
        [
            new UiTextBox(240, 30, _editors[0], _inputStyle, false, textInput, invalidated: _cache.Invalidate),
            new UiTextBox(240, 30, _editors[1], _inputStyle, true, textInput, invalidated: _cache.Invalidate),
            new UiTextBox(240, 30, _editors[2], _inputStyle, true, textInput, invalidated: _cache.Invalidate),
            new UiTextBox(240, 30, _editors[3], _inputStyle, true, textInput, invalidated: _cache.Invalidate)
        ];
        _labels = Enumerable.Range(0, 4).Select(_ => new UiLayoutItem(150, 30)).ToArray();
        // Starts with empty text and the cancel action; Configure replaces both whenever a kind is
        // set.
        _actionButton = new UiButton<LoginAction>(240, 30, string.Empty, LoginAction.CancelAccountDialog) { IsPrimary = true };
    }

    public Cursor GetCursor(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // Only arranged rows count, because boxes past _fieldCount can keep bounds from an earlier
        // layout with more rows.
        for (int index = 0; index < _fieldCount; index++)
            if (_inputs[index].Contains(point))
                return Cursors.IBeam;
        return GetWindowCursor(point);
    }

    public long CacheRebuildCount => _cache.RebuildCount;

    public AccountDialogKind Kind { get; private set; }
    public string Value(int index) => _editors[index].Text;
    /// <summary>
    /// Compares the last two fields each kind shows: 2 and 3 for ChangePassword, 1 and 2 for
    /// ResetPassword. Other kinds have no confirmation and always match.
    /// </summary>
    public bool ConfirmationMatches => Kind switch
    {
        AccountDialogKind.ChangePassword => Value(2) == Value(3),
        AccountDialogKind.ResetPassword => Value(1) == Value(2),
        _ => true
    };

    public void Open(AccountDialogKind kind, UiViewport viewport, string email = "", string detail = "", SignInProvider provider = default)
    {
        Kind = kind;
        _detail = detail;
        _provider = provider;

        // All four editors are cleared so rows hidden for the new kind keep no text from an
        // earlier opening. The email then goes into field 0 even if the kind shows no rows.
        foreach (TextEditor editor in _editors)
            editor.SetText(string.Empty);
        // Must run before Arrange, which reads _fieldCount and _introductionHeight.
        Configure(kind);
        _editors[0].SetText(email);
        _statusValue = LoginStatus.None;
        OpenWindow();
        Arrange(viewport);
        SetFocus(0);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language, UiViewport viewport)
    {
        (_titleStyle, _labelStyle, _inputStyle, _buttonStyle, _statusStyle) = ReplaceStyles(renderer, language);
        _language = language;
        foreach (UiTextBox input in _inputs)
            input.SetTextStyle(_inputStyle);
        // Runs again so the introduction is remeasured with the new label style and the labels
        // come from the new language.
        Configure(Kind);
        Arrange(viewport);
    }

    public void SetStatus(LoginStatus status)
    {
        // Skips invalidation when the status is unchanged, so repeated calls with the same value
        // do not rebuild the cache.
        if (_statusValue == status) return;
        _statusValue = status;
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        _cache.Invalidate();
        _scale = viewport.Scale;
        // Height follows content. Two fields plus a 40-unit introduction give 58+140+110+40 = 348.
        SetWindowSize(Width, PanelHeight(_fieldCount) + _introductionHeight);
        ArrangeWindow(viewport);
        _title.Arrange(UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _language.FlowDirection);
        float y = _panelBounds.Top + 34 + Padding;
        // Drops the 10-unit gap that Configure added to the measured height, and clamps to 0 when
        // there is no introduction.
        _introductionBounds = new RectangleF(_panelBounds.Left + Padding, y, FormWidth, Math.Max(0, _introductionHeight - 10));
        y += _introductionHeight;
        for (int index = 0; index < _fieldCount; index++)
        {
            // Each 70-unit row puts a 20-tall label at its top and a 36-tall input 24 below it,
            // reusing Padding as that offset.
            float rowTop = y + index * RowHeight;
            _labels[index].Arrange(new RectangleF(_panelBounds.Left + Padding, rowTop, FormWidth, 20), _language.FlowDirection);
            _inputs[index].Arrange(new RectangleF(_panelBounds.Left + Padding, rowTop + Padding, FormWidth, 36), _language.FlowDirection);
        }
        // Anchored 54 above the bottom edge. It stays below the last row because PanelHeight
        // reserves 110 under the rows.
        _actionButton.Arrange(new RectangleF(_panelBounds.Left + Padding, _panelBounds.Bottom - 54, FormWidth, 36), _language.FlowDirection);
        // Placed 4 units under the last row, in the space above the button.
        _status.Arrange(new RectangleF(_panelBounds.Left + Padding, y + _fieldCount * RowHeight + 4, FormWidth, 34), _language.FlowDirection);
    }

    public void Draw(GraphicsDevice graphicsDevice, InterfacePalette palette, bool drawCaret)
    {
        // The skin is drawn every frame outside the cache; DrawPanel is the callback handed to
        // DrawUiCache.
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds, 50f, drawShadow: false);
        graphicsDevice.DrawUiCache(_cache, _panelBounds, _scale.Factor,
            renderer => DrawPanel(renderer, palette));
        // The caret is drawn over the cached layer, so toggling drawCaret never invalidates the
        // cache.
        if (drawCaret)
        {
            UiTextBox? focusedInput = FocusedTextBox;
            if (focusedInput is not null && focusedInput.TryGetCaret(out RectangleF caret))
                graphicsDevice.DrawSolid(caret, _scale.Factor, palette.Text);
        }
    }

    public void FocusNext(bool reverse)
    {
        // The count includes the action button and the close button after the field rows.
        int count = _fieldCount + 2;
        SetFocus(_focus.GetNextIndex(count, reverse));
    }

    public void PointerDown(UiRasterizer renderer, Point clientPoint, bool extendSelection)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // Cleared first so a press that hits nothing leaves no stale button for PointerUp.
        _pressedButton = null;
        for (int index = 0; index < _fieldCount; index++)
        {
            if (_inputs[index].Contains(point))
            {
                SetFocus(index);
                _inputs[index].PointerDown(renderer, point, extendSelection);
                return;
            }
        }

        if (_actionButton.Contains(point))
        {
            SetFocus(_fieldCount);
            _actionButton.IsPressed = true;
            _cache.Invalidate();
            _pressedButton = _actionButton;
            return;
        }
        if (BeginCloseButtonInteraction(MouseButtons.Left, point, _language.FlowDirection))
        {
            SetFocus(_fieldCount + 1);
            _cache.Invalidate();
            return;
        }
        // A click outside every control clears focus and starts a window interaction instead.
        SetFocus(-1);
        BeginWindowInteraction(point);
    }

    public void PointerMove(UiRasterizer renderer, Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(point);
        // While the window is being moved or resized, a fresh layout keeps child bounds in step
        // with Bounds.
        if (IsWindowInteracting) Arrange(WindowViewport);
        bool hovered = _actionButton.Contains(point);
        if (_actionButton.IsHovered != hovered)
        {
            _actionButton.IsHovered = hovered;
            _cache.Invalidate();
        }
        if (MoveCloseButtonInteraction(point, _language.FlowDirection)) _cache.Invalidate();
    }

    public LoginAction? PointerUp(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // An action fires only if the release lands inside the button that was pressed; releasing
        // elsewhere cancels the press.
        LoginAction? action = _pressedButton is not null && _pressedButton.Contains(point) ? _pressedButton.Activate() : null;
        // Read before EndCloseButtonInteraction so the cache is still redrawn when a close press
        // ends without an action.
        bool wasInteracting = IsCloseButtonInteracting;
        // A completed close press replaces any action from the main button with the cancel action.
        if (EndCloseButtonInteraction(MouseButtons.Left)) action = LoginAction.CancelAccountDialog;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }
        _pressedButton = null;
        EndWindowInteraction();
        if (wasInteracting) _cache.Invalidate();
        return action;
    }

    public LoginAction? ActivateFocused()
    {
        // Focus on any field or on the action button activates the action button, so confirming
        // from a text field submits the form. Index field count plus one goes through the close
        // button.
        return _focus.Index < 0 ? null :
            _focus.Index <= _fieldCount ? _actionButton.Activate() : ActivateCloseButton(LoginAction.CancelAccountDialog);
    }

    /// <summary>
    /// Acts only when a button has focus, so it returns null while a text field is focused.
    /// </summary>
    public LoginAction? ActivateButton() => _focus.Index >= _fieldCount ? ActivateFocused() : null;

    public void Dispose()
    {
        _cache.Dispose();
        foreach (UiTextBox input in _inputs)
            input.Dispose();
        // Styles are disposed after the text boxes that were given _inputStyle.
        _statusStyle.Dispose();
        _buttonStyle.Dispose();
        _inputStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
    }

    private void Configure(AccountDialogKind kind)
    {
        AccountDialogText text = _language.GetAccountDialogText(kind);
        _titleText = text.Title;
        // AutomaticSignIn takes its title from the provider and uses the raw detail as its
        // introduction text.
        if (kind == AccountDialogKind.AutomaticSignIn) _titleText = _language.AutomaticSignInTitle(_provider);
        _introduction = kind == AccountDialogKind.AutomaticSignIn ? _detail : _language.ExternalLoginIntroduction(kind, _detail);
        _introductionHeight = 0;
        if (_introduction.Length > 0)
        {
            using UiTextLayout layout = _renderer.CreateTextLayout(_introduction, _labelStyle, new SizeF(FormWidth, 1000));
            // Measured at FormWidth with a 1000-unit height limit, then rounded up and given a
            // 10-unit gap; a measured 37.2 gives 38 + 10 = 48.
            _introductionHeight = MathF.Ceiling(layout.Layout.Metrics.Height) + 10;
        }
        _labelText = text.Labels;
        LoginAction action = kind switch
        {
            AccountDialogKind.ChangePassword => LoginAction.ConfirmChangePassword,
            AccountDialogKind.RequestPasswordReset => LoginAction.RequestPasswordReset,
            AccountDialogKind.ResetPassword => LoginAction.ConfirmPasswordReset,
            AccountDialogKind.VerifyAccount => LoginAction.VerifyAccount,
            AccountDialogKind.RequestVerification => LoginAction.RequestVerification,
            AccountDialogKind.BrowserSignIn => LoginAction.CancelAccountDialog,
            AccountDialogKind.AutomaticSignIn => LoginAction.UseAnotherAccount,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        _fieldCount = _labelText.Length;
        _actionButton.Text = text.Action;
        _actionButton.Action = action;
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_titleText, _title.Bounds, _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, insetFrame: true);
        if (_introduction.Length > 0) renderer.Text(_introduction, _introductionBounds, _labelStyle, palette.Text);
        for (int index = 0; index < _fieldCount; index++)
        {
            renderer.Text(_labelText[index], _labels[index].Bounds, _labelStyle, palette.Text);
            _inputs[index].Draw(renderer, palette);
        }
        _actionButton.Draw(renderer, _buttonStyle, palette);
        if (_statusValue != LoginStatus.None)
            renderer.Text(_language.GetLoginStatus(_statusValue), _status.Bounds, _statusStyle, palette.MutedText);
    }

    private UiTextBox? FocusedTextBox => _focus.Index >= 0 && _focus.Index < _fieldCount ? _inputs[_focus.Index] : null;

    private void SetFocus(int index)
    {
        UiFocusableNode? node = index < 0 ? null :
            index < _fieldCount ? _inputs[index] :
            index == _fieldCount ? _actionButton : CloseButtonNode;
        if (_focus.Set(index, node)) _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        // A release at (-1, -1) clears any pressed button and ends window and close interactions;
        // the returned action is discarded.
        PointerUp(new Point(-1, -1));
        SetFocus(-1);
    }

    private (UiTextStyle Title, UiTextStyle Label, UiTextStyle Input, UiTextStyle Button, UiTextStyle Status) ReplaceStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Only the old styles are disposed here; callers must give the text boxes the new input
        // style afterwards.
        _titleStyle.Dispose();
        _labelStyle.Dispose();
        _inputStyle.Dispose();
        _buttonStyle.Dispose();
        _statusStyle.Dispose();
        return CreateTextStyles(renderer, language);
    }

    private static (UiTextStyle Title, UiTextStyle Label, UiTextStyle Input, UiTextStyle Button, UiTextStyle Status) CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language) =>
    (
        UiWindowChrome.CreateTitleStyle(renderer, language, trimWithEllipsis: false),
        renderer.CreateTextStyle(language.Locale, 14, alignment: TextAlignment.Leading, readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
        renderer.CreateTextStyle(language.Locale, 16, alignment: TextAlignment.Leading, readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
        renderer.CreateTextStyle(language.Locale, 15, alignment: TextAlignment.Center, readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
        renderer.CreateTextStyle(language.Locale, 13, alignment: TextAlignment.Leading, readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center)
    );
}
