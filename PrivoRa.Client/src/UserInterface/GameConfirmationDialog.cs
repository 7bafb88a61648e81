/*
 * Shows a modal yes/no confirmation window that is reused for logout, quit, reincarnation, guild,
 * group and trade invites, and for mount, gem, oil and refine prompts. Each open method stores the
 * text or names for its kind and then calls OpenCore, which sets the action each button returns,
 * clears old button state, lays out the window and focuses the yes button. Arrange sizes the
 * window to fit the measured body text and places the two buttons. Draw paints a dimmed backdrop,
 * the window skin and a cached panel. The pointer and keyboard methods return the chosen action,
 * and any change that alters the window's look invalidates the cache.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.UserInterface;

internal sealed class GameConfirmationDialog : UiWindow, IDisposable
{
    /// <summary>
    /// Fixed window width, which is also the basis for the body text's wrapping width.
    /// </summary>
    private const float Width = 480.0f;
    /// <summary>
    /// Minimum window height; Arrange makes the window taller when the body text needs more room.
    /// </summary>
    private const float Height = 210.0f;
    /// <summary>
    /// Kept so that Arrange can measure the body text with the same styles that DrawPanel uses.
    /// </summary>
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// Holds the rendered panel and is invalidated after every change to focus, hover, press state,
    /// layout or language.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Its Action is replaced on every opening, so the value it returns depends on the current
    /// kind.
    /// </summary>
    private readonly UiButton<GameConfirmationAction> _yesButton;
    private readonly UiButton<GameConfirmationAction> _noButton;
    /// <summary>
    /// Focus index 0 is the yes button, 1 is the no button, and any other index means no focus.
    /// </summary>
    private readonly UiFocusScope _focus = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    private UiScale _scale;
    private GameConfirmationKind _kind;
    /// <summary>
    /// Each open method overwrites only its own payload field, so the other fields keep their
    /// values from earlier openings until BodyText reads them.
    /// </summary>
    private string _reincarnationCasterName = string.Empty;
    private string _guildInviteGuildName = string.Empty;
    private string _guildInviteInviterName = string.Empty;
    private string _groupInviteInviterName = string.Empty;
    private string _tradeInviteInviterName = string.Empty;
    private string _mountSpendingText = string.Empty;
    private string _gemUseText = string.Empty;
    private string _oilUseText = string.Empty;
    private string _itemRefineText = string.Empty;
    /// <summary>
    /// The button that got PointerDown, kept until PointerUp decides whether it fires.
    /// </summary>
    private UiButton<GameConfirmationAction>? _pressedButton;

    public GameConfirmationDialog(UiRasterizer renderer, InterfaceLanguage language)
        : base(Width, Height, 34.0f, Width, Height, Width, Height) {
        _renderer = renderer;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        // Both actions set here are placeholders that OpenCore overwrites.
        _yesButton = new UiButton<GameConfirmationAction>(150.0f, 30.0f, language.Yes, GameConfirmationAction.ConfirmLogout);
        _noButton = new UiButton<GameConfirmationAction>(150.0f, 30.0f, language.No, GameConfirmationAction.Cancel);
    }

    /// <summary>
    /// This only serves kinds with no payload. The eight kinds that need text throw here, and any
    /// kind missing from the switch in OpenCore throws there, so only Logout and Quit get through.
    /// </summary>
    public void Open(GameConfirmationKind kind, UiViewport viewport) {
        if (kind is GameConfirmationKind.Reincarnation or GameConfirmationKind.GuildInvite or GameConfirmationKind.GroupInvite or GameConfirmationKind.TradeInvite or GameConfirmationKind.MountSpending or GameConfirmationKind.GemUse or GameConfirmationKind.OilUse or GameConfirmationKind.ItemRefine)
            throw new ArgumentOutOfRangeException(nameof(kind));
        // Resets the reincarnation name; the other payload fields are left as they are.
        _reincarnationCasterName = string.Empty;
        OpenCore(kind, viewport);
    }

    public void OpenReincarnation(string casterName, UiViewport viewport) {
        _reincarnationCasterName = casterName;
        OpenCore(GameConfirmationKind.Reincarnation, viewport);
    }

    public void OpenGuildInvite(string guildName, string inviterName, UiViewport viewport) {
        _guildInviteGuildName = guildName;
        _guildInviteInviterName = inviterName;
        OpenCore(GameConfirmationKind.GuildInvite, viewport);
    }

    public void OpenGroupInvite(string inviterName, UiViewport viewport) {
        _groupInviteInviterName = inviterName;
        OpenCore(GameConfirmationKind.GroupInvite, viewport);
    }

    public void OpenTradeInvite(string inviterName, UiViewport viewport) {
        _tradeInviteInviterName = inviterName;
        OpenCore(GameConfirmationKind.TradeInvite, viewport);
    }

    /// <summary>
    /// Returns the no button's current action without changing any state. For example, after
    /// OpenGroupInvite it gives DeclineGroupInvite rather than Cancel.
    /// </summary>
    public GameConfirmationAction Cancel() => _noButton.Action;

    public void OpenGemUse(string text, UiViewport viewport) {
        _gemUseText = text;
        OpenCore(GameConfirmationKind.GemUse, viewport);
    }

    public void OpenOilUse(string text, UiViewport viewport) {
        _oilUseText = text;
        OpenCore(GameConfirmationKind.OilUse, viewport);
    }

    public void OpenMountSpending(string text, UiViewport viewport) {
        _mountSpendingText = text;
        OpenCore(GameConfirmationKind.MountSpending, viewport);
    }

    public void OpenItemRefine(string text, UiViewport viewport) {
        _itemRefineText = text;
        OpenCore(GameConfirmationKind.ItemRefine, viewport);
    }

    /// <summary>
    /// Sets the kind first, because Arrange measures BodyText and BodyText depends on the kind.
    /// </summary>
    private void OpenCore(GameConfirmationKind kind, UiViewport viewport) {
        _kind = kind;
        _yesButton.Action = kind switch {
            GameConfirmationKind.Logout => GameConfirmationAction.ConfirmLogout,
            GameConfirmationKind.Quit => GameConfirmationAction.ConfirmQuit,
            GameConfirmationKind.Reincarnation => GameConfirmationAction.ConfirmReincarnation,
            GameConfirmationKind.GuildInvite => GameConfirmationAction.ConfirmGuildInvite,
            GameConfirmationKind.GroupInvite => GameConfirmationAction.ConfirmGroupInvite,
            GameConfirmationKind.TradeInvite => GameConfirmationAction.ConfirmTradeInvite,
            GameConfirmationKind.MountSpending => GameConfirmationAction.ConfirmMountSpending,
            GameConfirmationKind.GemUse => GameConfirmationAction.ConfirmGemUse,
            GameConfirmationKind.OilUse => GameConfirmationAction.ConfirmOilUse,
            GameConfirmationKind.ItemRefine => GameConfirmationAction.ConfirmItemRefine,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // The four invite-like kinds get a specific decline action; every other kind cancels.
        _noButton.Action = kind is GameConfirmationKind.Reincarnation ? GameConfirmationAction.DeclineReincarnation : kind is GameConfirmationKind.GuildInvite ? GameConfirmationAction.DeclineGuildInvite : kind is GameConfirmationKind.GroupInvite ? GameConfirmationAction.DeclineGroupInvite : kind is GameConfirmationKind.TradeInvite ? GameConfirmationAction.DeclineTradeInvite : GameConfirmationAction.Cancel;
        // Clears hover and press flags left from an earlier opening so the window does not show a
        // stale highlight.
        _yesButton.IsHovered = _yesButton.IsPressed = _noButton.IsHovered = _noButton.IsPressed = false;
        _pressedButton = null;
        OpenWindow();
        Arrange(viewport);
        // Focusing the yes button means keyboard activation confirms by default.
        SetFocus(0);
        _cache.Invalidate();
    }

    /// <summary>
    /// Measures the body at width 432 (480 minus 48) with room up to 1000 tall. The window height
    /// is the larger of 210 and the rounded-up text height plus 168. For example, text 30.0 tall
    /// gives 198, so the height stays 210, while text 80.4 tall gives 81 + 168 = 249.
    /// </summary>
    public void Arrange(UiViewport viewport) {
        _scale = viewport.Scale;
        using UiTextLayout body = _renderer.CreateTextLayout(BodyText, _bodyStyle, new SizeF(Width - 48.0f, 1000.0f));
        float height = Math.Max(Height, MathF.Ceiling(body.Layout.Metrics.Height) + 168.0f);
        SetMaximumWindowSize(Width, height);
        SetWindowSize(Width, height);
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        // The two buttons take dialog slots 0 and 1, each 150 wide, placed with the language's
        // flow direction.
        _yesButton.Arrange(UiWindowChrome.GetDialogButtonBounds(bounds, 0, 150.0f), _language.FlowDirection);
        _noButton.Arrange(UiWindowChrome.GetDialogButtonBounds(bounds, 1, 150.0f), _language.FlowDirection);
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette) {
        // A closed dialog draws nothing.
        if (!IsOpen) return;
        // Dims the whole viewport with 58% opaque black behind the window.
        graphicsDevice.DrawSolid(viewport.Bounds, viewport.Scale.Factor, new Color4(0, 0, 0, 0.58f));
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50.0f, false);
        // The panel content goes through the cache, with DrawPanel as the callback that renders
        // it.
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawPanel(renderer, palette));
    }

    /// <summary>
    /// Cycles focus over the two buttons, forward or in reverse.
    /// </summary>
    public void FocusNext(bool reverse) => SetFocus(_focus.GetNextIndex(2, reverse));

    /// <summary>
    /// A press on a button focuses and marks it. A press anywhere else clears the focus.
    /// </summary>
    public void PointerDown(Point clientPoint) {
        PointF point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        if (_yesButton.Contains(point)) Press(_yesButton, 0);
        else if (_noButton.Contains(point)) Press(_noButton, 1);
        else SetFocus(-1);
    }

    public void PointerMove(Point clientPoint) {
        PointF point = _scale.ToLogical(clientPoint);
        UpdateHover(_yesButton, point);
        UpdateHover(_noButton, point);
    }

    /// <summary>
    /// Fires only when the release lands inside the same button that was pressed, so dragging off a
    /// button cancels it. The press state is cleared in every case.
    /// </summary>
    public GameConfirmationAction? PointerUp(Point clientPoint) {
        PointF point = _scale.ToLogical(clientPoint);
        GameConfirmationAction? result = _pressedButton?.Contains(point) == true ? _pressedButton.Activate() : null;
        if (_pressedButton is not null) {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }
        _pressedButton = null;
        return result;
    }

    /// <summary>
    /// Keyboard activation of the focused button, or null when nothing has focus.
    /// </summary>
    public GameConfirmationAction? ActivateButton() => _focus.Index switch {
        0 => _yesButton.Activate(),
        1 => _noButton.Activate(),
        _ => null
    };

    /// <summary>
    /// Builds the new styles before the old ones are disposed, so the fields never point at
    /// disposed styles. An open window is arranged again because new text can change its height.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language) {
        UiTextStyle oldTitle = _titleStyle;
        UiTextStyle oldBody = _bodyStyle;
        UiTextStyle oldButton = _buttonStyle;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        _yesButton.Text = language.Yes;
        _noButton.Text = language.No;
        if (IsOpen) Arrange(WindowViewport);
        _cache.Invalidate();
        oldButton.Dispose();
        oldBody.Dispose();
        oldTitle.Dispose();
    }

    /// <summary>
    /// Releases the cache and the three text styles that this dialog created.
    /// </summary>
    public void Dispose() {
        _cache.Dispose();
        _buttonStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// The title is chosen by the kind, and an unknown kind throws.
    /// </summary>
    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette) {
        RectangleF bounds = Bounds;
        UiWindowChrome.DrawArtworkHeading(renderer, bounds, palette);
        renderer.Text(_kind switch {
            GameConfirmationKind.Logout => _language.LogoutConfirmationTitle,
            GameConfirmationKind.Quit => _language.QuitConfirmationTitle,
            GameConfirmationKind.Reincarnation => _language.ReincarnationConfirmationTitle,
            GameConfirmationKind.GuildInvite => _language.GuildInviteTitle,
            GameConfirmationKind.GroupInvite => _language.GroupInviteTitle,
            GameConfirmationKind.TradeInvite => _language.TradeInvitationTitle,
            GameConfirmationKind.MountSpending => _language.MountTitle,
            GameConfirmationKind.GemUse => "Upgrade Mir2 item",
            GameConfirmationKind.OilUse => _language.OilTab,
            GameConfirmationKind.ItemRefine => _language.UpgradeItem,
            _ => throw new ArgumentOutOfRangeException()
        }, UiWindowChrome.GetArtworkTitleBounds(bounds, 52.0f), _titleStyle, palette.Text);
        // The body rectangle starts 72 below the top and is the window height minus 168 tall. Its
        // width matches the width Arrange measured with, so the text wraps the same way it was
        // sized.
        renderer.Text(BodyText, new RectangleF(bounds.Left + 24.0f, bounds.Top + 72.0f, bounds.Width - 48.0f, bounds.Height - 168.0f), _bodyStyle, palette.Text);
        _yesButton.Draw(renderer, _buttonStyle, palette);
        _noButton.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// The invite and reincarnation kinds format localized text with the stored names, and the
    /// other prompts use their stored text as given. Arrange and DrawPanel both read this, so the
    /// text that is measured is the text that is drawn.
    /// </summary>
    private string BodyText => _kind switch {
        GameConfirmationKind.Logout => _language.LogoutConfirmationBody,
        GameConfirmationKind.Quit => _language.QuitConfirmationBody,
        GameConfirmationKind.Reincarnation => _language.ReincarnationConfirmationBody(_reincarnationCasterName),
        GameConfirmationKind.GuildInvite => _language.GuildInviteText(_guildInviteGuildName, _guildInviteInviterName),
        GameConfirmationKind.GroupInvite => _language.GroupInviteText(_groupInviteInviterName),
        GameConfirmationKind.TradeInvite => _language.TradeInvitationText(_tradeInviteInviterName),
        GameConfirmationKind.MountSpending => _mountSpendingText,
        GameConfirmationKind.GemUse => _gemUseText,
        GameConfirmationKind.OilUse => _oilUseText,
        GameConfirmationKind.ItemRefine => _itemRefineText,
        _ => throw new ArgumentOutOfRangeException()
    };

    private void Press(UiButton<GameConfirmationAction> button, int focusIndex) {
        SetFocus(focusIndex);
        button.IsPressed = true;
        _pressedButton = button;
        _cache.Invalidate();
    }

    /// <summary>
    /// Invalidates only when the hover state actually changes, so plain pointer motion does not
    /// rebuild the cache.
    /// </summary>
    private void UpdateHover(UiButton<GameConfirmationAction> button, PointF point) {
        bool hovered = button.Contains(point);
        if (button.IsHovered == hovered) return;
        button.IsHovered = hovered;
        _cache.Invalidate();
    }

    /// <summary>
    /// Any index other than 0 or 1 passes a null node, which clears focus. The cache is invalidated
    /// only when Set returns true.
    /// </summary>
    private void SetFocus(int index) {
        UiFocusableNode? focusable = index switch {
            0 => _yesButton,
            1 => _noButton,
            _ => null
        };
        if (_focus.Set(index, focusable)) _cache.Invalidate();
    }

    /// <summary>
    /// Builds the title style from the shared chrome, a 16-point leading-aligned body style and a
    /// 15-point centered button style; both of the latter two are vertically centered. The caller
    /// owns the styles and must dispose them.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language, trimWithEllipsis: false),
        renderer.CreateTextStyle(language.Locale, 16.0f, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal),
        renderer.CreateTextStyle(language.Locale, 15.0f, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal));
}
