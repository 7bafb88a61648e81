/*
 * Builds and runs the game menu. Every GameMenuAction value becomes one button, placed in a fixed
 * three-column grid whose size is computed once from the action count. Layout is redone before
 * each draw and each pointer event, so hit tests use the current window position and reading
 * direction. Pointer events set the buttons' hover and pressed flags, and a release over the
 * pressed button reports its action through the activated callback. Every visible change,
 * including the language and unread-mail setters, invalidates the UI texture cache that Draw
 * renders through.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// The game menu opened with Esc: one button per GameMenuAction in a three-column grid. A button
/// reports its action through the callback and leaves closing to the scene, which closes the menu
/// only for the windows that replace it. The mail button carries the unread count as a badge.
/// </summary>
internal sealed class MenuWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Every button the menu shows has a handler in the scene, so no preview of unhandled actions
    /// is offered.
    /// </summary>
    public const bool PreviewAllButtons = false;

    /// <summary>
    /// Grid and window metrics. The window size below and each button's position in ArrangeButtons
    /// are all derived from these, so changing one shifts the whole layout together.
    /// </summary>
    private const int Columns = 3;
    private const float ButtonWidth = 130;
    private const float ButtonHeight = 30;
    private const float ButtonSpacing = 6;
    private const float ContentInset = 26;
    private const float ContentVerticalInset = 12;
    private const float TitleHeight = 34;
    private const float BadgeHeight = 16;

    /// <summary>
    /// Holds one entry per enum value in declaration order, which is also the button order. Each
    /// value needs an arm in GetLabel, or the constructor throws.
    /// </summary>
    private static readonly GameMenuAction[] Actions = Enum.GetValues<GameMenuAction>();
    /// <summary>
    /// Ceiling division. For example, 25 actions give (25 + 2) / 3 = 9 rows, and the last row holds
    /// one button.
    /// </summary>
    private static readonly int Rows = (Actions.Length + Columns - 1) / Columns;
    /// <summary>
    /// Three buttons, two gaps and an inset on each side: 3 * 130 + 2 * 6 + 2 * 26 = 454.
    /// </summary>
    private static readonly float WindowWidth = ContentInset * 2 + Columns * ButtonWidth + (Columns - 1) * ButtonSpacing;
    /// <summary>
    /// Adds the title band and the top and bottom insets to the rows and their gaps. With 9 rows
    /// this is 34 + 24 + 270 + 48 = 376.
    /// </summary>
    private static readonly float WindowHeight = TitleHeight + ContentVerticalInset * 2 + Rows * ButtonHeight + (Rows - 1) * ButtonSpacing;

    /// <summary>
    /// Draw renders the window content through this cache. Every change to button state, labels,
    /// styles or the badge count calls Invalidate on it so that the content is drawn again.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private readonly UiButton<GameMenuAction>[] _buttons;
    private readonly Action<GameMenuAction> _activated;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _badgeStyle;
    /// <summary>
    /// The button that took the last press. It is kept until release or cancel, so the release is
    /// matched to that button wherever the pointer has moved.
    /// </summary>
    private UiButton<GameMenuAction>? _pressed;
    /// <summary>
    /// Never negative; zero hides the mail badge.
    /// </summary>
    private int _unreadMail;

    /// <summary>
    /// The computed size is passed as every size argument with resizing turned off, so the window
    /// stays exactly WindowWidth by WindowHeight, and it starts closed. Buttons start with empty
    /// text, and RefreshText fills them only after _language is stored, because GetLabel reads it.
    /// </summary>
    public MenuWindow(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        MirProfile profile,
        InterfaceLanguage language,
        Action<GameMenuAction> activated)
        : base(
            WindowWidth,
            WindowHeight,
            TitleHeight,
            WindowWidth,
            WindowHeight,
            WindowWidth,
            WindowHeight,
            null,
            UiWindowAnchor.Center,
            resizable: false,
            closable: true,
            initiallyOpen: false)
    {
        _activated = activated;
        _language = language;
        (_titleStyle, _buttonStyle, _badgeStyle) = CreateStyles(graphicsDevice.Ui, language);
        // Each button carries its action, and Activate hands that action back on release.
        _buttons = Actions
            .Select(action => new UiButton<GameMenuAction>(ButtonWidth, ButtonHeight, string.Empty, action))
            .ToArray();
        RefreshText();
    }

    /// <summary>
    /// The badge shows the count from the latest mailbox summary; zero hides it.
    /// </summary>
    public void SetMailboxUnread(int unread)
    {
        // The equality test uses the raw argument, so resending an unchanged count causes no
        // redraw. A negative count is stored as zero.
        if (_unreadMail == unread) return;
        _unreadMail = Math.Max(0, unread);
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so a failure leaves the
        // window with valid styles.
        var (title, button, badge) = CreateStyles(renderer, language);
        _titleStyle.Dispose();
        _buttonStyle.Dispose();
        _badgeStyle.Dispose();
        _titleStyle = title;
        _buttonStyle = button;
        _badgeStyle = badge;
        // The language is stored before RefreshText because GetLabel reads _language. The cache is
        // invalidated afterwards so the new labels and styles are drawn.
        _language = language;
        RefreshText();
        _cache.Invalidate();
    }

    public override void Arrange(UiViewport viewport)
    {
        // The window is placed first because ArrangeButtons positions the grid from Bounds and
        // TitleBounds.
        ArrangeWindow(viewport);
        ArrangeButtons();
    }

    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        // A closed menu does no layout and draws nothing.
        if (!IsOpen) return;
        // Layout runs on every frame, so the grid follows window drags and viewport changes.
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer =>
        {
            UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
            renderer.Text(
                _language.MenuTitle,
                UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f),
                _titleStyle,
                palette.Text);
            DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
            foreach (var button in _buttons)
            {
                button.Draw(renderer, _buttonStyle, palette);
                // The badge is drawn right after its own button, so it sits on top of that
                // button's face.
                if (button.Action == GameMenuAction.Mail && _unreadMail > 0)
                    DrawBadge(renderer, button.Bounds, palette);
            }
        });
    }

    protected override UiFlowDirection CloseButtonFlowDirection =>
        _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Layout is refreshed before hit testing, because input can arrive before the next draw.
        ArrangeButtons();
        foreach (var button in _buttons)
        {
            // The first button that contains the point takes the press. Positive spacing keeps
            // grid cells from overlapping, so at most one button can match.
            if (!button.Contains(point)) continue;
            button.IsPressed = true;
            _pressed = button;
            _cache.Invalidate();
            return;
        }

        // A press between buttons drags the window.
        base.OnLeftPointerDown(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        ArrangeButtons();
        // The cache is invalidated once, and only if at least one hover flag actually changed, so
        // plain pointer motion over one button causes no redraw.
        var changed = false;
        foreach (var button in _buttons)
        {
            var hovered = button.Contains(point);
            if (button.IsHovered == hovered) continue;
            button.IsHovered = hovered;
            changed = true;
        }
        if (changed) _cache.Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        // A release that follows no button press, for example the end of a window drag started
        // between buttons, does nothing here.
        if (_pressed is null) return;
        // The press is cleared and the cache invalidated before the callback runs, so the button
        // draws released even if the callback closes the menu.
        var pressed = _pressed;
        pressed.IsPressed = false;
        _pressed = null;
        _cache.Invalidate();
        // The action fires only when the pointer is still over the pressed button on release, so
        // dragging off a button cancels it.
        if (pressed.IsHovered)
            _activated(pressed.Activate());
    }

    /// <summary>
    /// Clears every hover and press flag and the pressed button, so a release arriving after a
    /// cancel cannot fire an action.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        foreach (var button in _buttons)
        {
            button.IsHovered = false;
            button.IsPressed = false;
        }
        _pressed = null;
        _cache.Invalidate();
    }

    protected override void InvalidateChrome() =>
        _cache.Invalidate();

    public void Dispose()
    {
        // Interaction is cancelled first. The styles are then disposed in the reverse of their
        // creation order, and the cache last.
        CancelInteraction();
        _badgeStyle.Dispose();
        _buttonStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    private void ArrangeButtons()
    {
        // The close button is placed first. The button grid starts ContentVerticalInset below the
        // title band.
        ArrangeCloseButton(_language.FlowDirection);
        var top = TitleBounds.Bottom + ContentVerticalInset;
        var rightToLeft = _language.FlowDirection == UiFlowDirection.RightToLeft;
        for (var index = 0; index < _buttons.Length; index++)
        {
            // Columns run against the reading direction's start, so a right-to-left language
            // starts each row at the right edge.
            var column = index % Columns;
            // Example: index 3 is row 1, column 0 left to right, but column 2 right to left. In
            // the right-to-left case it sits at Bounds.Left + 26 + 2 * 136 = Bounds.Left + 298 and
            // at top + 36.
            if (rightToLeft) column = Columns - 1 - column;
            var row = index / Columns;
            _buttons[index].Arrange(
                new RectangleF(
                    Bounds.Left + ContentInset + column * (ButtonWidth + ButtonSpacing),
                    top + row * (ButtonHeight + ButtonSpacing),
                    ButtonWidth,
                    ButtonHeight),
                _language.FlowDirection);
        }
    }

    private void DrawBadge(UiRasterizer renderer, RectangleF button, InterfacePalette palette)
    {
        // More than 99 unread letters show as 99+ so the badge keeps its size.
        var text = _unreadMail > 99 ? "99+" : _unreadMail.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Width is 8 plus 7 per character, never less than the 16 height. So "5" gives 16, "42"
        // gives 22 and "99+" gives 29.
        var width = Math.Max(BadgeHeight, 8f + text.Length * 7f);
        // The badge overlaps the button's top-right corner, reaching 4 units past its right edge
        // and 4 above its top.
        var bounds = new RectangleF(button.Right - width + 4f, button.Top - 4f, width, BadgeHeight);
        // A corner radius of half the height gives the badge fully rounded ends.
        renderer.FillRounded(bounds, BadgeHeight / 2f, new Color4(0.78f, 0.16f, 0.14f, 1f));
        renderer.Text(text, bounds, _badgeStyle, palette.Text);
    }

    private void RefreshText()
    {
        foreach (var button in _buttons)
            button.Text = GetLabel(button.Action);
    }

    /// <summary>
    /// An action without an arm throws ArgumentOutOfRangeException. It surfaces from the
    /// constructor or from SetLanguage, since both call RefreshText for every button.
    /// </summary>
    private string GetLabel(GameMenuAction action) => action switch
    {
        GameMenuAction.Inventory => _language.InventoryTitle,
        GameMenuAction.Character => _language.CharacterTitle,
        GameMenuAction.Storage => _language.StorageTitle,
        GameMenuAction.Magic => _language.MagicTitle,
        GameMenuAction.Map => _language.MapTitle,
        GameMenuAction.DropFilter => _language.DropFilterTitle,
        GameMenuAction.Companion => _language.MenuCompanion,
        GameMenuAction.Mount => _language.MountTitle,
        GameMenuAction.Bestiary => _language.BestiaryTitle,
        GameMenuAction.Upgrade => _language.UpgradingTitle,
        GameMenuAction.PvpRecord => _language.MenuPvpRecord,
        GameMenuAction.Marketplace => _language.MarketplaceTitle,
        GameMenuAction.GameStore => _language.GameStoreTitle,
        GameMenuAction.Mail => _language.MailboxTitle,
        GameMenuAction.Trade => _language.PlayerMenuTrade,
        GameMenuAction.Group => _language.MenuGroup,
        GameMenuAction.Guild => _language.MenuGuild,
        GameMenuAction.AutoSettings => _language.MenuAutoSettings,
        GameMenuAction.Tickets => _language.MenuTickets,
        GameMenuAction.Rankings => _language.Rankings,
        GameMenuAction.Settings => _language.Settings,
        GameMenuAction.PatchNotes => _language.PatchNotes,
        GameMenuAction.HideInterface => _language.HideInterface,
        GameMenuAction.CharacterSelect => _language.CharacterSelection,
        GameMenuAction.ExitGame => _language.MenuExitGame,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Returns three new styles that the caller owns and must dispose. The title style comes from
    /// the shared window chrome. Button labels use size 13 and the badge uses size 11, both centred
    /// on both axes and following the language's locale and reading direction.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Button, UiTextStyle Badge) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language) => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale,
                13,
                TextAlignment.Center,
                language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                11,
                TextAlignment.Center,
                language.ReadingDirection,
                ParagraphAlignment.Center));
}
