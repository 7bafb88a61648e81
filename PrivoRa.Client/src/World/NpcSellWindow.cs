/*
 * Runs the client-side window for selling carried items to an NPC. The server pushes an
 * NpcSellStateMessage through Apply, the player moves stacks from the inventory list into a sell
 * tray, and clicks queue sell, quick-sell-mode and filter requests that the caller collects
 * through the Take methods. _trayAmounts maps item ids to chosen quantities and decides which list
 * each entry appears in, while the pending flags lock the matching controls until the next Apply
 * answers them. Every tray amount is capped so that current gold plus the sale estimate never
 * passes long.MaxValue. Drawing uses two caches, one for the main content and one for the filter
 * drop-down overlay, and each content draw rebuilds the hit and item areas that pointer handling
 * searches.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Keeps the latest server sell state together with a local tray, and owns its text styles and both
/// UI caches, which Dispose releases.
/// </summary>
internal sealed class NpcSellWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 840;
    private const float Height = 540;
    private const float Inset = 12;
    private const float HeaderHeight = 58;
    private const float PanelGap = 12;
    private const float ListPanelWidth = 390;
    private const float PanelInset = 10;
    private const float SectionHeaderHeight = 34;
    private const float RowHeight = 46;
    private const float RowGap = 4;
    /// <summary>
    /// Row counts of the two lists. Scroll offsets are kept between zero and the entry count minus
    /// these values.
    /// </summary>
    private const int VisibleInventoryRows = 7;
    private const int VisibleTrayRows = 5;
    private const float ModeButtonWidth = 96;
    private const float QuantityButtonWidth = 28;
    private const float RowButtonInset = 12;
    private const float FooterHeight = 76;
    /// <summary>
    /// Fill colour for a hovered inventory row, drawn in place of the normal button colour.
    /// </summary>
    private static readonly Color4 HoveredRow = new(1, 1, 1, 0.08f);
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiTextureCache _cache = new();
    private readonly UiTextureCache _overlayCache = new();
    /// <summary>
    /// Clickable areas recorded while the contents are drawn, stored relative to the window's
    /// top-left corner. They are cleared at the start of every content draw.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Row areas that map the pointer to an item id for the tooltip, covering tray rows as well,
    /// which have no row hit area.
    /// </summary>
    private readonly List<ItemArea> _itemAreas = [];
    /// <summary>
    /// The sell tray, mapping item id to chosen quantity. An id present here moves its entry from
    /// the inventory list to the tray list, and the code never stores a zero amount.
    /// </summary>
    private readonly Dictionary<long, int> _trayAmounts = [];
    /// <summary>
    /// Starts with one placeholder option (id 0, empty text). The first Apply replaces it with the
    /// server's filters.
    /// </summary>
    private readonly UiComboBox<long> _quickSellFilter = new(248, 30, 30, [new UiComboOption<long>(0, string.Empty)]);
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    private NpcSellStateMessage? _state;
    private HitArea? _hovered;
    private long? _hoveredItemId;
    private PointF? _pointer;
    private int _inventoryScrollOffset;
    private int _trayScrollOffset;
    /// <summary>
    /// Requests waiting for the caller. Each Take method hands one out once and clears it.
    /// </summary>
    private NpcSellItemsMessage? _pendingSell;
    private QuickSellFilterChangeMessage? _pendingQuickSellChange;
    private QuickSellFilterSelectMessage? _pendingQuickSellSelect;
    /// <summary>
    /// These flags are set together with a queued request and cleared only by Apply or
    /// CloseFromServer, so they stay set after the message has been taken. While set, they disable
    /// the matching controls.
    /// </summary>
    private bool _sellPending;
    private bool _quickSellChangePending;
    private bool _quickSellSelectPending;

    public NpcSellWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures)
        : base(Width, Height, 34, Width, Height, Width, Height)
    {
        _inventory = inventory;
        _textures = textures;
        _language = language;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
    }

    /// <summary>
    /// Tooltip data for the row under the pointer, built fresh from the carried-item snapshot and
    /// the entry's price on each read.
    /// </summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _hoveredItemId is { } itemId ? CreateTooltipItem(itemId) : null;

    /// <summary>
    /// Replaces the sell state from the server, rebuilds the filter options, then decides how the
    /// tray survives the update before opening or refreshing the window.
    /// </summary>
    public void Apply(NpcSellStateMessage state)
    {
        // The window opens on the first state, or on the first state after CloseFromServer. A
        // state that arrives while a locally closed window still holds _state does not reopen it.
        var initial = _state == null;
        var reopen = initial || IsOpen;
        // Every entry must name a carried item. Later lookups through GetItem depend on this and
        // would throw mid-draw otherwise.
        foreach (var entry in state.Items)
        {
            if (!_inventory.TryGetCarriedInventorySnapshot(entry.ItemId, out _))
                throw new InvalidDataException("The NPC sell state references an unavailable carried item.");
        }

        // Compared before _state is overwritten, so the previous filter id is still readable.
        var filterChanged = _state is { } previous && previous.QuickSellFilterId != state.QuickSellFilterId;
        _state = state;
        SetQuickSellFilterOptions(state);
        // A pending sale is answered by this state, so the tray is emptied. A new state, a filter
        // switch or a filter selection refills the tray from quick-sell rules. Any other update
        // only trims the existing tray.
        if (_sellPending)
            _trayAmounts.Clear();
        else if (initial || filterChanged || _quickSellSelectPending)
            SelectMatchingItems(state);
        else ReconcileTray(state);
        // Any state from the server counts as the answer to every outstanding request, so all
        // locks and queued messages are dropped here.
        _sellPending = false;
        _pendingQuickSellChange = null;
        _pendingQuickSellSelect = null;
        _quickSellChangePending = false;
        _quickSellSelectPending = false;
        // Entry counts may have changed, so the offsets are brought back into range.
        ClampScrollOffsets(state);
        // Hover refers to rows that may have moved, so it is reset until the next pointer move.
        _hovered = null;
        _hoveredItemId = null;
        if (reopen) OpenWindow();
        _cache.Invalidate();
        _overlayCache.Invalidate();
    }

    /// <summary>
    /// Returns the queued sell request, if any, and clears it so it is sent once.
    /// </summary>
    public NpcSellItemsMessage? TakeSellRequest()
    {
        var request = _pendingSell;
        _pendingSell = null;
        return request;
    }

    public QuickSellFilterChangeMessage? TakeQuickSellChangeRequest()
    {
        var request = _pendingQuickSellChange;
        _pendingQuickSellChange = null;
        return request;
    }

    public QuickSellFilterSelectMessage? TakeQuickSellSelectRequest()
    {
        var request = _pendingQuickSellSelect;
        _pendingQuickSellSelect = null;
        return request;
    }

    /// <summary>
    /// Resets everything to the unopened state. Setting _state to null makes the next Apply count
    /// as initial and open the window again.
    /// </summary>
    public void CloseFromServer()
    {
        Close();
        _state = null;
        _trayAmounts.Clear();
        _pendingSell = null;
        _pendingQuickSellChange = null;
        _pendingQuickSellSelect = null;
        _sellPending = false;
        _quickSellChangePending = false;
        _quickSellSelectPending = false;
        _quickSellFilter.Collapse();
        _hovered = null;
        _hoveredItemId = null;
    }

    /// <summary>
    /// Anchors the window's top-left corner at the dialogue's bottom-left corner.
    /// </summary>
    public void PlaceBelow(UiViewport viewport, RectangleF dialogueBounds) =>
        PlaceWindow(viewport, new PointF(dialogueBounds.Left, dialogueBounds.Bottom));

    public void Invalidate()
    {
        _cache.Invalidate();
        _overlayCache.Invalidate();
    }

    /// <summary>
    /// Scrolls whichever list panel contains the point by one row. Returns false when the point
    /// lies outside both panels or no state is loaded, so the caller can route the wheel elsewhere.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || _state is not { } state) return false;
        var content = GetWindowContentBounds(Inset);
        var panels = GetPanelsBounds(content);
        var inventoryPanel = GetInventoryPanelBounds(panels);
        var trayPanel = GetTrayPanelBounds(panels);
        // Panel bounds are recomputed here rather than cached, so they follow the window's current
        // position.
        if (inventoryPanel.Contains(point))
            _inventoryScrollOffset = Scroll(_inventoryScrollOffset, GetInventoryEntries(state).Count, VisibleInventoryRows, delta);
        else if (trayPanel.Contains(point))
            _trayScrollOffset = Scroll(_trayScrollOffset, GetTrayEntries(state).Count, VisibleTrayRows, delta);
        else return false;
        // The visible rows shifted, so the old hover target no longer matches.
        _hovered = null;
        _hoveredItemId = null;
        _cache.Invalidate();
        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so a failure while creating
        // them leaves the current styles usable.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = styles;
        _language = language;
        // The default filter's label comes from the language, so the options are rebuilt.
        if (_state is { } state) SetQuickSellFilterOptions(state);
        _cache.Invalidate();
        _overlayCache.Invalidate();
    }

    /// <summary>
    /// Draws the cached contents, then item icons on top of them, then the drop-down overlay last
    /// so it covers both.
    /// </summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // The window and the filter box are arranged before drawing, because the content draw and
        // hit testing read their bounds.
        ArrangeWindow(viewport);
        ArrangeFilterSelector();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor,
            renderer => DrawContents(renderer, palette));
        // Icons are textures drawn straight to the device, outside the cache, over the rows the
        // cache just drew.
        DrawItemIcons(graphicsDevice, viewport);
        // Re-runs hover detection against the hit areas the content draw may have just rebuilt, so
        // highlighting follows a redraw without the pointer moving.
        if (_pointer is { } pointer) OnPointerMove(pointer);
        graphicsDevice.DrawUiCache(_overlayCache, Bounds, viewport.Scale.Factor,
            renderer => _quickSellFilter.DrawDropDown(renderer, _buttonStyle, palette));
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Click order: an open drop-down takes the click first, then the filter box toggles, then a
    /// hit area acts, and anything else goes to the base window.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        ArrangeFilterSelector();
        if (_quickSellFilter.IsExpanded)
        {
            if (_quickSellFilter.Contains(point))
            {
                // Click returns true when an option was chosen. That selection is queued for the
                // server and locks the window until Apply.
                if (_quickSellFilter.Click(point))
                {
                    _pendingQuickSellSelect = new QuickSellFilterSelectMessage(_quickSellFilter.Selected);
                    _quickSellSelectPending = true;
                }
                _cache.Invalidate();
                _overlayCache.Invalidate();
                UiButtonFeedback.Play();
                return;
            }
            // A click outside the open list closes it and then continues to normal handling, so
            // the same click can still press a button.
            _quickSellFilter.Collapse();
            _cache.Invalidate();
            _overlayCache.Invalidate();
        }
        // The filter box cannot open while any request is pending.
        if (!_sellPending && !_quickSellChangePending && !_quickSellSelectPending &&
            _quickSellFilter.Bounds.Contains(point))
        {
            _quickSellFilter.ToggleExpanded();
            _cache.Invalidate();
            _overlayCache.Invalidate();
            UiButtonFeedback.Play();
            return;
        }
        if (FindHitArea(point) is not { } target)
        {
            base.OnLeftPointerDown(point);
            return;
        }
        switch (target.Action)
        {
            case SellAction.AddItem:
                SelectFullStack(target.ItemId);
                break;
            case SellAction.QuantityDown:
                ChangeTrayAmount(target.ItemId, -1);
                break;
            case SellAction.QuantityUp:
                ChangeTrayAmount(target.ItemId, 1);
                break;
            case SellAction.QuickSellMode:
                ChangeQuickSellMode(target.ItemId);
                break;
            case SellAction.QuickSelect:
                QuickSelect();
                break;
            case SellAction.Sell:
                SellTray();
                break;
            // Clearing also resets the tray scroll offset, since the tray list is now empty.
            case SellAction.Clear:
                _trayAmounts.Clear();
                _trayScrollOffset = 0;
                _cache.Invalidate();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        UiButtonFeedback.Play();
    }

    /// <summary>
    /// Records the pointer for re-checking in Draw, updates drop-down hover, and invalidates the
    /// content cache only when the hovered target actually changes.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        _pointer = point;
        if (_quickSellFilter.PointerMove(point)) _overlayCache.Invalidate();
        var hovered = FindHitArea(point);
        var hoveredItemId = FindItemId(point);
        // While the list is open, rows beneath it are not highlighted and show no tooltip.
        if (_quickSellFilter.IsExpanded)
        {
            hovered = null;
            hoveredItemId = null;
        }
        // HitArea is a record struct, so this comparison is by value and still matches areas
        // rebuilt by a later draw.
        if (_hovered == hovered && _hoveredItemId == hoveredItemId) return;
        _hovered = hovered;
        _hoveredItemId = hoveredItemId;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _pointer = null;
        _hovered = null;
        _hoveredItemId = null;
        _quickSellFilter.Collapse();
        _cache.Invalidate();
        _overlayCache.Invalidate();
    }

    protected override void InvalidateChrome() => Invalidate();

    /// <summary>
    /// Rebuilds both area lists from scratch, because every button and row drawn below adds its own
    /// area.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        _itemAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.SellTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        var content = GetWindowContentBounds(Inset);
        var header = new RectangleF(content.Left, content.Top, content.Width, HeaderHeight);
        var panels = GetPanelsBounds(content);
        var inventoryPanel = GetInventoryPanelBounds(panels);
        var trayPanel = GetTrayPanelBounds(panels);
        DrawPanel(renderer, header, palette);
        DrawPanel(renderer, inventoryPanel, palette);
        DrawPanel(renderer, trayPanel, palette);
        // Without a state only the empty panels are drawn, so no areas are recorded.
        if (_state is not { } state) return;

        DrawHeader(renderer, palette, header, state);
        DrawInventory(renderer, palette, inventoryPanel, state);
        DrawTray(renderer, palette, trayPanel, state);
    }

    private void DrawHeader(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, NpcSellStateMessage state)
    {
        renderer.Text(_language.SellMerchantTitle,
            new RectangleF(panel.Left + PanelInset, panel.Top + 6, 250, 22), _sectionStyle, palette.ButtonBorder);
        renderer.Text($"{_language.ShopGold}: {state.Gold:N0}",
            new RectangleF(panel.Left + PanelInset, panel.Top + 31, 250, 18), _smallStyle, palette.Text);
        renderer.Text(_language.QuickSellActiveFilter,
            new RectangleF(panel.Right - 410, panel.Top + 14, 140, 30), _smallStyle, palette.MutedText);
        // The filter box draws at the bounds ArrangeFilterSelector gave it, not at a position
        // computed here.
        _quickSellFilter.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// Draws the visible window of entries not in the tray. Each row is itself an AddItem hit area,
    /// with the mode button added after it so the button wins in FindHitArea.
    /// </summary>
    private void DrawInventory(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        NpcSellStateMessage state)
    {
        renderer.Text(_language.ShopItems,
            new RectangleF(panel.Left + PanelInset, panel.Top + 6, 200, 22), _sectionStyle, palette.ButtonBorder);
        var entries = GetInventoryEntries(state);
        var visible = 0;
        foreach (var entry in entries.Skip(_inventoryScrollOffset).Take(VisibleInventoryRows))
        {
            var item = GetItem(entry.ItemId);
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            var row = GetRowBounds(panel, visible++);
            var hit = AddHitArea(row, SellAction.AddItem, item.Id);
            AddItemArea(row, item.Id);
            renderer.FillRounded(row, 5, _hovered == hit ? HoveredRow : palette.Button);
            renderer.OutlineRounded(row, 5, palette.FieldBorder, _hovered == hit ? 2 : 1);
            var cell = GetRowIconBounds(row);
            ItemPresentation.DrawCellBackground(renderer, cell, palette);
            ItemPresentation.DrawRarityBorder(renderer, cell, definition.Rarity);
            var textLeft = row.Left + 52;
            renderer.Text(definition.Name, new RectangleF(textLeft, row.Top + 3, row.Width - 170, 21), _bodyStyle,
                ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text($"x{item.Amount:N0}   {_language.SellUnitPrice(entry.Price)}",
                new RectangleF(textLeft, row.Top + 24, row.Width - 170, 18), _smallStyle, palette.MutedText);
            // Mode buttons lock while a sale or a mode change is waiting for the server.
            AddButton(renderer, palette, new RectangleF(row.Right - ModeButtonWidth - RowButtonInset, row.Top + 8,
                ModeButtonWidth, 30), GetQuickSellModeName(entry.QuickSellMode), SellAction.QuickSellMode, item.Id,
                !_sellPending && !_quickSellChangePending);
        }
        DrawScrollBar(renderer, GetRowsBounds(panel, VisibleInventoryRows), _inventoryScrollOffset, entries.Count,
            VisibleInventoryRows, palette);
    }

    /// <summary>
    /// Draws the tray list with per-item quantity and mode controls, plus a Quick Select button
    /// that is enabled only when some entry quick-sells under its mode and no sale is pending.
    /// </summary>
    private void DrawTray(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, NpcSellStateMessage state)
    {
        renderer.Text(_language.SellTray,
            new RectangleF(panel.Left + PanelInset, panel.Top + 6, 160, 22), _sectionStyle, palette.ButtonBorder);
        var hasNormalItems = !_sellPending && state.Items.Any(entry =>
            LootPreferenceRules.QuickSells(entry.QuickSellMode, GetItem(entry.ItemId).AddedStats));
        AddButton(renderer, palette, new RectangleF(panel.Right - 132, panel.Top + 4, 120, 30),
            _language.QuickSelect, SellAction.QuickSelect, 0, hasNormalItems, primary: true);
        var entries = GetTrayEntries(state);
        var visible = 0;
        foreach (var entry in entries.Skip(_trayScrollOffset).Take(VisibleTrayRows))
        {
            var item = GetItem(entry.ItemId);
            // Safe to index because GetTrayEntries returns only ids present in _trayAmounts.
            var amount = _trayAmounts[item.Id];
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            var row = GetRowBounds(panel, visible++);
            AddItemArea(row, item.Id);
            renderer.FillRounded(row, 5, palette.Button);
            renderer.OutlineRounded(row, 5, palette.FieldBorder, 1);
            var cell = GetRowIconBounds(row);
            ItemPresentation.DrawCellBackground(renderer, cell, palette);
            ItemPresentation.DrawRarityBorder(renderer, cell, definition.Rarity);
            var textLeft = row.Left + 52;
            renderer.Text(definition.Name, new RectangleF(textLeft, row.Top + 3, 126, 21), _bodyStyle,
                ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text($"x{amount:N0}   {_language.SellUnitPrice(entry.Price)}",
                new RectangleF(textLeft, row.Top + 24, 138, 18),
                _smallStyle, palette.MutedText);
            // Controls run right to left: the mode button, then +, then −, each 6 apart. For a row
            // ending at x=400: mode at 292, + at 258, − at 224.
            var controlsTop = row.Top + 8;
            var right = row.Right - ModeButtonWidth - RowButtonInset;
            var plus = right - QuantityButtonWidth - 6;
            var minus = plus - QuantityButtonWidth - 6;
            AddButton(renderer, palette, new RectangleF(minus, controlsTop,
                QuantityButtonWidth, 30), "−", SellAction.QuantityDown, item.Id, !_sellPending);
            // Plus is disabled once the amount reaches the stack size or the gold-overflow cap.
            AddButton(renderer, palette, new RectangleF(plus, controlsTop,
                QuantityButtonWidth, 30), "+", SellAction.QuantityUp, item.Id,
                !_sellPending && amount < GetMaximumTrayAmount(state, entry, item));
            AddButton(renderer, palette, new RectangleF(right, controlsTop, ModeButtonWidth, 30),
                GetQuickSellModeName(entry.QuickSellMode), SellAction.QuickSellMode, item.Id,
                !_sellPending && !_quickSellChangePending);
        }
        DrawScrollBar(renderer, GetRowsBounds(panel, VisibleTrayRows), _trayScrollOffset, entries.Count,
            VisibleTrayRows, palette);
        DrawTrayFooter(renderer, palette, panel, state, entries.Count > 0);
    }

    private void DrawTrayFooter(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        NpcSellStateMessage state, bool hasItems)
    {
        var estimate = GetEstimate(state);
        var top = panel.Bottom - FooterHeight;
        renderer.Text(_language.SellEstimateValue(estimate),
            new RectangleF(panel.Left + PanelInset, top + 3, panel.Width - PanelInset * 2, 22), _bodyStyle, palette.ButtonBorder);
        var buttonTop = top + SectionHeaderHeight;
        // Splits the inner width into two equal buttons with a 6-unit gap between them.
        var buttonWidth = (panel.Width - PanelInset * 2 - 6) / 2;
        AddButton(renderer, palette, new RectangleF(panel.Left + PanelInset, buttonTop,
            buttonWidth, 30), _language.SellClear, SellAction.Clear, 0, hasItems && !_sellPending);
        AddButton(renderer, palette, new RectangleF(panel.Left + PanelInset + buttonWidth + 6, buttonTop,
            buttonWidth, 30), _language.SellAction, SellAction.Sell, 0, hasItems && !_sellPending, primary: true);
    }

    /// <summary>
    /// Must walk the same entries, offsets and row indices as DrawInventory and DrawTray, so each
    /// icon lands in its drawn cell.
    /// </summary>
    private void DrawItemIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (_state is not { } state) return;
        var content = GetWindowContentBounds(Inset);
        var panels = GetPanelsBounds(content);
        var inventoryPanel = GetInventoryPanelBounds(panels);
        var trayPanel = GetTrayPanelBounds(panels);
        var visible = 0;
        foreach (var entry in GetInventoryEntries(state).Skip(_inventoryScrollOffset).Take(VisibleInventoryRows))
        {
            DrawItemIcon(graphicsDevice, viewport, GetItem(entry.ItemId),
                GetRowIconBounds(GetRowBounds(inventoryPanel, visible++)));
        }
        visible = 0;
        foreach (var entry in GetTrayEntries(state).Skip(_trayScrollOffset).Take(VisibleTrayRows))
        {
            DrawItemIcon(graphicsDevice, viewport, GetItem(entry.ItemId),
                GetRowIconBounds(GetRowBounds(trayPanel, visible++)));
        }
    }

    private void DrawItemIcon(GraphicsDevice graphicsDevice, UiViewport viewport, InventoryItemSnapshot item, RectangleF cell)
    {
        var definition = _inventory.GetDefinition(item.ItemDefinitionId);
        if (!_textures.TryGet(definition, out var texture)) return;
        // Insets the 40×40 cell by 5 on every side (width and height shrink by 10), leaving a
        // 30×30 area for the icon.
        var icon = ItemPresentation.GetCellIconBounds(new RectangleF(cell.Left + 5, cell.Top + 5,
            cell.Width - PanelInset, cell.Height - PanelInset), texture.Width, texture.Height);
        graphicsDevice.DrawTexture(texture, icon, viewport);
    }

    /// <summary>
    /// A disabled button is drawn but records no hit area, so clicks on it fall through and it
    /// never shows hover.
    /// </summary>
    private void AddButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text,
        SellAction action, long itemId, bool enabled, bool primary = false)
    {
        var hit = enabled ? AddHitArea(bounds, action, itemId) : null as HitArea?;
        var hovered = hit is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, primary, hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private HitArea AddHitArea(RectangleF bounds, SellAction action, long itemId)
    {
        var area = new HitArea(ToLocal(bounds), action, itemId);
        _hitAreas.Add(area);
        return area;
    }

    private void AddItemArea(RectangleF bounds, long itemId)
    {
        _itemAreas.Add(new ItemArea(ToLocal(bounds), itemId));
    }

    /// <summary>
    /// Converts screen bounds to window-local ones. Both this and the hit searches subtract the
    /// current Bounds, so areas stay aligned if the window moves before the next redraw.
    /// </summary>
    private RectangleF ToLocal(RectangleF bounds) =>
        new(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height);

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The cast to nullable makes a miss return null instead of a default struct. LastOrDefault
        // prefers areas added later, which are drawn on top.
        return _hitAreas.Cast<HitArea?>().LastOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    private long? FindItemId(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        return _itemAreas.Cast<ItemArea?>().LastOrDefault(value => value!.Value.LocalBounds.Contains(local)) is { } area
            ? area.ItemId
            : null;
    }

    /// <summary>
    /// Adds delta to the current amount and clamps it to between 0 and the allowed maximum.
    /// Reaching 0 removes the id, which moves the item back to the inventory list; for example, an
    /// amount of 1 minus 1 removes it.
    /// </summary>
    private void ChangeTrayAmount(long itemId, int delta)
    {
        var state = _state!.Value;
        var entry = state.Items.Single(value => value.ItemId == itemId);
        var item = GetItem(itemId);
        var amount = Math.Clamp(_trayAmounts.GetValueOrDefault(itemId) + delta,
            0, GetMaximumTrayAmount(state, entry, item));
        if (amount == 0) _trayAmounts.Remove(itemId);
        else _trayAmounts[itemId] = amount;
        ClampScrollOffsets(state);
        _cache.Invalidate();
    }

    /// <summary>
    /// Public entry for adding a whole stack from outside the window. It ignores the call when
    /// closed, locked, without a state, or when the id is not offered for sale.
    /// </summary>
    public void SelectInventoryItem(long itemId)
    {
        if (!IsOpen || _sellPending || _quickSellChangePending || _quickSellSelectPending ||
            _state is not { } state || state.Items.All(item => item.ItemId != itemId)) return;
        SelectFullStack(itemId);
        UiButtonFeedback.Play();
    }

    private void SelectFullStack(long itemId)
    {
        var state = _state!.Value;
        var entry = state.Items.Single(value => value.ItemId == itemId);
        var item = GetItem(itemId);
        var amount = GetMaximumTrayAmount(state, entry, item);
        // A maximum of 0, meaning no gold headroom, leaves the tray unchanged rather than storing
        // zero.
        if (amount > 0) _trayAmounts[itemId] = amount;
        ClampScrollOffsets(state);
        _cache.Invalidate();
    }

    /// <summary>
    /// Largest amount of this stack the tray may hold, counting every other tray entry's value but
    /// not this stack's own. Example: with gold at long.MaxValue−1000, nothing else in the tray, a
    /// price of 300 and 10 carried, the headroom is 1000 and 1000/300 gives 3.
    /// </summary>
    private int GetMaximumTrayAmount(NpcSellStateMessage state, NpcSellItemEntry entry, InventoryItemSnapshot item)
    {
        var currentAmount = _trayAmounts.GetValueOrDefault(item.Id);
        var otherEstimate = GetEstimate(state) - entry.Price * currentAmount;
        var remainingGold = long.MaxValue - state.Gold - otherEstimate;
        return (int)Math.Min(item.Amount, remainingGold / entry.Price);
    }

    private void QuickSelect()
    {
        var state = _state!.Value;
        SelectMatchingItems(state);
        _cache.Invalidate();
    }

    /// <summary>
    /// Rebuilds the tray from quick-sell rules, filling entries in state order and spending the
    /// gold headroom as it goes, so later entries may be cut short or skipped.
    /// </summary>
    private void SelectMatchingItems(NpcSellStateMessage state)
    {
        _trayAmounts.Clear();
        var remainingGold = long.MaxValue - state.Gold;
        var quantities = GetQuickSellAmounts(state);
        foreach (var entry in state.Items)
        {
            if (quantities.TryGetValue(entry.ItemId, out var maximum))
            {
                // Capped by both the rule's quantity and how many units still fit under
                // long.MaxValue.
                var amount = (int)Math.Min(maximum, remainingGold / entry.Price);
                if (amount == 0) continue;
                _trayAmounts.Add(entry.ItemId, amount);
                remainingGold -= entry.Price * amount;
            }
        }
        _trayScrollOffset = 0;
        ClampScrollOffsets(state);
    }

    /// <summary>
    /// Queues every tray entry, in state order, as one sell message. The tray itself stays until
    /// Apply clears it on the server's reply.
    /// </summary>
    private void SellTray()
    {
        var state = _state!.Value;
        var selections = state.Items.Where(entry => _trayAmounts.ContainsKey(entry.ItemId))
            .Select(entry => new NpcSellSelection(entry.ItemId, _trayAmounts[entry.ItemId])).ToArray();
        _pendingSell = new NpcSellItemsMessage(selections);
        _sellPending = true;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Cycles the quick-sell mode of the clicked item's definition. The new mode is applied locally
    /// to every entry sharing that definition, that definition's tray entries are rebuilt, and the
    /// change is queued for the server.
    /// </summary>
    private void ChangeQuickSellMode(long itemId)
    {
        var state = _state!.Value;
        var item = GetItem(itemId);
        var definition = _inventory.GetDefinition(item.ItemDefinitionId);
        var entry = state.Items.Single(value => value.ItemId == itemId);
        var next = LootPreferenceRules.NextQuickSellMode(definition.Type, entry.QuickSellMode);
        var items = state.Items.Select(value =>
        {
            if (GetItem(value.ItemId).ItemDefinitionId != item.ItemDefinitionId) return value;
            return value with { QuickSellMode = next };
        }).ToArray();
        var updated = state with { Items = items };
        _state = updated;
        ReconcileDefinitionTray(updated, item.ItemDefinitionId);
        // Sent with the filter id from the state held before the local update; the filter id
        // itself is unchanged by the update.
        _pendingQuickSellChange = new QuickSellFilterChangeMessage(state.QuickSellFilterId, item.ItemDefinitionId, next);
        _quickSellChangePending = true;
        _cache.Invalidate();
    }

    /// <summary>
    /// Recomputes tray amounts only for entries of one definition, leaving every other tray entry
    /// as it was.
    /// </summary>
    private void ReconcileDefinitionTray(NpcSellStateMessage state, long itemDefinitionId)
    {
        var matchingEntries = state.Items.Where(entry => GetItem(entry.ItemId).ItemDefinitionId == itemDefinitionId)
            .ToArray();
        foreach (var entry in matchingEntries) _trayAmounts.Remove(entry.ItemId);
        // The estimate is taken after the definition's entries are removed, so the headroom
        // excludes them and they are re-added against it.
        var remainingGold = long.MaxValue - state.Gold - GetEstimate(state);
        var quantities = GetQuickSellAmounts(state);
        foreach (var entry in matchingEntries)
        {
            if (!quantities.TryGetValue(entry.ItemId, out var maximum)) continue;
            var amount = (int)Math.Min(maximum, remainingGold / entry.Price);
            if (amount == 0) continue;
            _trayAmounts.Add(entry.ItemId, amount);
            remainingGold -= entry.Price * amount;
        }
        ClampScrollOffsets(state);
    }

    /// <summary>
    /// Builds input for LootPreferenceRules: one quick-buy target per definition (taken from its
    /// first entry) and every carried stack in id order, each flagged by whether its entry's mode
    /// sells it. Stacks the NPC does not list are still passed, flagged false.
    /// </summary>
    private IReadOnlyDictionary<long, int> GetQuickSellAmounts(NpcSellStateMessage state)
    {
        var entries = state.Items.ToDictionary(entry => entry.ItemId);
        var targets = state.Items.GroupBy(entry => GetItem(entry.ItemId).ItemDefinitionId)
            .ToDictionary(group => group.Key, group => group.First().QuickBuyTarget);
        var stacks = _inventory.CarriedItems.OrderBy(item => item.Id).Select(item => new QuickSellStack(item.Id,
            item.ItemDefinitionId, item.Amount, entries.TryGetValue(item.Id, out var entry)
                && LootPreferenceRules.QuickSells(entry.QuickSellMode, item.AddedStats))).ToArray();
        return LootPreferenceRules.GetQuickSellAmounts(stacks, targets);
    }

    private string GetQuickSellModeName(QuickSellMode mode) => mode switch
    {
        QuickSellMode.Never => _language.QuickSellNever,
        QuickSellMode.NormalOnly => _language.QuickSellNormalOnly,
        QuickSellMode.Always => _language.QuickSellAlways,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Trims an existing tray to a new state: ids no longer offered are dropped, and each amount is
    /// cut to the carried stack size and the remaining gold headroom, in state order.
    /// </summary>
    private void ReconcileTray(NpcSellStateMessage state)
    {
        var validIds = state.Items.Select(entry => entry.ItemId).ToHashSet();
        foreach (var itemId in _trayAmounts.Keys.Where(itemId => !validIds.Contains(itemId)).ToArray())
            _trayAmounts.Remove(itemId);
        var remainingGold = long.MaxValue - state.Gold;
        foreach (var entry in state.Items)
        {
            if (!_trayAmounts.TryGetValue(entry.ItemId, out var amount)) continue;
            var item = GetItem(entry.ItemId);
            var allowed = (int)Math.Min(Math.Min(item.Amount, amount), remainingGold / entry.Price);
            if (allowed == 0) _trayAmounts.Remove(entry.ItemId);
            else
            {
                _trayAmounts[entry.ItemId] = allowed;
                remainingGold -= entry.Price * allowed;
            }
        }
    }

    /// <summary>
    /// Tray and inventory lists partition state.Items by tray membership, keeping state order in
    /// both.
    /// </summary>
    private IReadOnlyList<NpcSellItemEntry> GetTrayEntries(NpcSellStateMessage state) =>
        state.Items.Where(entry => _trayAmounts.ContainsKey(entry.ItemId)).ToArray();

    private IReadOnlyList<NpcSellItemEntry> GetInventoryEntries(NpcSellStateMessage state) =>
        state.Items.Where(entry => !_trayAmounts.ContainsKey(entry.ItemId)).ToArray();

    /// <summary>
    /// Total sale value of the tray. The tray caps keep this within long range together with
    /// current gold.
    /// </summary>
    private long GetEstimate(NpcSellStateMessage state)
    {
        long estimate = 0;
        foreach (var entry in state.Items)
            estimate += entry.Price * _trayAmounts.GetValueOrDefault(entry.ItemId);
        return estimate;
    }

    /// <summary>
    /// Throws if the item left the carried snapshot; Apply checks this for every entry when a state
    /// arrives.
    /// </summary>
    private InventoryItemSnapshot GetItem(long itemId)
    {
        if (!_inventory.TryGetCarriedInventorySnapshot(itemId, out var item))
            throw new InvalidOperationException("The NPC sell item is no longer in a carried-item snapshot.");
        return item;
    }

    private ItemTooltipItem CreateTooltipItem(long itemId)
    {
        var item = GetItem(itemId);
        var definition = _inventory.GetDefinition(item.ItemDefinitionId);
        var entry = _state!.Value.Items.Single(value => value.ItemId == itemId);
        return new ItemTooltipItem(item.Id, definition, item.Amount, item.CurrentDurability,
            item.AddedStats, item.EnhancementStats, entry.Price, item.Progress);
    }

    /// <summary>
    /// Limits each offset to between 0 and count minus visible rows. Example: 10 inventory entries
    /// with 7 visible allow offsets 0 to 3.
    /// </summary>
    private void ClampScrollOffsets(NpcSellStateMessage state)
    {
        _inventoryScrollOffset = Math.Clamp(_inventoryScrollOffset, 0,
            Math.Max(0, GetInventoryEntries(state).Count - VisibleInventoryRows));
        _trayScrollOffset = Math.Clamp(_trayScrollOffset, 0,
            Math.Max(0, GetTrayEntries(state).Count - VisibleTrayRows));
    }

    /// <summary>
    /// The server's default filter is shown with the localized default name instead of its stored
    /// name.
    /// </summary>
    private void SetQuickSellFilterOptions(NpcSellStateMessage state)
    {
        _quickSellFilter.SetOptions(state.QuickSellFilters.Select(filter =>
            new UiComboOption<long>(filter.Id,
                filter.IsDefault ? _language.DropFilterDefault : filter.Name)).ToArray());
        _quickSellFilter.SetSelected(state.QuickSellFilterId);
    }

    /// <summary>
    /// Places the 248×30 filter box 260 in from the header's right edge and 14 down.
    /// </summary>
    private void ArrangeFilterSelector()
    {
        var content = GetWindowContentBounds(Inset);
        var header = new RectangleF(content.Left, content.Top, content.Width, HeaderHeight);
        _quickSellFilter.Arrange(new RectangleF(
            header.Right - 260, header.Top + 14, 248, 30), _language.FlowDirection);
    }

    /// <summary>
    /// Moves one row per wheel event whatever the delta's size: a negative delta scrolls down, and
    /// any other delta scrolls up.
    /// </summary>
    private static int Scroll(int offset, int count, int visible, int delta) =>
        Math.Clamp(offset + (delta < 0 ? 1 : -1), 0, Math.Max(0, count - visible));

    /// <summary>
    /// The area under the header and gap, shared side by side by the two list panels.
    /// </summary>
    private static RectangleF GetPanelsBounds(RectangleF content) => new(
        content.Left, content.Top + HeaderHeight + PanelGap, content.Width, content.Height - HeaderHeight - PanelGap);

    private static RectangleF GetInventoryPanelBounds(RectangleF panels) =>
        new(panels.Left, panels.Top, ListPanelWidth, panels.Height);

    private static RectangleF GetTrayPanelBounds(RectangleF panels) => new(
        panels.Left + ListPanelWidth + PanelGap, panels.Top, panels.Width - ListPanelWidth - PanelGap, panels.Height);

    /// <summary>
    /// Row i starts 34 below the panel top plus i×50 (46 high with a 4 gap), so row 2 starts at
    /// 134.
    /// </summary>
    private static RectangleF GetRowBounds(RectangleF panel, int visibleIndex) => new(
        panel.Left + PanelInset, panel.Top + SectionHeaderHeight + visibleIndex * (RowHeight + RowGap),
        panel.Width - PanelInset * 2, RowHeight);

    /// <summary>
    /// Height covering the given rows and the gaps between them. For 7 rows: 7×46+6×4 = 346.
    /// </summary>
    private static RectangleF GetRowsBounds(RectangleF panel, int visibleRows) => new(
        panel.Left + PanelInset, panel.Top + SectionHeaderHeight,
        panel.Width - PanelInset * 2, visibleRows * RowHeight + (visibleRows - 1) * RowGap);

    private static RectangleF GetRowIconBounds(RectangleF row) =>
        new(row.Left + 4, row.Top + 3, 40, 40);

    /// <summary>
    /// Draws a thin track with a proportional thumb only when entries overflow, which also keeps
    /// count−visible above zero in the division below.
    /// </summary>
    private static void DrawScrollBar(UiRasterizer renderer, RectangleF bounds, int scroll, int count,
        int visible, InterfacePalette palette)
    {
        if (count <= visible) return;
        var track = new RectangleF(bounds.Right - 4, bounds.Top + 3, 3, bounds.Height - 6);
        renderer.FillRounded(track, 1.5f, palette.FieldBorder);
        // Thumb height is at least 24. Example: for the 346-high inventory area, the track is 340;
        // with 14 entries and 7 visible the thumb is 170, and its top moves 170×scroll/7 down the
        // track.
        var thumbHeight = Math.Max(24, track.Height * visible / count);
        var thumbTop = track.Top + (track.Height - thumbHeight) * scroll / (count - visible);
        renderer.FillRounded(new RectangleF(track.Left, thumbTop, track.Width, thumbHeight),
            1.5f, palette.ButtonBorder);
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8, palette.Field);
        renderer.OutlineRounded(bounds, 8, palette.FieldBorder, 1);
    }

    /// <summary>
    /// Title style comes from the window chrome. The rest are section 14, body 13, small 12 and
    /// centred button 12, all in the language's locale and reading direction.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Body, UiTextStyle Small, UiTextStyle Button)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 14, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 13, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection));

    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Cancels any pointer interaction before releasing the styles and both caches.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        DisposeStyles();
        _overlayCache.Dispose();
        _cache.Dispose();
    }

    /// <summary>
    /// Value types, so equality is by bounds, action and id. Hover checks rely on this across
    /// rebuilds.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, SellAction Action, long ItemId);
    private readonly record struct ItemArea(RectangleF LocalBounds, long ItemId);

    /// <summary>
    /// Actions a hit area can trigger. OnLeftPointerDown throws for any value it does not handle.
    /// </summary>
    private enum SellAction
    {
        AddItem,
        QuantityDown,
        QuantityUp,
        QuickSellMode,
        QuickSelect,
        Sell,
        Clear
    }
}
