/*
 * A floating dialog that collects a name in a single text box and turns it into a group invite
 * request, which callers poll through TakeInviteRequest. Drawing uses two cached layers. The
 * background cache holds the heading, label and buttons, and each rebuild of it refreshes the
 * button hit areas that pointer handling searches. The foreground cache holds the text box and
 * caret. State changes call Invalidate, which drops both caches. Confirming or cancelling clears
 * text focus and closes the window, and only a non-empty trimmed name leaves a pending invite.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class GroupInviteDialog : GameFloatingWindow, IDisposable
{
    private readonly UiRasterizer _renderer;
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Refilled only while DrawContents rebuilds the background cache, so it is empty until the
    /// first draw. Bounds are stored relative to the window so hit tests still line up after the
    /// window moves.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    private readonly TextEditor _nameEditor = new();
    private readonly UiTextBox _nameInput;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Compared by value with each newly found hit area, so a pointer move redraws only when the
    /// hovered button actually changes.
    /// </summary>
    private HitArea? _hovered;
    /// <summary>
    /// Set by Submit and handed out once by TakeInviteRequest, which clears it.
    /// </summary>
    private GroupInviteMessage? _pendingInvite;

    private const float DialogWidth = 400f;
    private const float DialogHeight = 224f;
    private const float Inset = 24f;
    private const float ControlHeight = 36f;

    private enum DialogAction
    {
        Confirm,
        Cancel
    }

    private readonly record struct HitArea(RectangleF LocalBounds, DialogAction Action);

    public GroupInviteDialog(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput)
        : base(DialogWidth, DialogHeight, 34f, DialogWidth, DialogHeight, DialogWidth, DialogHeight)
    {
        _renderer = renderer;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateStyles(renderer, language);
        // Created at the origin because Draw arranges it every frame. Invalidate is passed in so
        // edits to the text redraw both layers.
        _nameInput = new UiTextBox(0f, 0f, _nameEditor, _bodyStyle, false, textInput, 20, Invalidate, null);
    }

    public bool HasTextInputFocus => _nameInput.IsFocused;

    public void Open()
    {
        // Clears any earlier text so every opening starts with an empty name.
        _nameEditor.SetText(string.Empty);
        OpenWindow();
        _nameInput.SetFocused(true);
        Invalidate();
    }

    public void Cancel()
    {
        _nameInput.SetFocused(false);
        Close();
    }

    public void DefocusText()
    {
        _nameInput.SetFocused(false);
        Invalidate();
    }

    public void CompleteTextInput() => Submit();

    /// <summary>
    /// Returns a submitted request at most once; later calls return null until another name is
    /// submitted.
    /// </summary>
    public GroupInviteMessage? TakeInviteRequest()
    {
        GroupInviteMessage? request = _pendingInvite;
        _pendingInvite = null;
        return request;
    }

    /// <summary>
    /// Reports the scroll as handled whenever the point lies inside the window, although nothing in
    /// the dialog scrolls.
    /// </summary>
    public bool Scroll(PointF point, int delta) => Contains(point);

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are built before the old ones are disposed, so if creation throws, the
        // current styles stay in place.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _bodyStyle, _buttonStyle) = styles;
        _nameInput.SetTextStyle(_bodyStyle);
        _language = language;
        Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        // Layout is recomputed from the viewport each frame, so the content rectangle and text box
        // follow window movement and scale changes.
        ArrangeWindow(viewport);
        var content = GetWindowContentBounds(Inset);
        _nameInput.Arrange(new RectangleF(content.Left, content.Top + Inset, content.Width, ControlHeight), _language.FlowDirection);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawContents(renderer, palette, content));
        // While the box has focus, the foreground layer is rebuilt every frame so the caret from
        // TryGetCaret is redrawn each time.
        if (HasTextInputFocus)
            _foregroundCache.Invalidate();
        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor, renderer =>
        {
            _nameInput.Draw(renderer, palette);
            if (_nameInput.TryGetCaret(out var caret))
                renderer.Fill(caret, palette.Text);
        });
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Clicks in the text box take priority over buttons. Only clicks that hit neither the box
        // nor a button reach the base window.
        if (_nameInput.Contains(point))
        {
            _nameInput.PointerDown(_renderer, point, ExtendPointerSelection);
            Invalidate();
            return;
        }

        if (FindHitArea(point) is not { } hit)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        UiButtonFeedback.Play();
        switch (hit.Action)
        {
            case DialogAction.Confirm:
                Submit();
                break;
            case DialogAction.Cancel:
                Cancel();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    protected override void OnPointerMove(PointF point)
    {
        var hovered = FindHitArea(point);
        if (_hovered == hovered)
            return;

        _hovered = hovered;
        Invalidate();
    }

    /// <summary>
    /// Hover is cleared without invalidating, so the highlight stays in the cached image until
    /// something else triggers a redraw.
    /// </summary>
    protected override void OnCancelInteraction() => _hovered = null;

    protected override void InvalidateChrome() => Invalidate();

    public void Dispose()
    {
        CancelInteraction();
        _nameInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    /// <summary>
    /// Trimming makes a whitespace-only name count as empty, and an empty name closes the dialog
    /// without a request; "  Ann " is sent as "Ann".
    /// </summary>
    private void Submit()
    {
        var name = _nameEditor.Text.Trim();
        if (name.Length == 0)
        {
            Cancel();
            return;
        }

        _pendingInvite = new GroupInviteMessage(name);
        Cancel();
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette, RectangleF content)
    {
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.GroupInviteTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        renderer.Text(_language.GuildInviteNameLabel,
            new RectangleF(content.Left, content.Top, content.Width, 18f), _bodyStyle, palette.MutedText);
        DrawButton(renderer, palette, UiWindowChrome.GetDialogButtonBounds(Bounds, 0, 150f), _language.GuildInvite, DialogAction.Confirm);
        DrawButton(renderer, palette, UiWindowChrome.GetDialogButtonBounds(Bounds, 1, 150f), _language.Cancel, DialogAction.Cancel);
    }

    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, DialogAction action)
    {
        // A button at (520, 300) in a window at (400, 200) is stored at (120, 100).
        var hit = new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action);
        _hitAreas.Add(hit);
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, true, false, _hovered == hit, false);
        renderer.Text(text, bounds, _buttonStyle, palette.Text);
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The cast to nullable makes FirstOrDefault return null, not a zero-sized default HitArea,
        // when nothing matches. The first matching area wins.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// The title style comes from the window chrome. The 13-point leading-aligned body style serves
    /// the label and text box, and the 12-point centred style serves the buttons.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
    (
        UiWindowChrome.CreateTitleStyle(renderer, language, false),
        renderer.CreateTextStyle(language.Locale, 13f, TextAlignment.Leading, language.ReadingDirection,
            ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", false),
        renderer.CreateTextStyle(language.Locale, 12f, TextAlignment.Center, language.ReadingDirection,
            ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", false)
    );

    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    private void Invalidate()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }
}
