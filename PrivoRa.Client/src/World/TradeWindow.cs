/*
 * Shows a server-driven trade session in a floating window and turns pointer and gold-field input
 * into pending outgoing requests. Server messages arrive through the Apply overloads, which
 * replace the stored session snapshot and invalidate the render caches. Clicks and gold edits
 * never modify that snapshot. They only fill single-slot pending fields, which a caller drains
 * with the Take methods and sends. With no session the window shows an idle hint, a status line
 * and a toggle for accepting trade requests. Drawing uses a cached background layer (chrome,
 * fields, buttons), item icons drawn directly each frame, then a cached foreground layer (names,
 * statuses, counts, gold text, caret).
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class TradeWindow : GameFloatingWindow, IDisposable
{
    private const float WindowWidth = 486;
    private const float WindowHeight = 320;
    private const float Inset = 12;
    private const float ColumnGap = 18;
    private const float HeaderHeight = 24;
    private const float StatusHeight = 20;
    private const float GoldHeight = 30;
    private const float ButtonHeight = 30;
    /// <summary>
    /// Five columns by three rows gives 15 slots per side, matching the constant capacity of 15
    /// passed to both grids in the constructor.
    /// </summary>
    private const int ColumnCount = 5;
    private const int RowCount = 3;
    private readonly UiRasterizer _renderer;
    private readonly CharacterInventory _inventory;
    private readonly Func<string> _selfName;
    private InterfaceLanguage _language;
    private readonly ItemGrid _selfGrid;
    private readonly ItemGrid _partnerGrid;
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly TextEditor _goldEditor = new();
    private readonly UiTextBox _goldInput;
    private UiTextStyle _titleStyle;
    private UiTextStyle _headingStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _countStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Latest session snapshot from the server; null means no session, which switches every draw
    /// and input path to the idle layout.
    /// </summary>
    private TradeStateMessage? _state;
    /// <summary>
    /// True only while Close runs inside Apply(TradeClosedMessage), so OnClosed does not queue a
    /// close request for a session the server already ended.
    /// </summary>
    private bool _closingFromServer;
    /// <summary>
    /// Mirrors the server's allow-requests flag. The toggle button only queues a change, and this
    /// field updates when the server's TradeAllowStateMessage comes back.
    /// </summary>
    private bool _allow = true;
    private string _lastStatus = string.Empty;
    /// <summary>
    /// Each pending field holds at most one request; a newer one overwrites an unsent one, and the
    /// matching Take method returns it and clears the field.
    /// </summary>
    private bool? _pendingAllowChange;
    private TradeOfferItemMessage? _pendingItem;
    private TradeOfferGoldMessage? _pendingGold;
    private TradeConfirmMessage? _pendingConfirm;
    private TradeCloseMessage? _pendingClose;

    /// <summary>
    /// With width 486 and inset 12, the self grid spans x 12..212 and the partner grid x 274..474
    /// relative to the window, leaving 62 between them.
    /// </summary>
    private static float GridWidth => 200;
    private static float GridHeight => 120;

    public bool HasTextInputFocus => _goldInput.IsFocused;

    /// <summary>A trade session is shown and not closed locally, so offers can still be made.</summary>
    public bool Active => IsOpen && _state is not null;

    /// <summary>
    /// The self grid is checked first; if neither grid has a hovered item the result is null.
    /// </summary>
    public ItemTooltipItem? HoveredItem
    {
        get
        {
            var item = _selfGrid.HoveredItem ?? _partnerGrid.HoveredItem;
            return item?.ToTooltipItem();
        }
    }

    public TradeWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        UiTextInputScope textInput,
        Func<string> selfName)
        : base(
            WindowWidth,
            WindowHeight,
            34,
            WindowWidth,
            WindowHeight,
            WindowWidth,
            WindowHeight,
            null,
            UiWindowAnchor.Center)
    {
        _renderer = renderer;
        _language = language;
        _inventory = inventory;
        _selfName = selfName;
        (_titleStyle, _headingStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle) = CreateStyles(renderer, language);
        _selfGrid = new ItemGrid(ColumnCount, RowCount, false, () => 15, _ => true,
            GetSelfItem, textures, _foregroundCache.Invalidate);
        _partnerGrid = new ItemGrid(ColumnCount, RowCount, false, () => 15, _ => true,
            GetPartnerItem, textures, _foregroundCache.Invalidate);
        // The text box shares this editor, so every SetText on _goldEditor changes what the gold
        // box shows.
        _goldEditor.SetText("0");
        _goldInput = new UiTextBox(128, ButtonHeight, _goldEditor, _bodyStyle, false, textInput, 19, _foregroundCache.Invalidate);
    }

    /// <summary>
    /// Does not touch _state, so a still-held session snapshot is shown; otherwise the idle layout
    /// appears.
    /// </summary>
    public void OpenIdle()
    {
        OpenWindow();
        Invalidate();
    }

    public void Apply(TradeAllowStateMessage message)
    {
        _allow = message.Allow;
        Invalidate();
    }

    /// <summary>
    /// Each snapshot replaces the whole state. The gold text is reset to the server's SelfGold,
    /// discarding any uncommitted edit, and the window is reopened if the player had closed it.
    /// </summary>
    public void Apply(TradeStateMessage message)
    {
        _state = message;
        _lastStatus = string.Empty;
        _goldEditor.SetText(message.SelfGold.ToString());
        _goldInput.SetFocused(false);
        OpenWindow();
        _selfGrid.Invalidate();
        _partnerGrid.Invalidate();
        Invalidate();
    }

    public void Apply(TradeClosedMessage message)
    {
        // A close for another session or when none is held is stale and ignored.
        if (_state is not { } state || state.SessionId != message.SessionId)
            return;
        // Clearing the state before Close keeps OnClosed from queueing a close request. The reason
        // is stored after Close, so it becomes the idle status shown the next time the window
        // opens.
        _state = null;
        _goldInput.SetFocused(false);
        _closingFromServer = true;
        Close();
        _closingFromServer = false;
        _lastStatus = _language.TradeClosedReason(message.Reason);
        Invalidate();
    }

    public int? TakeSelfSlotClick() => _selfGrid.TakeItemClick();

    /// <summary>
    /// Expects at most one offer per slot, since SingleOrDefault throws on duplicates. An unmatched
    /// slot yields the default snapshot with Id 0, which is reported as null.
    /// </summary>
    public TradeOfferItemSnapshot? GetSelfOffer(int slot)
    {
        if (_state is not { } state)
            return null;
        var result = state.SelfItems.SingleOrDefault(value => value.OfferSlot == slot);
        return result.Id == 0 ? null : result;
    }

    public bool? TakeAllowChange()
    {
        var result = _pendingAllowChange;
        _pendingAllowChange = null;
        return result;
    }

    public TradeOfferItemMessage? TakeItemRequest()
    {
        var result = _pendingItem;
        _pendingItem = null;
        return result;
    }

    public TradeOfferGoldMessage? TakeGoldRequest()
    {
        var result = _pendingGold;
        _pendingGold = null;
        return result;
    }

    public TradeConfirmMessage? TakeConfirmRequest()
    {
        var result = _pendingConfirm;
        _pendingConfirm = null;
        return result;
    }

    public TradeCloseMessage? TakeCloseRequest()
    {
        var result = _pendingClose;
        _pendingClose = null;
        return result;
    }

    /// <summary>
    /// Ignored without a session; the request is stamped with the current session id.
    /// </summary>
    public void SetItemOffer(int slot, long itemId, int amount)
    {
        if (_state is not { } state)
            return;
        _pendingItem = new TradeOfferItemMessage(state.SessionId, slot, itemId, amount);
    }

    /// <summary>
    /// Parses and clamps the typed gold. For example, "500" with 300 gold in the inventory becomes
    /// 300, "-5" becomes 0, and unparsable text falls back to the server's SelfGold. A request is
    /// queued even if the value did not change.
    /// </summary>
    public void CompleteTextInput()
    {
        if (_state is { } state)
        {
            var gold = long.TryParse(_goldEditor.Text, out var parsed)
                ? Math.Clamp(parsed, 0, _inventory.Gold)
                : state.SelfGold;
            _goldEditor.SetText(gold.ToString());
            _pendingGold = new TradeOfferGoldMessage(state.SessionId, gold);
        }

        _goldInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// Restores the last server value, or 0 without a session, and queues nothing.
    /// </summary>
    public void CancelTextInput()
    {
        _goldEditor.SetText((_state?.SelfGold ?? 0).ToString());
        _goldInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// The gold input is only laid out when a session exists, because it belongs only to the
    /// session layout.
    /// </summary>
    public override void Arrange(UiViewport viewport)
    {
        ArrangeWindow(viewport);
        if (_state is not null)
            _goldInput.Arrange(GetSelfGoldInputBounds(Bounds), _language.FlowDirection);
    }

    /// <summary>
    /// Layer order matters: the foreground cache is drawn after the icons so item counts and text
    /// appear on top of them.
    /// </summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawBackground(renderer, palette));
        if (_state is not null)
        {
            _selfGrid.DrawIcons(graphicsDevice, viewport, GetSelfGridBounds(Bounds));
            _partnerGrid.DrawIcons(graphicsDevice, viewport, GetPartnerGridBounds(Bounds));
            // While editing, the foreground is re-rendered every frame so the typed text and caret
            // stay current.
            if (_goldInput.IsFocused)
                _foregroundCache.Invalidate();
        }

        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, palette));
    }

    /// <summary>
    /// Old styles are disposed before new ones are created, and the text box is handed the new body
    /// style because it still referenced the disposed one.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        DisposeStyles();
        _language = language;
        (_titleStyle, _headingStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle) =
            CreateStyles(renderer, language);
        _goldInput.SetTextStyle(_bodyStyle);
        Invalidate();
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    /// <summary>
    /// The close button is drawn in the foreground layer, so chrome changes only need that cache
    /// redrawn.
    /// </summary>
    protected override void InvalidateChrome() => _foregroundCache.Invalidate();

    /// <summary>
    /// In idle mode only the allow toggle is handled; it queues the opposite of the current _allow.
    /// In a session, the self grid gets the click first, then the gold box, confirm and cancel, and
    /// anything else falls to base handling.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (_state is not { } state)
        {
            if (GetAllowBounds(Bounds).Contains(point))
            {
                _pendingAllowChange = !_allow;
                UiButtonFeedback.Play();
                return;
            }
            base.OnLeftPointerDown(point);
            return;
        }

        if (_selfGrid.BeginLeftPointerDown(point, GetSelfGridBounds(Bounds)))
            return;
        // The partner grid's result is ignored, so the click is still tested against the gold box
        // and buttons.
        _partnerGrid.BeginLeftPointerDown(point, GetPartnerGridBounds(Bounds));
        if (GetSelfGoldInputBounds(Bounds).Contains(point))
        {
            _goldInput.PointerDown(_renderer, point, ExtendPointerSelection);
            return;
        }
        // Confirm is inert once the server reports this side as confirmed.
        if (GetConfirmBounds(Bounds).Contains(point) && !state.SelfConfirmed)
        {
            _pendingConfirm = new TradeConfirmMessage(state.SessionId);
            UiButtonFeedback.Play();
            return;
        }
        if (GetCancelBounds(Bounds).Contains(point))
        {
            _pendingClose = new TradeCloseMessage(state.SessionId);
            UiButtonFeedback.Play();
            return;
        }
        base.OnLeftPointerDown(point);
    }

    /// <summary>
    /// Right-clicking an offered self slot queues a request for that slot with item id and amount
    /// zero; empty slots and clicks outside the grid (slot below 0) are ignored.
    /// </summary>
    protected override void OnRightPointerDown(PointF point)
    {
        if (_state is not { } state)
            return;
        var slot = _selfGrid.GetSlot(point, GetSelfGridBounds(Bounds));
        if (slot >= 0 && state.SelfItems.Any(item => item.OfferSlot == slot))
            _pendingItem = new TradeOfferItemMessage(state.SessionId, slot, 0, 0);
    }

    protected override void OnPointerMove(PointF point)
    {
        _selfGrid.PointerMove(point, GetSelfGridBounds(Bounds));
        _partnerGrid.PointerMove(point, GetPartnerGridBounds(Bounds));
    }

    protected override void OnLeftPointerUp()
    {
        _selfGrid.EndLeftPointerInteraction();
        _partnerGrid.EndLeftPointerInteraction();
    }

    protected override void OnCancelInteraction()
    {
        _selfGrid.CancelInteraction();
        _partnerGrid.CancelInteraction();
    }

    /// <summary>
    /// A local close during a session queues a close request. Hover is reset so no stale tooltip
    /// remains after closing.
    /// </summary>
    protected override void OnClosed()
    {
        _goldInput.SetFocused(false);
        if (!_closingFromServer && _state is { } state)
            _pendingClose = new TradeCloseMessage(state.SessionId);
        _selfGrid.ResetHover();
        _partnerGrid.ResetHover();
        CancelInteraction();
    }

    public void Dispose()
    {
        CancelInteraction();
        _goldInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    private ItemGridItem? GetSelfItem(int slot) => GetItem(_state?.SelfItems, slot);
    private ItemGridItem? GetPartnerItem(int slot) => GetItem(_state?.PartnerItems, slot);

    /// <summary>
    /// Returns null when there is no session or the inventory has no definition for the offered
    /// item.
    /// </summary>
    private ItemGridItem? GetItem(IReadOnlyList<TradeOfferItemSnapshot>? items, int slot)
    {
        var offer = items?.SingleOrDefault(item => item.OfferSlot == slot);
        if (offer is not { } value || !_inventory.TryGetDefinition(value.ItemDefinitionId, out var definition))
            return null;
        return new ItemGridItem(
            value.Id,
            definition,
            value.Amount,
            value.CurrentDurability,
            value.AddedStats,
            value.EnhancementStats,
            false,
            value.Progress);
    }

    /// <summary>
    /// The idle hint sits at Top + 12 + 24 + 30 + 18 = Top + 84 with height 54. The allow button
    /// below it starts at Top + 158 and is 486 - 190 = 296 wide.
    /// </summary>
    private void DrawBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.TradeTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _titleStyle, palette.Text);
        if (_state is null)
        {
            renderer.Text(_language.TradeIdleHint, new RectangleF(
                    Bounds.Left + 34,
                    Bounds.Top + Inset + HeaderHeight + GoldHeight + 18,
                    Bounds.Width - 68,
                    54),
                _bodyStyle,
                palette.Text);
            DrawButton(renderer, GetAllowBounds(Bounds), _language.TradeAllowRequests, _allow, palette);
            return;
        }

        _selfGrid.DrawBackground(renderer, GetSelfGridBounds(Bounds), palette);
        _partnerGrid.DrawBackground(renderer, GetPartnerGridBounds(Bounds), palette);
        DrawField(renderer, GetSelfGoldBounds(Bounds), palette);
        DrawField(renderer, GetPartnerGoldBounds(Bounds), palette);
        // The confirm button is drawn active once this side has confirmed.
        DrawButton(renderer, GetConfirmBounds(Bounds), _language.TradeConfirm, _state.Value.SelfConfirmed, palette);
        DrawButton(renderer, GetCancelBounds(Bounds), _language.Cancel, false, palette);
    }

    /// <summary>
    /// The foreground layer is only re-rendered after invalidation, so a change in the value
    /// returned by _selfName shows up at the next invalidation.
    /// </summary>
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        if (_state is not { } state)
        {
            // A stored close reason takes precedence over the generic idle status.
            var status = string.IsNullOrEmpty(_lastStatus) ? _language.TradeIdleStatus : _lastStatus;
            renderer.Text(status,
                new RectangleF(Bounds.Left + Inset, Bounds.Bottom - 54, Bounds.Width - Inset * 2, HeaderHeight),
                _smallStyle,
                palette.MutedText);
            return;
        }

        renderer.Text(_selfName(), GetSelfHeaderBounds(Bounds), _headingStyle, palette.Text);
        renderer.Text(state.PartnerName, GetPartnerHeaderBounds(Bounds), _headingStyle, palette.Text);
        renderer.Text(state.SelfConfirmed ? _language.TradeConfirmed : _language.TradeEditing,
            GetSelfStatusBounds(Bounds), _smallStyle, palette.MutedText);
        renderer.Text(state.PartnerConfirmed ? _language.TradeConfirmed : _language.TradeEditing,
            GetPartnerStatusBounds(Bounds), _smallStyle, palette.MutedText);
        _selfGrid.DrawForeground(renderer, GetSelfGridBounds(Bounds), palette, _countStyle);
        _partnerGrid.DrawForeground(renderer, GetPartnerGridBounds(Bounds), palette, _countStyle);

        renderer.Text(_language.ShopGold, GetSelfGoldLabelBounds(Bounds), _smallStyle, palette.Text);
        _goldInput.Draw(renderer, palette);
        if (_goldInput.TryGetCaret(out var caret))
            renderer.Fill(caret, palette.Text);
        renderer.Text(_language.ShopGold, GetPartnerGoldLabelBounds(Bounds), _smallStyle, palette.Text);
        // N0 formats the partner's gold with thousands grouping and no decimals.
        renderer.Text($"{state.PartnerGold:N0}", GetPartnerGoldBounds(Bounds), _bodyStyle, palette.Text);
    }

    private static void DrawField(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 5, palette.Field);
        renderer.OutlineRounded(bounds, 5, palette.FieldBorder);
    }

    private void DrawButton(UiRasterizer renderer, RectangleF bounds, string text, bool active, InterfacePalette palette)
    {
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, true, active, false, false);
        renderer.Text(text, bounds, _buttonStyle, palette.Text);
    }

    /// <summary>
    /// Both layers are invalidated because session changes affect the background layout and the
    /// foreground text.
    /// </summary>
    private void Invalidate()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Layout in window coordinates for a 486 by 320 window: headers at y 42, statuses at y 64, and
    /// grids spanning y 84..204. The gold row sits at y 12 + 24 + 182 = 218 and ends at 248. The
    /// buttons sit at 320 - 12 - 30 = 278.
    /// </summary>
    private static RectangleF GetSelfHeaderBounds(RectangleF b) => new(b.Left + Inset, b.Top + 42, GridWidth, HeaderHeight);
    private static RectangleF GetPartnerHeaderBounds(RectangleF b) => new(b.Right - Inset - GridWidth, b.Top + 42, GridWidth, HeaderHeight);
    private static RectangleF GetSelfStatusBounds(RectangleF b) => new(b.Left + Inset, b.Top + 64, GridWidth, StatusHeight);
    private static RectangleF GetPartnerStatusBounds(RectangleF b) => new(b.Right - Inset - GridWidth, b.Top + 64, GridWidth, StatusHeight);
    private static RectangleF GetSelfGridBounds(RectangleF b) => new(b.Left + Inset, b.Top + 84, GridWidth, GridHeight);
    private static RectangleF GetPartnerGridBounds(RectangleF b) => new(b.Right - Inset - GridWidth, b.Top + 84, GridWidth, GridHeight);
    private static RectangleF GetSelfGoldLabelBounds(RectangleF b) => new(b.Left + Inset, b.Top + Inset + HeaderHeight + 182, 62, GoldHeight);
    private static RectangleF GetPartnerGoldLabelBounds(RectangleF b) => new(b.Right - Inset - GridWidth, b.Top + Inset + HeaderHeight + 182, 62, GoldHeight);
    private static RectangleF GetSelfGoldInputBounds(RectangleF b) => new(b.Left + Inset + 66, b.Top + Inset + HeaderHeight + 182, GridWidth - 66, GoldHeight);
    /// <summary>
    /// The drawn gold field and the gold input share one rectangle, so the text box sits exactly
    /// inside the field frame.
    /// </summary>
    private static RectangleF GetSelfGoldBounds(RectangleF b) => GetSelfGoldInputBounds(b);
    private static RectangleF GetPartnerGoldBounds(RectangleF b) => new(b.Right - Inset - GridWidth + 66, b.Top + Inset + HeaderHeight + 182, GridWidth - 66, GoldHeight);
    private static RectangleF GetConfirmBounds(RectangleF b) => new(b.Left + Inset, b.Bottom - Inset - ButtonHeight, 132, ButtonHeight);
    private static RectangleF GetCancelBounds(RectangleF b) => new(b.Right - Inset - 132, b.Bottom - Inset - ButtonHeight, 132, ButtonHeight);
    private static RectangleF GetAllowBounds(RectangleF b) => new(b.Left + 95, b.Top + 158, b.Width - 190, ButtonHeight);

    /// <summary>
    /// The body style uses Inset (12) as its font size. The count style is trailing-aligned so item
    /// counts sit at the slot's end edge in either reading direction.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle) CreateStyles(
        UiRasterizer renderer, InterfaceLanguage language) => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.SemiBold),
            renderer.CreateTextStyle(language.Locale, Inset, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 10, TextAlignment.Trailing, language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 15, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center));

    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _countStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _headingStyle.Dispose();
        _titleStyle.Dispose();
    }
}
