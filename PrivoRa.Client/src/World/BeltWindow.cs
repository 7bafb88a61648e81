/*
 * Shows a floating belt of item shortcut cells that can only take grid shapes of columns by rows
 * holding at most ten cells. Every layout change from the base window goes through SnapLayout,
 * which sizes it to the nearest shape, applies it and raises BeltLayoutChanged. Drawing stacks a
 * cached background, per-frame icons and cooldown shading, then a cached foreground, so any change
 * to what the foreground shows must invalidate its cache. Pointer input does not act at once: it
 * stores a pending click or use slot, which the caller drains with TakeSlotClick and TakeUseSlot.
 * Definitions passed to SetShortcutInteraction replace the inventory's belt shortcuts for display
 * until cleared.
 */
using System.Drawing;
using System.Diagnostics;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed class BeltWindow : GameFloatingWindow, IDisposable
{
    private const float Padding = 5;
    private const float GripSize = 8;
    private const float GripGap = 6;
    private const float CellSize = 40;
    private const float DefaultBottomMargin = 32;
    internal const float MinimumWindowWidth = 64;
    internal const float MaximumWindowWidth = 424;
    internal const float MinimumWindowHeight = 50;
    internal const float MaximumWindowHeight = 410;
    /// <summary>
    /// Only exact sizes of a listed shape pass. For example, 10 by 1 gives 424 by 50 and 1 by 10
    /// gives 64 by 410, which are the minimum and maximum constants above.
    /// </summary>
    internal static bool IsSupportedSize(float width, float height)
        => Shapes.Any(shape => GetWidth(shape) == width && GetHeight(shape) == height);

    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// Keyed by subtype, so every belt item of the same subtype shows the same cooldown. Values are
    /// Stopwatch timestamps because DrawCooldowns compares them with Stopwatch.GetTimestamp.
    /// </summary>
    private readonly Dictionary<ItemSubType, long> _cooldownAvailableAt = [];
    private InterfaceLanguage _language;
    private UiTextStyle _hotkeyStyle;
    private UiTextStyle _countStyle;
    /// <summary>
    /// Defaults to "1" through "9", then "0" for the tenth slot.
    /// </summary>
    private string[] _shortcutLabels = [.. Enumerable.Range(1, 10).Select(slot => slot == 10 ? "0" : slot.ToString())];
    private int? _selectedShortcutSlot;
    /// <summary>
    /// When set, it is indexed by every visible slot, so it needs at least as many entries as
    /// VisibleSlotCount.
    /// </summary>
    private IReadOnlyList<long>? _pendingDefinitions;
    /// <summary>
    /// -1 means no cell is hovered, which matches what GetSlot returns outside all cells.
    /// </summary>
    private int _hoveredSlot = -1;

    public BeltWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        UiWindowLayout? layout)
        : base(GetWidth(DefaultShape), GetHeight(DefaultShape), 0, MinimumWindowWidth, MinimumWindowHeight, MaximumWindowWidth, MaximumWindowHeight, layout, UiWindowAnchor.BottomCenter, DefaultBottomMargin, true, true, false, true)
    {
        _language = language;
        _inventory = inventory;
        _textures = textures;
        (_hotkeyStyle, _countStyle) = CreateStyles(renderer, language);
        // Subscribed here so that every resize is snapped to a valid shape.
        LayoutChanged += SnapLayout;
    }

    public event Action<UiWindowLayout>? BeltLayoutChanged;
    /// <summary>
    /// Derived from the shape nearest the current bounds, not from a stored value.
    /// </summary>
    public int VisibleSlotCount => GetShape(Bounds).SlotCount;

    public void SetShortcutLabels(IReadOnlyList<string> labels)
    {
        // Ten labels are required whatever the current shape is, because a shape can show up to
        // ten slots.
        if (labels.Count != 10) throw new ArgumentException("The belt shortcut label count is invalid.", nameof(labels));
        _shortcutLabels = [.. labels];
        _foregroundCache.Invalidate();
    }

    public ItemTooltipItem? HoveredItem
    {
        get
        {
            if (!IsOpen || !BeltShortcutRules.IsValidSlot(_hoveredSlot)) return null;
            var itemId = GetPresentedDefinitionId(_hoveredSlot);
            // An id of 0 marks an empty slot. The tooltip uses the definition's base durability
            // and empty stats rather than any particular item instance.
            return itemId != 0 && _inventory.TryGetDefinition(itemId, out var definition)
                ? new ItemTooltipItem(0, definition, _inventory.GetInventoryAmount(itemId), definition.BaseDurability, new Stats(), new Stats(), null, null)
                : null;
        }
    }

    public int? PendingSlotClick { get; private set; }
    public int? PendingUseSlot { get; private set; }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // Arranged first so that Bounds, and every cell rectangle derived from it, is current
        // before anything is drawn.
        ArrangeWindow(viewport);
        var bounds = Bounds;
        graphicsDevice.DrawUiCache(_backgroundCache, bounds, viewport.Scale.Factor, renderer => DrawBackground(renderer, bounds, palette));
        // Icons and cooldown shading are drawn every frame between the two cached layers, so
        // borders, counts and labels sit on top of them.
        DrawIcons(graphicsDevice, viewport);
        DrawCooldowns(graphicsDevice, viewport);
        graphicsDevice.DrawUiCache(_foregroundCache, bounds, viewport.Scale.Factor, renderer => DrawForeground(renderer, bounds, palette));
    }

    public void Invalidate()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        var (hot, count) = CreateStyles(renderer, language);
        var previousHot = _hotkeyStyle; var previousCount = _countStyle;
        _language = language; _hotkeyStyle = hot; _countStyle = count;
        // The new styles are installed and the cache invalidated before the old styles are
        // disposed, so the next foreground redraw never uses a disposed style.
        _foregroundCache.Invalidate(); previousHot.Dispose(); previousCount.Dispose();
    }

    public void SetShortcutInteraction(int? selectedShortcutSlot, IReadOnlyList<long>? pendingDefinitions)
    {
        _selectedShortcutSlot = selectedShortcutSlot;
        _pendingDefinitions = pendingDefinitions;
        _foregroundCache.Invalidate();
    }

    public void ObserveCooldown(ItemSubType type, int remainingMilliseconds, long timestamp)
    {
        if (type == ItemSubType.None) return;
        // Converts milliseconds to Stopwatch ticks and rounds up. For example, 1500 ms at a
        // frequency of 10,000,000 adds 15,000,000 ticks. Overflow throws instead of wrapping.
        _cooldownAvailableAt[type] = timestamp + checked((long)Math.Ceiling(remainingMilliseconds / 1000d * Stopwatch.Frequency));
    }

    public int? TakeSlotClick()
    {
        // Reads and clears in one step, so each click is handed out only once.
        var slot = PendingSlotClick;
        PendingSlotClick = null;
        return slot;
    }

    public int? TakeUseSlot()
    {
        var slot = PendingUseSlot;
        PendingUseSlot = null;
        return slot;
    }

    public void Dispose()
    {
        LayoutChanged -= SnapLayout;
        CancelInteraction();
        _countStyle.Dispose(); _hotkeyStyle.Dispose(); _foregroundCache.Dispose(); _backgroundCache.Dispose();
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        var slot = GetSlot(point);
        if (slot >= 0)
        {
            // A press on a cell only records the slot. A press anywhere else starts a window
            // interaction using the grip area.
            PendingSlotClick = slot;
            return;
        }

        BeginWindowInteraction(point, GetGripBounds(Bounds), true);
    }

    /// <summary>
    /// A double click and a right click both request use of the slot under the pointer.
    /// </summary>
    protected override void OnLeftDoublePointerDown(PointF point) => ActivateSlot(point);
    protected override void OnRightPointerDown(PointF point) => ActivateSlot(point);

    private void ActivateSlot(PointF point)
    {
        var slot = GetSlot(point);
        if (slot >= 0) PendingUseSlot = slot;
    }

    protected override void OnPointerMove(PointF point)
    {
        var slot = GetSlot(point);
        // The foreground is redrawn only when the hovered slot changes, including when the pointer
        // leaves all cells.
        if (_hoveredSlot == slot) return;
        _hoveredSlot = slot;
        _foregroundCache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        // Clears requests that have not been taken, so a cancelled gesture triggers nothing later.
        PendingSlotClick = null;
        PendingUseSlot = null;
    }

    private void SnapLayout(UiWindowLayout layout)
    {
        var shape = GetShape(new RectangleF(0, 0, layout.Width, layout.Height));
        var snapped = layout with { Width = GetWidth(shape), Height = GetHeight(shape) };
        ApplyLayout(snapped);
        Invalidate();
        BeltLayoutChanged?.Invoke(snapped);
    }

    private static readonly BeltShape DefaultShape = new(10, 1);
    /// <summary>
    /// Columns run from 1 to 10 and rows from 1 to 10 divided by columns in whole numbers. That
    /// gives 27 shapes, each holding at most ten slots.
    /// </summary>
    private static readonly BeltShape[] Shapes = [.. Enumerable.Range(1, 10)
        .SelectMany(columns => Enumerable.Range(1, 10 / columns)
            .Select(rows => new BeltShape(columns, rows)))];

    private void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        UiWindowChrome.DrawCompactSurface(renderer, bounds, palette);
        var shape = GetShape(bounds);
        var grip = GetGripBounds(bounds);
        renderer.Fill(grip, palette.Field);
        renderer.Outline(grip, palette.FieldBorder, 1);
        // The three 2-pixel lines are spaced 5 apart and start 6 above the grip's centre, so
        // together they span roughly the middle 12 pixels.
        var lineTop = grip.Top + grip.Height / 2 - 6;
        for (var line = 0; line < 3; line++) renderer.Fill(new RectangleF(grip.Left + 2, lineTop + line * 5, grip.Width - 4, 2), palette.Border);
        for (var slot = 0; slot < shape.SlotCount; slot++) ItemPresentation.DrawCellBackground(renderer, GetCellBounds(bounds, shape, slot), palette);
    }

    private void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        var bounds = Bounds;
        var shape = GetShape(bounds);
        for (var slot = 0; slot < shape.SlotCount; ++slot)
        {
            var itemId = GetPresentedDefinitionId(slot);
            // Slots are skipped when empty, when the definition is unknown or when no texture is
            // found.
            if (itemId == 0 || !_inventory.TryGetDefinition(itemId, out var definition) || !_textures.TryGet(definition, out var texture)) continue;
            var iconBounds = ItemPresentation.GetCellIconBounds(GetCellBounds(bounds, shape, slot), texture.Width, texture.Height, 1);
            var amount = _inventory.GetInventoryAmount(itemId);
            // A slot counts as pending when its proposed id differs from the committed shortcut.
            // Pending dimming (0.62) takes precedence over the dimming for zero stock (0.42).
            var pending = _pendingDefinitions is not null && _pendingDefinitions[slot] != _inventory.BeltShortcuts[slot];
            graphicsDevice.DrawTexture(
                texture,
                iconBounds,
                viewport,
                TextureBlend.Alpha,
                pending ? 0.62f : amount == 0 ? 0.42f : 1,
                default,
                TextureEffect.None);
        }
    }
    private void DrawCooldowns(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        var timestamp = Stopwatch.GetTimestamp();
        var bounds = Bounds;
        var shape = GetShape(bounds);
        for (var slot = 0; slot < shape.SlotCount; ++slot)
        {
            // Cooldowns follow the committed belt definition, not a pending one, and stop once the
            // stored time has passed.
            if (!_inventory.TryGetBeltDefinition(slot, out var definition) ||
                !_cooldownAvailableAt.TryGetValue(definition.SubType, out var availableAt) ||
                timestamp >= availableAt) continue;
            var interval = definition.Stats[StatType.UseInterval];
            if (interval <= 0) continue;
            // Remaining milliseconds are divided by UseInterval and clamped to 0..1. For example,
            // 750 remaining of 1500 gives 0.5, which shades the bottom half of the cell. The
            // shading shrinks downward as time passes.
            var ratio = (float)Math.Clamp((availableAt - timestamp) * 1000d / Stopwatch.Frequency / interval, 0, 1);
            var cell = ItemPresentation.GetCellVisualBounds(GetCellBounds(bounds, shape, slot));
            var fill = new RectangleF(cell.Left, cell.Bottom - cell.Height * ratio, cell.Width, cell.Height * ratio);
            graphicsDevice.DrawSolid(fill, viewport.Scale.Factor, new Color4(0, 0, 0, .58f));
        }
    }

    private void DrawForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        var shape = GetShape(bounds);
        for (var slot = 0; slot < shape.SlotCount; slot++)
        {
            var cell = GetCellBounds(bounds, shape, slot);
            var itemId = GetPresentedDefinitionId(slot);
            if (itemId != 0 && _inventory.TryGetDefinition(itemId, out var def))
            {
                ItemPresentation.DrawRarityBorder(renderer, cell, def.Rarity);
                var amount = _inventory.GetInventoryAmount(itemId);
                // A count of exactly 1 is hidden, and zero is drawn in the danger colour. N0 adds
                // group separators.
                if (amount != 1) renderer.Text(amount.ToString("N0"), new RectangleF(cell.Left + 2, cell.Bottom - 18, cell.Width - 4, 16), _countStyle, amount == 0 ? ItemPresentation.Danger : palette.Text);
            }
            // A label containing a line break gets a 26-pixel box instead of 14 so both lines fit.
            renderer.Text(_shortcutLabels[slot], new RectangleF(cell.Left + 3, cell.Top + 2, cell.Width - 6, _shortcutLabels[slot].Contains('\n') ? 26 : 14), _hotkeyStyle, palette.MutedText);
            if (slot == _hoveredSlot) ItemPresentation.DrawHover(renderer, cell, palette);
            if (slot == _selectedShortcutSlot) ItemPresentation.DrawSelection(renderer, cell, palette);
            if (_pendingDefinitions is not null && _pendingDefinitions[slot] != _inventory.BeltShortcuts[slot]) ItemPresentation.DrawPending(renderer, cell);
        }
    }

    /// <summary>
    /// A pending list, when present, wins over the inventory's belt shortcuts.
    /// </summary>
    private long GetPresentedDefinitionId(int slot) => _pendingDefinitions?[slot] ?? _inventory.BeltShortcuts[slot];
    private int GetSlot(PointF point)
    {
        var bounds = Bounds;
        var shape = GetShape(bounds);
        // The grip and padding lie outside every cell, so presses there return -1.
        for (var slot = 0; slot < shape.SlotCount; slot++) if (GetCellBounds(bounds, shape, slot).Contains(point)) return slot;
        return -1;
    }

    /// <summary>
    /// Picks the shape with the smallest squared distance to the bounds, preferring more slots on
    /// ties. For example, 300 by 100 yields 7 by 1 (304 by 50, distance 2516). It beats 6 by 1
    /// (3796) and 5 by 2 (5876), because 7 by 2 would exceed ten slots.
    /// </summary>
    private static BeltShape GetShape(RectangleF bounds) => Shapes
        .OrderBy(shape => MathF.Pow(bounds.Width - GetWidth(shape), 2) + MathF.Pow(bounds.Height - GetHeight(shape), 2))
        .ThenByDescending(shape => shape.SlotCount)
        .First();

    /// <summary>
    /// The grid begins after the padding, the grip and the gap, and is exactly columns times rows
    /// cells in size.
    /// </summary>
    private static RectangleF GetGridBounds(RectangleF bounds, BeltShape shape)
        => new(bounds.Left + Padding + GripSize + GripGap, bounds.Top + Padding, shape.Columns * CellSize, shape.Rows * CellSize);

    private static RectangleF GetGripBounds(RectangleF bounds)
        => new(bounds.Left + 3, bounds.Top + 3, GripSize, bounds.Height - 6);

    private static RectangleF GetCellBounds(RectangleF bounds, BeltShape shape, int slot)
    {
        var grid = GetGridBounds(bounds, shape);
        // Slots fill row by row. For example, slot 7 in a 5-column shape is at column 2, row 1.
        return new(grid.Left + slot % shape.Columns * CellSize, grid.Top + slot / shape.Columns * CellSize, CellSize, CellSize);
    }

    /// <summary>
    /// These mirror GetGridBounds, so the snapped window leaves padding on both sides and exactly
    /// fits the grid.
    /// </summary>
    private static float GetWidth(BeltShape shape) => Padding * 2 + GripSize + GripGap + shape.Columns * CellSize;
    private static float GetHeight(BeltShape shape) => Padding * 2 + shape.Rows * CellSize;

    private static (UiTextStyle Hotkey, UiTextStyle Count) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (
            renderer.CreateTextStyle(language.Locale, 10, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 11, Vortice.DirectWrite.TextAlignment.Trailing, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center));

    private readonly record struct BeltShape(int Columns, int Rows)
    {
        public int SlotCount => Columns * Rows;
    }
}
