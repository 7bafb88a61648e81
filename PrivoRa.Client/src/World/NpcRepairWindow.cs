/*
 * Shows an NPC repair dialogue where the player moves damaged items from equipment, inventory or
 * companion bag into a tray and asks the server to repair them. Server snapshots arrive through
 * Apply, which checks each entry against the local CharacterInventory and opens the window. Clicks
 * then move item ids between the filtered source list and the tray. The repair button builds a
 * request that the caller collects with TakeRepairRequest, and the window stays busy, with its
 * actions disabled, until the next Apply or a reset. Text, panels and buttons are rasterized into
 * a cached layer that also rebuilds the hit areas, while item icons are drawn straight to the
 * device each frame over the same row geometry.
 */
using System.Drawing;
using System.IO;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class NpcRepairWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 820;
    private const float Height = 500;
    private const float Inset = 12;
    private const float PanelGap = 12;
    private const float HeaderHeight = 52;
    private const float SourcePanelWidth = 390;
    private const float PanelInset = 10;
    private const float SourceHeaderHeight = 70;
    private const float TrayHeaderHeight = 34;
    private const float TrayFooterHeight = 76;
    private const float RowHeight = 64;
    private const float RowGap = 4;
    private const float ScrollBarWidth = 6;
    /// <summary>
    /// Rows shown per list; scroll offsets range from 0 to the entry count minus this, so 7 entries
    /// give offsets 0 to 3.
    /// </summary>
    private const int VisibleRows = 4;
    private static readonly Color4 HoveredRow = new(1, 1, 1, .08f);
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Filled while the contents are rasterized with window-relative rectangles for every enabled
    /// button and row. A disabled control has no area, so a click on it falls through to the base
    /// window.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Tray order is the order in which items were added; it drives the display, the total and the
    /// order of the selections sent. Every id here must exist in the current state, and Apply keeps
    /// it that way.
    /// </summary>
    private readonly List<long> _trayItemIds = [];
    /// <summary>
    /// Ids sent in the last request, kept until the next state arrives.
    /// </summary>
    private readonly List<long> _submittedRepairIds = [];
    /// <summary>
    /// Request built by the repair button but not yet collected by TakeRepairRequest.
    /// </summary>
    private NpcRepairItemsMessage? _pendingRepair;
    /// <summary>
    /// Set once the request has been handed out and cleared by the next Apply or by ClearWorkflow;
    /// together with _pendingRepair it makes the window busy.
    /// </summary>
    private bool _awaitingRepair;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Last server snapshot. It is null before the first Apply and after CloseFromServer, and then
    /// both lists are empty and gold shows as 0.
    /// </summary>
    private NpcRepairStateMessage? _state;
    private RepairSource _source;
    private HitArea? _hovered;
    private int _sourceScrollOffset;
    private int _trayScrollOffset;

    public NpcRepairWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures)
        : base(Width, Height, 34, Width, Height, Width, Height)
    {
        _inventory = inventory;
        _textures = textures;
        _language = language;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
    }

    /// <summary>
    /// True from the repair click until the next state arrives, covering both the unsent and the
    /// sent request.
    /// </summary>
    private bool IsBusy => _pendingRepair is not null || _awaitingRepair;

    /// <summary>
    /// Only item rows carry a tooltip; buttons are registered with item id 0 and are excluded by
    /// the action check.
    /// </summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _hovered is { Action: RepairAction.AddItem or RepairAction.RemoveItem } area
        ? CreateTooltipItem(area.ItemId)
        : null;

    public void Apply(NpcRepairStateMessage state)
    {
        // Resolves every entry first, so a state that names an item missing from the local
        // inventory throws InvalidDataException before any field is changed.
        foreach (var entry in state.Items)
        {
            _ = GetItem(entry);
        }

        _state = state;
        // Drops tray ids the new state no longer lists, so the dictionary lookup in GetTrayEntries
        // cannot fail on items that were repaired or moved.
        _trayItemIds.RemoveAll(id => state.Items.All(item => item.ItemId != id));
        // Any state that arrives after a request was handed out is taken as its answer and ends
        // the busy period.
        if (_awaitingRepair)
        {
            _trayItemIds.RemoveAll(id => _submittedRepairIds.Contains(id)
                && state.Items.All(item => item.ItemId != id));
            _submittedRepairIds.Clear();
            _awaitingRepair = false;
        }

        ClampScrollOffsets();
        _hovered = null;
        // Each state also opens the window; hover is reset because row positions may have shifted.
        OpenWindow();
        _cache.Invalidate();
    }

    public NpcRepairItemsMessage? TakeRepairRequest()
    {
        if (_pendingRepair is not { } repair)
        {
            return null;
        }

        // Clearing the pending request means it is handed out only once, and the window stays busy
        // until Apply answers.
        _pendingRepair = null;
        _awaitingRepair = true;
        _cache.Invalidate();
        return repair;
    }

    public void CloseFromServer()
    {
        // The state is dropped and the workflow reset, so a later Apply starts on the equipment
        // source with an empty tray.
        Close();
        _state = null;
        ClearWorkflow();
    }

    public void PlaceBelow(UiViewport viewport, RectangleF dialogueBounds)
    {
        PlaceWindow(viewport, new PointF(dialogueBounds.Left, dialogueBounds.Bottom));
    }

    public void Invalidate()
    {
        _cache.Invalidate();
    }

    public bool Scroll(PointF point, int delta)
    {
        // Takes the wheel event only over one of the two lists while a state is set; a false
        // return lets the event go elsewhere.
        if (!Contains(point) || _state is null)
        {
            return false;
        }

        var layout = GetLayout();
        if (layout.SourceList.Contains(point))
        {
            // The source maximum counts entries after tray items are filtered out. Example: with 6
            // entries, a wheel-down moves the offset from 0 to 1, and the offset is clamped at 2.
            var maximumOffset = Math.Max(0, GetSourceEntries().Count - VisibleRows);
            _sourceScrollOffset = ScrollOffset(_sourceScrollOffset, maximumOffset, delta);
            _hovered = null;
            _cache.Invalidate();
            return true;
        }

        if (!layout.TrayList.Contains(point))
        {
            return false;
        }

        var maximum = Math.Max(0, _trayItemIds.Count - VisibleRows);
        _trayScrollOffset = ScrollOffset(_trayScrollOffset, maximum, delta);
        _hovered = null;
        _cache.Invalidate();
        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so if creation throws, the
        // window keeps working with its current styles.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = styles;
        _language = language;
        _cache.Invalidate();
    }

    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        // Icons are drawn after the cached layer so they appear on top of the icon cells it
        // painted.
        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        DrawItemIcons(graphicsDevice, viewport);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Hit areas come from the last rasterization; a miss passes the press to the base window.
        var area = FindHitArea(point);
        if (area is null)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        switch (area.Value.Action)
        {
            case RepairAction.SelectEquipment:
                SetSource(RepairSource.Equipment);
                break;
            case RepairAction.SelectInventory:
                SetSource(RepairSource.Inventory);
                break;
            case RepairAction.SelectCompanionBag:
                SetSource(RepairSource.CompanionBag);
                break;
            case RepairAction.AddAll:
                AddAllFromSource();
                break;
            case RepairAction.AddItem:
                AddToTray(area.Value.ItemId);
                break;
            case RepairAction.RemoveItem:
                RemoveFromTray(area.Value.ItemId);
                break;
            case RepairAction.Repair:
                QueueRepairs();
                break;
            case RepairAction.Clear:
                // Clear only empties the tray. The button is disabled while busy, so this case
                // never touches a pending request.
                _trayItemIds.Clear();
                ClampScrollOffsets();
                _hovered = null;
                _cache.Invalidate();
                break;
            default:
                // Every RepairAction member has a case above, so this arm is not reached with the
                // current enum.
                throw new ArgumentOutOfRangeException();
        }

        // Feedback plays for every hit, including a click on a source button that is already
        // selected.
        UiButtonFeedback.Play();
    }

    protected override void OnPointerMove(PointF point)
    {
        var area = FindHitArea(point);
        // HitArea is a record struct, so equality compares bounds, action and item id; the cache
        // is rebuilt only when the hovered target changes.
        if (_hovered == area)
        {
            return;
        }

        _hovered = area;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _hovered = null;
        _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        // Closing discards the tray and any request, but keeps the last state.
        ClearWorkflow();
        _cache.Invalidate();
    }

    protected override void InvalidateChrome()
    {
        _cache.Invalidate();
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Hit areas are rebuilt from scratch as each button and row is drawn, so they match what
        // the cache shows.
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.RepairTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, HeaderHeight), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        var layout = GetLayout();
        DrawPanel(renderer, layout.Header, palette);
        DrawPanel(renderer, layout.SourcePanel, palette);
        DrawPanel(renderer, layout.TrayPanel, palette);
        renderer.Text(
            _language.RepairTitle,
            new RectangleF(layout.Header.Left + 12, layout.Header.Top + 5, 300, 24),
            _sectionStyle,
            palette.ButtonBorder);
        // Gold uses the N0 format with group separators and no decimals in the current culture,
        // for example 12345 as 12,345.
        renderer.Text(
            $"{_language.ShopGold}: {_state?.Gold ?? 0:N0}",
            new RectangleF(layout.Header.Left + 12, layout.Header.Top + 28, 300, 18),
            _smallStyle,
            palette.Text);
        DrawSource(renderer, palette, layout);
        DrawTray(renderer, palette, layout);
    }

    private void DrawSource(
        UiRasterizer renderer,
        InterfacePalette palette,
        RepairLayout layout)
    {
        renderer.Text(
            _language.RepairSource,
            new RectangleF(layout.SourcePanel.Left + PanelInset, layout.SourcePanel.Top + 6, 180, 22),
            _sectionStyle,
            palette.ButtonBorder);
        // Source buttons are 92 wide and placed at steps of 98, leaving 6 between them; add-all is
        // right-aligned in the same row.
        var y = layout.SourcePanel.Top + 32;
        DrawButton(renderer, palette, new RectangleF(layout.SourcePanel.Left + PanelInset, y, 92, 30), _language.RepairEquipment, RepairAction.SelectEquipment, 0, true, _source == RepairSource.Equipment);
        DrawButton(renderer, palette, new RectangleF(layout.SourcePanel.Left + PanelInset + 98, y, 92, 30), _language.InventoryTitle, RepairAction.SelectInventory, 0, true, _source == RepairSource.Inventory);
        DrawButton(renderer, palette, new RectangleF(layout.SourcePanel.Left + PanelInset + 196, y, 92, 30), _language.CompanionBag, RepairAction.SelectCompanionBag, 0, true, _source == RepairSource.CompanionBag);
        var entries = GetSourceEntries();
        var busy = IsBusy;
        // Add-all needs at least one source entry and an idle window.
        DrawButton(renderer, palette, new RectangleF(layout.SourcePanel.Right - PanelInset - 82, y, 82, 30), _language.RepairAddAll, RepairAction.AddAll, 0, entries.Count > 0 && !busy);
        if (entries.Count == 0)
        {
            renderer.Text(_language.RepairEmptySource, layout.SourceList, _bodyStyle, palette.MutedText);
            return;
        }

        var row = 0;
        // Only VisibleRows entries from the scroll offset are drawn; row indexes restart at 0, so
        // the rows fill the list from its top.
        foreach (var entry in entries.Skip(_sourceScrollOffset).Take(VisibleRows))
        {
            var bounds = GetRowBounds(layout.SourceList, row++);
            // Rows are disabled while busy, so no item can be added during a pending repair.
            DrawRepairRow(renderer, palette, bounds, entry, RepairAction.AddItem, false, !busy);
        }

        DrawScrollBar(renderer, palette, layout.SourceList, entries.Count, _sourceScrollOffset);
    }

    private void DrawTray(
        UiRasterizer renderer,
        InterfacePalette palette,
        RepairLayout layout)
    {
        renderer.Text(
            _language.RepairTray,
            new RectangleF(layout.TrayPanel.Left + PanelInset, layout.TrayPanel.Top + 6, 180, 22),
            _sectionStyle,
            palette.ButtonBorder);
        var entries = GetTrayEntries();
        var busy = IsBusy;
        if (entries.Count == 0)
        {
            renderer.Text(_language.RepairEmptyTray, layout.TrayList, _bodyStyle, palette.MutedText);
        }
        else
        {
            var row = 0;
            foreach (var entry in entries.Skip(_trayScrollOffset).Take(VisibleRows))
            {
                var bounds = GetRowBounds(layout.TrayList, row++);
                DrawRepairRow(renderer, palette, bounds, entry, RepairAction.RemoveItem, true, !busy);
            }

            DrawScrollBar(renderer, palette, layout.TrayList, entries.Count, _trayScrollOffset);
        }

        // The total covers the whole tray, not just the visible rows, and turns red when it
        // exceeds the known gold; with no state, gold counts as 0.
        var total = CalculateTotal(entries);
        var gold = _state?.Gold ?? 0;
        renderer.Text(
            $"{_language.Repair}: {total:N0}",
            new RectangleF(layout.TrayFooter.Left, layout.TrayFooter.Top + 2, layout.TrayFooter.Width, 24),
            _smallStyle,
            total > gold ? ItemPresentation.Danger : palette.ButtonBorder);
        var actionTop = layout.TrayFooter.Top + 32;
        // The two buttons split the footer width with a 6 gap; for example, a 382-wide footer
        // gives two 188-wide buttons.
        var actionWidth = (layout.TrayFooter.Width - 6) / 2;
        DrawButton(renderer, palette, new RectangleF(layout.TrayFooter.Left, actionTop, actionWidth, 30), _language.Repair, RepairAction.Repair, 0, !busy && entries.Count > 0, true);
        DrawButton(renderer, palette, new RectangleF(layout.TrayFooter.Left + actionWidth + 6, actionTop, actionWidth, 30), _language.RepairClear, RepairAction.Clear, 0, !busy && entries.Count > 0);
    }

    private void DrawRepairRow(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF row,
        NpcRepairItemEntry entry,
        RepairAction action,
        bool showLocation,
        bool enabled)
    {
        var item = GetItem(entry);
        // Durability limits depend on enhancement stats, so the definition is adjusted before
        // BaseDurability is read.
        var definition = WeaponRefineRules.WithDurability(
            _inventory.GetDefinition(item.DefinitionId),
            item.EnhancementStats);
        // An enabled row registers a hit area with the item id that the add or remove action later
        // uses.
        var hit = enabled
            ? AddHitArea(row, action, item.Id)
            : (HitArea?)null;
        var hovered = hit is { } area && _hovered == area;
        renderer.FillRounded(row, 5, hovered ? HoveredRow : palette.Button);
        renderer.OutlineRounded(row, 5, hovered ? palette.ButtonBorder : palette.FieldBorder, hovered ? 2 : 1);
        var iconBounds = GetRowIconBounds(row);
        ItemPresentation.DrawCellBackground(renderer, iconBounds, palette);
        ItemPresentation.DrawRarityBorder(renderer, iconBounds, definition.Rarity);
        // Tray rows add where the item lives, since the tray can mix items from all three sources.
        var name = showLocation ? $"{definition.Name} · {GetLocation(entry.OwnerType)}" : definition.Name;
        renderer.Text(name, new RectangleF(row.Left + 56, row.Top + 4, row.Width - 62, 19), _bodyStyle, ItemPresentation.GetRarityColour(definition.Rarity));
        // Shows current durability over the adjusted maximum, then the full value after repair,
        // e.g. 40/120 → 120/120.
        var durability = $"{_language.Repair}: {entry.CurrentDurability:N0}/{definition.BaseDurability:N0} → {definition.BaseDurability:N0}/{definition.BaseDurability:N0}";
        renderer.Text(durability, new RectangleF(row.Left + 56, row.Top + 32, row.Width - 146, 17), _smallStyle, palette.MutedText);
        renderer.Text($"{entry.Cost:N0}", new RectangleF(row.Right - 82, row.Top + 32, 72, 17), _smallStyle, enabled ? palette.ButtonBorder : palette.MutedText);
    }

    private void DrawItemIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (_state is null)
        {
            return;
        }

        // Must use the same ordering, scroll offsets and row indexes as DrawSource and DrawTray,
        // or icons would land in other rows' cells.
        var layout = GetLayout();
        var row = 0;
        foreach (var entry in GetSourceEntries().Skip(_sourceScrollOffset).Take(VisibleRows))
        {
            DrawItemIcon(graphicsDevice, viewport, GetItem(entry), GetRowIconBounds(GetRowBounds(layout.SourceList, row++)));
        }

        row = 0;
        foreach (var entry in GetTrayEntries().Skip(_trayScrollOffset).Take(VisibleRows))
        {
            DrawItemIcon(graphicsDevice, viewport, GetItem(entry), GetRowIconBounds(GetRowBounds(layout.TrayList, row++)));
        }
    }

    private void DrawItemIcon(GraphicsDevice graphicsDevice, UiViewport viewport, RepairItem item, RectangleF cell)
    {
        // Items without a texture keep the empty cell painted by DrawRepairRow.
        if (!_textures.TryGet(_inventory.GetDefinition(item.DefinitionId), out var texture))
        {
            return;
        }

        // The icon is inset 5 on each side of the 42-square cell, which gives a 32-square area.
        var iconArea = new RectangleF(cell.Left + 5, cell.Top + 5, cell.Width - 10, cell.Height - 10);
        graphicsDevice.DrawTexture(
            texture,
            ItemPresentation.GetCellIconBounds(iconArea, texture.Width, texture.Height, 1),
            viewport);
    }

    private void DrawButton(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        string text,
        RepairAction action,
        long itemId,
        bool enabled,
        bool primary = false)
    {
        // Disabled buttons get no hit area, which makes them unclickable, so they can never show
        // as hovered.
        var area = enabled ? AddHitArea(bounds, action, itemId) : (HitArea?)null;
        var hovered = area is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, primary, hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private static void DrawScrollBar(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF list,
        int totalRows,
        int offset)
    {
        // No bar when every row fits; this also keeps the percentage below from dividing by zero.
        if (totalRows <= VisibleRows)
        {
            return;
        }

        var bar = new RectangleF(list.Right - ScrollBarWidth, list.Top, ScrollBarWidth, list.Height);
        // Thumb height is proportional, with a minimum of 24. Example: a 272-high list with 8 rows
        // gives a 136 thumb, and offset 2 of a maximum of 4 puts its top 68 below the bar top.
        var thumbHeight = Math.Max(24, bar.Height * VisibleRows / totalRows);
        var percent = (float)offset / (totalRows - VisibleRows);
        var top = bar.Top + ((bar.Height - thumbHeight) * percent);
        renderer.FillRounded(bar, 2, palette.Field);
        renderer.FillRounded(new RectangleF(bar.Left, top, bar.Width, thumbHeight), 2, palette.ButtonBorder);
    }

    private void SetSource(RepairSource source)
    {
        // Reselecting the current source keeps its scroll position.
        if (_source == source)
        {
            return;
        }

        _source = source;
        _sourceScrollOffset = 0;
        _hovered = null;
        _cache.Invalidate();
    }

    private void AddAllFromSource()
    {
        // GetSourceEntries returns an array that already excludes tray ids, so adding inside the
        // loop neither disturbs the enumeration nor creates duplicates.
        foreach (var entry in GetSourceEntries())
        {
            _trayItemIds.Add(entry.ItemId);
        }

        ClampScrollOffsets();
        _hovered = null;
        _cache.Invalidate();
    }

    private void AddToTray(long itemId)
    {
        // A duplicate would double the total and the request, so an id already in the tray is
        // ignored.
        if (!_trayItemIds.Contains(itemId))
        {
            _trayItemIds.Add(itemId);
        }

        ClampScrollOffsets();
        _hovered = null;
        _cache.Invalidate();
    }

    private void RemoveFromTray(long itemId)
    {
        // Removing an id that is not in the tray changes nothing.
        _ = _trayItemIds.Remove(itemId);
        ClampScrollOffsets();
        _hovered = null;
        _cache.Invalidate();
    }

    private void QueueRepairs()
    {
        // The repair button is already disabled while busy; this guard also refuses a second
        // request.
        if (_state is null || IsBusy)
        {
            return;
        }

        // Selections follow tray order and carry the owner type together with each item id.
        var selections = GetTrayEntries()
            .Select(entry => new NpcRepairSelection(entry.ItemId, entry.OwnerType))
            .ToArray();
        if (selections.Length == 0)
        {
            return;
        }

        _pendingRepair = new NpcRepairItemsMessage(selections);
        _submittedRepairIds.Clear();
        // The submitted ids are kept until the answering state arrives, and Apply then clears
        // them.
        _submittedRepairIds.AddRange(selections.Select(selection => selection.ItemId));
        _hovered = null;
        _cache.Invalidate();
    }

    private IReadOnlyList<NpcRepairItemEntry> GetSourceEntries()
    {
        if (_state is not { } state)
        {
            return Array.Empty<NpcRepairItemEntry>();
        }

        // All three RepairSource members are mapped; any other value throws.
        var ownerType = _source switch
        {
            RepairSource.Equipment => ItemOwnerType.CharacterEquipment,
            RepairSource.Inventory => ItemOwnerType.CharacterInventory,
            RepairSource.CompanionBag => ItemOwnerType.CompanionBag,
            _ => throw new ArgumentOutOfRangeException(),
        };

        // Items already in the tray are hidden from the source list. The rest are ordered by slot
        // number; for equipment this is the slot enum cast to int.
        return state.Items
            .Where(entry => entry.OwnerType == ownerType && !_trayItemIds.Contains(entry.ItemId))
            .OrderBy(entry => GetItem(entry).Slot)
            .ToArray();
    }

    private IReadOnlyList<NpcRepairItemEntry> GetTrayEntries()
    {
        if (_state is not { } state)
        {
            return Array.Empty<NpcRepairItemEntry>();
        }

        // ToDictionary throws if the state lists an item id twice. The indexer throws for a tray
        // id the state lacks, which Apply prevents by pruning the tray first.
        var entries = state.Items.ToDictionary(entry => entry.ItemId);
        return _trayItemIds.Select(itemId => entries[itemId]).ToArray();
    }

    private static long CalculateTotal(IEnumerable<NpcRepairItemEntry> entries)
    {
        long total = 0;
        try
        {
            foreach (var entry in entries)
            {
                // checked makes an overflowing sum throw instead of wrapping to a negative value.
                total = checked(total + entry.Cost);
            }
        }
        catch (OverflowException)
        {
            // Saturates instead, so a huge total still shows as larger than any gold and in the
            // danger colour.
            return long.MaxValue;
        }

        return total;
    }

    private void ClampScrollOffsets()
    {
        // Called after any change in list size. Example: a tray of 6 at offset 2 loses one item,
        // the maximum becomes 1, and the offset drops to 1.
        _sourceScrollOffset = Math.Clamp(_sourceScrollOffset, 0, Math.Max(0, GetSourceEntries().Count - VisibleRows));
        _trayScrollOffset = Math.Clamp(_trayScrollOffset, 0, Math.Max(0, _trayItemIds.Count - VisibleRows));
    }

    private void ClearWorkflow()
    {
        // Resets everything the player selected, but leaves _state and the cache to the callers.
        _source = RepairSource.Equipment;
        _trayItemIds.Clear();
        _submittedRepairIds.Clear();
        _pendingRepair = null;
        _awaitingRepair = false;
        _sourceScrollOffset = 0;
        _trayScrollOffset = 0;
        _hovered = null;
    }

    private RepairLayout GetLayout()
    {
        // The layout is recomputed from the window bounds on each call, so it follows moves.
        var content = GetWindowContentBounds(Inset);
        var header = new RectangleF(content.Left, content.Top, content.Width, HeaderHeight);
        // The body starts 12 below the 52-high header and runs to the bottom of the content. The
        // source panel takes 390 of its width, and the tray gets the rest after another 12 gap.
        var body = new RectangleF(content.Left, header.Bottom + PanelGap, content.Width, content.Bottom - header.Bottom - PanelGap);
        var sourcePanel = new RectangleF(content.Left, body.Top, SourcePanelWidth, body.Height);
        var trayPanel = new RectangleF(sourcePanel.Right + PanelGap, body.Top, content.Right - sourcePanel.Right - PanelGap, body.Height);
        // The source list starts 70 below its panel top, under the heading at +6 and the button
        // row from +32 to +62.
        var sourceList = new RectangleF(sourcePanel.Left + PanelInset, sourcePanel.Top + SourceHeaderHeight, sourcePanel.Width - PanelInset * 2, sourcePanel.Height - SourceHeaderHeight - PanelInset);
        // The footer is 66 high and ends 10 above the bottom of the tray panel; the tray list
        // stops 4 above the footer.
        var trayFooter = new RectangleF(trayPanel.Left + PanelInset, trayPanel.Bottom - TrayFooterHeight, trayPanel.Width - PanelInset * 2, 66);
        var trayList = new RectangleF(trayPanel.Left + PanelInset, trayPanel.Top + TrayHeaderHeight, trayPanel.Width - PanelInset * 2, trayFooter.Top - trayPanel.Top - TrayHeaderHeight - 4);
        return new RepairLayout(header, sourcePanel, sourceList, trayPanel, trayList, trayFooter);
    }

    private HitArea AddHitArea(RectangleF bounds, RepairAction action, long itemId)
    {
        // Stored relative to the window origin, so clicks stay aligned if the window moves without
        // a new rasterization.
        var area = new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, itemId);
        _hitAreas.Add(area);
        return area;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // Cast to nullable so a miss returns null instead of a default HitArea, which would look
        // like a zero-sized equipment button; the first match in drawing order wins.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    private RepairItem GetItem(NpcRepairItemEntry entry)
    {
        // Copies the fields of the inventory, equipment or companion bag record into one shape,
        // casting equipment slots to int. A missing item or an unmapped owner type throws, and
        // Apply relies on this to reject inconsistent states.
        return entry.OwnerType switch
        {
            ItemOwnerType.CharacterInventory when _inventory.TryGetItem(entry.ItemId, out var item)
                => new RepairItem(item.Id, item.ItemDefinitionId, item.Slot, item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, item.Progress),
            ItemOwnerType.CharacterEquipment when _inventory.TryGetEquipment(entry.ItemId, out var item)
                => new RepairItem(item.Id, item.ItemDefinitionId, (int)item.Slot, item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, item.Progress),
            ItemOwnerType.CompanionBag when _inventory.TryGetCompanionBag(entry.ItemId, out var item)
                => new RepairItem(item.Id, item.ItemDefinitionId, item.Slot, item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, item.Progress),
            _ => throw new InvalidDataException("The NPC repair state references an unavailable owned item."),
        };
    }

    private ItemTooltipItem CreateTooltipItem(long itemId)
    {
        // Expects a state, since HoveredItem reaches here only for an item row. Single throws if
        // the id is missing or appears twice.
        var entry = _state!.Value.Items.Single(value => value.ItemId == itemId);
        var item = GetItem(entry);
        return new ItemTooltipItem(
            item.Id,
            _inventory.GetDefinition(item.DefinitionId),
            item.Amount,
            item.CurrentDurability,
            item.AddedStats,
            item.EnhancementStats,
            Progress: item.Progress);
    }

    private string GetLocation(ItemOwnerType ownerType)
    {
        return ownerType switch
        {
            ItemOwnerType.CharacterEquipment => _language.EquippedLocation,
            ItemOwnerType.CharacterInventory => _language.InventoryLocation,
            ItemOwnerType.CompanionBag => _language.CompanionBag,
            _ => throw new ArgumentOutOfRangeException(nameof(ownerType))
        };
    }

    private static int ScrollOffset(int current, int maximum, int delta)
    {
        // Moves one row per wheel event, whatever the size of the delta; a negative delta scrolls
        // down, adding 1 to the offset.
        return Math.Clamp(current + (delta < 0 ? 1 : -1), 0, maximum);
    }

    private static RectangleF GetRowBounds(RectangleF list, int index)
    {
        // Rows step by 68 (64 plus a 4 gap), so row 2 starts 136 below the list top; the width
        // leaves room for the 6-wide bar and 4 of spacing.
        return new RectangleF(list.Left, list.Top + index * (RowHeight + RowGap), list.Width - ScrollBarWidth - 4, RowHeight);
    }

    private static RectangleF GetRowIconBounds(RectangleF row)
    {
        // A 42-square cell centred vertically in the 64-high row, with 11 above and 11 below.
        return new RectangleF(row.Left + 5, row.Top + 11, 42, 42);
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8, palette.Field);
        renderer.OutlineRounded(bounds, 8, palette.FieldBorder);
    }

    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Body, UiTextStyle Small, UiTextStyle Button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Tuple order must match the deconstruction into the title, section, body, small and
        // button fields.
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection));
    }

    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    public void Dispose()
    {
        // Interaction is cancelled before the styles and the cache are released.
        CancelInteraction();
        DisposeStyles();
        _cache.Dispose();
    }

    private enum RepairAction
    {
        SelectEquipment,
        SelectInventory,
        SelectCompanionBag,
        AddAll,
        AddItem,
        RemoveItem,
        Repair,
        Clear
    }

    private enum RepairSource
    {
        Equipment,
        Inventory,
        CompanionBag
    }

    /// <summary>
    /// ItemId is 0 for buttons that do not refer to an item.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, RepairAction Action, long ItemId);

    /// <summary>
    /// Flattened copy of an owned item, whichever container it came from.
    /// </summary>
    private readonly record struct RepairItem(long Id, long DefinitionId, int Slot, int Amount, int CurrentDurability, Stats AddedStats, Stats EnhancementStats, ItemProgress Progress);

    private readonly record struct RepairLayout(
        RectangleF Header,
        RectangleF SourcePanel,
        RectangleF SourceList,
        RectangleF TrayPanel,
        RectangleF TrayList,
        RectangleF TrayFooter);
}
