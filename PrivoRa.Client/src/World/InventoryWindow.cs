/*
 * Draws the player's bag as an eight-column scrolling grid, with a free-slot count and a gold
 * total, and turns pointer input into item requests. Clicks store a move, use or lock change in
 * the Pending properties. The caller drains these through the Take methods, which clear them. Sort
 * requests and grid item clicks are drained the same way. Each frame draws the window skin, a
 * cached background, the grid icons, a cached foreground invalidated by the grid, sort button and
 * chrome, and finally the gold icon. In read-only mode, item actions and sorting are ignored and
 * the sort button is not drawn, while window dragging, hover and scrolling still work.
 */
using System.Drawing;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class InventoryWindow : GameFloatingWindow, IDisposable
{
    internal const float WindowWidth = 372;
    internal const float WindowHeight = 360;

    private const int ColumnCount = 8;
    private const int VisibleRowCount = 6;
    private const float ContentInset = 20;
    private const float GridTopGap = 10;
    private const float SlotSize = 40;
    private const float FooterHeight = 22;
    private const float FooterTopGap = 12;
    /// <summary>
    /// Slot cells use the Ametrine palette with a mostly transparent near-black field.
    /// </summary>
    private static readonly InterfacePalette SlotPalette = InterfacePalette.Ametrine with
    {
        Field = new Color4(0.012f, 0.013f, 0.015f, 0.42f)
    };
    /// <summary>
    /// This tint marks slots at or beyond Capacity, which hold items past the bag's normal size.
    /// </summary>
    private static readonly Color4 OverflowSlot = new(0.55f, 0.10f, 0.08f, 0.28f);
    /// <summary>
    /// The free-slot text switches to this color when no slots are free.
    /// </summary>
    private static readonly Color4 CapacityFull = new(0.78f, 0.29f, 0.24f, 1);

    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly MirProfile _profile;
    private readonly ItemGrid _grid;
    private readonly bool _readOnly;
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly ItemSortButton _sortButton;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _goldValueStyle;
    /// <summary>
    /// Stored relative to the window's top-left by DrawFooter. Draw offsets it by the current
    /// Bounds each frame, so the icon follows the window even when the cached foreground is not
    /// re-rendered.
    /// </summary>
    private RectangleF _goldIconBounds;
    private UiTextStyle _countStyle;
    private UiTextStyle _closeStyle;

    public InventoryWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        MirProfile profile,
        UiWindowLayout? layout,
        bool readOnly)
        : base(WindowWidth, WindowHeight, 34, WindowWidth, WindowHeight, WindowWidth, WindowHeight, layout, UiWindowAnchor.TopLeft)
    {
        _language = language;
        _sortButton = new ItemSortButton(renderer, language, _foregroundCache.Invalidate);
        _inventory = inventory;
        _textures = textures;
        _profile = profile;
        _readOnly = readOnly;
        (_titleStyle, _labelStyle, _goldValueStyle, _countStyle, _closeStyle) = CreateStyles(renderer, language);
        // The grid receives callbacks rather than data, so the slot count and items are read from
        // _inventory whenever the grid asks. Changes in the grid's own hover or selection
        // invalidate the foreground cache.
        _grid = new ItemGrid(
            ColumnCount,
            VisibleRowCount,
            true,
            GetGridSlotCount,
            _ => true,
            GetGridItem,
            textures,
            _foregroundCache.Invalidate,
            cellSize: SlotSize);
    }

    /// <summary>
    /// Returns null while the window is closed, so no tooltip is reported from a hidden grid.
    /// </summary>
    public ItemTooltipItem? HoveredItem
        => IsOpen && _grid.HoveredItem is { } item ? item.ToTooltipItem() : null;

    public ItemMoveRequestMessage? PendingItemMove { get; private set; }

    public ItemUseRequestMessage? PendingItemUse { get; private set; }

    public ItemLockChangeMessage? PendingItemLockChange { get; private set; }

    /// <summary>
    /// Set by the owner. Returning true means the right-clicked item was transferred, which stops
    /// the click from also activating the item.
    /// </summary>
    public Func<long, bool>? TryQuickTransfer { get; set; }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        // The caller's palette is replaced, so this window always draws with Ametrine.
        palette = InterfacePalette.Ametrine;
        ArrangeWindow(viewport);

        var bounds = Bounds;
        // The draw order places icons above the slot backgrounds but below the counts and
        // decorations that the grid draws in the foreground layer.
        graphicsDevice.WindowSkin.Draw(viewport, bounds, 50, false);
        graphicsDevice.DrawUiCache(_backgroundCache, bounds, viewport.Scale.Factor,
            renderer => DrawBackground(renderer, bounds, palette));
        _grid.DrawIcons(graphicsDevice, viewport, GetGridBounds(bounds));
        graphicsDevice.DrawUiCache(_foregroundCache, bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, bounds, palette));
        // If the gold texture is missing, only the gold amount text is shown.
        if (_textures.TryGet(_profile, ItemPresentation.GetGoldIconIndex(_profile), out var goldIcon))
        {
            var sourceBounds = _goldIconBounds;
            sourceBounds.Offset(bounds.Location);
            graphicsDevice.DrawTexture(goldIcon, ItemPresentation.GetCellIconBounds(sourceBounds, goldIcon.Width, goldIcon.Height), viewport);
        }
    }

    public void Invalidate()
        => _grid.Invalidate();

    /// <summary>
    /// All new styles are built before any field changes. The old ones are disposed only after the
    /// swap, so the fields never point at disposed styles. Both caches are invalidated so the next
    /// Draw re-renders the text in the new language.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        _sortButton.SetLanguage(renderer, language);
        var (titleStyle, labelStyle, goldValueStyle, countStyle, closeStyle) = CreateStyles(renderer, language);
        var oldTitleStyle = _titleStyle;
        var oldLabelStyle = _labelStyle;
        var oldGoldValueStyle = _goldValueStyle;
        var oldCountStyle = _countStyle;
        var oldCloseStyle = _closeStyle;

        _language = language;
        _titleStyle = titleStyle;
        _labelStyle = labelStyle;
        _goldValueStyle = goldValueStyle;
        _countStyle = countStyle;
        _closeStyle = closeStyle;
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
        oldCountStyle.Dispose();
        oldGoldValueStyle.Dispose();
        oldLabelStyle.Dispose();
        oldTitleStyle.Dispose();
        oldCloseStyle.Dispose();
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void InvalidateChrome()
        => _foregroundCache.Invalidate();

    /// <summary>
    /// Precedence is the sort button first, then the grid, then window dragging. A press that
    /// neither control claims starts a window interaction.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (!_readOnly && _sortButton.PointerDown(point, Bounds))
        {
            return;
        }

        if (!_readOnly && _grid.BeginLeftPointerDown(point, GetGridBounds(Bounds)))
        {
            return;
        }

        BeginWindowInteraction(point);
    }

    protected override void OnLeftDoublePointerDown(PointF point)
    {
        if (!_readOnly)
        {
            ActivateItem(point);
        }
    }

    /// <summary>
    /// A right click first offers the item to TryQuickTransfer. A null handler counts as false. If
    /// the transfer does not take the item, the click falls back to the same activation as a double
    /// click.
    /// </summary>
    protected override void OnRightPointerDown(PointF point)
    {
        if (_readOnly)
        {
            return;
        }

        var slot = _grid.GetSlot(point, GetGridBounds(Bounds));
        if (_inventory.TryGetItem(slot, out var item) &&
            (TryQuickTransfer?.Invoke(item.Id) ?? false))
        {
            return;
        }

        ActivateItem(point);
    }

    protected override void OnMiddlePointerDown(PointF point)
    {
        if (_readOnly)
        {
            return;
        }

        var slot = _grid.GetSlot(point, GetGridBounds(Bounds));
        if (_inventory.TryGetItem(slot, out var item))
        {
            // The request asks for the opposite of the current lock state. The inventory itself is
            // not changed here.
            PendingItemLockChange = new ItemLockChangeMessage(item.Id, !item.IsLocked);
        }
    }

    /// <summary>
    /// Empty slots do nothing. Consumables and activatable subtypes become a use request.
    /// Otherwise, an item with a companion slot is moved to companion equipment. Failing that, the
    /// equipment rules choose a character slot, and a result of None sends nothing.
    /// </summary>
    private void ActivateItem(PointF point)
    {
        var slot = _grid.GetSlot(point, GetGridBounds(Bounds));
        if (!_inventory.TryGetItem(slot, out var item))
        {
            return;
        }

        var definition = _inventory.GetDefinition(item.ItemDefinitionId);
        if (definition.Type is ItemType.Consumable ||
            ItemUseRules.CanActivate(definition.SubType))
        {
            PendingItemUse = new ItemUseRequestMessage(item.Id);
            return;
        }

        if (CompanionEquipmentRules.GetSlot(definition) is { } companionSlot)
        {
            PendingItemMove = new ItemMoveRequestMessage(
                    item.Id,
                    ItemOwnerType.CompanionEquipment,
                    (int)companionSlot);
            return;
        }

        // The slots currently worn are passed along with the item's profile and type, so the
        // choice can depend on what is already equipped.
        var destination = EquipmentRules.SelectDestination(
            definition.Profile,
            definition.Type,
            _inventory.Equipment.Select(static equipped => equipped.Slot));
        if (destination is not EquipmentSlot.None)
        {
            PendingItemMove = new ItemMoveRequestMessage(
                item.Id,
                ItemOwnerType.CharacterEquipment,
                (int)destination);
        }
    }

    protected override void OnPointerMove(PointF point)
    {
        _sortButton.PointerMove(point, Bounds);
        _grid.PointerMove(point, GetGridBounds(Bounds));
    }

    protected override void OnCancelInteraction()
    {
        _sortButton.Cancel();
        // Cancelling drops any request that has not been taken yet, along with the button and grid
        // interaction state.
        PendingItemMove = null;
        PendingItemUse = null;
        PendingItemLockChange = null;
        _grid.CancelInteraction();
    }

    protected override void OnLeftPointerUp()
    {
        _sortButton.PointerUp();
        _grid.EndLeftPointerInteraction();
    }

    public bool TakeSortRequest()
        => _sortButton.TakeRequest();

    /// <summary>
    /// Returns true only when the point is inside the window and delta is non-zero, which tells the
    /// caller the wheel event was consumed.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || delta == 0)
        {
            return false;
        }

        _grid.Scroll(point, GetGridBounds(Bounds), delta);
        return true;
    }

    protected override void OnClosed()
    {
        // Closing clears the grid hover and cancels any interaction in progress.
        _grid.ResetHover();
        CancelInteraction();
    }

    public int? TakeItemClick() => _grid.TakeItemClick();

    /// <summary>
    /// Each take returns the pending request and clears it, so each request is handed out once.
    /// </summary>
    public ItemMoveRequestMessage? TakeItemMove()
    {
        var value = PendingItemMove;
        PendingItemMove = null;
        return value;
    }

    public ItemUseRequestMessage? TakeItemUse()
    {
        var value = PendingItemUse;
        PendingItemUse = null;
        return value;
    }

    public ItemLockChangeMessage? TakeItemLockChange()
    {
        var value = PendingItemLockChange;
        PendingItemLockChange = null;
        return value;
    }

    public void SetItemInteraction(
        long? selectedItemId,
        long? pendingItemId,
        int? pendingDestinationSlot)
        => _grid.SetItemInteraction(selectedItemId, pendingItemId, pendingDestinationSlot);

    /// <summary>
    /// The sort button and interaction state are released first, then the five text styles, then
    /// both caches.
    /// </summary>
    public void Dispose()
    {
        _sortButton.Dispose();
        CancelInteraction();
        _closeStyle.Dispose();
        _countStyle.Dispose();
        _goldValueStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    private void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.Text(_language.InventoryTitle, UiWindowChrome.GetArtworkTitleBounds(bounds, 52), _titleStyle, palette.Text);
        UiWindowChrome.DrawArtworkHeading(renderer, bounds, palette);
        _grid.DrawBackground(renderer, GetGridBounds(bounds), SlotPalette);
        // The divider line runs 6 units below the grid, inset from both window edges by
        // ContentInset.
        var divider = GetGridBounds(bounds).Bottom + 6;
        renderer.Line(new PointF(bounds.Left + ContentInset, divider), new PointF(bounds.Right - ContentInset, divider), palette.FieldBorder);
    }

    private void DrawForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        DrawCloseButton(renderer, _language.FlowDirection, _closeStyle, palette, true);
        DrawFooter(renderer, bounds, palette);
        if (!_readOnly)
        {
            _sortButton.Draw(renderer, bounds, palette);
        }
        _grid.DrawForeground(
            renderer,
            GetGridBounds(bounds),
            palette,
            _countStyle,
            (renderer, cell, slot) => DrawSlotDecoration(renderer, cell, slot));
    }

    private void DrawFooter(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        // The free-slot text turns CapacityFull when FreeSlots is 0.
        renderer.Text(_language.InventoryFreeSlots(_inventory.FreeSlots), GetFooterBounds(bounds), _labelStyle,
            _inventory.FreeSlots == 0 ? CapacityFull : palette.Text);

        var goldBounds = GetGoldBounds(bounds);
        var goldValue = $"{_inventory.Gold:N0}";
        using var goldLayout = renderer.CreateTextLayout(goldValue, _goldValueStyle, goldBounds.Size);
        var goldTextWidth = goldLayout.Layout.Metrics.WidthIncludingTrailingWhitespace;
        // The gold text is trailing-aligned. In left-to-right layouts the icon sits before it: the
        // right edge minus the text width minus 24 (an 18-wide icon plus a gap). In right-to-left
        // layouts the icon sits 6 past the text at the left edge. For example, with the window at
        // (0,0) the gold bounds span 168 to 316, so text 40 wide puts the icon at x 252.
        var iconX = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? goldBounds.Right - goldTextWidth - 24
            : goldBounds.Left + goldTextWidth + 6;
        _goldIconBounds = new RectangleF(iconX - bounds.Left, goldBounds.Top - bounds.Top + 3, 18, 16);
        renderer.Text(goldValue, goldBounds, _goldValueStyle, palette.Text);
    }

    /// <summary>
    /// The count is the larger of Capacity and the highest occupied slot plus one, so items in
    /// slots past capacity stay visible. For example, capacity 40 with an item in slot 45 gives 46
    /// slots, and slots 40 to 45 get the overflow tint. An empty bag gives Capacity.
    /// </summary>
    private int GetGridSlotCount()
        => Math.Max(_inventory.Capacity, _inventory.Items.Count == 0 ? 0 : _inventory.Items.Max(item => item.Slot) + 1);

    /// <summary>
    /// A grid item is built fresh from the live inventory on each call. An empty slot yields null.
    /// </summary>
    private ItemGridItem? GetGridItem(int slot)
        => _inventory.TryGetItem(slot, out var item)
            ? new ItemGridItem(
                item.Id,
                _inventory.GetDefinition(item.ItemDefinitionId),
                item.Amount,
                item.CurrentDurability,
                item.AddedStats,
                item.EnhancementStats,
                item.IsLocked,
                item.Progress)
            : null;

    private void DrawSlotDecoration(UiRasterizer renderer, RectangleF cell, int slot)
    {
        if (slot >= _inventory.Capacity)
        {
            renderer.FillRounded(ItemPresentation.GetCellVisualBounds(cell), 5, OverflowSlot);
        }
    }

    /// <summary>
    /// The grid is 320 wide (8 columns of 40) and 240 tall (6 rows of SlotSize). It starts 34 below
    /// the window top plus GridTopGap.
    /// </summary>
    private static RectangleF GetGridBounds(RectangleF bounds)
        => new(bounds.Left + ContentInset, bounds.Top + 34 + GridTopGap, 320, 6 * SlotSize);

    /// <summary>
    /// The free-slot label sits on the left of the footer row, and the gold amount on the right.
    /// </summary>
    private static RectangleF GetFooterBounds(RectangleF bounds)
    {
        var grid = GetGridBounds(bounds);
        var y = grid.Bottom + FooterTopGap;
        return new RectangleF(grid.Left + 24, y, 104, FooterHeight);
    }

    private static RectangleF GetGoldBounds(RectangleF bounds)
    {
        var grid = GetGridBounds(bounds);
        var y = grid.Bottom + FooterTopGap;
        var left = grid.Left + 148;
        return new RectangleF(left, y, grid.Right - left - 24, FooterHeight);
    }

    /// <summary>
    /// The styles are returned in a fixed order that both callers deconstruct positionally. The
    /// window owns them and disposes them in SetLanguage and Dispose.
    /// </summary>
    private static (UiTextStyle TitleStyle, UiTextStyle LabelStyle, UiTextStyle GoldValueStyle,
        UiTextStyle CountStyle, UiTextStyle CloseStyle) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Trailing, language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Trailing, language.ReadingDirection, ParagraphAlignment.Center, fontFamily: "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 20, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center));
    }

}
