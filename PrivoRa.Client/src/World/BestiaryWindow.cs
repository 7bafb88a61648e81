/*
 * Implements a resizable floating bestiary window. It lists the monsters the account knows
 * something about and shows overview, stats, drops and spawn locations for the selected one, with
 * each later tab needing a higher knowledge grade. Each Draw lays out every control, renders
 * chrome, list and detail pane into a cached raster through DrawContent, then draws item icons
 * directly on the graphics device. RebuildRows turns the knowledge cache, search text, search mode
 * and three filter combos into the row list, then restores the selection by monster id. User edits
 * are stored as pending messages that the owner drains through the Take methods, and the Apply
 * methods push server or cache state back in.
 */
using System.Drawing;
using System.Globalization;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using WindowsCursor = System.Windows.Forms.Cursor;
using WindowsCursors = System.Windows.Forms.Cursors;

namespace PrivoRa.Client.World;

/// <summary>
/// Any state change that alters what DrawContent renders must be followed by _cache.Invalidate().
/// Without it, the cached raster keeps showing the previous state, because DrawContent only runs
/// through the cache.
/// </summary>
internal sealed class BestiaryWindow : GameFloatingWindow, IDisposable
{
    internal const float WindowWidth = 1160f;
    internal const float WindowHeight = 680f;
    internal const float MinimumWindowWidth = 960f;
    internal const float MinimumWindowHeight = 600f;
    internal const float MaximumWindowWidth = 1600f;
    internal const float MaximumWindowHeight = 1000f;

    /// <summary>
    /// Layout spacing shared by ArrangeControls and the draw and hit-test helpers. Every rectangle
    /// derived from these values is rebuilt on each Draw, so editing a value needs no stored state
    /// to be migrated.
    /// </summary>
    private const float ContentInset = 10f;
    private const float LeftPaneWidth = 300f;
    private const float PaneGap = 10f;
    private const float ControlHeight = 30f;
    private const float ControlGap = 6f;
    private const float ListHeaderHeight = 22f;
    /// <summary>
    /// List row pitch. RowBounds trims 4 from it, so each visible card is 50 tall with a 4 gap, and
    /// VisibleRows divides the list height by this pitch.
    /// </summary>
    private const float RowHeight = 54f;
    private const float PanelInset = 10f;
    private const float DetailHeaderHeight = 84f;
    /// <summary>
    /// DetailRowHeight plus DetailRowGap is 65, the pitch literal used by the Stats and Spawns
    /// tabs. Drop cards instead use DropRowHeight plus DetailRowGap, which is 89.
    /// </summary>
    private const float DetailRowHeight = 58f;
    private const float DropRowHeight = 82f;
    private const float DetailRowGap = 7f;
    private const int MaximumSearchElements = 60;

    private readonly MonsterKnowledgeCache _knowledge;
    private readonly WorldKnowledgeCache _world;
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _itemTextures;
    private readonly UserInterface.UiTextBox _searchInput;
    private readonly UiTabControl<BestiarySearchMode> _searchTabs;
    private readonly UiComboBox<BestiaryProfileFilter> _profileFilter;
    private readonly UiComboBox<BestiaryKnowledgeFilter> _knowledgeFilter;
    private readonly UiComboBox<BestiaryTypeFilter> _typeFilter;
    private readonly UiComboBox<long> _activeDropFilter;
    private readonly UiComboBox<long> _activeQuickSellFilter;
    private readonly UiComboBox<MonsterAutoTargetMode> _autoTargetMode;
    private readonly UiTabControl<BestiaryDetailTab> _detailTabs;
    private readonly UiRasterizer _renderer;
    private readonly Func<long, MonsterAutoTargetMode> _getAutoTargetMode;
    private readonly UiTextureCache _cache = new();
    private readonly TextEditor _searchEditor = new();
    /// <summary>
    /// Rows in display order; the optional unknown-monsters row is always appended last.
    /// _selectedIndex, _scrollOffset and _hoveredIndex are positions in this list, so every rebuild
    /// resets or re-derives them.
    /// </summary>
    private readonly List<BestiaryRow> _rows = [];
    /// <summary>
    /// Holds only items whose rule is not AcceptAll, and the next dictionary only items whose mode
    /// is not Never. Apply rebuilds both wholesale and the SetLocal methods patch them after a
    /// button click; a missing key reads as the enum's default value.
    /// </summary>
    private readonly Dictionary<long, DropFilterRule> _dropRules = [];
    private readonly Dictionary<long, QuickSellMode> _quickSellModes = [];

    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _headingStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _smallCenterStyle;
    private UiTextStyle _tabStyle;
    private UiTextStyle _valueStyle;
    private UiTextStyle _closeStyle;
    private RectangleF _listPaneBounds;
    private RectangleF _detailPaneBounds;
    private RectangleF _searchModeBounds;
    private RectangleF _listHeaderBounds;
    private RectangleF _listBounds;
    private RectangleF _detailHeaderBounds;
    private RectangleF _detailTabBounds;
    private RectangleF _detailContentBounds;
    /// <summary>
    /// -1 means nothing is selected. SelectedRow also yields null when the index has fallen past
    /// the end of _rows.
    /// </summary>
    private int _selectedIndex = -1;
    private int _scrollOffset;
    private int _hoveredIndex = -1;
    /// <summary>
    /// Counted in detail rows, not pixels, for whichever detail tab is active. It is reset when the
    /// tab or selected row changes and kept in range by ClampScrollOffsets.
    /// </summary>
    private int _detailScroll;
    private long? _hoveredDropId;
    /// <summary>
    /// Identifies which drop-filter or quick-sell button lies under the pointer, so
    /// DrawDropPreferenceButton can show its hover state.
    /// </summary>
    private DropPreferenceHit? _hoveredDropPreference;
    private ItemFilterSummary[] _dropFilters = [];
    private ItemFilterSummary[] _quickSellFilters = [];
    /// <summary>
    /// Active filter ids as last reported by Apply. CanEditPreference compares them with the combo
    /// selections, and HandleDropPreferenceClick tags outgoing changes with them.
    /// </summary>
    private long _activeDropFilterId;
    private long _activeQuickSellFilterId;
    /// <summary>
    /// Each pending request keeps only the latest edit of its kind. A newer edit overwrites one not
    /// yet taken, and the matching Take method hands it out exactly once.
    /// </summary>
    private DropFilterChangeMessage? _pendingDropFilterChange;
    private DropFilterSelectMessage? _pendingDropFilterSelect;
    private QuickSellFilterChangeMessage? _pendingQuickSellChange;
    private QuickSellFilterSelectMessage? _pendingQuickSellSelect;
    private MonsterTargetPreferenceChangeMessage? _pendingMonsterTargetPreference;

    public BestiaryWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        MonsterKnowledgeCache knowledge,
        WorldKnowledgeCache world,
        CharacterInventory inventory,
        ItemTextureCatalog itemTextures,
        MirProfile activeProfile,
        UiWindowLayout? layout,
        UiTextInputScope textInput,
        Func<long, MonsterAutoTargetMode> getAutoTargetMode)
        : base(
            WindowWidth,
            WindowHeight,
            34f,
            MinimumWindowWidth,
            MinimumWindowHeight,
            MaximumWindowWidth,
            MaximumWindowHeight,
            layout,
            UiWindowAnchor.Center)
    {
        _renderer = renderer;
        _language = language;
        _knowledge = knowledge;
        _world = world;
        _inventory = inventory;
        _itemTextures = itemTextures;
        _getAutoTargetMode = getAutoTargetMode;
        (_titleStyle, _headingStyle, _labelStyle, _smallStyle, _smallCenterStyle, _tabStyle, _valueStyle, _closeStyle) = CreateStyles(renderer, language);
        // The final callback rebuilds the rows with scroll reset, so list filtering follows the
        // search text as it changes.
        _searchInput = new UserInterface.UiTextBox(100f, ControlHeight, _searchEditor, _labelStyle, false, textInput, MaximumSearchElements, _cache.Invalidate, () => RebuildRows(true));
        _searchTabs = new UiTabControl<BestiarySearchMode>(100f, 5f,
        [
            new UiTab<BestiarySearchMode>(BestiarySearchMode.Monster, language.MapMonsters),
            new UiTab<BestiarySearchMode>(BestiarySearchMode.Drop, $"{language.BestiaryDrops} · A"),
            new UiTab<BestiarySearchMode>(BestiarySearchMode.Map, $"{language.MapTitle} · E")
        ]);
        _profileFilter = new UiComboBox<BestiaryProfileFilter>(100f, ControlHeight, ControlHeight,
        [
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.All, language.BestiaryAllProfiles),
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.Mir2, "Mir 2"),
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.Mir3, "Mir 3")
        ]);
        // The profile filter starts on the active profile. Mir3 maps to Mir3 and any other profile
        // maps to Mir2, so the All option is never the initial choice.
        _profileFilter.SetSelected(activeProfile == MirProfile.Mir3
            ? BestiaryProfileFilter.Mir3
            : BestiaryProfileFilter.Mir2);
        _knowledgeFilter = new UiComboBox<BestiaryKnowledgeFilter>(100f, ControlHeight, ControlHeight,
            CreateKnowledgeOptions(language));
        _typeFilter = new UiComboBox<BestiaryTypeFilter>(100f, ControlHeight, ControlHeight,
            CreateTypeOptions(language));
        // Both item-filter combos start with a single empty placeholder option.
        // UpdateItemFilterOptions replaces it once Apply delivers non-empty filter lists.
        _activeDropFilter = new UiComboBox<long>(100f, ControlHeight, ControlHeight, [new UiComboOption<long>(0, string.Empty)]);
        _activeQuickSellFilter = new UiComboBox<long>(100f, ControlHeight, ControlHeight, [new UiComboOption<long>(0, string.Empty)]);
        _autoTargetMode = new UiComboBox<MonsterAutoTargetMode>(184f, ControlHeight, ControlHeight,
            CreateAutoTargetModeOptions(language));
        _detailTabs = new UiTabControl<BestiaryDetailTab>(100f, 5f,
        [
            new UiTab<BestiaryDetailTab>(BestiaryDetailTab.Overview, language.BestiaryOverview),
            new UiTab<BestiaryDetailTab>(BestiaryDetailTab.Stats, language.BestiaryStats),
            new UiTab<BestiaryDetailTab>(BestiaryDetailTab.Drops, $"{language.BestiaryDrops} · A"),
            new UiTab<BestiaryDetailTab>(BestiaryDetailTab.Spawns, $"{language.BestiarySpawns} · E")
        ]);
        // Builds the first row list with every control already constructed, since RebuildRows
        // reads the search editor, all three filters and the search tabs.
        RebuildRows(true);
    }

    public bool HasTextInputFocus => _searchInput.IsFocused;
    /// <summary>
    /// Counts an expanded dropdown as an interaction, so the window reports itself busy while any
    /// of its six combos is open.
    /// </summary>
    public override bool IsInteracting => base.IsInteracting || _profileFilter.IsExpanded ||
                                          _knowledgeFilter.IsExpanded || _typeFilter.IsExpanded ||
                                          _activeDropFilter.IsExpanded || _activeQuickSellFilter.IsExpanded ||
                                          _autoTargetMode.IsExpanded;
    /// <summary>
    /// True only when both the drop-filter list and the quick-sell list are non-empty. If either is
    /// empty, the selectors and per-drop buttons are hidden and never hit-tested.
    /// </summary>
    public bool HasItemFilterState => _dropFilters.Length != 0 && _quickSellFilters.Length != 0;
    public ItemTooltipItem? HoveredItem
    {
        get
        {
            // The tooltip item comes from the drop under the pointer in the selected row's raw
            // drop list, not from the sorted list that GetDrops builds.
            if (!IsOpen || _hoveredDropId is not { } dropId) return null;
            var row = SelectedRow;
            if (row is null || row.IsUnknown || row.Definition?.Drops is not { } drops) return null;
            var drop = drops.FirstOrDefault(candidate => candidate.DropId == dropId);
            // FirstOrDefault on this struct sequence yields a default value when nothing matches,
            // so a DropId of 0 means no match. A drop whose item is missing from the inventory
            // definitions also yields null.
            if (drop.DropId == 0 || !_inventory.TryGetDefinition(drop.ItemId, out var item)) return null;
            // The tooltip describes a generic item: the drop's amount, defaulting to 1, base
            // durability and empty added stats.
            return new ItemTooltipItem(
                0,
                item,
                drop.Amount ?? 1,
                item.BaseDurability,
                new Stats(),
                new Stats(),
                null);
        }
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // The layout is recomputed every frame before drawing, so window resizes and moves are
        // reflected without a separate layout pass.
        ArrangeWindow(viewport);
        ArrangeControls();
        // While the search box has focus the cache is invalidated every frame, so the box and its
        // caret are re-rendered on each Draw.
        if (HasTextInputFocus) _cache.Invalidate();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContent(renderer, palette));
        // Item icons are drawn after the cached content because they are textures on the graphics
        // device rather than rasterizer output.
        DrawDropIcons(graphicsDevice, viewport);
    }

    public void ApplyMonsterKnowledge()
    {
        // Scroll is kept so that new knowledge does not jump the list back to the top; RebuildRows
        // still clamps it to the new row count.
        RebuildRows(false);
        _cache.Invalidate();
    }

    public void ApplyWorldKnowledge()
    {
        // World knowledge only affects map names, which only Map search matches on, so the row
        // list is rebuilt only in that mode. The cache is always invalidated because the spawn
        // rows show map names.
        if (_searchTabs.Selected == BestiarySearchMode.Map) RebuildRows(false);
        _cache.Invalidate();
    }

    public void ApplyItems()
    {
        // Item definitions only affect Drop search matching, so the list is rebuilt only in that
        // mode. Drop cards still need a redraw in every mode.
        if (_searchTabs.Selected == BestiarySearchMode.Drop) RebuildRows(false);
        _cache.Invalidate();
    }

    /// <summary>
    /// Replaces all item-filter state from a server snapshot. It copies the filter lists, stores
    /// the active ids, and rebuilds both rule dictionaries from the items that differ from their
    /// defaults.
    /// </summary>
    public void Apply(ItemFilterStateMessage state)
    {
        _dropFilters = state.DropFilters.ToArray();
        _quickSellFilters = state.QuickSellFilters.ToArray();
        _activeDropFilterId = state.ActiveDropFilterId;
        _activeQuickSellFilterId = state.ActiveQuickSellFilterId;
        _dropRules.Clear();
        // Uses Add rather than the indexer, so a snapshot that lists the same item id twice throws
        // instead of silently keeping the last value.
        foreach (var item in state.Items.Where(item => item.DropRule != DropFilterRule.AcceptAll))
            _dropRules.Add(item.ItemId, item.DropRule);
        _quickSellModes.Clear();
        foreach (var item in state.Items.Where(item => item.QuickSellMode != QuickSellMode.Never))
            _quickSellModes.Add(item.ItemId, item.QuickSellMode);
        // Refreshes the two selector combos from the new lists and resets their selection to the
        // active ids. Any stale hovered button is dropped because its rule text may have changed.
        UpdateItemFilterOptions();
        _hoveredDropPreference = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Returns the pending request and clears it. A second call returns null until another click
    /// queues a new one; the four methods below work the same way.
    /// </summary>
    public DropFilterChangeMessage? TakeDropFilterChangeRequest()
    {
        var request = _pendingDropFilterChange;
        _pendingDropFilterChange = null;
        return request;
    }

    public DropFilterSelectMessage? TakeDropFilterSelectRequest()
    {
        var request = _pendingDropFilterSelect;
        _pendingDropFilterSelect = null;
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

    public MonsterTargetPreferenceChangeMessage? TakeMonsterTargetPreferenceRequest()
    {
        var request = _pendingMonsterTargetPreference;
        _pendingMonsterTargetPreference = null;
        return request;
    }

    public void ApplyMonsterTargetPreferences()
    {
        SyncAutoTargetMode();
        _cache.Invalidate();
    }

    /// <summary>
    /// Shows the given monster with the profile filter switched to its profile, Monster search mode
    /// and an empty search. Nothing happens if the monster is unknown or lacks basic data.
    /// </summary>
    public void SelectMonster(long monsterId)
    {
        if (!_knowledge.TryGetDefinition(monsterId, out var definition) || definition.Basic is null) return;
        _profileFilter.SetSelected(definition.Profile == MirProfile.Mir2
            ? BestiaryProfileFilter.Mir2
            : BestiaryProfileFilter.Mir3);
        _searchTabs.Select(BestiarySearchMode.Monster);
        _searchEditor.SetText(string.Empty);
        RebuildRows(true);
        // The knowledge and type filters are not reset, so a monster hidden by them or still at
        // grade None is not found. In that case the index is -1 and no row is selected, overriding
        // RebuildRows' fallback to the first row.
        _selectedIndex = _rows.FindIndex(row => row.MonsterId == monsterId);
        SyncAutoTargetMode();
        _detailScroll = 0;
        _hoveredDropId = null;
        _hoveredDropPreference = null;
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // New styles are built before the old ones are captured. The old ones are disposed only at
        // the end, after every control and all fields refer to the new styles.
        var (title, heading, label, small, smallCenter, tab, value, close) = CreateStyles(renderer, language);
        var oldTitle = _titleStyle;
        var oldHeading = _headingStyle;
        var oldLabel = _labelStyle;
        var oldSmall = _smallStyle;
        var oldSmallCenter = _smallCenterStyle;
        var oldTab = _tabStyle;
        var oldValue = _valueStyle;
        var oldClose = _closeStyle;
        _language = language;
        _titleStyle = title;
        _headingStyle = heading;
        _labelStyle = label;
        _smallStyle = small;
        _smallCenterStyle = smallCenter;
        _tabStyle = tab;
        _valueStyle = value;
        _closeStyle = close;
        _searchInput.SetTextStyle(label);
        _searchTabs.SetText(BestiarySearchMode.Monster, language.MapMonsters);
        _searchTabs.SetText(BestiarySearchMode.Drop, $"{language.BestiaryDrops} · A");
        _searchTabs.SetText(BestiarySearchMode.Map, $"{language.MapTitle} · E");
        // Combo options are rebuilt because their labels are localized. The item-filter combos are
        // refreshed through UpdateItemFilterOptions for the localized default-filter name.
        _profileFilter.SetOptions(
        [
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.All, language.BestiaryAllProfiles),
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.Mir2, "Mir 2"),
            new UiComboOption<BestiaryProfileFilter>(BestiaryProfileFilter.Mir3, "Mir 3")
        ]);
        _knowledgeFilter.SetOptions(CreateKnowledgeOptions(language));
        _typeFilter.SetOptions(CreateTypeOptions(language));
        _autoTargetMode.SetOptions(CreateAutoTargetModeOptions(language));
        UpdateItemFilterOptions();
        _detailTabs.SetText(BestiaryDetailTab.Overview, language.BestiaryOverview);
        _detailTabs.SetText(BestiaryDetailTab.Stats, language.BestiaryStats);
        _detailTabs.SetText(BestiaryDetailTab.Drops, $"{language.BestiaryDrops} · A");
        _detailTabs.SetText(BestiaryDetailTab.Spawns, $"{language.BestiarySpawns} · E");
        // Rows are rebuilt because ordering and search matching use the new locale's culture
        // comparer.
        RebuildRows(false);
        _cache.Invalidate();
        oldClose.Dispose();
        oldValue.Dispose();
        oldTab.Dispose();
        oldSmallCenter.Dispose();
        oldSmall.Dispose();
        oldLabel.Dispose();
        oldHeading.Dispose();
        oldTitle.Dispose();
    }

    public bool Scroll(PointF point, int delta)
    {
        // A positive delta scrolls up and a negative one down, by one row per call whatever the
        // magnitude. For example, _scrollOffset 4 with delta 120 becomes 3.
        if (delta == 0) return false;
        var count = _rows.Count;
        if (_listBounds.Contains(point))
        {
            // The largest offset still fills the view. With 20 rows and 6 visible rows, the
            // maximum is 14.
            var maximum = Math.Max(0, count - VisibleRows(_listBounds, RowHeight));
            var updated = Math.Clamp(_scrollOffset - Math.Sign(delta), 0, maximum);
            if (updated != _scrollOffset)
            {
                _scrollOffset = updated;
                // Hover is recomputed because the row under a stationary pointer changes when the
                // list moves.
                _hoveredIndex = GetListRowIndex(point);
                _cache.Invalidate();
            }

            // Returns true whenever the point is over the list, even at a limit, so the wheel
            // event counts as handled instead of reaching whatever lies behind the window.
            return true;
        }

        if (_detailContentBounds.Contains(point))
        {
            // The detail limit depends on the active tab, the selected row's knowledge grade and
            // the content height; see GetDetailMaximumScroll.
            var maximum = GetDetailMaximumScroll();
            var updated = Math.Clamp(_detailScroll - Math.Sign(delta), 0, maximum);
            if (updated != _detailScroll)
            {
                _detailScroll = updated;
                _hoveredDropId = GetHoveredDropId(point);
                _hoveredDropPreference = GetDropPreferenceHit(point);
                _cache.Invalidate();
            }

            return true;
        }

        return false;
    }

    public void DefocusSearch()
    {
        if (!HasTextInputFocus)
        {
            return;
        }

        _searchInput.SetFocused(false);
        _cache.Invalidate();
    }

    public void Dispose()
    {
        // Teardown ends any window drag before releasing the text box, the eight styles and the UI
        // cache.
        CancelInteraction();
        _searchInput.Dispose();
        _closeStyle.Dispose();
        _valueStyle.Dispose();
        _tabStyle.Dispose();
        _smallCenterStyle.Dispose();
        _smallStyle.Dispose();
        _labelStyle.Dispose();
        _headingStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    public override WindowsCursor? GetCursor(PointF point)
    {
        // Layout is refreshed first because this can run before a Draw has positioned the search
        // box for the current window bounds.
        ArrangeControls();
        return _searchInput.Contains(point) ? WindowsCursors.IBeam : base.GetCursor(point);
    }

    protected override void InvalidateChrome() => _cache.Invalidate();

    protected override void OnLeftPointerDown(PointF point)
    {
        // Handlers run in the reverse of DrawContent's dropdown drawing order. The auto-target
        // dropdown is drawn last and tested first, so a click on an open list reaches the list
        // that is visually on top.
        ArrangeControls();
        if (HandleAutoTargetModeClick(point))
        {
            DefocusSearch();
            _cache.Invalidate();
            return;
        }

        // Uses | rather than || so both selector handlers run, letting each collapse or act on its
        // own combo.
        if (HandleItemFilterSelectorClick(_activeDropFilter, DropPreference.DropFilter, point) |
            HandleItemFilterSelectorClick(_activeQuickSellFilter, DropPreference.QuickSell, point))
        {
            DefocusSearch();
            _cache.Invalidate();
            return;
        }

        // Any click on one of the three list filters rebuilds with scroll reset, even if it only
        // opened the dropdown, since the selection may have changed.
        if (HandleComboClick(_profileFilter, point) | HandleComboClick(_knowledgeFilter, point) | HandleComboClick(_typeFilter, point))
        {
            DefocusSearch();
            RebuildRows(true);
            _cache.Invalidate();
            return;
        }

        // Reached only when no combo took the click, so a click anywhere else closes every open
        // dropdown.
        CollapseFilters();
        if (_searchTabs.Contains(point))
        {
            var previous = _searchTabs.Selected;
            _searchTabs.Select(point);
            DefocusSearch();
            // The rows are rebuilt only when the mode actually changed, because search matching
            // and HasSearchCapability depend on the mode.
            if (_searchTabs.Selected != previous)
            {
                RebuildRows(true);
            }

            _cache.Invalidate();
            return;
        }

        if (_detailTabs.Contains(point))
        {
            _detailTabs.Select(point);
            DefocusSearch();
            // The detail scroll and drop hover belong to the old tab's content, so they are
            // cleared when switching tabs.
            _detailScroll = 0;
            _hoveredDropId = null;
            _hoveredDropPreference = null;
            _cache.Invalidate();
            return;
        }

        if (_searchInput.Contains(point))
        {
            // The search box keeps its focus, so the DefocusSearch calls on the other paths are
            // skipped here.
            _searchInput.PointerDown(_renderer, point, ExtendPointerSelection);
            return;
        }

        // Drop-preference buttons are tested before list rows. They sit in the detail pane and
        // never overlap the list, but this keeps the drop area's handling grouped.
        if (HandleDropPreferenceClick(point))
        {
            DefocusSearch();
            return;
        }

        // Selecting a row syncs the auto-target combo to that monster and resets the detail
        // scroll, since the new monster has different content lengths.
        var index = GetListRowIndex(point);
        if (index >= 0)
        {
            DefocusSearch();
            _selectedIndex = index;
            SyncAutoTargetMode();
            _detailScroll = 0;
            _hoveredDropId = null;
            _hoveredDropPreference = null;
            _cache.Invalidate();
            return;
        }

        DefocusSearch();
        // A click that hit no control falls through to the base window, which may start a move or
        // resize.
        BeginWindowInteraction(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        // Uses | so every control updates its own hover state on each move, even after one has
        // already reported a change.
        var changed = _searchTabs.PointerMove(point) | _detailTabs.PointerMove(point) |
                      _profileFilter.PointerMove(point) | _knowledgeFilter.PointerMove(point) | _typeFilter.PointerMove(point) |
                      _activeDropFilter.PointerMove(point) | _activeQuickSellFilter.PointerMove(point) |
                      _autoTargetMode.PointerMove(point);
        // All three hover targets are recomputed on every move, and the cache is invalidated only
        // if at least one of them or a control changed.
        var hovered = GetListRowIndex(point);
        var hoveredDrop = GetHoveredDropId(point);
        var hoveredPreference = GetDropPreferenceHit(point);
        if (_hoveredIndex != hovered)
        {
            _hoveredIndex = hovered;
            changed = true;
        }

        if (_hoveredDropId != hoveredDrop)
        {
            _hoveredDropId = hoveredDrop;
            changed = true;
        }

        if (_hoveredDropPreference != hoveredPreference)
        {
            _hoveredDropPreference = hoveredPreference;
            changed = true;
        }

        if (changed) _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        // Closing clears focus, dropdowns, hover and any pending drag, so reopening does not start
        // with stale interaction state.
        DefocusSearch();
        CollapseFilters();
        _hoveredIndex = -1;
        _hoveredDropId = null;
        _hoveredDropPreference = null;
        CancelInteraction();
    }

    private void ArrangeControls()
    {
        var content = GetWindowContentBounds(ContentInset);
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        // In right-to-left languages the list pane moves to the right edge and the detail pane
        // starts at the content's left edge; the widths stay the same.
        var listX = leftToRight ? content.Left : content.Right - LeftPaneWidth;
        var detailX = leftToRight ? listX + LeftPaneWidth + PaneGap : content.Left;
        var detailWidth = content.Width - LeftPaneWidth - PaneGap;
        _listPaneBounds = new RectangleF(listX, content.Top, LeftPaneWidth, content.Height);
        _detailPaneBounds = new RectangleF(detailX, content.Top, detailWidth, content.Height);
        _searchModeBounds = new RectangleF(_listPaneBounds.Left + ContentInset, _listPaneBounds.Top + ContentInset,
            _listPaneBounds.Width - ContentInset * 2f, _searchTabs.DesiredSize.Height);
        _searchTabs.Arrange(_searchModeBounds, _language.FlowDirection);
        var searchBounds = new RectangleF(_searchModeBounds.Left, _searchModeBounds.Bottom + ControlGap,
            _searchModeBounds.Width, ControlHeight);
        _searchInput.Arrange(searchBounds, _language.FlowDirection);
        var combosTop = searchBounds.Bottom + ControlGap;
        const float comboGap = 6f;
        // The three list filters split the search row evenly. With a 280-wide row, each combo is
        // (280 − 12) / 3 ≈ 89.3 wide.
        var comboWidth = (_searchModeBounds.Width - comboGap * 2f) / 3f;
        _profileFilter.Arrange(new RectangleF(_searchModeBounds.Left, combosTop, comboWidth, ControlHeight),
            _language.FlowDirection);
        _knowledgeFilter.Arrange(new RectangleF(_searchModeBounds.Left + comboWidth + comboGap, combosTop, comboWidth, ControlHeight),
            _language.FlowDirection);
        _typeFilter.Arrange(new RectangleF(_searchModeBounds.Left + (comboWidth + comboGap) * 2f, combosTop, comboWidth, ControlHeight),
            _language.FlowDirection);
        _listHeaderBounds = new RectangleF(_searchModeBounds.Left, combosTop + ControlHeight + ControlGap,
            _searchModeBounds.Width, ListHeaderHeight);
        // The list fills the rest of the pane under its header, so resizing the window changes how
        // many rows VisibleRows reports.
        _listBounds = new RectangleF(_searchModeBounds.Left, _listHeaderBounds.Bottom,
            _searchModeBounds.Width, _listPaneBounds.Bottom - ContentInset - _listHeaderBounds.Bottom);
        _detailHeaderBounds = new RectangleF(_detailPaneBounds.Left, _detailPaneBounds.Top, _detailPaneBounds.Width, DetailHeaderHeight);
        _detailTabBounds = new RectangleF(_detailPaneBounds.Left + ContentInset, _detailHeaderBounds.Bottom + ControlGap,
            _detailPaneBounds.Width - ContentInset * 2f, _detailTabs.DesiredSize.Height);
        _detailTabs.Arrange(_detailTabBounds, _language.FlowDirection);
        _detailContentBounds = new RectangleF(_detailPaneBounds.Left + ContentInset, _detailTabBounds.Bottom + ControlGap,
            _detailPaneBounds.Width - ContentInset * 2f, _detailPaneBounds.Bottom - ContentInset - _detailTabBounds.Bottom - ControlGap);
        // The auto-target combo is pinned 6 inside the header's trailing corner, 48 below its top.
        // DrawDetailHeader draws the knowledge badge in the same 184-wide column above it.
        var modeX = leftToRight ? _detailHeaderBounds.Right - 184f - ContentInset - 6f : _detailHeaderBounds.Left + ContentInset + 6f;
        _autoTargetMode.Arrange(
            new RectangleF(modeX, _detailHeaderBounds.Top + 48f, 184f, ControlHeight),
            _language.FlowDirection);
        ArrangeItemFilterSelectors();
        // Offsets are clamped after layout because a smaller window allows fewer hidden rows;
        // otherwise a resize could leave the list scrolled past its end.
        ClampScrollOffsets();
    }

    private void DrawContent(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.BestiaryTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        renderer.FillRounded(_listPaneBounds, 5f, palette.Field);
        renderer.OutlineRounded(_listPaneBounds, 5f, palette.FieldBorder, 1f);
        renderer.FillRounded(_detailPaneBounds, 5f, palette.Field);
        renderer.OutlineRounded(_detailPaneBounds, 5f, palette.FieldBorder, 1f);

        _searchTabs.Draw(renderer, _tabStyle, palette);
        _profileFilter.Draw(renderer, _smallCenterStyle, palette);
        _knowledgeFilter.Draw(renderer, _smallCenterStyle, palette);
        _typeFilter.Draw(renderer, _smallCenterStyle, palette);
        _searchInput.Draw(renderer, palette);
        // The placeholder prompt is shown only when the search box is empty and unfocused, so it
        // never overlaps typed text or the caret.
        if (_searchEditor.Text.Length == 0 && !HasTextInputFocus)
            renderer.Text(_language.BestiarySearch, _searchInput.Bounds, _smallCenterStyle, palette.MutedText);
        if (_searchInput.TryGetCaret(out var searchCaret)) renderer.Fill(searchCaret, palette.Text);
        DrawList(renderer, palette);
        DrawDetails(renderer, palette);
        // Dropdown lists are drawn after the list and details so they paint over them, in the
        // order that OnLeftPointerDown reverses for hit-testing.
        _profileFilter.DrawDropDown(renderer, _smallCenterStyle, palette);
        _knowledgeFilter.DrawDropDown(renderer, _smallCenterStyle, palette);
        _typeFilter.DrawDropDown(renderer, _smallCenterStyle, palette);
        // The item-filter lists exist only on the Drops tab with filter state. The auto-target
        // list exists only for a known monster, matching when its combo is drawn and clickable.
        if (_detailTabs.Selected == BestiaryDetailTab.Drops && HasItemFilterState)
        {
            _activeDropFilter.DrawDropDown(renderer, _smallCenterStyle, palette);
            _activeQuickSellFilter.DrawDropDown(renderer, _smallCenterStyle, palette);
        }
        var selectedForDropDown = SelectedRow;
        if (selectedForDropDown is not null && !selectedForDropDown.IsUnknown)
        {
            _autoTargetMode.DrawDropDown(renderer, _smallCenterStyle, palette);
        }
    }

    private void DrawList(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text(_language.MapMonsters, _listHeaderBounds, _smallStyle, palette.MutedText);
        renderer.PushClip(_listBounds);
        var count = VisibleRows(_listBounds, RowHeight);
        // Draws at most one window's worth of rows starting at _scrollOffset and stops early when
        // the list runs out. Clipping keeps a partial last row inside the list.
        for (var display = 0; display < count; display++)
        {
            var actual = _scrollOffset + display;
            if (actual >= _rows.Count) break;
            var row = _rows[actual];
            var bounds = RowBounds(_listBounds, display, RowHeight);
            var selected = actual == _selectedIndex;
            var hovered = actual == _hoveredIndex;
            renderer.FillRounded(bounds, 5f, selected ? palette.Button : hovered ? WithAlpha(palette.Button, .62f) : palette.Panel);
            renderer.OutlineRounded(bounds, 5f, selected || hovered ? palette.ButtonBorder : palette.FieldBorder, selected ? 2f : 1f);
            // The unknown row has no definition, so its name and description come from the
            // language using its count. The null-forgiving accesses rely on known rows always
            // carrying basic data.
            var name = row.IsUnknown ? _language.BestiaryUnknownMonsters(row.UnknownCount) : row.Definition!.Value.Basic!.Value.Name;
            var description = row.IsUnknown ? _language.BestiaryUnknownDescription : FormatTraits(row.Definition!.Value.Basic!.Value.Flags);
            var autoTargetMode = _getAutoTargetMode(row.MonsterId);
            // A non-Normal auto-target mode is prefixed to the traits, so avoided or ignored
            // monsters stand out in the list.
            if (!row.IsUnknown && autoTargetMode != MonsterAutoTargetMode.Normal)
                description = $"{_language.BestiaryAutoTargetMode(autoTargetMode)} • {description}";
            var grade = row.Statistics?.Knowledge ?? KnowledgeGrade.None;
            const float badgeWidth = 74f;
            var leftToRightRow = _language.FlowDirection == UiFlowDirection.LeftToRight;
            // The badge sits at the trailing edge and the name takes the rest; right-to-left
            // mirrors both by moving the text past the badge.
            var text = leftToRightRow
                ? new RectangleF(bounds.Left + 9f, bounds.Top + 6f, bounds.Width - badgeWidth - 22f, 21f)
                : new RectangleF(bounds.Left + badgeWidth + 13f, bounds.Top + 6f, bounds.Width - badgeWidth - 22f, 21f);
            var secondary = new RectangleF(text.Left, bounds.Top + 28f, text.Width, 18f);
            var badge = leftToRightRow
                ? new RectangleF(bounds.Right - badgeWidth - 7f, bounds.Top + 15f, badgeWidth, 24f)
                : new RectangleF(bounds.Left + 7f, bounds.Top + 15f, badgeWidth, 24f);
            renderer.Text(name, text, _labelStyle, row.IsUnknown ? palette.MutedText : palette.Text);
            renderer.Text(description, secondary, _smallStyle, palette.MutedText);
            if (!row.IsUnknown) DrawBadge(renderer, badge, _language.BestiaryKnowledgeGrade(grade), GetGradeColour(grade, palette), palette);
        }
        renderer.PopClip();
        DrawScrollBar(renderer, _listBounds, _scrollOffset, _rows.Count, RowHeight, palette);
        // The "no matches" text is drawn over the empty list area only when the filters leave no
        // rows.
        if (_rows.Count == 0) renderer.Text(_language.BestiaryNoMatches, _listBounds, _labelStyle, palette.MutedText);
    }

    private void DrawDetails(UiRasterizer renderer, InterfacePalette palette)
    {
        var row = SelectedRow;
        if (row is null)
        {
            renderer.Text(_language.BestiaryNoSelection, _detailPaneBounds, _labelStyle, palette.MutedText);
            return;
        }
        // The unknown-monsters row has no tabs or header. It shows just its count label and
        // explanation, so no detail scroll or drop hit-testing applies to it.
        if (row.IsUnknown)
        {
            var unknownPanel = Inset(_detailPaneBounds, 34f);
            renderer.Text(_language.BestiaryUnknownMonsters(row.UnknownCount), new RectangleF(unknownPanel.Left, unknownPanel.Top + 50f, unknownPanel.Width, 34f), _headingStyle, palette.Text);
            renderer.Text(_language.BestiaryUnknownDescription, new RectangleF(unknownPanel.Left, unknownPanel.Top + 98f, unknownPanel.Width, 78f), _labelStyle, palette.MutedText);
            return;
        }
        DrawDetailHeader(renderer, row, palette);
        _detailTabs.Draw(renderer, _tabStyle, palette);
        renderer.FillRounded(_detailContentBounds, 5f, palette.Field);
        renderer.OutlineRounded(_detailContentBounds, 5f, palette.FieldBorder, 1f);
        switch (_detailTabs.Selected)
        {
            case BestiaryDetailTab.Overview: DrawOverview(renderer, row, palette); break;
            case BestiaryDetailTab.Stats: DrawStats(renderer, row, palette); break;
            case BestiaryDetailTab.Drops: DrawDrops(renderer, row, palette); break;
            case BestiaryDetailTab.Spawns: DrawSpawns(renderer, row, palette); break;
            // The tab switch covers every BestiaryDetailTab value; any other value throws.
            default: throw new ArgumentOutOfRangeException();
        }
    }

    private void DrawDetailHeader(UiRasterizer renderer, BestiaryRow selected, InterfacePalette palette)
    {
        var definition = selected.Definition!.Value;
        var basic = definition.Basic!.Value;
        // Known rows are built from an entry's bestiary value, so Statistics is present whenever
        // Definition is.
        var grade = selected.Statistics!.Value.Knowledge;
        renderer.FillRounded(_detailHeaderBounds, 5f, WithAlpha(palette.Button, .52f));
        renderer.OutlineRounded(_detailHeaderBounds, 5f, palette.FieldBorder, 1f);
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        const float modeWidth = 184f;
        // This rectangle is not where the auto-target combo is arranged. It holds the knowledge
        // badge 13 from the header top, while ArrangeControls puts the combo 48 down in the same
        // column.
        var modeBounds = leftToRight
            ? new RectangleF(_detailHeaderBounds.Right - modeWidth - ContentInset - 6f,
                _detailHeaderBounds.Top + ContentInset + 3f,
                modeWidth, ControlHeight)
            : new RectangleF(_detailHeaderBounds.Left + ContentInset + 6f,
                _detailHeaderBounds.Top + ContentInset + 3f,
                modeWidth, ControlHeight);
        // The name column leaves room for the 184-wide badge column plus margins on the trailing
        // side.
        var textBounds = leftToRight
            ? new RectangleF(
                _detailHeaderBounds.Left + 18f,
                _detailHeaderBounds.Top + 10f,
                _detailHeaderBounds.Width - modeWidth - 52f,
                34f)
            : new RectangleF(
                _detailHeaderBounds.Left + modeWidth + 34f,
                _detailHeaderBounds.Top + 10f,
                _detailHeaderBounds.Width - modeWidth - 52f,
                34f);
        renderer.Text(basic.Name, textBounds, _headingStyle, palette.Text);
        DrawBadge(renderer, modeBounds, _language.BestiaryKnowledgeGrade(grade), GetGradeColour(grade, palette), palette);
        _autoTargetMode.Draw(renderer, _smallCenterStyle, palette);
        var profile = definition.Profile == MirProfile.Mir2 ? "Mir 2" : "Mir 3";
        renderer.Text($"{profile}  •  {_language.Level} {basic.Level:N0}",
            new RectangleF(textBounds.Left, _detailHeaderBounds.Top + 45f, textBounds.Width, 22f),
            _smallStyle,
            palette.MutedText);
        renderer.Text(FormatTraits(basic.Flags),
            new RectangleF(textBounds.Left, _detailHeaderBounds.Top + 64f, textBounds.Width, 18f), _smallStyle,
            palette.MutedText);
    }

    private void DrawOverview(UiRasterizer renderer, BestiaryRow selected, InterfacePalette palette)
    {
        var content = Inset(_detailContentBounds, PanelInset);
        const float gap = 10f;
        // The side column takes 34% of the width, clamped to 238–340. A 700-wide content area
        // gives 238, and 1000 gives 340.
        var sideWidth = Math.Clamp(content.Width * .34f, 238f, 340f);
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        var left = leftToRight
            ? new RectangleF(content.Left, content.Top, content.Width - sideWidth - gap, content.Height)
            : new RectangleF(content.Left + sideWidth + gap, content.Top, content.Width - sideWidth - gap, content.Height);
        var right = leftToRight
            ? new RectangleF(left.Right + gap, content.Top, sideWidth, content.Height)
            : new RectangleF(content.Left, content.Top, sideWidth, content.Height);
        // The hunting record and the profile panel share the left rectangle. The profile panel
        // starts 182 down, below the record's two metric rows, which end at 29 + 66 × 2 + 7 = 168.
        DrawHuntingRecord(renderer, left, selected.Statistics!.Value, palette);
        DrawMonsterProfile(renderer, left, selected.Definition!.Value, palette);
        DrawKnowledgeUnlocks(renderer, right, selected.Statistics!.Value.Knowledge, palette);
    }

    private void DrawHuntingRecord(UiRasterizer renderer, RectangleF bounds, AccountBestiary statistics, InterfacePalette palette)
    {
        renderer.Text(_language.BestiaryHuntingRecord, new RectangleF(bounds.Left, bounds.Top, bounds.Width * .7f, 24f), _headingStyle, palette.Text);
        renderer.Text(_language.BestiaryAccountWide, new RectangleF(bounds.Left + bounds.Width * .7f, bounds.Top, bounds.Width * .3f, 24f), _smallStyle, palette.MutedText);
        var metrics = new[]
        {
            (_language.BestiaryKills, statistics.KillCount),
            (_language.BestiaryAssists, statistics.KillAssistCount),
            (_language.BestiaryDeaths, statistics.DeathCount),
            (_language.BestiaryDamageDealt, statistics.DamageDealt),
            (_language.BestiaryDamageTaken, statistics.DamageTaken),
            (_language.BestiaryExperienceGained, statistics.ExperienceGained)
        };
        const float gap = 7f;
        var metricWidth = (bounds.Width - gap * 2f) / 3f;
        const float metricHeight = 66f;
        var metricTop = bounds.Top + 29f;
        for (var index = 0; index < metrics.Length; index++)
        {
            var logicalColumn = index % 3;
            // Six metrics fill two rows of three. Index 4 is logical column 1, row 1;
            // right-to-left mirrors the column to 2 − column, so column 1 stays in the middle.
            var column = _language.FlowDirection == UiFlowDirection.LeftToRight ? logicalColumn : 2 - logicalColumn;
            var row = index / 3;
            var metric = new RectangleF(bounds.Left + column * (metricWidth + gap), metricTop + row * (metricHeight + gap),
                metricWidth, metricHeight);
            DrawMetric(renderer, metric, metrics[index].Item1, metrics[index].Item2.ToString("N0"), palette);
        }
    }

    private void DrawMonsterProfile(UiRasterizer renderer, RectangleF bounds, SubscribedMonsterDefinition definition, InterfacePalette palette)
    {
        var panelTop = bounds.Top + 182f;
        var panel = new RectangleF(bounds.Left, panelTop, bounds.Width, bounds.Bottom - panelTop);
        renderer.FillRounded(panel, 5f, palette.Panel);
        renderer.OutlineRounded(panel, 5f, palette.FieldBorder, 1f);
        var content = Inset(panel, 12f);
        renderer.Text(_language.BestiaryMonsterProfile, new RectangleF(content.Left, content.Top, content.Width * .7f, 24f), _headingStyle, palette.Text);
        renderer.Text(_language.BestiaryKnownFacts, new RectangleF(content.Left + content.Width * .7f, content.Top, content.Width * .3f, 24f), _smallStyle, palette.MutedText);
        const float metricHeight = 64f;
        const float metricGap = 8f;
        var metricWidth = (content.Width - metricGap) / 2f;
        var top = content.Top + 31f;
        var basic = definition.Basic!.Value;
        // The two metrics swap columns in right-to-left layouts, so Level stays on the
        // reading-order start side.
        var leftColumn = _language.FlowDirection == UiFlowDirection.LeftToRight ? 0 : 1;
        var rightColumn = 1 - leftColumn;
        DrawMetric(renderer, new RectangleF(content.Left + leftColumn * (metricWidth + metricGap), top, metricWidth, metricHeight), _language.Level, basic.Level.ToString("N0"), palette);
        DrawMetric(renderer, new RectangleF(content.Left + rightColumn * (metricWidth + metricGap), top, metricWidth, metricHeight), _language.BestiaryBaseExperience, basic.Experience.ToString("N0"), palette);
        var traitsTop = top + metricHeight + metricGap;
        renderer.Text(_language.BestiaryTraits, new RectangleF(content.Left, traitsTop, content.Width, 20f), _smallStyle, palette.MutedText);
        renderer.Text(FormatTraits(definition.Basic.Value.Flags), new RectangleF(content.Left, traitsTop + 18f, content.Width, 22f), _labelStyle, palette.Text);
        renderer.Text(_language.MapProfile, new RectangleF(content.Left, content.Bottom - 26f, content.Width / 2f, 24f), _smallStyle, palette.MutedText);
        renderer.Text(definition.Profile == MirProfile.Mir2 ? "Mir 2" : "Mir 3", new RectangleF(content.Left + content.Width / 2f, content.Bottom - 26f, content.Width / 2f, 24f), _labelStyle, palette.Text);
    }

    private void DrawKnowledgeUnlocks(UiRasterizer renderer, RectangleF bounds, KnowledgeGrade current, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 5f, palette.Panel);
        renderer.OutlineRounded(bounds, 5f, palette.FieldBorder, 1f);
        var content = Inset(bounds, 12f);
        renderer.Text(_language.BestiaryKnowledgeUnlocks, new RectangleF(content.Left, content.Top, content.Width, 24f), _headingStyle, palette.Text);
        renderer.Text(_language.BestiaryNoNumericProgress, new RectangleF(content.Left, content.Top + 24f, content.Width, 18f), _smallStyle, palette.MutedText);
        (KnowledgeGrade Grade, string Description)[] unlocks =
        [
            (KnowledgeGrade.Basic, _language.BestiaryBasicUnlock),
            (KnowledgeGrade.Advanced, _language.BestiaryAdvancedUnlock),
            (KnowledgeGrade.Expert, _language.BestiaryExpertUnlock),
            (KnowledgeGrade.Master, _language.BestiaryMasterUnlock)
        ];
        var top = content.Top + 72f;
        // Rows are spaced evenly over the remaining height but never closer than 70.
        var pitch = Math.Max(70f, (content.Height - 104f) / unlocks.Length);
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        var timelineX = leftToRight ? content.Left + 9f : content.Right - 9f;
        // The timeline runs from the first marker for three pitches, joining all four markers.
        renderer.Fill(new RectangleF(timelineX - 1f, top + 8f, 2f, pitch * 3f), palette.FieldBorder);
        for (var index = 0; index < unlocks.Length; index++)
        {
            var (grade, description) = unlocks[index];
            var y = top + pitch * index;
            var colour = GetGradeColour(grade, palette);
            // Relies on KnowledgeGrade ordering: every grade up to and including the current one
            // is shown as unlocked.
            var unlocked = current >= grade;
            var colourActive = unlocked ? colour : palette.MutedText;
            var marker = new RectangleF(timelineX - 8f, y, 16f, 16f);
            renderer.FillRounded(marker, 8f, WithAlpha(colourActive, .22f));
            renderer.OutlineRounded(marker, 8f, colourActive, 2f);
            var textLeft = leftToRight ? marker.Right + 10f : content.Left;
            var textRight = leftToRight ? content.Right : marker.Left - 10f;
            renderer.Text(_language.BestiaryKnowledgeGrade(grade), new RectangleF(textLeft, y - 3f, textRight - textLeft, 23f), _labelStyle, colourActive);
            renderer.Text(description, new RectangleF(textLeft, y + 20f, textRight - textLeft, 38f), _smallStyle,
                unlocked ? palette.MutedText : WithAlpha(palette.MutedText, .62f));
        }
    }

    private void DrawStats(UiRasterizer renderer, BestiaryRow selected, InterfacePalette palette)
    {
        // Stats need at least Basic knowledge. Drops need Advanced, Spawns need Expert, and spawn
        // counts and intervals need Master.
        if (selected.Statistics!.Value.Knowledge < KnowledgeGrade.Basic) { DrawLocked(renderer, KnowledgeGrade.Basic, palette); return; }
        var metrics = BuildStatsMetrics(selected.Definition!.Value.Basic!.Value);
        var content = Inset(_detailContentBounds, PanelInset);
        renderer.Text(_language.BestiaryStats, new RectangleF(content.Left, content.Top, content.Width, 26f), _headingStyle, palette.Text);
        var list = new RectangleF(content.Left, content.Top + 31f, content.Width, content.Height - 31f);
        const int columns = 2;
        // Metrics are laid out two per row, so the five stats make (5 + 1) / 2 = 3 rows. The
        // detail scroll counts these rows.
        var rows = (metrics.Length + columns - 1) / columns;
        var visible = VisibleRows(list, 65f);
        renderer.PushClip(list);
        for (var displayRow = 0; displayRow < visible; displayRow++)
        {
            var row = _detailScroll + displayRow;
            if (row >= rows) break;
            for (var logicalColumn = 0; logicalColumn < columns; logicalColumn++)
            {
                var index = row * columns + logicalColumn;
                if (index >= metrics.Length) break;
                var column = _language.FlowDirection == UiFlowDirection.LeftToRight ? logicalColumn : columns - 1 - logicalColumn;
                const float gap = 8f;
                var width = (list.Width - gap) / columns;
                // Rows step by 65 but each card is only DetailRowHeight, 58 tall, leaving a 7 gap.
                var bounds = new RectangleF(list.Left + column * (width + gap), list.Top + displayRow * 65f,
                    width, DetailRowHeight);
                DrawMetric(renderer, bounds, metrics[index].Label, metrics[index].Value, palette);
            }
        }
        renderer.PopClip();
        DrawScrollBar(renderer, list, _detailScroll, rows, 65f, palette);
    }

    private void DrawDrops(UiRasterizer renderer, BestiaryRow selected, InterfacePalette palette)
    {
        if (selected.Statistics!.Value.Knowledge < KnowledgeGrade.Advanced) { DrawLocked(renderer, KnowledgeGrade.Advanced, palette); return; }
        var drops = GetDrops(selected.Definition!.Value);
        var content = Inset(_detailContentBounds, PanelInset);
        renderer.Text(_language.BestiaryDrops, new RectangleF(content.Left, content.Top, content.Width, 26f), _headingStyle, palette.Text);
        // The selector row is drawn only with filter state, but GetDropListBounds always places
        // the list below its space.
        if (HasItemFilterState) DrawItemFilterSelectors(renderer, palette);
        var list = GetDropListBounds();
        const int columns = 2;
        var rows = (drops.Length + columns - 1) / columns;
        // Drop rows step by DropRowHeight plus DetailRowGap, 89. The same pitch is used by
        // DrawDropIcons, GetHoveredDropId and GetDropPreferenceHit, so all four agree on which
        // card is where.
        var visible = VisibleRows(list, DropRowHeight + DetailRowGap);
        renderer.PushClip(list);
        for (var displayRow = 0; displayRow < visible; displayRow++)
        {
            var row = _detailScroll + displayRow;
            if (row >= rows) break;
            for (var logicalColumn = 0; logicalColumn < columns; logicalColumn++)
            {
                var index = row * columns + logicalColumn;
                if (index >= drops.Length) break;
                var bounds = GetDropCardBounds(list, displayRow, logicalColumn);
                DrawDropRow(renderer, bounds, drops[index], palette);
            }
        }
        renderer.PopClip();
        DrawScrollBar(renderer, list, _detailScroll, rows, DropRowHeight + DetailRowGap, palette);
        // The empty-drops message is drawn over the list area when no drop has a known item
        // definition.
        if (drops.Length == 0) renderer.Text(_language.BestiaryNoDrops, list, _labelStyle, palette.MutedText);
    }

    private void DrawSpawns(UiRasterizer renderer, BestiaryRow selected, InterfacePalette palette)
    {
        var grade = selected.Statistics!.Value.Knowledge;
        if (grade < KnowledgeGrade.Expert) { DrawLocked(renderer, KnowledgeGrade.Expert, palette); return; }
        var spawns = GetRespawns(selected.Definition!.Value);
        var content = Inset(_detailContentBounds, PanelInset);
        renderer.Text(_language.BestiarySpawns, new RectangleF(content.Left, content.Top, content.Width, 26f), _headingStyle, palette.Text);
        var list = new RectangleF(content.Left, content.Top + 31f, content.Width, content.Height - 31f);
        var visible = VisibleRows(list, 65f);
        renderer.PushClip(list);
        for (var displayRow = 0; displayRow < visible; displayRow++)
        {
            var row = _detailScroll + displayRow;
            if (row >= spawns.Length) break;
            var bounds = new RectangleF(list.Left, list.Top + displayRow * 65f, list.Width, DetailRowHeight);
            DrawSpawnRow(renderer, bounds, spawns[row], grade, palette);
        }
        renderer.PopClip();
        DrawScrollBar(renderer, list, _detailScroll, spawns.Length, 65f, palette);
        // The empty-spawns message is drawn over the list area when the monster has no known
        // respawn locations.
        if (spawns.Length == 0) renderer.Text(_language.BestiaryNoSpawns, list, _labelStyle, palette.MutedText);
    }

    private void DrawLocked(UiRasterizer renderer, KnowledgeGrade grade, InterfacePalette palette)
    {
        var bounds = Inset(_detailContentBounds, 32f);
        var colour = GetGradeColour(grade, palette);
        // The required-grade badge is centered horizontally, 72 below the inset top, with the
        // explanation 18 below it.
        var badge = new RectangleF(bounds.Left + (bounds.Width - 116f) / 2f, bounds.Top + 72f, 116f, 32f);
        DrawBadge(renderer, badge, _language.BestiaryKnowledgeGrade(grade), colour, palette);
        renderer.Text(_language.BestiaryGradeRequired(grade), new RectangleF(bounds.Left, badge.Bottom + 18f, bounds.Width, 34f), _headingStyle, palette.MutedText);
    }

    private void DrawDropRow(UiRasterizer renderer, RectangleF bounds, BestiaryDrop drop, InterfacePalette palette)
    {
        // A card highlights only while the pointer is over its 44-wide icon cell, because
        // GetHoveredDropId hit-tests the cell rather than the whole card.
        var hovered = _hoveredDropId == drop.Knowledge.DropId;
        renderer.FillRounded(bounds, 5f, hovered ? palette.Button : palette.Panel);
        renderer.OutlineRounded(bounds, 5f, hovered ? palette.ButtonBorder : palette.FieldBorder, 1f);
        const float cellSize = 44f;
        var cell = GetDropCellBounds(bounds);
        ItemPresentation.DrawCellBackground(renderer, cell,
            palette);
        ItemPresentation.DrawRarityBorder(renderer, cell, drop.Item.Rarity);
        renderer.Text(
            drop.Item.Name,
            new RectangleF(bounds.Left + 61f, bounds.Top + 6f, bounds.Width - cellSize - 29f, 23f),
            _labelStyle,
            ItemPresentation.GetRarityColour(drop.Item.Rarity));
        int? chanceDenominator = drop.Knowledge.Chance;
        int? amount = drop.Knowledge.Amount;
        // Chance and quantity appear only when both are known. Otherwise the text asks for Master
        // knowledge, and a chance of N is shown as "1 in N".
        var quantity = chanceDenominator is { } chance && amount is { } value
            ? $"{_language.BestiaryDropChance} 1 in {chance:N0}  •  {_language.BestiaryDropQuantity} {value:N0}"
            : _language.BestiaryMasterDropDetailsRequired;
        renderer.Text(quantity,
            new RectangleF(bounds.Left + 61f, bounds.Top + 31f, bounds.Width - cellSize - 29f, 19f), _smallStyle, palette.MutedText);
        // Gold gets no drop-filter or quick-sell buttons.
        if (HasItemFilterState && drop.Item.SubType != ItemSubType.Gold)
        {
            // Buttons are enabled only when the selector shows the server's active filter, so
            // edits never go to a filter other than the one displayed.
            var rule = GetDropRule(drop.Item.Id);
            DrawDropPreferenceButton(renderer, GetDropPreferenceButtonBounds(bounds, DropPreference.DropFilter),
                DropRuleText(rule), new DropPreferenceHit(drop.Item.Id, DropPreference.DropFilter),
                CanEditPreference(DropPreference.DropFilter), ItemFilterButtonStyle.GetDropRulePalette(rule, palette));
            var mode = GetQuickSellMode(drop.Item.Id);
            DrawDropPreferenceButton(renderer, GetDropPreferenceButtonBounds(bounds, DropPreference.QuickSell),
                QuickSellText(mode), new DropPreferenceHit(drop.Item.Id, DropPreference.QuickSell),
                CanEditPreference(DropPreference.QuickSell), ItemFilterButtonStyle.GetQuickSellPalette(mode, palette));
        }
    }

    private void DrawDropIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        // Repeats DrawDrops' visibility, knowledge and paging rules so that icons line up with the
        // cards the cached raster shows.
        if (_detailTabs.Selected != BestiaryDetailTab.Drops) return;
        var selected = SelectedRow;
        if (selected is null || selected.IsUnknown || selected.Statistics!.Value.Knowledge < KnowledgeGrade.Advanced) return;
        var drops = GetDrops(selected.Definition!.Value);
        var list = GetDropListBounds();
        const int columns = 2;
        var rows = (drops.Length + columns - 1) / columns;
        var visible = VisibleRows(list, DropRowHeight + DetailRowGap);
        for (var displayRow = 0; displayRow < visible; displayRow++)
        {
            var row = _detailScroll + displayRow;
            if (row >= rows) break;
            for (var logicalColumn = 0; logicalColumn < columns; logicalColumn++)
            {
                var index = row * columns + logicalColumn;
                if (index >= drops.Length) break;
                // Drops without a loaded texture keep just the empty cell that DrawDropRow
                // painted.
                if (!_itemTextures.TryGet(drops[index].Item, out var texture)) continue;
                var cell = GetDropCellBounds(GetDropCardBounds(list, displayRow, logicalColumn));
                // An open selector list is part of the cached raster underneath the icons, so
                // icons overlapping its largest extent are skipped to keep them from covering it.
                if (_activeDropFilter.IsExpanded && _activeDropFilter.MaximumVisualBounds.IntersectsWith(cell))
                    continue;
                if (_activeQuickSellFilter.IsExpanded &&
                    _activeQuickSellFilter.MaximumVisualBounds.IntersectsWith(cell)) continue;
                var icon = ItemPresentation.GetCellIconBounds(new RectangleF(
                    cell.Left + 5f,
                    cell.Top + 5f,
                    cell.Width - 10f,
                    cell.Height - 10f), texture.Width, texture.Height);
                graphicsDevice.DrawTexture(texture, icon, viewport);
            }
        }
    }

    /// <summary>
    /// Returns the drop id only when the point is inside a card's icon cell. Nothing is returned
    /// while either selector dropdown is open, since that list covers the cards.
    /// </summary>
    private long? GetHoveredDropId(PointF point)
    {
        if (_detailTabs.Selected != BestiaryDetailTab.Drops || _activeDropFilter.IsExpanded ||
            _activeQuickSellFilter.IsExpanded) return null;
        var selected = SelectedRow;
        if (selected is null || selected.IsUnknown || selected.Statistics!.Value.Knowledge < KnowledgeGrade.Advanced) return null;
        var drops = GetDrops(selected.Definition!.Value);
        var list = GetDropListBounds();
        if (!list.Contains(point)) return null;
        const int columns = 2;
        // Finds the display row from the pointer height. A point 100 below the list top is row 1
        // with an 89 pitch; the same row in each column is then tested.
        var displayRow = (int)((point.Y - list.Top) / (DropRowHeight + DetailRowGap));
        var row = _detailScroll + displayRow;
        for (var logicalColumn = 0; logicalColumn < columns; logicalColumn++)
        {
            var index = row * columns + logicalColumn;
            if (index >= drops.Length) break;
            if (GetDropCellBounds(GetDropCardBounds(list, displayRow, logicalColumn)).Contains(point))
                return drops[index].Knowledge.DropId;
        }

        return null;
    }

    private RectangleF GetDropListBounds()
    {
        var content = Inset(_detailContentBounds, PanelInset);
        var filterBounds = GetDropFilterControlsBounds();
        // The list always starts below the filter-selector row, even when no filter state exists
        // and that row is left blank.
        return new RectangleF(content.Left, filterBounds.Bottom + ControlGap, content.Width, content.Bottom - filterBounds.Bottom - ControlGap);
    }

    private RectangleF GetDropCardBounds(RectangleF list, int displayRow, int logicalColumn)
    {
        const float gap = 8f;
        var width = (list.Width - gap) / 2f;
        // Right-to-left swaps the two card columns, so logical column 0 lands on the right.
        var column = _language.FlowDirection == UiFlowDirection.LeftToRight ? logicalColumn : 1 - logicalColumn;
        var pitch = DropRowHeight + DetailRowGap;
        return new RectangleF(list.Left + column * (width + gap), list.Top + displayRow * pitch, width, DropRowHeight);
    }

    private static RectangleF GetDropCellBounds(RectangleF row)
    {
        const float totalCellSize = 44f;
        // The icon cell is a fixed 44 square, 7 inside the card's top-left corner, in both reading
        // directions.
        return new RectangleF(row.Left + 7f, row.Top + 7f, totalCellSize, totalCellSize);
    }

    private RectangleF GetDropFilterControlsBounds()
    {
        var content = Inset(_detailContentBounds, PanelInset);
        return new RectangleF(content.Left, content.Top + 31f, content.Width, ControlHeight);
    }

    private void ArrangeItemFilterSelectors()
    {
        ArrangeItemFilterSelector(_activeDropFilter, DropPreference.DropFilter);
        ArrangeItemFilterSelector(_activeQuickSellFilter, DropPreference.QuickSell);
    }

    private void ArrangeItemFilterSelector(UiComboBox<long> selector, DropPreference preference)
    {
        var group = GetDropFilterGroupBounds(preference);
        // The label takes 40% of the group, capped at 120, and the selector takes the rest after a
        // 6 gap. A 300-wide group gives a 120 label and a 174 selector.
        var labelWidth = Math.Min(120f, group.Width * .4f);
        var selectorBounds = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(group.Left + labelWidth + 6f, group.Top, group.Width - labelWidth - 6f, group.Height)
            : new RectangleF(group.Left, group.Top, group.Width - labelWidth - 6f, group.Height);
        selector.Arrange(selectorBounds, _language.FlowDirection);
    }

    private RectangleF GetDropFilterGroupBounds(DropPreference preference)
    {
        var content = GetDropFilterControlsBounds();
        const float gap = 8f;
        var width = (content.Width - gap) / 2f;
        // The enum's integer value picks the column, DropFilter 0 and QuickSell 1, so reordering
        // DropPreference would swap the two groups.
        var column = _language.FlowDirection == UiFlowDirection.LeftToRight ? (int)preference : 1 - (int)preference;
        return new RectangleF(content.Left + column * (width + gap), content.Top, width, content.Height);
    }

    private RectangleF GetDropFilterLabelBounds(DropPreference preference)
    {
        var group = GetDropFilterGroupBounds(preference);
        var selector = preference == DropPreference.DropFilter ? _activeDropFilter : _activeQuickSellFilter;
        // The label fills the space between the group edge and the selector, so it depends on the
        // selector having been arranged for the current layout.
        return _language.FlowDirection == UiFlowDirection.LeftToRight
            ? new RectangleF(group.Left, group.Top, selector.Bounds.Left - group.Left - 6f, group.Height)
            : new RectangleF(selector.Bounds.Right + 6f, group.Top, group.Right - selector.Bounds.Right - 6f, group.Height);
    }

    private void DrawItemFilterSelectors(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text(_language.DropFilterActiveFilter, GetDropFilterLabelBounds(DropPreference.DropFilter),
            _smallStyle, palette.MutedText);
        renderer.Text(_language.QuickSellActiveFilter, GetDropFilterLabelBounds(DropPreference.QuickSell),
            _smallStyle, palette.MutedText);
        _activeDropFilter.Draw(renderer, _smallCenterStyle, palette);
        _activeQuickSellFilter.Draw(renderer, _smallCenterStyle, palette);
    }

    private RectangleF GetDropPreferenceButtonBounds(RectangleF row, DropPreference preference)
    {
        const float gap = 6f;
        // Two buttons share the card width minus 7 margins on each side and a 6 gap. They sit 55
        // below the card top with the list header height of 22, ending at 77 inside the 82 card.
        var width = (row.Width - 7f * 2f - gap) / 2f;
        var column = _language.FlowDirection == UiFlowDirection.LeftToRight ? (int)preference : 1 - (int)preference;
        return new RectangleF(row.Left + 7f + column * (width + gap), row.Top + 55f, width, ListHeaderHeight);
    }

    private void DrawDropPreferenceButton(UiRasterizer renderer, RectangleF bounds, string text, DropPreferenceHit hit,
        bool enabled, InterfacePalette palette)
    {
        var hovered = enabled && _hoveredDropPreference == hit;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, false, hovered, false);
        renderer.Text(text, bounds, _smallCenterStyle, enabled ? palette.Text : palette.MutedText);
    }

    private void DrawSpawnRow(UiRasterizer renderer, RectangleF bounds, MonsterRespawnLocation spawn, KnowledgeGrade knowledge,
        InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 5f, palette.Panel);
        renderer.OutlineRounded(bounds, 5f, palette.FieldBorder, 1f);
        var world = GetMapName(spawn.MapId);
        renderer.Text(world, new RectangleF(bounds.Left + 12f, bounds.Top + 5f, bounds.Width - 24f, 23f), _labelStyle, palette.Text);
        // Counts and intervals are shown only at Master knowledge and when the server supplied
        // them; otherwise "??" is shown. Coordinates are always shown.
        var count = knowledge >= KnowledgeGrade.Master && spawn.Count is { } value ? value.ToString("N0") : "??";
        var interval = knowledge >= KnowledgeGrade.Master && spawn.IntervalMinutes is { } minutes ? $"{minutes:N0}m" : "??";
        renderer.Text($"{_language.MapLocation} ({spawn.X:N0}, {spawn.Y:N0})  •  {_language.ItemAmountLabel} {count}  •  {_language.MapDuration} {interval}",
            new RectangleF(bounds.Left + 12f, bounds.Top + ControlHeight, bounds.Width - 24f, 19f), _smallStyle, palette.MutedText);
    }

    private void DrawMetric(UiRasterizer renderer, RectangleF bounds, string label, string value, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 5f, palette.Panel);
        renderer.OutlineRounded(bounds, 5f, palette.FieldBorder, 1f);
        renderer.Text(label, new RectangleF(bounds.Left + 9f, bounds.Top + 5f, bounds.Width - 18f, 21f), _smallStyle, palette.MutedText);
        renderer.Text(value, new RectangleF(bounds.Left + 9f, bounds.Top + 25f, bounds.Width - 18f, bounds.Height - 29f), _valueStyle, palette.Text);
    }

    private void RebuildRows(bool resetScroll)
    {
        // The selection is captured as a monster id or as the unknown row before the list is
        // cleared, so it can be found again afterwards.
        var selectedMonsterId = SelectedRow?.MonsterId ?? 0;
        var unknownSelected = SelectedRow?.IsUnknown ?? false;
        var search = _searchEditor.Text.Trim();
        var profile = _profileFilter.Selected;
        var knowledge = _knowledgeFilter.Selected;
        var type = _typeFilter.Selected;
        var mode = _searchTabs.Selected;
        // Knowledge-exempt monsters and other profiles are dropped first. This pre-filtered set
        // feeds both the visible rows and the unknown count.
        var known = _knowledge.Entries
            .Where(entry => !entry.Definition.KnowledgeExempt)
            .Where(entry => profile switch
            {
                BestiaryProfileFilter.Mir2 => entry.Definition.Profile == MirProfile.Mir2,
                BestiaryProfileFilter.Mir3 => entry.Definition.Profile == MirProfile.Mir3,
                BestiaryProfileFilter.All => true,
                _ => throw new ArgumentOutOfRangeException()
            })
            .ToArray();
        _rows.Clear();
        var comparer = StringComparer.Create(CultureInfo.GetCultureInfo(_language.Locale), true);
        // Only monsters above grade None become rows. They are sorted case-insensitively by name
        // in the interface locale, with the id breaking ties between equal names.
        foreach (var entry in known
                     .Where(entry => entry.Knowledge > KnowledgeGrade.None)
                     .Where(entry => MatchesKnowledgeFilter(entry.Knowledge, knowledge))
                     .Where(entry => MatchesTypeFilter(entry.Definition.Basic!.Value.Flags, type))
                     .Where(entry => HasSearchCapability(entry.Definition, mode))
                     .Where(entry => search.Length == 0 || MatchesSearch(entry.Definition, mode, search))
                     .OrderBy(entry => entry.Definition.Basic!.Value.Name, comparer)
                     .ThenBy(entry => entry.Definition.Id))
        {
            _rows.Add(new BestiaryRow(entry.Definition, entry.Bestiary!.Value));
        }

        // The unknown row counts grade-None monsters of the chosen profile. It appears only in
        // Monster mode with both filters on All and a search that matches its own localized label.
        var unknown = known.Count(entry => entry.Knowledge == KnowledgeGrade.None);
        var unknownName = _language.BestiaryUnknownMonsters(unknown);
        if (unknown > 0 && mode == BestiarySearchMode.Monster && knowledge == BestiaryKnowledgeFilter.All &&
            type == BestiaryTypeFilter.All && (search.Length == 0 || MatchesSearch(unknownName, search)))
        {
            _rows.Add(new BestiaryRow(null, null, unknown));
        }

        // Restores the selection by monster id, or to the unknown row. If neither is found, the
        // first row is selected, so a non-empty list always has a selection.
        _selectedIndex = selectedMonsterId > 0
            ? _rows.FindIndex(row => row.MonsterId == selectedMonsterId)
            : unknownSelected ? _rows.FindIndex(row => row.IsUnknown) : -1;
        if (_selectedIndex < 0 && _rows.Count > 0) _selectedIndex = 0;
        // True when the previously selected row survived the rebuild. The detail scroll is then
        // kept unless the caller asked for a full reset.
        var preserveDetail = _selectedIndex >= 0 &&
                             ((selectedMonsterId > 0 && _rows[_selectedIndex].MonsterId == selectedMonsterId) ||
                              (unknownSelected && _rows[_selectedIndex].IsUnknown));
        if (resetScroll) _scrollOffset = 0;
        if (resetScroll || !preserveDetail) _detailScroll = 0;
        _hoveredIndex = -1;
        _hoveredDropId = null;
        _hoveredDropPreference = null;
        ClampScrollOffsets();
        // The auto-target combo follows the selection, which may have moved to a different
        // monster.
        SyncAutoTargetMode();
    }

    /// <summary>
    /// Drop mode matches any known item name and Map mode any respawn map name, so a monster is
    /// listed when any one of them contains the search text.
    /// </summary>
    private bool MatchesSearch(SubscribedMonsterDefinition definition, BestiarySearchMode mode, string search)
        => mode switch
        {
            BestiarySearchMode.Monster => MatchesSearch(definition.Basic!.Value.Name, search),
            BestiarySearchMode.Drop => GetDrops(definition).Any(drop => MatchesSearch(drop.Item.Name, search)),
            BestiarySearchMode.Map => GetRespawns(definition).Any(spawn => MatchesSearch(GetMapName(spawn.MapId), search)),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    /// <summary>
    /// Excludes monsters with no drop or respawn data from Drop and Map modes even when the search
    /// is empty, so those modes list only monsters with that data.
    /// </summary>
    private static bool HasSearchCapability(SubscribedMonsterDefinition definition, BestiarySearchMode mode)
        => mode switch
        {
            BestiarySearchMode.Monster => true,
            BestiarySearchMode.Drop => definition.Drops is not null,
            BestiarySearchMode.Map => definition.RespawnLocations is not null,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    /// <summary>
    /// Each grade filter matches exactly one grade, not that grade or higher.
    /// </summary>
    private static bool MatchesKnowledgeFilter(KnowledgeGrade grade, BestiaryKnowledgeFilter filter)
        => filter switch
        {
            BestiaryKnowledgeFilter.All => true,
            BestiaryKnowledgeFilter.Basic => grade == KnowledgeGrade.Basic,
            BestiaryKnowledgeFilter.Advanced => grade == KnowledgeGrade.Advanced,
            BestiaryKnowledgeFilter.Expert => grade == KnowledgeGrade.Expert,
            BestiaryKnowledgeFilter.Master => grade == KnowledgeGrade.Master,
            _ => throw new ArgumentOutOfRangeException(nameof(filter))
        };

    /// <summary>
    /// A monster is Ordinary when it lacks the Boss flag; other trait flags do not affect this
    /// filter.
    /// </summary>
    private static bool MatchesTypeFilter(MonsterFlags flags, BestiaryTypeFilter filter)
        => filter switch
        {
            BestiaryTypeFilter.All => true,
            BestiaryTypeFilter.Ordinary => !flags.HasFlag(MonsterFlags.Boss),
            BestiaryTypeFilter.Boss => flags.HasFlag(MonsterFlags.Boss),
            _ => throw new ArgumentOutOfRangeException(nameof(filter))
        };

    private BestiaryDrop[] GetDrops(SubscribedMonsterDefinition definition)
    {
        // Drops whose item has no known definition are left out. The rest are ordered by category
        // rank, then by localized name, then by drop id; a null drop list yields an empty array.
        return definition.Drops?
            .Select(drop => _inventory.TryGetDefinition(drop.ItemId, out var item) ? new BestiaryDrop(drop, item) : (BestiaryDrop?)null)
            .Where(drop => drop is not null)
            .Select(drop => drop!.Value)
            .OrderBy(drop => GetDropCategoryRank(drop.Item))
            .ThenBy(drop => drop.Item.Name, StringComparer.Create(CultureInfo.GetCultureInfo(_language.Locale), true))
            .ThenBy(drop => drop.Knowledge.DropId)
            .ToArray() ?? [];
    }

    /// <summary>
    /// Gold ranks first. Equipment follows in the listed order, and any unlisted type goes
    /// last.
    /// </summary>
    private static int GetDropCategoryRank(ItemDefinition item)
    {
        // Gold is checked before the type switch, so a Gold sub-type ranks first whatever its item
        // type.
        if (item.SubType == ItemSubType.Gold) return 0;
        // Trinket and Poison share rank 4, so between them only the name and drop id decide the
        // order.
        return item.Type switch
        {
            ItemType.MaleArmour => 1,
            ItemType.Weapon => 2,
            ItemType.FemaleArmour => 3,
            ItemType.Trinket or ItemType.Poison => 4,
            ItemType.Helmet => 5,
            ItemType.Necklace => 6,
            ItemType.Bracelet => 7,
            ItemType.Ring => 8,
            ItemType.Boots => 9,
            ItemType.Belt => 10,
            ItemType.Light => 11,
            ItemType.Book => 12,
            ItemType.Amulet => 13,
            ItemType.Stone => 14,
            ItemType.Shield => 15,
            ItemType.HorseArmour => 16,
            ItemType.Emblem => 17,
            _ => 18
        };
    }

    /// <summary>
    /// Spawns are sorted by localized map name and then by X, Y and respawn id, giving a stable
    /// order for scrolling.
    /// </summary>
    private MonsterRespawnLocation[] GetRespawns(SubscribedMonsterDefinition definition) =>
        definition.RespawnLocations?.OrderBy(spawn => GetMapName(spawn.MapId), StringComparer.Create(CultureInfo.GetCultureInfo(_language.Locale), true))
            .ThenBy(spawn => spawn.X)
            .ThenBy(spawn => spawn.Y)
            .ThenBy(spawn => spawn.RespawnId)
            .ToArray() ?? [];

    /// <summary>
    /// Maps absent from world knowledge show a localized placeholder built from the map id.
    /// </summary>
    private string GetMapName(long mapId) =>
        _world.TryGetHistory(mapId, out var history) ? history.Name : _language.BestiaryUnknownArea(mapId);

    /// <summary>
    /// Five metrics: three min–max ranges labelled with the minimum stat's name, then the maximum
    /// AC and AMC values.
    /// </summary>
    private DetailMetric[] BuildStatsMetrics(MonsterBasicDefinition basic) =>
    [
        CreateRangeMetric(basic.Stats, StatType.MinDC, StatType.MaxDC),
        CreateRangeMetric(basic.Stats, StatType.MinMC, StatType.MaxMC),
        CreateRangeMetric(basic.Stats, StatType.MinSC, StatType.MaxSC),
        new DetailMetric(_language.StatName(StatType.MaxAC), basic.Stats[StatType.MaxAC].ToString("N0")),
        new DetailMetric(_language.StatName(StatType.MaxAMC), basic.Stats[StatType.MaxAMC].ToString("N0"))
    ];

    private DetailMetric CreateRangeMetric(Stats stats, StatType minimum, StatType maximum) =>
        new(_language.StatName(minimum), $"{stats[minimum]:N0}–{stats[maximum]:N0}");

    /// <summary>
    /// Mirrors the row counts each detail tab draws, so the scroll limit matches what is drawn. It
    /// returns 0 for the Overview tab, for the unknown row and for any tab still locked by
    /// knowledge.
    /// </summary>
    private int GetDetailMaximumScroll()
    {
        var row = SelectedRow;
        if (row is null || row.IsUnknown || _detailTabs.Selected == BestiaryDetailTab.Overview) return 0;
        var content = Inset(_detailContentBounds, PanelInset);
        var list = _detailTabs.Selected == BestiaryDetailTab.Drops
            ? GetDropListBounds()
            : new RectangleF(content.Left, content.Top + 31f, content.Width, content.Height - 31f);
        var pitch = _detailTabs.Selected == BestiaryDetailTab.Drops ? DropRowHeight + DetailRowGap : 65f;
        // (n + 1) / 2 is the two-column row count. For example, 7 drops need 4 rows, and a list
        // showing 3 rows allows a maximum scroll of 1.
        var rows = _detailTabs.Selected switch
        {
            BestiaryDetailTab.Stats when row.Statistics!.Value.Knowledge >= KnowledgeGrade.Basic =>
                (BuildStatsMetrics(row.Definition!.Value.Basic!.Value).Length + 1) / 2,
            BestiaryDetailTab.Drops when row.Statistics!.Value.Knowledge >= KnowledgeGrade.Advanced =>
                (GetDrops(row.Definition!.Value).Length + 1) / 2,
            BestiaryDetailTab.Spawns when row.Statistics!.Value.Knowledge >= KnowledgeGrade.Expert =>
                GetRespawns(row.Definition!.Value).Length,
            _ => 0
        };
        return Math.Max(0, rows - VisibleRows(list, pitch));
    }

    private BestiaryRow? SelectedRow => _selectedIndex >= 0 && _selectedIndex < _rows.Count ? _rows[_selectedIndex] : null;

    private int GetListRowIndex(PointF point) => GetRowIndex(point, _listBounds, _scrollOffset, _rows.Count, RowHeight);

    private void ClampScrollOffsets()
    {
        // Both offsets are clamped to their current maximums, which can shrink after a rebuild, a
        // tab change or a resize.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, _rows.Count - VisibleRows(_listBounds, RowHeight)));
        _detailScroll = Math.Clamp(_detailScroll, 0, GetDetailMaximumScroll());
    }

    private bool HandleItemFilterSelectorClick(UiComboBox<long> selector, DropPreference preference, PointF point)
    {
        if (_detailTabs.Selected != BestiaryDetailTab.Drops || !HasItemFilterState || !selector.Contains(point))
            return false;
        // Click reporting true queues a select request for the chosen filter id. Editing buttons
        // then stay disabled until an Apply reports that id as active.
        if (selector.Click(point))
        {
            if (preference == DropPreference.DropFilter)
                _pendingDropFilterSelect = new DropFilterSelectMessage(selector.Selected);
            else
                _pendingQuickSellSelect = new QuickSellFilterSelectMessage(selector.Selected);
            _hoveredDropPreference = null;
        }

        // Opening one selector closes every other dropdown, so only one list is ever open.
        if (selector.IsExpanded)
        {
            _profileFilter.Collapse();
            _knowledgeFilter.Collapse();
            _typeFilter.Collapse();
            if (selector != _activeDropFilter) _activeDropFilter.Collapse();
            if (selector != _activeQuickSellFilter) _activeQuickSellFilter.Collapse();
            _autoTargetMode.Collapse();
        }

        return true;
    }

    private bool HandleDropPreferenceClick(PointF point)
    {
        var hit = GetDropPreferenceHit(point);
        if (hit is not { } preferenceHit) return false;
        // The local dictionary is updated before the message is queued, so the button shows the
        // new value at once. The change goes to the server-active filter id.
        var item = _inventory.GetDefinition(preferenceHit.ItemId);
        if (preferenceHit.Preference == DropPreference.DropFilter)
        {
            // The next value comes from the shared loot rules for the item's type, so a click
            // cycles through the values allowed for that type.
            var rule = LootPreferenceRules.NextDropFilterRule(item.Type, GetDropRule(item.Id));
            SetLocalDropRule(item.Id, rule);
            _pendingDropFilterChange = new DropFilterChangeMessage(_activeDropFilterId, item.Id, rule);
        }
        else
        {
            var mode = LootPreferenceRules.NextQuickSellMode(item.Type, GetQuickSellMode(item.Id));
            SetLocalQuickSellMode(item.Id, mode);
            _pendingQuickSellChange = new QuickSellFilterChangeMessage(_activeQuickSellFilterId, item.Id, mode);
        }

        UiButtonFeedback.Play();
        _cache.Invalidate();
        return true;
    }

    private DropPreferenceHit? GetDropPreferenceHit(PointF point)
    {
        // Hit-testing follows the same conditions under which the buttons are drawn, so clicks
        // never reach invisible or covered buttons.
        if (!HasItemFilterState || _detailTabs.Selected != BestiaryDetailTab.Drops ||
            _activeDropFilter.IsExpanded || _activeQuickSellFilter.IsExpanded ||
            SelectedRow is not { IsUnknown: false, Statistics: { } stats } selected ||
            stats.Knowledge < KnowledgeGrade.Advanced)
            return null;
        var list = GetDropListBounds();
        if (!list.Contains(point)) return null;
        var drops = GetDrops(selected.Definition!.Value);
        const int columns = 2;
        var displayRow = (int)((point.Y - list.Top) / (DropRowHeight + DetailRowGap));
        var row = _detailScroll + displayRow;
        for (var logicalColumn = 0; logicalColumn < columns; logicalColumn++)
        {
            var index = row * columns + logicalColumn;
            if (index >= drops.Length) break;
            var drop = drops[index];
            // Gold cards have no buttons, so they are skipped and a click there falls through.
            if (drop.Item.SubType == ItemSubType.Gold) continue;
            var bounds = GetDropCardBounds(list, displayRow, logicalColumn);
            if (CanEditPreference(DropPreference.DropFilter) && GetDropPreferenceButtonBounds(bounds, DropPreference.DropFilter).Contains(point))
                return new DropPreferenceHit(drop.Item.Id, DropPreference.DropFilter);
            if (CanEditPreference(DropPreference.QuickSell) && GetDropPreferenceButtonBounds(bounds, DropPreference.QuickSell).Contains(point))
                return new DropPreferenceHit(drop.Item.Id, DropPreference.QuickSell);
        }
        return null;
    }

    /// <summary>
    /// A preference can be edited only while its selector shows the filter the server reports as
    /// active.
    /// </summary>
    private bool CanEditPreference(DropPreference preference) => preference switch
    {
        DropPreference.DropFilter => _activeDropFilter.Selected == _activeDropFilterId,
        DropPreference.QuickSell => _activeQuickSellFilter.Selected == _activeQuickSellFilterId,
        _ => throw new ArgumentOutOfRangeException(nameof(preference))
    };

    private DropFilterRule GetDropRule(long itemId) => _dropRules.GetValueOrDefault(itemId);
    private QuickSellMode GetQuickSellMode(long itemId) => _quickSellModes.GetValueOrDefault(itemId);

    /// <summary>
    /// AcceptAll removes the entry instead of storing it, keeping the dictionary in the same form
    /// Apply builds.
    /// </summary>
    private void SetLocalDropRule(long itemId, DropFilterRule rule)
    {
        if (rule == DropFilterRule.AcceptAll) _dropRules.Remove(itemId);
        else _dropRules[itemId] = rule;
    }

    private void SetLocalQuickSellMode(long itemId, QuickSellMode mode)
    {
        if (mode == QuickSellMode.Never) _quickSellModes.Remove(itemId);
        else _quickSellModes[itemId] = mode;
    }

    private void UpdateItemFilterOptions()
    {
        // Returns early without filter state, so the combos keep their placeholder options until
        // both lists arrive.
        if (!HasItemFilterState) return;
        // Default filters show the localized default name instead of their stored name.
        _activeDropFilter.SetOptions(_dropFilters.Select(filter => new UiComboOption<long>(filter.Id,
            filter.IsDefault ? _language.DropFilterDefault : filter.Name)).ToArray());
        _activeDropFilter.SetSelected(_activeDropFilterId);
        _activeQuickSellFilter.SetOptions(_quickSellFilters.Select(filter => new UiComboOption<long>(filter.Id,
            filter.IsDefault ? _language.DropFilterDefault : filter.Name)).ToArray());
        _activeQuickSellFilter.SetSelected(_activeQuickSellFilterId);
    }

    /// <summary>
    /// Only the three known rules have text; any other value throws.
    /// </summary>
    private string DropRuleText(DropFilterRule rule) => rule switch
    {
        DropFilterRule.AcceptAll => _language.DropFilterAcceptAll,
        DropFilterRule.SpecialOnly => _language.DropFilterSpecialOnly,
        DropFilterRule.Reject => _language.DropFilterReject,
        _ => throw new ArgumentOutOfRangeException(nameof(rule))
    };

    private string QuickSellText(QuickSellMode mode) => mode switch
    {
        QuickSellMode.Never => _language.QuickSellNever,
        QuickSellMode.NormalOnly => _language.QuickSellNormalOnly,
        QuickSellMode.Always => _language.QuickSellAlways,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Click is used here only to open, close or choose; RebuildRows in the caller picks up the
    /// choice. An expanded list closes every other dropdown.
    /// </summary>
    private bool HandleComboClick<TValue>(UiComboBox<TValue> combo, PointF point)
    {
        if (!combo.Contains(point)) return false;
        combo.Click(point);
        if (combo.IsExpanded)
        {
            if (!ReferenceEquals(combo, _profileFilter)) _profileFilter.Collapse();
            if (!ReferenceEquals(combo, _knowledgeFilter)) _knowledgeFilter.Collapse();
            if (!ReferenceEquals(combo, _typeFilter)) _typeFilter.Collapse();
            _activeDropFilter.Collapse();
            _activeQuickSellFilter.Collapse();
            _autoTargetMode.Collapse();
        }

        return true;
    }

    private bool HandleAutoTargetModeClick(PointF point)
    {
        var row = SelectedRow;
        if (row is null || row.IsUnknown || !_autoTargetMode.Contains(point))
        {
            return false;
        }

        // Click reports whether the selection changed. A change queues a preference message for
        // the selected monster and plays button feedback.
        var changed = _autoTargetMode.Click(point);
        if (_autoTargetMode.IsExpanded)
        {
            _profileFilter.Collapse();
            _knowledgeFilter.Collapse();
            _typeFilter.Collapse();
            _activeDropFilter.Collapse();
            _activeQuickSellFilter.Collapse();
        }

        if (changed)
        {
            _pendingMonsterTargetPreference =
                new MonsterTargetPreferenceChangeMessage(row.MonsterId, _autoTargetMode.Selected);
            UiButtonFeedback.Play();
        }

        return true;
    }

    private void SyncAutoTargetMode()
    {
        // With no selection or the unknown row, the combo shows Normal.
        var mode = SelectedRow is { IsUnknown: false } selectedRow
            ? _getAutoTargetMode(selectedRow.MonsterId)
            : MonsterAutoTargetMode.Normal;
        // Sets the combo without queuing a message, so following the selection never sends a
        // preference change.
        _autoTargetMode.SetSelected(mode);
    }

    /// <summary>
    /// Closes all six dropdowns; it runs on clicks that hit no combo and when the window closes.
    /// </summary>
    private void CollapseFilters()
    {
        _profileFilter.Collapse();
        _knowledgeFilter.Collapse();
        _typeFilter.Collapse();
        _activeDropFilter.Collapse();
        _activeQuickSellFilter.Collapse();
        _autoTargetMode.Collapse();
    }

    private string FormatTraits(MonsterFlags flags)
    {
        var traits = new List<string>();
        if (flags.HasFlag(MonsterFlags.Boss)) traits.Add(_language.BestiaryBoss);
        if (flags.HasFlag(MonsterFlags.Undead)) traits.Add(_language.BestiaryUndead);
        if (flags.HasFlag(MonsterFlags.CannotPush)) traits.Add(_language.BestiaryCannotPush);
        if (flags.HasFlag(MonsterFlags.CanTame)) traits.Add(_language.BestiaryCanTame);
        if (flags.HasFlag(MonsterFlags.CannotStun)) traits.Add(_language.BestiaryCannotStun);
        // Traits are joined in a fixed order. A monster with none of the five flags is labelled
        // ordinary.
        return traits.Count == 0 ? _language.BestiaryOrdinary : string.Join(" • ", traits);
    }

    /// <summary>
    /// The match is a substring test in the interface locale that ignores case and non-spacing
    /// marks, so accented and unaccented letters match each other.
    /// </summary>
    private bool MatchesSearch(string value, string search) => CultureInfo.GetCultureInfo(_language.Locale)
        .CompareInfo.IndexOf(value, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>
    /// Returns at least 1 even for very short areas, so scroll limits and paging never divide by,
    /// or page by, zero rows.
    /// </summary>
    private static int VisibleRows(RectangleF bounds, float pitch) => Math.Max(1, (int)(bounds.Height / pitch));

    /// <summary>
    /// Converts a point to a row index. With top 200, pitch 54, y 320 and scroll 3, the display row
    /// is 2 and the result is 5; it is -1 outside the bounds or past the last row.
    /// </summary>
    private static int GetRowIndex(PointF point, RectangleF bounds, int scroll, int count, float pitch)
    {
        if (!bounds.Contains(point)) return -1;
        var display = (int)((point.Y - bounds.Top) / pitch);
        var actual = scroll + display;
        return actual < count ? actual : -1;
    }

    /// <summary>
    /// Each row is inset 2 on top and left and narrowed by 6, leaving room for the 3-wide scroll
    /// bar at the right edge.
    /// </summary>
    private static RectangleF RowBounds(RectangleF bounds, int display, float pitch) =>
        new(bounds.Left + 2f, bounds.Top + display * pitch + 2f, bounds.Width - 6f, pitch - 4f);

    private static void DrawScrollBar(UiRasterizer renderer, RectangleF bounds, int scroll, int count, float pitch,
        InterfacePalette palette)
    {
        var visible = VisibleRows(bounds, pitch);
        // No scroll bar is drawn when everything fits; this also keeps range above zero in the
        // thumb calculation.
        if (count <= visible) return;
        var track = new RectangleF(bounds.Right - 4f, bounds.Top + 3f, 3f, bounds.Height - 6f);
        renderer.FillRounded(track, 1.5f, palette.FieldBorder);
        // The thumb is proportional to the visible share but at least 24 tall. With a 294 track, 5
        // visible of 20, the thumb is 73.5; at scroll 3 of a range of 15, its top is 44.1 down the
        // track.
        var thumbHeight = Math.Max(24f, track.Height * visible / count);
        var range = count - visible;
        var thumbTop = track.Top + (track.Height - thumbHeight) * scroll / range;
        renderer.FillRounded(new RectangleF(track.Left, thumbTop, track.Width, thumbHeight), 1.5f, palette.ButtonBorder);
    }

    private void DrawBadge(UiRasterizer renderer, RectangleF bounds, string text, Color4 colour, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, bounds.Height / 2f, WithAlpha(colour, .22f));
        renderer.OutlineRounded(bounds, bounds.Height / 2f, colour, 1f);
        renderer.Text(text, bounds, _smallCenterStyle, colour);
    }

    private static RectangleF Inset(RectangleF bounds, float inset) =>
        new(bounds.Left + inset, bounds.Top + inset, bounds.Width - inset * 2f, bounds.Height - inset * 2f);

    /// <summary>
    /// Each grade has a fixed colour; None and any other value fall back to the palette's muted
    /// text colour.
    /// </summary>
    private static Color4 GetGradeColour(KnowledgeGrade grade, InterfacePalette palette) => grade switch
    {
        KnowledgeGrade.Basic => new Color4(.31f, .73f, .43f, 1f),
        KnowledgeGrade.Advanced => new Color4(.32f, .61f, .86f, 1f),
        KnowledgeGrade.Expert => new Color4(.88f, .68f, .27f, 1f),
        KnowledgeGrade.Master => new Color4(.67f, .44f, .88f, 1f),
        _ => palette.MutedText
    };

    private static Color4 WithAlpha(Color4 colour, float alpha) => new(colour.R, colour.G, colour.B, alpha);

    private static UiComboOption<BestiaryKnowledgeFilter>[] CreateKnowledgeOptions(InterfaceLanguage language) =>
    [
        new UiComboOption<BestiaryKnowledgeFilter>(BestiaryKnowledgeFilter.All, language.BestiaryAllGrades),
        new UiComboOption<BestiaryKnowledgeFilter>(BestiaryKnowledgeFilter.Basic, language.BestiaryKnowledgeGrade(KnowledgeGrade.Basic)),
        new UiComboOption<BestiaryKnowledgeFilter>(BestiaryKnowledgeFilter.Advanced, language.BestiaryKnowledgeGrade(KnowledgeGrade.Advanced)),
        new UiComboOption<BestiaryKnowledgeFilter>(BestiaryKnowledgeFilter.Expert, language.BestiaryKnowledgeGrade(KnowledgeGrade.Expert)),
        new UiComboOption<BestiaryKnowledgeFilter>(BestiaryKnowledgeFilter.Master, language.BestiaryKnowledgeGrade(KnowledgeGrade.Master))
    ];

    private static UiComboOption<BestiaryTypeFilter>[] CreateTypeOptions(InterfaceLanguage language) =>
    [
        new UiComboOption<BestiaryTypeFilter>(BestiaryTypeFilter.All, language.BestiaryAllTypes),
        new UiComboOption<BestiaryTypeFilter>(BestiaryTypeFilter.Ordinary, language.BestiaryOrdinaryMonsters),
        new UiComboOption<BestiaryTypeFilter>(BestiaryTypeFilter.Boss, language.BestiaryBosses)
    ];

    private static UiComboOption<MonsterAutoTargetMode>[] CreateAutoTargetModeOptions(InterfaceLanguage language) =>
    [
        new UiComboOption<MonsterAutoTargetMode>(
            MonsterAutoTargetMode.Normal,
            $"{language.BestiaryAutoTarget}: {language.BestiaryAutoTargetMode(MonsterAutoTargetMode.Normal)}"),
        new UiComboOption<MonsterAutoTargetMode>(
            MonsterAutoTargetMode.Avoid,
            $"{language.BestiaryAutoTarget}: {language.BestiaryAutoTargetMode(MonsterAutoTargetMode.Avoid)}"),
        new UiComboOption<MonsterAutoTargetMode>(
            MonsterAutoTargetMode.Ignore,
            $"{language.BestiaryAutoTarget}: {language.BestiaryAutoTargetMode(MonsterAutoTargetMode.Ignore)}")
    ];

    /// <summary>
    /// The tuple order must match the deconstruction in the constructor and in SetLanguage, because
    /// all eight elements share one type and a swap would compile silently.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Heading, UiTextStyle Label, UiTextStyle Small, UiTextStyle SmallCenter, UiTextStyle TabText, UiTextStyle Value, UiTextStyle CloseText) CreateStyles(
        UiRasterizer renderer, InterfaceLanguage language) =>
        (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 15f, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12f, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 10.5f, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 10.5f, TextAlignment.Center, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 13f, TextAlignment.Center, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 17f, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 17f, TextAlignment.Center, language.ReadingDirection));

    /// <summary>
    /// A null Definition marks the unknown-monsters row, and its MonsterId is then 0. RebuildRows
    /// treats 0 as meaning no monster was selected.
    /// </summary>
    private sealed record BestiaryRow(SubscribedMonsterDefinition? Definition, AccountBestiary? Statistics, int UnknownCount = 0)
    {
        public bool IsUnknown => Definition is null;
        public long MonsterId => Definition?.Id ?? 0;
    }

    private readonly record struct DetailMetric(string Label, string Value);
    private readonly record struct BestiaryDrop(MonsterDropKnowledge Knowledge, ItemDefinition Item);

    /// <summary>
    /// The values double as column indexes in GetDropFilterGroupBounds and
    /// GetDropPreferenceButtonBounds.
    /// </summary>
    private enum DropPreference
    {
        DropFilter,
        QuickSell
    }

    /// <summary>
    /// Value equality lets OnPointerMove and DrawDropPreferenceButton compare hits directly.
    /// </summary>
    private readonly record struct DropPreferenceHit(long ItemId, DropPreference Preference);
}
