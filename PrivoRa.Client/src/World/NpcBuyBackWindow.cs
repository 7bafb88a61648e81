/*
 * Shows the server's list of items the player can buy back from an NPC, lets the player pick one
 * and set a quantity, and queues a purchase request. Server state arrives through Apply, which
 * keeps the selection, quantity and scroll offset valid against the new list. Pointer input is
 * matched against hit areas that are rebuilt each time the cached contents are redrawn. A purchase
 * is stored rather than sent, and TakePurchaseRequest hands it out once. Drawing has two passes:
 * vector contents into a cached surface, then item textures drawn on top every frame.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class NpcBuyBackWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 400;
    private const float Height = 540;
    private const float Inset = 12;
    private const float Gap = 8;
    private const float HeaderHeight = 44;
    /// <summary>
    /// The list panel holds its 30 px header plus six rows: 6 × 46 + 5 × 4 gaps = 296, and 30 + 296
    /// = 326.
    /// </summary>
    private const float ListHeight = 326;
    private const float ListHeaderHeight = 30;
    private const float RowHeight = 46;
    private const float RowGap = 4;
    private const int VisibleRows = 6;
    private const float FooterHeight = 96;
    private static readonly Vortice.Mathematics.Color4 SelectedRow = new(0.58f, 0.40f, 0.12f, 0.34f);
    private static readonly Vortice.Mathematics.Color4 HoveredRow = new(1, 1, 1, 0.08f);

    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Hit areas are stored relative to the window's top-left corner and rebuilt on every cached
    /// redraw, so they match the last drawn contents.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Null until the first Apply and again after CloseFromServer; most drawing and input paths do
    /// nothing without it.
    /// </summary>
    private NpcBuyBackStateMessage? _state;
    private HitArea? _hovered;
    private long? _selectedItemId;
    /// <summary>
    /// Kept between 1 and the selected entry's amount by SetQuantity, or at 1 when nothing is
    /// selected.
    /// </summary>
    private int _quantity = 1;
    private int _scrollOffset;
    /// <summary>
    /// The request waiting to be collected; TakePurchaseRequest clears it, but _purchasePending
    /// stays true until the next Apply so the Purchase button remains disabled meanwhile.
    /// </summary>
    private NpcBuyBackPurchaseMessage? _pendingPurchase;
    private bool _purchasePending;

    public NpcBuyBackWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures)
        : base(
            Width, Height, 34, Width, Height, Width, Height,
            null, UiWindowAnchor.TopRight, 0)
    {
        _language = language;
        _inventory = inventory;
        _textures = textures;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) =
            CreateStyles(renderer, language);
    }

    /// <summary>
    /// Only a hovered row gives a tooltip. Apply and CloseFromServer clear _hovered, so a hovered
    /// row always refers to an entry in the current state.
    /// </summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _hovered is { Action: BuyBackAction.Select } hovered
        ? CreateTooltipItem(hovered.ItemId) : null;
    public void Apply(NpcBuyBackStateMessage state)
    {
        // The window opens on the first state or stays open if already open; if the player closed
        // it after a state arrived, later updates refresh data without reopening it.
        bool openRequested = _state is null || IsOpen;
        // Looks up each entry's definition before the state is stored; the results are not kept
        // here.
        foreach (var item in state.Items) _inventory.GetDefinition(item.ItemDefinitionId);
        _state = state;
        _purchasePending = false;
        // A selection survives only if its item is still listed; otherwise the first entry is
        // chosen. For an empty list FirstOrDefault yields a default entry with ItemId 0, which
        // fails the > 0 test and leaves nothing selected.
        if (_selectedItemId is not long selected ||
            state.Items.All(item => item.ItemId != selected))
            _selectedItemId = state.Items.FirstOrDefault().ItemId is var first && first > 0 ? first : null;
        // Re-clamps the old quantity to the new amount, e.g. quantity 15 against a remaining
        // amount of 10 becomes 10.
        SetQuantity(_quantity);
        // With 8 items and 6 visible rows the offset is limited to 0..2; with 6 or fewer it
        // becomes 0.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, state.Items.Count - VisibleRows));
        // Runs after the clamp so the selected row is scrolled into view within the valid range.
        EnsureSelectionVisible(state);
        _hovered = null;
        if (openRequested) OpenWindow();
        _cache.Invalidate();
    }

    /// <summary>
    /// Returns each queued purchase at most once; later calls return null until another Purchase
    /// click.
    /// </summary>
    public NpcBuyBackPurchaseMessage? TakePurchaseRequest()
    {
        var request = _pendingPurchase;
        _pendingPurchase = null;
        return request;
    }

    /// <summary>
    /// Resets all state so the next Apply counts as a fresh open: _state is null again, so
    /// openRequested will be true.
    /// </summary>
    public void CloseFromServer()
    {
        Close();
        _state = null;
        _selectedItemId = null;
        _quantity = 1;
        _scrollOffset = 0;
        _pendingPurchase = null;
        _purchasePending = false;
        _hovered = null;
    }

    /// <summary>
    /// Puts the window's top-left corner Inset pixels to the right of the given bounds, aligned
    /// with their top.
    /// </summary>
    public void PlaceBeside(UiViewport viewport, RectangleF sellBounds) =>
        PlaceWindow(viewport, new PointF(sellBounds.Right + Inset, sellBounds.Top));

    public void Invalidate() => _cache.Invalidate();

    /// <summary>
    /// Moves exactly one row per call whatever the size of delta; a negative delta scrolls down the
    /// list. Returns true only when the point is inside the window and a state exists.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || _state is not { } state) return false;
        _scrollOffset = Math.Clamp(
            _scrollOffset + (delta < 0 ? 1 : -1), 0,
            Math.Max(0, state.Items.Count - VisibleRows));
        _hovered = null;
        _cache.Invalidate();
        return true;
    }

    /// <summary>
    /// New styles are created before the old ones are disposed, so if creation throws, the window
    /// keeps its working styles.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle title, UiTextStyle section, UiTextStyle body,
            UiTextStyle small, UiTextStyle button) = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) =
            (title, section, body, small, button);
        _language = language;
        _cache.Invalidate();
    }

    /// <summary>
    /// Order matters: the window skin, then the cached contents, then icons drawn directly so they
    /// appear above the cached surface.
    /// </summary>
    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen) return;
        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(
            _cache, Bounds, viewport.Scale.Factor,
            renderer => DrawContents(renderer, palette));
        DrawItemIcons(graphicsDevice, viewport);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Clicks that hit no area go to the base window's handling.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (FindHitArea(point) is not { } area)
        {
            base.OnLeftPointerDown(point);
            return;
        }
        switch (area.Action)
        {
            // Choosing a row resets the quantity to 1 without clamping, which is valid because
            // every listed entry can have at least that much.
            case BuyBackAction.Select:
                _selectedItemId = area.ItemId;
                _quantity = 1;
                break;
            case BuyBackAction.Minimum: SetQuantity(1); break;
            // The arithmetic is done in long, so SetQuantity clamps the result without int
            // overflow; e.g. 3 − 10 = −7 clamps to 1.
            case BuyBackAction.DownTen: SetQuantity(_quantity - 10L); break;
            case BuyBackAction.Down: SetQuantity(_quantity - 1L); break;
            case BuyBackAction.Up: SetQuantity(_quantity + 1L); break;
            case BuyBackAction.UpTen: SetQuantity(_quantity + 10L); break;
            case BuyBackAction.Maximum: SetQuantity(GetSelectedMaximum()); break;
            // Records the item and current quantity; the request is only queued here and is sent
            // by whoever calls TakePurchaseRequest.
            case BuyBackAction.Purchase:
                if (_selectedItemId is long itemId)
                {
                    _pendingPurchase = new NpcBuyBackPurchaseMessage(itemId, _quantity);
                    _purchasePending = true;
                }
                break;
            default: throw new ArgumentOutOfRangeException();
        }
        // Every handled action redraws the cache so button states and totals update, then plays
        // click feedback.
        _cache.Invalidate();
        UiButtonFeedback.Play();
    }

    protected override void OnPointerMove(PointF point)
    {
        var hovered = FindHitArea(point);
        // HitArea is a record struct, so this compares by value; the cache is invalidated only
        // when the hover target actually changes.
        if (_hovered == hovered) return;
        _hovered = hovered;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction() { _hovered = null; _cache.Invalidate(); }
    protected override void InvalidateChrome() => _cache.Invalidate();

    /// <summary>
    /// Lays out three stacked panels inside the content area: header 44 px, gap 8, list 326, gap 8,
    /// footer 96. Each call rebuilds the hit areas from scratch.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(
            _language.BuyBackTitle,
            UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _titleStyle,
            palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        RectangleF content = GetWindowContentBounds(Inset);
        var header = new RectangleF(content.Left, content.Top, content.Width, HeaderHeight);
        var list = new RectangleF(
            content.Left, header.Bottom + Gap, content.Width, ListHeight);
        var footer = new RectangleF(
            content.Left, list.Bottom + Gap, content.Width, FooterHeight);
        DrawPanel(renderer, header, palette);
        DrawPanel(renderer, list, palette);
        DrawPanel(renderer, footer, palette);
        // Without state only the empty panels are drawn and no row or button hit areas are
        // created.
        if (_state is not { } state) return;
        renderer.Text(
            $"{_language.ShopGold}: {state.Gold:N0}",
            new RectangleF(header.Left + 10, header.Top + 11, header.Width - 20, 22),
            _bodyStyle, palette.ButtonBorder);
        renderer.Text(
            _language.BuyBackHistory,
            new RectangleF(list.Left + 10, list.Top + 5, list.Width - 20, 22),
            _sectionStyle, palette.ButtonBorder);
        if (state.Items.Count == 0)
            renderer.Text(
                _language.BuyBackEmpty,
                new RectangleF(list.Left + 18, list.Top + 64, list.Width - 36, 60),
                _bodyStyle, palette.MutedText);

        int row = 0;
        // Only the slice starting at the scroll offset is drawn, up to six rows, and each row gets
        // a Select hit area carrying its item id.
        foreach (var item in state.Items.Skip(_scrollOffset).Take(VisibleRows))
        {
            var rowBounds = GetRowBounds(list, row++);
            var area = AddHitArea(rowBounds, BuyBackAction.Select, item.ItemId);
            bool selected = item.ItemId == _selectedItemId;
            bool hovered = _hovered == area;
            // A selected row keeps its highlight even while hovered; hover only tints unselected
            // rows.
            renderer.FillRounded(rowBounds, 5,
                selected ? SelectedRow : hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(rowBounds, 5,
                selected ? palette.ButtonBorder : palette.FieldBorder, selected || hovered ? 2f : 1f);
            var icon = GetIconBounds(rowBounds);
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            ItemPresentation.DrawCellBackground(renderer, icon, palette);
            ItemPresentation.DrawRarityBorder(renderer, icon, definition.Rarity);
            renderer.Text(
                definition.Name,
                new RectangleF(rowBounds.Left + 52, rowBounds.Top + 3, rowBounds.Width - 58, 21),
                _bodyStyle, ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text(
                $"x{item.Amount:N0}   {_language.SellUnitPrice(item.UnitPrice)}",
                new RectangleF(rowBounds.Left + 52, rowBounds.Top + 24, rowBounds.Width - 58, 18),
                _smallStyle, palette.MutedText);
        }
        DrawScrollBar(renderer, list, state.Items.Count, palette);
        DrawFooter(renderer, footer, state, palette);
    }

    private void DrawFooter(
        UiRasterizer renderer,
        RectangleF footer,
        NpcBuyBackStateMessage state,
        InterfacePalette palette)
    {
        var selected = GetSelected();
        // checked makes an overflowing price × quantity throw instead of wrapping. The total is 0
        // without a selection and is shown muted when it exceeds the gold.
        long total = selected is { } item ? checked(item.UnitPrice * _quantity) : 0;
        renderer.Text(
            $"{_language.ShopTotal}: {total:N0} {_language.ShopGold}",
            new RectangleF(footer.Left + 10, footer.Top + 4, footer.Width - 20, 20),
            _smallStyle, total <= state.Gold ? palette.Text : palette.MutedText);
        float x = footer.Left + 10;
        float y = footer.Top + 28;
        bool hasSelection = selected is not null;
        // The increase buttons need a selection and a quantity below the entry's amount; the
        // decrease buttons need a quantity above 1.
        bool canIncrease = selected is { } selection && _quantity < selection.Amount;
        // Controls run left to right with 4 px gaps: button widths 36, 44, 28, the 60 px quantity
        // field, then 28, 44, 36.
        AddButton(renderer, palette, new RectangleF(x, y, 36, 28),
            _language.ShopMinimumButton, BuyBackAction.Minimum, hasSelection && _quantity > 1);
        x += 40;
        AddButton(renderer, palette, new RectangleF(x, y, 44, 28), "−10", BuyBackAction.DownTen,
            hasSelection && _quantity > 1);
        x += 48;
        AddButton(renderer, palette, new RectangleF(x, y, 28, 28), "−", BuyBackAction.Down,
            hasSelection && _quantity > 1);
        x += 32;
        var quantity = new RectangleF(x, y, 60, 28);
        renderer.FillRounded(quantity, 5, palette.Field);
        renderer.OutlineRounded(quantity, 5, palette.FieldBorder);
        renderer.Text($"{_quantity:N0}", quantity, _buttonStyle, palette.Text);
        x += 64;
        AddButton(renderer, palette, new RectangleF(x, y, 28, 28), "+", BuyBackAction.Up,
            canIncrease);
        x += 32;
        AddButton(renderer, palette, new RectangleF(x, y, 44, 28), "+10", BuyBackAction.UpTen,
            canIncrease);
        x += 48;
        AddButton(renderer, palette, new RectangleF(x, y, 36, 28), _language.ShopMaximumButton,
            BuyBackAction.Maximum, canIncrease);
        // Purchase needs a selection, no request awaiting a state update, and an affordable total.
        AddButton(renderer, palette,
            new RectangleF(footer.Left + 10, footer.Top + 62, footer.Width - 20, 28),
            _language.BuyBackAction, BuyBackAction.Purchase,
            selected is not null && !_purchasePending && total <= state.Gold, primary: true);
    }

    /// <summary>
    /// Drawn outside the cache each frame, so it recomputes the list rectangle with the same
    /// formula as DrawContents; the two must stay in step or icons will drift from their rows.
    /// </summary>
    private void DrawItemIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (_state is not { } state) return;
        var content = GetWindowContentBounds(Inset);
        var list = new RectangleF(content.Left, content.Top + HeaderHeight + Gap, content.Width, ListHeight);
        int row = 0;
        foreach (var item in state.Items.Skip(_scrollOffset).Take(VisibleRows))
        {
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            // Entries without a texture are skipped, but the row counter below still advances so
            // later icons keep their row positions.
            if (_textures.TryGet(definition, out var texture))
            {
                var icon = GetIconBounds(GetRowBounds(list, row));
                // Fits the texture inside the 40 px icon cell inset by 5 px on each side, i.e. a
                // 30 × 30 area.
                var bounds = ItemPresentation.GetCellIconBounds(
                    new RectangleF(icon.Left + 5, icon.Top + 5, icon.Width - 10, icon.Height - 10),
                    texture.Width, texture.Height);
                graphicsDevice.DrawTexture(texture, bounds, viewport);
            }
            row++;
        }
    }

    private void AddButton(
        UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text,
        BuyBackAction action, bool enabled, bool primary = false)
    {
        // Disabled buttons register no hit area, so clicks on them fall through to the base
        // window.
        HitArea? area = enabled ? AddHitArea(bounds, action, 0) : null;
        bool hovered = area is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, primary, hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    /// <summary>
    /// Stores bounds relative to the window so a hit area stays valid if the window moves between
    /// cached redraws.
    /// </summary>
    private HitArea AddHitArea(RectangleF bounds, BuyBackAction action, long itemId)
    {
        var area = new HitArea(
            new RectangleF(
                bounds.Left - Bounds.Left, bounds.Top - Bounds.Top,
                bounds.Width, bounds.Height),
            action, itemId);
        _hitAreas.Add(area);
        return area;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The cast to a nullable struct makes a miss yield null instead of a zero-sized default
        // area; LastOrDefault lets the last added area win where areas overlap.
        return _hitAreas.Cast<HitArea?>().LastOrDefault(area => area!.Value.LocalBounds.Contains(local));
    }

    private NpcBuyBackItemEntry? GetSelected()
    {
        if (_selectedItemId is not { } itemId || _state is not { } state) return null;
        // SingleOrDefault throws if two entries share an ItemId.
        return state.Items.Cast<NpcBuyBackItemEntry?>().SingleOrDefault(item => item!.Value.ItemId == itemId);
    }

    /// <summary>
    /// With no selection the maximum is 1, so SetQuantity pins the quantity to 1.
    /// </summary>
    private int GetSelectedMaximum() => GetSelected() is { } item ? item.Amount : 1;
    private void SetQuantity(long quantity) =>
        _quantity = (int)Math.Clamp(quantity, 1, GetSelectedMaximum());

    /// <summary>
    /// Scrolls the minimum needed: with offset 0 and the selection at index 8, the offset becomes 8
    /// − 6 + 1 = 3, showing rows 3..8.
    /// </summary>
    private void EnsureSelectionVisible(NpcBuyBackStateMessage state)
    {
        if (_selectedItemId is not { } itemId) return;
        int index = state.Items.ToList().FindIndex(item => item.ItemId == itemId);
        if (index < _scrollOffset) _scrollOffset = index;
        else if (index >= _scrollOffset + VisibleRows) _scrollOffset = index - VisibleRows + 1;
    }

    /// <summary>
    /// Assumes a state exists and contains the id; Single throws otherwise.
    /// </summary>
    private ItemTooltipItem CreateTooltipItem(long itemId)
    {
        var item = _state!.Value.Items.Single(value => value.ItemId == itemId);
        return new ItemTooltipItem(
            item.ItemId, _inventory.GetDefinition(item.ItemDefinitionId),
            item.Amount, item.CurrentDurability, item.AddedStats,
            item.EnhancementStats, item.UnitPrice, item.Progress);
    }

    /// <summary>
    /// The thumb height is proportional to the visible share, at least 24 px. With 12 items the
    /// lane is 296 − 6 = 290 px, the thumb 290 × 6 / 12 = 145 px, and it moves over 145 px across
    /// offsets 0..6. The early return keeps the divisor count − VisibleRows above zero.
    /// </summary>
    private void DrawScrollBar(
        UiRasterizer renderer, RectangleF list, int count,
        InterfacePalette palette)
    {
        if (count <= VisibleRows) return;
        var track = new RectangleF(list.Left + 10, list.Top + ListHeaderHeight, list.Width - 20, VisibleRows * (RowHeight + RowGap) - RowGap);
        var lane = new RectangleF(track.Right - 4, track.Top + 3, 3, track.Height - 6);
        renderer.FillRounded(lane, 1.5f, palette.FieldBorder);
        float height = Math.Max(24, lane.Height * VisibleRows / count);
        float y = lane.Top + (lane.Height - height) * _scrollOffset / (count - VisibleRows);
        renderer.FillRounded(new RectangleF(lane.Left, y, lane.Width, height), 1.5f, palette.ButtonBorder);
    }

    /// <summary>
    /// Row i starts 30 + i × 50 px below the list top, e.g. row 2 at 130.
    /// </summary>
    private static RectangleF GetRowBounds(RectangleF list, int index) =>
        new(list.Left + 10, list.Top + ListHeaderHeight + index * (RowHeight + RowGap), list.Width - 20, RowHeight);

    private static RectangleF GetIconBounds(RectangleF row) =>
        new(row.Left + 4, row.Top + 3, 40, 40);

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8, palette.Field);
        renderer.OutlineRounded(bounds, 8, palette.FieldBorder);
    }

    private readonly record struct HitArea(RectangleF LocalBounds, BuyBackAction Action, long ItemId);
    private enum BuyBackAction { Select, Minimum, DownTen, Down, Up, UpTen, Maximum, Purchase }

    /// <summary>
    /// Title uses the shared title style; section, body and small text are leading-aligned at 14,
    /// 13 and 12; button text is centred at 12. The caller owns and must dispose all five.
    /// </summary>
    private static (
        UiTextStyle Title,
        UiTextStyle Section,
        UiTextStyle Body,
        UiTextStyle Small,
        UiTextStyle Button)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale, 14, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(
                language.Locale, 13, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(
                language.Locale, 12, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(
                language.Locale, 12, TextAlignment.Center, language.ReadingDirection));

    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Cancels any interaction first so no hover or input state refers to the window after its
    /// styles and cache are released.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        DisposeStyles();
        _cache.Dispose();
    }
}
