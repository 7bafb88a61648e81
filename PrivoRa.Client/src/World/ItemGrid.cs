/*
 * Shows item slots as a fixed window of square cells that scrolls by whole rows, numbering slots
 * row by row so that slot = (scroll offset + visible row) * columnCount + column. Slot count, item
 * data, slot interactivity and optional per-item palettes are read through caller delegates on
 * every use. Pointer input is first offered to the scroll bar; otherwise it sets the hovered slot
 * or records a click that the caller collects once with TakeItemClick. Drawing runs in three
 * passes over the same visible window: DrawBackground, DrawIcons, then DrawForeground. Each change
 * that alters what is shown calls the invalidate callback.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal sealed class ItemGrid
{
    private readonly int _columnCount;
    private readonly int _visibleRowCount;
    private readonly bool _showScrollBar;
    private readonly float _cellSize;
    private readonly bool _texturedSlots;
    /// <summary>
    /// These delegates are queried on every call and never cached, so a change in slot count or
    /// contents shows up at the next layout or draw.
    /// </summary>
    private readonly Func<int> _getSlotCount;
    private readonly Func<int, bool> _isInteractiveSlot;
    private readonly Func<int, ItemGridItem?> _getItem;
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// Called on each visible state change (hover, scroll, selection, pending markers) to request a
    /// redraw.
    /// </summary>
    private readonly Action _invalidate;
    private readonly Func<ItemGridItem, InterfacePalette>? _getItemPalette;
    private readonly ItemGridScrollBar _scrollBar;

    /// <summary>
    /// -1 means no slot is hovered, the same value GetSlot returns for a point outside any
    /// interactive slot.
    /// </summary>
    private int _hoveredSlot = -1;
    /// <summary>
    /// Selection and pending values are pushed by the caller through SetItemInteraction and only
    /// read while drawing overlays.
    /// </summary>
    private long? _selectedItemId;
    private long? _pendingItemId;
    private int? _pendingDestinationSlot;
    /// <summary>
    /// Set by BeginLeftPointerDown and cleared by TakeItemClick or CancelInteraction.
    /// </summary>
    private int? _pendingItemClick;

    public ItemGrid(
        int columnCount,
        int visibleRowCount,
        bool showScrollBar,
        Func<int> getSlotCount,
        Func<int, bool> isInteractiveSlot,
        Func<int, ItemGridItem?> getItem,
        ItemTextureCatalog textures,
        Action invalidate,
        Func<ItemGridItem, InterfacePalette>? getItemPalette = null,
        float cellSize = 40,
        bool texturedSlots = false)
    {
        _columnCount = columnCount;
        _visibleRowCount = visibleRowCount;
        _showScrollBar = showScrollBar;
        _cellSize = cellSize;
        _texturedSlots = texturedSlots;
        _getSlotCount = getSlotCount;
        _isInteractiveSlot = isInteractiveSlot;
        _getItem = getItem;
        _textures = textures;
        _invalidate = invalidate;
        _getItemPalette = getItemPalette;
        _scrollBar = new ItemGridScrollBar(visibleRowCount);
    }

    /// <summary>
    /// Null both when nothing is hovered and when the hovered slot holds no item.
    /// </summary>
    public ItemGridItem? HoveredItem => _hoveredSlot < 0 ? null : _getItem(_hoveredSlot);

    /// <summary>
    /// Returns true when the press was handled, either by the scroll bar or as a click on an
    /// interactive slot; a press on empty space or a non-interactive slot returns false.
    /// </summary>
    public bool BeginLeftPointerDown(PointF point, RectangleF bounds)
    {
        if (_showScrollBar && _scrollBar.BeginInteraction(point, bounds, GetRowCount()))
        {
            // The pointer is on the scroll track, so any cell highlight is dropped.
            _hoveredSlot = -1;
            _invalidate();
            return true;
        }

        int slot = GetSlot(point, bounds);
        if (slot < 0)
            return false;

        _pendingItemClick = slot;
        return true;
    }

    /// <summary>
    /// Example: cellSize 40, 5 columns, offset 2, point 85,50 from the grid's top-left gives column
    /// 2, row 1, candidate (2+1)*5+2 = 17.
    /// </summary>
    public int GetSlot(PointF point, RectangleF bounds)
    {
        if (!bounds.Contains(point))
            return -1;

        int column = (int)((point.X - bounds.Left) / _cellSize);
        int row = (int)((point.Y - bounds.Top) / _cellSize);
        int candidate = (_scrollBar.Offset + row) * _columnCount + column;
        // The candidate is not checked against the slot count here; the interactivity delegate
        // alone decides whether it counts.
        return _isInteractiveSlot(candidate) ? candidate : -1;
    }

    public void PointerMove(PointF point, RectangleF bounds)
    {
        // While the thumb is dragged, pointer moves scroll the grid instead of changing hover.
        if (_showScrollBar && _scrollBar.IsDragging)
        {
            _scrollBar.MoveInteraction(point.Y, bounds, GetRowCount());
            _hoveredSlot = -1;
            _invalidate();
            return;
        }

        SetHoveredSlot(GetSlot(point, bounds));
    }

    /// <summary>
    /// Redraws only when a drag was actually in progress.
    /// </summary>
    public void EndLeftPointerInteraction()
    {
        if (_scrollBar.EndInteraction())
            _invalidate();
    }

    public void CancelInteraction()
    {
        // Drops any click not yet taken, so a cancelled press never reaches TakeItemClick.
        _pendingItemClick = null;
        EndLeftPointerInteraction();
    }

    public void ResetHover() => SetHoveredSlot(-1);

    /// <summary>
    /// Any non-zero delta reports true, even when the grid cannot scroll or the bar is hidden, so
    /// the caller treats the wheel event as consumed.
    /// </summary>
    public bool Scroll(PointF point, RectangleF bounds, int delta)
    {
        if (delta == 0)
            return false;

        if (_showScrollBar && _scrollBar.Scroll(delta, GetRowCount()))
        {
            // Content has moved under a still pointer, so the hovered slot is recomputed.
            _hoveredSlot = GetSlot(point, bounds);
            _invalidate();
        }

        return true;
    }

    /// <summary>
    /// Read-and-clear, so each recorded click is handed out once.
    /// </summary>
    public int? TakeItemClick()
    {
        int? slot = _pendingItemClick;
        _pendingItemClick = null;
        return slot;
    }

    public void SetItemInteraction(long? selectedItemId, long? pendingItemId, int? pendingDestinationSlot)
    {
        // Skips the redraw when the caller pushes unchanged state.
        if (_selectedItemId == selectedItemId &&
            _pendingItemId == pendingItemId &&
            _pendingDestinationSlot == pendingDestinationSlot)
        {
            return;
        }

        _selectedItemId = selectedItemId;
        _pendingItemId = pendingItemId;
        _pendingDestinationSlot = pendingDestinationSlot;
        _invalidate();
    }

    public void Invalidate()
    {
        // Clamping first keeps the offset within range if the slot count has shrunk.
        _scrollBar.Clamp(GetRowCount());
        _invalidate();
    }

    public void ResetScroll()
    {
        _scrollBar.Reset();
        SetHoveredSlot(-1);
        _invalidate();
    }

    /// <summary>
    /// Draws every visible cell, including empty ones; the per-item palette applies only when the
    /// slot has an item and a palette delegate was given.
    /// </summary>
    public void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        for (int rowOffset = 0; rowOffset < _visibleRowCount; rowOffset++)
        {
            for (int column = 0; column < _columnCount; column++)
            {
                int slot = (_scrollBar.Offset + rowOffset) * _columnCount + column;
                InterfacePalette slotPalette = _getItem(slot) is { } item && _getItemPalette is not null
                    ? _getItemPalette(item)
                    : palette;

                ItemPresentation.DrawCellBackground(renderer, GetCellBounds(bounds, column, rowOffset), slotPalette);
            }
        }
    }

    public void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF bounds)
    {
        // Visible index i maps to visible column i % columns and visible row i / columns, matching
        // the slot numbering in GetSlot.
        int count = _columnCount * _visibleRowCount;
        for (int i = 0; i < count; i++)
        {
            int slot = _scrollBar.Offset * _columnCount + i;
            // Empty slots and items without a loaded texture draw no icon.
            if (_getItem(slot) is not { } item || !_textures.TryGet(item.Definition, out GraphicsTexture icon))
                continue;

            RectangleF cell = GetCellBounds(bounds, i % _columnCount, i / _columnCount);
            graphicsDevice.DrawTexture(
                icon,
                ItemPresentation.GetCellIconBounds(cell, icon.Width, icon.Height, _texturedSlots ? _cellSize / 40f : 1f),
                viewport);
        }
    }

    public void DrawForeground(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette,
        UiTextStyle countStyle,
        Action<UiRasterizer, RectangleF, int>? drawSlotDecoration = null)
    {
        int count = _columnCount * _visibleRowCount;
        for (int i = 0; i < count; i++)
        {
            int slot = _scrollBar.Offset * _columnCount + i;
            RectangleF cell = GetCellBounds(bounds, i % _columnCount, i / _columnCount);
            // The caller's decoration is drawn first for every cell, empty or not, so item
            // overlays paint on top of it.
            drawSlotDecoration?.Invoke(renderer, cell, slot);
            if (_getItem(slot) is not { } item)
            {
                // Empty cells get only the hover and pending-destination markers.
                if (slot == _hoveredSlot) ItemPresentation.DrawHover(renderer, cell, palette);
                if (slot == _pendingDestinationSlot) ItemPresentation.DrawPending(renderer, cell);
                continue;
            }

            InterfacePalette itemPalette = _getItemPalette?.Invoke(item) ?? palette;
            if (_texturedSlots) ItemPresentation.DrawRarityCorners(renderer, cell, item.Definition.Rarity);
            else ItemPresentation.DrawRarityBorder(renderer, cell, item.Definition.Rarity);
            // Counts appear only for stacks above 1; "N0" adds group separators, e.g. 12345 as
            // "12,345" under an English culture.
            if (item.Amount > 1)
            {
                renderer.Text(
                    item.Amount.ToString("N0"),
                    new RectangleF(cell.Left + 2, cell.Bottom - 18, cell.Width - 4, 16),
                    countStyle,
                    itemPalette.Text);
            }

            ItemPresentation.DrawDurability(renderer, cell, item.Definition, item.CurrentDurability, item.EnhancementStats);
            if (item.IsLocked)
                ItemPresentation.DrawLock(renderer, cell);
            // Hover, selection and pending markers come last so they sit above rarity, count,
            // durability and lock.
            if (slot == _hoveredSlot) ItemPresentation.DrawHover(renderer, cell, itemPalette);
            if (item.Id == _selectedItemId) ItemPresentation.DrawSelection(renderer, cell, itemPalette);
            // Marks both the item being moved and the slot it is headed to.
            if (item.Id == _pendingItemId || slot == _pendingDestinationSlot)
                ItemPresentation.DrawPending(renderer, cell);
        }

        if (_showScrollBar)
            _scrollBar.Draw(renderer, bounds, GetRowCount(), palette);
    }

    /// <summary>
    /// Example: 5 columns, 4 visible rows, offset 3: slot 17 gives visible index 2, column 2, row
    /// 0; slot 40 gives 25, which is at least 20, so it returns false.
    /// </summary>
    public bool TryGetVisibleCellBounds(int slot, RectangleF bounds, out RectangleF cell)
    {
        int visibleSlot = slot - _scrollBar.Offset * _columnCount;
        int visibleCount = _columnCount * _visibleRowCount;
        if (visibleSlot < 0 || visibleSlot >= visibleCount)
        {
            cell = default;
            return false;
        }

        cell = GetCellBounds(bounds, visibleSlot % _columnCount, visibleSlot / _columnCount);
        return true;
    }

    /// <summary>
    /// Ceiling division, never fewer than the visible rows; 23 slots in 5 columns give (23+4)/5 = 5
    /// rows, letting 4 visible rows scroll by 1.
    /// </summary>
    private int GetRowCount() => Math.Max(_visibleRowCount, (_getSlotCount() + _columnCount - 1) / _columnCount);

    private void SetHoveredSlot(int slot)
    {
        // Avoids a redraw when the hover target is unchanged.
        if (_hoveredSlot == slot)
            return;

        _hoveredSlot = slot;
        _invalidate();
    }

    /// <summary>
    /// Row here is relative to the top of the visible window, not an absolute row.
    /// </summary>
    private RectangleF GetCellBounds(RectangleF bounds, int column, int row) =>
        new(bounds.Left + column * _cellSize, bounds.Top + row * _cellSize, _cellSize, _cellSize);
}
