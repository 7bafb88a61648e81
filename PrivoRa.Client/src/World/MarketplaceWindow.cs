/*
 * Runs a four-tab marketplace overlay (Browse, Sell, Listings, History) that renders server
 * snapshots and turns clicks into outgoing request messages. The Apply overloads store account,
 * search and history snapshots. Search and history replies are kept only when their id matches the
 * latest request counter, so a reply that arrives after a newer request is dropped. Each user
 * action fills a single pending slot that the caller drains through TakeOpenRequest and the
 * Take*Request methods. Drawing uses a cached background layer and a cached foreground layer with
 * item icons drawn between them, and one selection key whose meaning changes with the active tab.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.World;

/// <summary>
/// Marketplace overlay for presenting real item instances and marketplace listings.
/// Server-authored snapshots drive all state; this control only records user intent.
/// </summary>
internal sealed class MarketplaceWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// The constructor passes these two values to the base for each of its size arguments. Many
    /// layout helpers below use absolute pixel offsets that assume this 860 by 560 size: the Clear
    /// button, for example, ends at 748 + 100 = 848, which is exactly WindowWidth minus Inset.
    /// </summary>
    private const float WindowWidth = 860f;
    private const float WindowHeight = 560f;
    private const float Inset = 12f;
    private const float PanelInset = 10f;
    private const float PanelGap = 10f;
    private const float TabTop = 42f;
    private const float InputHeight = 30f;
    private const float FilterTop = 78f;
    /// <summary>
    /// The second filter row sits one input height plus a 6-pixel gap below the first: 78 + 30 + 6
    /// = 114. Browse content then starts at 114 + 30 + 6 = 150. The other tabs have no filter rows
    /// and start at 42 + 42 = 84.
    /// </summary>
    private const float FilterSecondTop = FilterTop + InputHeight + 6f;
    private const float BrowseContentTop = FilterSecondTop + InputHeight + 6f;
    private const float StandardContentTop = TabTop + 42f;
    /// <summary>
    /// Height reserved under the list panel for the page summary, the Previous and Next buttons (at
    /// Bottom - 64) and the status line (at Bottom - 30).
    /// </summary>
    private const float FooterHeight = 72f;
    private const float ListPanelWidth = 560f;
    private const float ListHeaderHeight = 28f;
    private const float ListRowHeight = 40f;
    private const float ListRowGap = 4f;
    /// <summary>
    /// Seven rows of 40 pixels, each followed by a 4-pixel gap, take 7 × 44 = 308 pixels under the
    /// header. The scroll bar area in GetListScrollGridBounds is 304 high, which is those rows
    /// without the last gap.
    /// </summary>
    private const int ListVisibleRows = 7;
    private const int GridColumns = 8;
    private const int GridVisibleRows = 6;
    private const float ActionHeight = 30f;
    /// <summary>
    /// Used only on the client to derive the page count and whether a Next page exists from the
    /// server's total. For example, page 0 with 45 listings allows Next because (0 + 1) × 20 &lt;
    /// 45.
    /// </summary>
    private const int PageSize = 20;

    private readonly UiRasterizer _renderer;
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// Holds the rasterized panels, rows and buttons. _foregroundCache holds text, tabs, inputs and
    /// drop-downs. Invalidate clears both, and the item-icon textures are drawn between the two
    /// layers each frame.
    /// </summary>
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly ItemGrid _grid;
    /// <summary>
    /// Its Offset is the absolute index of the first visible list row. Every row loop computes a
    /// slot as Offset + visibleIndex and stops once the slot reaches the current entry count.
    /// </summary>
    private readonly ItemGridScrollBar _listScrollBar = new(ListVisibleRows);
    private readonly TextEditor _itemSearchEditor = new();
    private readonly TextEditor _sellerSearchEditor = new();
    private readonly TextEditor _quantityEditor = new();
    private readonly TextEditor _priceEditor = new();
    private readonly UiTextBox _itemSearchInput;
    private readonly UiTextBox _sellerSearchInput;
    private readonly UiTextBox _quantityInput;
    private readonly UiTextBox _priceInput;
    private readonly UiTabControl<Tab> _tabs;
    private readonly UiTabControl<SellSource> _sellSourceTabs;
    private readonly UiComboBox<MirProfile?> _profileFilter;
    private readonly UiComboBox<ItemType?> _typeFilter;
    private readonly UiComboBox<ItemRarity?> _rarityFilter;
    private readonly UiComboBox<bool> _usabilityFilter;
    private readonly UiComboBox<MarketplaceSortOrder> _sortFilter;
    /// <summary>
    /// These text styles are created together by CreateStyles and disposed together by
    /// DisposeStyles. SetLanguage replaces all six at once.
    /// </summary>
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _tabStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _countStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// An absolute entry index (scroll offset plus visible row), or -1 when no list row is hovered.
    /// It is only changed through SetHoveredListSlot, which invalidates the caches when the value
    /// changes.
    /// </summary>
    private int _hoveredListSlot = -1;
    /// <summary>
    /// The latest server snapshots. The account snapshot feeds the Listings tab and the sell
    /// policy. _search and _history are set to null when a new request is queued, so the list shows
    /// its loading text until the matching reply arrives.
    /// </summary>
    private MarketplaceAccountStateMessage? _account;
    private MarketplaceSearchResultMessage? _search;
    private MarketplaceHistoryResultMessage? _history;
    /// <summary>
    /// Text shown on the status line at the bottom of the window. It is cleared by matching search
    /// or history replies and by tab changes, and set by requests and mutation results.
    /// </summary>
    private string _status = string.Empty;
    private Tab _tab = Tab.Browse;
    /// <summary>
    /// A listing id on Browse and Listings, an activity id on History, and an item id on Sell. Zero
    /// means nothing is selected, and every tab or page change resets it to zero.
    /// </summary>
    private long _selectedKey;
    private bool _canUseSafeZoneServices;
    /// <summary>
    /// The request counters are incremented before each new request is built. A reply is applied
    /// only when its id equals the current value.
    /// </summary>
    private int _searchId;
    private int _historyRequestId;
    /// <summary>
    /// Zero-based page numbers. They are displayed as page + 1.
    /// </summary>
    private int _searchPage;
    private int _historyPage;
    /// <summary>
    /// Set when a request is queued and cleared only by the matching reply. GetEmptyText uses them
    /// to choose between loading text and no-results text.
    /// </summary>
    private bool _searchLoading;
    private bool _historyLoading;
    /// <summary>
    /// Each pending slot holds at most one message. A second action before the caller takes the
    /// first one overwrites it.
    /// </summary>
    private bool _pendingOpen;
    private MarketplaceSearchRequestMessage? _pendingSearch;
    private MarketplaceCreateListingMessage? _pendingCreate;
    private MarketplaceBuyMessage? _pendingBuy;
    private MarketplaceCancelListingMessage? _pendingCancel;
    private MarketplaceHistoryRequestMessage? _pendingHistory;

    /// <summary>
    /// The styles are assigned before the text boxes are built, because CreateTextBox reads
    /// _bodyStyle. The sell-source tabs exist before the grid, whose delegates call
    /// EligibleSellItems and read them.
    /// </summary>
    public MarketplaceWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        UiTextInputScope textInput)
        : base(WindowWidth, WindowHeight, 34f, WindowWidth, WindowHeight, WindowWidth, WindowHeight)
    {
        _renderer = renderer;
        _language = language;
        _inventory = inventory;
        _textures = textures;
        // The tab labels come from MarketplaceTabName by index 0 to 3, in the same order as the
        // Tab enum. SetLanguage repeats this mapping.
        _tabs = new UiTabControl<Tab>(WindowWidth - Inset * 2f, 4f,
            new UiTab<Tab>(Tab.Browse, language.MarketplaceTabName(0)),
            new UiTab<Tab>(Tab.Sell, language.MarketplaceTabName(1)),
            new UiTab<Tab>(Tab.Listings, language.MarketplaceTabName(2)),
            new UiTab<Tab>(Tab.History, language.MarketplaceTabName(3)));
        _sellSourceTabs = new UiTabControl<SellSource>(SellSourceTabsWidth, 4f,
            new UiTab<SellSource>(SellSource.Inventory, language.InventoryLocation),
            new UiTab<SellSource>(SellSource.Storage, language.StorageTitle),
            new UiTab<SellSource>(SellSource.CompanionBag, language.CompanionBag));
        _profileFilter = new UiComboBox<MirProfile?>(100f, 30f, 30f, CreateProfileOptions(language));
        _typeFilter = new UiComboBox<ItemType?>(100f, 30f, 30f, 10, CreateTypeOptions(language));
        _rarityFilter = new UiComboBox<ItemRarity?>(100f, 30f, 30f, CreateRarityOptions(language));
        _usabilityFilter = new UiComboBox<bool>(100f, 30f, 30f, CreateUsabilityOptions(language));
        _sortFilter = new UiComboBox<MarketplaceSortOrder>(100f, 30f, 30f, CreateSortOptions(language));
        (_titleStyle, _tabStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle) = CreateStyles(renderer, language);
        // The grid pulls its data through delegates: the entry count, a slot-validity test, and
        // GetGridItem. A slot is valid only from 0 up to one less than the current count. The grid
        // also takes a callback that clears only the foreground cache, and it uses 40-pixel cells.
        _grid = new ItemGrid(
            GridColumns,
            GridVisibleRows,
            true,
            GetGridEntryCount,
            slot => slot >= 0 && slot < GetGridEntryCount(),
            GetGridItem,
            textures,
            _foregroundCache.Invalidate,
            cellSize: ListRowHeight);
        // Both editors start at "1", which matches the value ParseQuantity and the price parsing
        // fall back to.
        _quantityEditor.SetText("1");
        _priceEditor.SetText("1");
        // The maximum lengths passed here are 80 characters for the item search, 20 for the seller
        // name, and 10 each for quantity and price.
        _itemSearchInput = CreateTextBox(_itemSearchEditor, textInput, 80);
        _sellerSearchInput = CreateTextBox(_sellerSearchEditor, textInput, 20);
        _quantityInput = CreateTextBox(_quantityEditor, textInput, 10);
        _priceInput = CreateTextBox(_priceEditor, textInput, 10);
    }

    /// <summary>
    /// True when any of the four text boxes has focus. Draw uses this to redraw the foreground
    /// every frame while typing.
    /// </summary>
    public bool HasTextInputFocus => GetInputs().Any(input => input.IsFocused);

    /// <summary>
    /// An expanded filter drop-down also counts as an interaction, alongside whatever the base
    /// window tracks.
    /// </summary>
    public override bool IsInteracting => base.IsInteracting || _profileFilter.IsExpanded ||
        _typeFilter.IsExpanded || _rarityFilter.IsExpanded || _usabilityFilter.IsExpanded || _sortFilter.IsExpanded;

    /// <summary>
    /// The tooltip source depends on the tab. On Sell it is the grid's hovered item. On the list
    /// tabs it is the hovered row, and rows whose item definition is unknown give no tooltip.
    /// </summary>
    public ItemTooltipItem? HoveredItem
    {
        get
        {
            if (!IsOpen)
                return null;
            if (IsGridTab)
                return _grid.HoveredItem?.ToTooltipItem();
            return _hoveredListSlot < 0 ? null : GetListItem(_hoveredListSlot)?.ToTooltipItem();
        }
    }

    /// <summary>
    /// Sell is the only grid tab and the other three are list tabs, so every tab is exactly one of
    /// the two.
    /// </summary>
    private bool IsGridTab => _tab == Tab.Sell;
    private bool IsListTab => _tab is Tab.Browse or Tab.Listings or Tab.History;

    /// <summary>
    /// Each time the window opens, it raises the open request and queues a fresh page-0 search.
    /// QueueSearch clears any earlier results, so the first frame shows the searching text.
    /// </summary>
    public void ToggleAndRefresh()
    {
        if (IsOpen)
        {
            Close();
            return;
        }

        OpenWindow();
        _pendingOpen = true;
        QueueSearch(0);
        Invalidate();
    }

    /// <summary>
    /// Only changes what is enabled and displayed. The flag is checked again when a Sell action is
    /// actually performed.
    /// </summary>
    public void SetSafeZoneAccess(bool canUseSafeZoneServices)
    {
        _canUseSafeZoneServices = canUseSafeZoneServices;
        Invalidate();
    }

    /// <summary>
    /// Updates the account snapshot without touching _status. ReconcileSelection drops the
    /// selection if its key no longer exists in the current tab's entries, and the scroll bar is
    /// clamped to the new count.
    /// </summary>
    public void Apply(MarketplaceAccountStateMessage message)
    {
        _account = message;
        ReconcileSelection();
        _grid.Invalidate();
        _listScrollBar.Clamp(GetListEntryCount());
        Invalidate();
    }

    /// <summary>
    /// A reply whose SearchId is not the latest counter value belongs to a superseded request and
    /// is ignored. An accepted reply clears the selection, since its listings replace the page that
    /// was shown.
    /// </summary>
    public void Apply(MarketplaceSearchResultMessage message)
    {
        if (message.SearchId != _searchId)
            return;
        _search = message;
        _searchPage = message.Page;
        _searchLoading = false;
        _status = string.Empty;
        _selectedKey = 0;
        _listScrollBar.Clamp(GetListEntryCount());
        Invalidate();
    }

    /// <summary>
    /// Works the same way as the search reply: stale request ids are ignored, and an accepted page
    /// clears loading, status and selection.
    /// </summary>
    public void Apply(MarketplaceHistoryResultMessage message)
    {
        if (message.RequestId != _historyRequestId)
            return;
        _history = message;
        _historyPage = message.Page;
        _historyLoading = false;
        _status = string.Empty;
        _selectedKey = 0;
        _listScrollBar.Clamp(GetListEntryCount());
        Invalidate();
    }

    /// <summary>
    /// The status text is chosen as follows. A successful Buy or CancelListing gets its own mailed
    /// message. Every other case, including a successful CreateListing and every failure, uses the
    /// localized text for the result code.
    /// </summary>
    public void Apply(MarketplaceMutationResultMessage message)
    {
        var success = message.Result == MarketplaceOperationResult.Success;
        var status = success && message.Kind == MarketplaceMutationKind.Buy
            ? _language.MarketplacePurchaseMailed
            : success && message.Kind == MarketplaceMutationKind.CancelListing
                ? _language.MarketplaceReturnMailed
                : _language.MarketplaceResult(message.Result);
        // QueueSearch sets _status to the searching text, so the mutation status is assigned after
        // it to stay visible. It then stays until the refreshed search reply clears the status.
        if (success && message.Kind is MarketplaceMutationKind.CreateListing or MarketplaceMutationKind.Buy
            or MarketplaceMutationKind.CancelListing)
            QueueSearch(_searchPage);
        _status = status;
        Invalidate();
    }

    /// <summary>
    /// Called when local item data changes. It re-checks the selection against the rebuilt entries
    /// and rebuilds the grid.
    /// </summary>
    public void RefreshItems()
    {
        ReconcileSelection();
        _grid.Invalidate();
        Invalidate();
    }

    /// <summary>
    /// Returns true once per open, then resets the flag.
    /// </summary>
    public bool TakeOpenRequest()
    {
        var result = _pendingOpen;
        _pendingOpen = false;
        return result;
    }

    /// <summary>
    /// Each Take call returns the pending message and clears its slot, so every queued message is
    /// handed out only once.
    /// </summary>
    public MarketplaceSearchRequestMessage? TakeSearchRequest() => Take(ref _pendingSearch);
    public MarketplaceCreateListingMessage? TakeCreateRequest() => Take(ref _pendingCreate);
    public MarketplaceBuyMessage? TakeBuyRequest() => Take(ref _pendingBuy);
    public MarketplaceCancelListingMessage? TakeCancelRequest() => Take(ref _pendingCancel);
    public MarketplaceHistoryRequestMessage? TakeHistoryRequest() => Take(ref _pendingHistory);

    /// <summary>
    /// Focus is read before DefocusText clears it. Completing input in either search box on Browse
    /// queues a new page-0 search, while the quantity and price boxes only lose focus.
    /// </summary>
    public void CompleteTextInput()
    {
        var searchFocused = _itemSearchInput.IsFocused || _sellerSearchInput.IsFocused;
        DefocusText();
        if (_tab == Tab.Browse && searchFocused)
            QueueSearch(0);
    }

    public void DefocusText()
    {
        foreach (var input in GetInputs())
            input.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// The filter combos are checked with the non-short-circuit | so every combo gets the wheel
    /// delta. Over the list panel the wheel is consumed even when the scroll bar is already at its
    /// limit.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!IsOpen || !Bounds.Contains(point) || delta == 0)
            return false;
        if (_tab == Tab.Browse &&
            (_profileFilter.Scroll(point, delta) | _typeFilter.Scroll(point, delta) |
                _rarityFilter.Scroll(point, delta) | _usabilityFilter.Scroll(point, delta) |
                _sortFilter.Scroll(point, delta)))
        {
            Invalidate();
            return true;
        }
        if (IsGridTab)
            return GetGridPanelBounds(Bounds).Contains(point) && _grid.Scroll(point, GetGridBounds(Bounds), delta);
        if (!IsListTab || !GetListPanelBounds(Bounds).Contains(point))
            return false;
        // After the list scrolls, the hover is recomputed because a different row now sits under
        // the pointer.
        if (_listScrollBar.Scroll(delta, GetListEntryCount()))
        {
            SetHoveredListSlot(GetListSlot(point));
            Invalidate();
        }
        return true;
    }

    /// <summary>
    /// Only the controls of the active tab are arranged. The quantity box is arranged on both
    /// Browse and Sell, but GetQuantityLabelBounds places it at a different height on each tab.
    /// </summary>
    public override void Arrange(UiViewport viewport)
    {
        ArrangeWindow(viewport);
        _tabs.Arrange(GetTabsBounds(Bounds), _language.FlowDirection);
        if (_tab == Tab.Browse)
        {
            _itemSearchInput.Arrange(GetItemSearchBounds(Bounds), _language.FlowDirection);
            _sellerSearchInput.Arrange(GetSellerSearchBounds(Bounds), _language.FlowDirection);
            _profileFilter.Arrange(GetFilterBounds(Bounds, 0), _language.FlowDirection);
            _typeFilter.Arrange(GetFilterBounds(Bounds, 1), _language.FlowDirection);
            _rarityFilter.Arrange(GetFilterBounds(Bounds, 2), _language.FlowDirection);
            _usabilityFilter.Arrange(GetFilterBounds(Bounds, 3), _language.FlowDirection);
            _sortFilter.Arrange(GetFilterBounds(Bounds, 4), _language.FlowDirection);
            _quantityInput.Arrange(GetQuantityBounds(Bounds), _language.FlowDirection);
        }
        else if (_tab == Tab.Sell)
        {
            _sellSourceTabs.Arrange(GetSellSourceTabsBounds(Bounds), _language.FlowDirection);
            _quantityInput.Arrange(GetQuantityBounds(Bounds), _language.FlowDirection);
            _priceInput.Arrange(GetPriceBounds(Bounds), _language.FlowDirection);
        }
    }

    /// <summary>
    /// The incoming palette is replaced with Ametrine, so this window always draws with that
    /// palette. The layers are drawn in this order: skin, cached background, icon textures,
    /// selected-item icon, cached foreground, so text and drop-downs end up above the icons.
    /// </summary>
    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        palette = InterfacePalette.Ametrine;
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(
            _backgroundCache,
            Bounds,
            viewport.Scale.Factor,
            renderer => DrawBackground(renderer, palette));
        if (IsGridTab)
            _grid.DrawIcons(graphicsDevice, viewport, GetGridBounds(Bounds));
        else
            DrawListIcons(graphicsDevice, viewport);
        DrawSelectedIcon(graphicsDevice, viewport);
        // While a text box has focus, the foreground is redrawn every frame so the caret and the
        // typed text stay current.
        if (HasTextInputFocus)
            _foregroundCache.Invalidate();
        graphicsDevice.DrawUiCache(
            _foregroundCache,
            Bounds,
            viewport.Scale.Factor,
            renderer => DrawForeground(renderer, palette));
    }

    /// <summary>
    /// The old styles are disposed before the new ones are created, then pushed into each text box.
    /// The combo options are rebuilt so their labels follow the new language.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        DisposeStyles();
        _language = language;
        (_titleStyle, _tabStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle) =
            CreateStyles(renderer, language);
        foreach (var input in GetInputs())
            input.SetTextStyle(_bodyStyle);
        _tabs.SetText(Tab.Browse, language.MarketplaceTabName(0));
        _tabs.SetText(Tab.Sell, language.MarketplaceTabName(1));
        _tabs.SetText(Tab.Listings, language.MarketplaceTabName(2));
        _tabs.SetText(Tab.History, language.MarketplaceTabName(3));
        _sellSourceTabs.SetText(SellSource.Inventory, language.InventoryLocation);
        _sellSourceTabs.SetText(SellSource.Storage, language.StorageTitle);
        _sellSourceTabs.SetText(SellSource.CompanionBag, language.CompanionBag);
        _profileFilter.SetOptions(CreateProfileOptions(language));
        _typeFilter.SetOptions(CreateTypeOptions(language));
        _rarityFilter.SetOptions(CreateRarityOptions(language));
        _usabilityFilter.SetOptions(CreateUsabilityOptions(language));
        _sortFilter.SetOptions(CreateSortOptions(language));
        Invalidate();
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Chrome changes only affect the foreground layer, so the background cache is kept.
    /// </summary>
    protected override void InvalidateChrome() => _foregroundCache.Invalidate();

    /// <summary>
    /// Clicks are tested in priority order: filter combos (only on Browse, because their open lists
    /// can cover other controls), tabs, sell-source tabs, text inputs, list rows, grid cells,
    /// buttons, and finally the base window. Any click that is not on a combo collapses the open
    /// drop-downs.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (_tab == Tab.Browse && HandleFilterComboClick(point))
            return;
        CollapseDropDowns();
        if (_tabs.Contains(point))
        {
            var previous = _tab;
            _tabs.Select(point);
            // SelectTab runs only when the selection actually changes, so clicking the current tab
            // does not reset its state or queue a new request. The click sound still plays.
            if (_tabs.Selected != previous)
                SelectTab(_tabs.Selected);
            UiButtonFeedback.Play();
            return;
        }
        if (_tab == Tab.Sell && _sellSourceTabs.Contains(point))
        {
            var previous = _sellSourceTabs.Selected;
            _sellSourceTabs.Select(point);
            if (_sellSourceTabs.Selected != previous)
                SelectSellSource();
            UiButtonFeedback.Play();
            return;
        }
        if (FocusInput(point))
            return;
        if (IsListTab && HandleListPointerDown(point))
            return;
        if (IsGridTab && _grid.BeginLeftPointerDown(point, GetGridBounds(Bounds)))
        {
            // A grid press selects an item only when the grid reports a completed item click.
            if (_grid.TakeItemClick() is { } slot)
                SelectEntry(GetGridEntryKey(slot));
            return;
        }
        if (HandleBrowseControls(point) || HandleActionControls(point))
            return;
        base.OnLeftPointerDown(point);
    }

    /// <summary>
    /// Hover changes on tabs and combos are collected with | so each control updates its own hover
    /// state. While a drop-down is open, grid and row hover are cleared so nothing under the open
    /// list highlights or shows a tooltip.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        var changed = _tabs.PointerMove(point);
        if (_tab == Tab.Sell)
            changed |= _sellSourceTabs.PointerMove(point);
        if (_tab == Tab.Browse)
            changed |= _profileFilter.PointerMove(point) | _typeFilter.PointerMove(point) |
                _rarityFilter.PointerMove(point) | _usabilityFilter.PointerMove(point) |
                _sortFilter.PointerMove(point);
        if (changed)
            Invalidate();
        if (DropDownsExpanded)
        {
            _grid.ResetHover();
            SetHoveredListSlot(-1);
            return;
        }
        if (IsGridTab)
        {
            SetHoveredListSlot(-1);
            _grid.PointerMove(point, GetGridBounds(Bounds));
            return;
        }
        _grid.ResetHover();
        if (!IsListTab)
            return;
        // While the scroll thumb is being dragged, row hover is turned off and each move updates
        // the scroll offset from the pointer's Y position.
        if (_listScrollBar.IsDragging)
        {
            _listScrollBar.MoveInteraction(point.Y, GetListScrollGridBounds(GetListPanelBounds(Bounds)), GetListEntryCount());
            SetHoveredListSlot(-1);
            Invalidate();
            return;
        }
        SetHoveredListSlot(GetListSlot(point));
    }

    /// <summary>
    /// Ends any grid press and any scroll-bar drag. The caches are redrawn only when a drag was
    /// actually active.
    /// </summary>
    protected override void OnLeftPointerUp()
    {
        _grid.EndLeftPointerInteraction();
        if (_listScrollBar.EndInteraction())
            Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _grid.CancelInteraction();
        CollapseDropDowns();
        if (_listScrollBar.EndInteraction())
            Invalidate();
    }

    /// <summary>
    /// Closing clears focus, drop-downs and hover, and cancels any interaction in progress, so
    /// reopening starts from a neutral state.
    /// </summary>
    protected override void OnClosed()
    {
        DefocusText();
        CollapseDropDowns();
        _grid.ResetHover();
        SetHoveredListSlot(-1);
        CancelInteraction();
    }

    /// <summary>
    /// Releases the text boxes, the six styles and both caches. The window should not be drawn
    /// after this.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        foreach (var input in GetInputs())
            input.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    /// <summary>
    /// Every text box shares the body style and redraws only the foreground layer when its contents
    /// change.
    /// </summary>
    private UiTextBox CreateTextBox(TextEditor editor, UiTextInputScope textInput, int maximumLength) =>
        new(180f, InputHeight, editor, _bodyStyle, false, textInput, maximumLength, _foregroundCache.Invalidate);

    /// <summary>
    /// The four text boxes as one sequence, used for focus checks, defocusing, restyling and
    /// disposal.
    /// </summary>
    private IEnumerable<UiTextBox> GetInputs()
    {
        yield return _itemSearchInput;
        yield return _sellerSearchInput;
        yield return _quantityInput;
        yield return _priceInput;
    }

    /// <summary>
    /// Switching tabs clears the selection, hover, grid state and status, and clamps the list to
    /// the new tab's count. Browse queues a search only when it has no results yet, History always
    /// reloads page 0, and Sell and Listings use data already held.
    /// </summary>
    private void SelectTab(Tab tab)
    {
        DefocusText();
        CollapseDropDowns();
        _tab = tab;
        _tabs.Select(tab);
        _selectedKey = 0;
        SetHoveredListSlot(-1);
        _grid.SetItemInteraction(null, null, null);
        _grid.ResetScroll();
        _grid.Invalidate();
        _listScrollBar.Clamp(GetListEntryCount());
        _status = string.Empty;
        if (tab == Tab.Browse && _search is null)
            QueueSearch(0);
        else if (tab == Tab.History)
            QueueHistory(0);
        Invalidate();
    }

    /// <summary>
    /// The grid shows a different source collection, so the old selection and scroll position no
    /// longer apply.
    /// </summary>
    private void SelectSellSource()
    {
        _selectedKey = 0;
        _grid.SetItemInteraction(null, null, null);
        _grid.ResetScroll();
        _status = string.Empty;
        Invalidate();
    }

    /// <summary>
    /// Returns true when the click landed on a text box. The quantity box accepts clicks only on
    /// Browse with a listing selected or on Sell with an item selected, and the price box only on
    /// Sell. These are the same conditions under which those boxes are drawn.
    /// </summary>
    private bool FocusInput(PointF point)
    {
        if (_tab == Tab.Browse)
        {
            if (GetItemSearchBounds(Bounds).Contains(point))
                _itemSearchInput.PointerDown(_renderer, point, ExtendPointerSelection);
            else if (GetSellerSearchBounds(Bounds).Contains(point))
                _sellerSearchInput.PointerDown(_renderer, point, ExtendPointerSelection);
            else if (SelectedListing() is not null && GetQuantityBounds(Bounds).Contains(point))
                _quantityInput.PointerDown(_renderer, point, ExtendPointerSelection);
            else
                return false;
            return true;
        }
        if (_tab == Tab.Sell && SelectedSellItem() is not null)
        {
            if (GetQuantityBounds(Bounds).Contains(point))
                _quantityInput.PointerDown(_renderer, point, ExtendPointerSelection);
            else if (GetPriceBounds(Bounds).Contains(point))
                _priceInput.PointerDown(_renderer, point, ExtendPointerSelection);
            else return false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A press on the scroll bar starts a drag and takes priority over row selection. A press
    /// outside any occupied row returns false, so later handlers can still claim the click.
    /// </summary>
    private bool HandleListPointerDown(PointF point)
    {
        var panel = GetListPanelBounds(Bounds);
        if (_listScrollBar.BeginInteraction(point, GetListScrollGridBounds(panel), GetListEntryCount()))
        {
            SetHoveredListSlot(-1);
            Invalidate();
            return true;
        }
        var slot = GetListSlot(point);
        if (slot < 0)
            return false;
        SelectEntry(GetListEntryKey(slot));
        return true;
    }

    /// <summary>
    /// Selecting an entry resets the quantity to 1, so a quantity typed for one entry never carries
    /// over to another. The grid is given the selected item id so it can mark that item.
    /// </summary>
    private void SelectEntry(long key)
    {
        _selectedKey = key;
        _quantityEditor.SetText("1");
        _grid.SetItemInteraction(GetSelectedItemId(), null, null);
        UiButtonFeedback.Play();
        Invalidate();
    }

    private bool HandleFilterComboClick(PointF point) =>
        HandleFilterComboClick(_profileFilter, point) || HandleFilterComboClick(_typeFilter, point) ||
        HandleFilterComboClick(_rarityFilter, point) || HandleFilterComboClick(_usabilityFilter, point) ||
        HandleFilterComboClick(_sortFilter, point);

    /// <summary>
    /// Opening one combo first collapses the others, so at most one drop-down list is open at a
    /// time.
    /// </summary>
    private bool HandleFilterComboClick<TValue>(UiComboBox<TValue> combo, PointF point)
    {
        if (!combo.Contains(point))
            return false;
        CollapseFilters();
        combo.Click(point);
        UiButtonFeedback.Play();
        Invalidate();
        return true;
    }

    private bool FiltersExpanded() => _profileFilter.IsExpanded || _typeFilter.IsExpanded ||
        _rarityFilter.IsExpanded || _usabilityFilter.IsExpanded || _sortFilter.IsExpanded;

    private bool DropDownsExpanded => FiltersExpanded();

    private void CollapseFilters()
    {
        _profileFilter.Collapse();
        _typeFilter.Collapse();
        _rarityFilter.Collapse();
        _usabilityFilter.Collapse();
        _sortFilter.Collapse();
    }

    private void CollapseDropDowns() => CollapseFilters();

    /// <summary>
    /// Clear restores the default filters: the null options that mean "all", "any usability"
    /// (false), and Newest sort. It then searches again from page 0.
    /// </summary>
    private bool HandleBrowseControls(PointF point)
    {
        if (_tab != Tab.Browse)
            return false;
        if (GetSearchButtonBounds(Bounds).Contains(point))
            QueueSearch(0);
        else if (GetClearButtonBounds(Bounds).Contains(point))
        {
            _itemSearchEditor.SetText(string.Empty);
            _sellerSearchEditor.SetText(string.Empty);
            _profileFilter.SetSelected(null);
            _typeFilter.SetSelected(null);
            _rarityFilter.SetSelected(null);
            _usabilityFilter.SetSelected(false);
            _sortFilter.SetSelected(MarketplaceSortOrder.Newest);
            QueueSearch(0);
        }
        else return false;
        UiButtonFeedback.Play();
        Invalidate();
        return true;
    }

    /// <summary>
    /// The Previous and Next buttons exist only on Browse and History. The primary action button
    /// exists on every tab except History.
    /// </summary>
    private bool HandleActionControls(PointF point)
    {
        if (_tab is Tab.Browse or Tab.History)
        {
            if (GetPreviousBounds(Bounds).Contains(point))
            {
                ChangePage(-1);
                UiButtonFeedback.Play();
                return true;
            }
            if (GetNextBounds(Bounds).Contains(point))
            {
                ChangePage(1);
                UiButtonFeedback.Play();
                return true;
            }
        }
        if (_tab != Tab.History && GetPrimaryActionBounds(Bounds).Contains(point))
        {
            PerformPrimaryAction();
            UiButtonFeedback.Play();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds at most one pending message per click. It sets the Working status only when a message
    /// was actually built, and returns without any status change when nothing applicable is
    /// selected.
    /// </summary>
    private void PerformPrimaryAction()
    {
        // Selling from a source that needs a safe zone is refused locally with a status message
        // when the player is outside one. In that case no request is queued.
        if (_tab == Tab.Sell &&
            MarketplaceAccessRules.RequiresSafeZone(GetSellSourceOwnerType()) &&
            !_canUseSafeZoneServices)
        {
            _status = _language.MarketplaceSafeZoneRequired;
            Invalidate();
            return;
        }

        switch (_tab)
        {
            case Tab.Browse when SelectedListing() is { } listing:
                // The quantity is clamped to the listing's amount. For example, "50" typed against
                // a listing of 12 sends 12, and unparsable text sends 1.
                _pendingBuy = new MarketplaceBuyMessage(listing.ListingId, ParseQuantity(listing.Item.Amount));
                break;
            case Tab.Sell when SelectedSellItem() is { } item:
                // Text that does not parse, or a price below 1, is sent as 1, the price the detail
                // panel shows; the server checks the upper bound.
                var price = long.TryParse(_priceEditor.Text, out var parsed) ? Math.Max(parsed, 1) : 1;
                _pendingCreate = new MarketplaceCreateListingMessage(
                    item.Id,
                    ParseQuantity(item.Amount),
                    price);
                break;
            case Tab.Listings when SelectedListing() is { } owned:
                _pendingCancel = new MarketplaceCancelListingMessage(owned.ListingId);
                break;
            default:
                return;
        }
        _status = _language.MarketplaceWorking;
        Invalidate();
    }

    /// <summary>
    /// CanPage guards both directions, so a page below 0 or past the last known page is never
    /// requested.
    /// </summary>
    private void ChangePage(int direction)
    {
        if (!CanPage(direction))
            return;
        if (_tab == Tab.Browse)
            QueueSearch(_searchPage + direction);
        else if (_tab == Tab.History)
            QueueHistory(_historyPage + direction);
    }

    /// <summary>
    /// The id is incremented before the message is built, so any reply still in flight for an older
    /// search no longer matches. The filters are read from the current editor and combo state at
    /// the moment of queuing.
    /// </summary>
    private void QueueSearch(int page)
    {
        _searchId++;
        _pendingSearch = new MarketplaceSearchRequestMessage(
            _searchId,
            page,
            _itemSearchEditor.Text,
            _sellerSearchEditor.Text,
            _profileFilter.Selected,
            _typeFilter.Selected,
            _rarityFilter.Selected,
            _usabilityFilter.Selected,
            _sortFilter.Selected);
        _searchPage = page;
        _search = null;
        _selectedKey = 0;
        // Clamping to zero entries resets the scroll position while the results are cleared.
        _listScrollBar.Clamp(0);
        _searchLoading = true;
        _status = _language.MarketplaceSearching;
        Invalidate();
    }

    /// <summary>
    /// Works the same way for history: a new request id, cleared results, a reset selection and
    /// scroll, and a loading status.
    /// </summary>
    private void QueueHistory(int page)
    {
        _historyRequestId++;
        _pendingHistory = new MarketplaceHistoryRequestMessage(_historyRequestId, page);
        _historyPage = page;
        _history = null;
        _selectedKey = 0;
        _listScrollBar.Clamp(0);
        _historyLoading = true;
        _status = _language.MarketplaceLoadingHistory;
        Invalidate();
    }

    /// <summary>
    /// The maximum must be at least 1, since Math.Clamp throws when its minimum exceeds its
    /// maximum. For example, text "0" with a maximum of 5 gives 1, and "9" gives 5.
    /// </summary>
    private int ParseQuantity(int maximum) =>
        int.TryParse(_quantityEditor.Text, out var parsed) ? Math.Clamp(parsed, 1, maximum) : 1;

    /// <summary>
    /// Used for the sell detail preview. Values are limited to the range 1 to 1,000,000,000, so
    /// "2000000000" is shown as one billion.
    /// </summary>
    private long ParseUnitPrice() =>
        long.TryParse(_priceEditor.Text, out var parsed) ? Math.Clamp(parsed, 1, 1_000_000_000) : 1;

    private int GetGridEntryCount() => _tab == Tab.Sell ? EligibleSellItems().Count : 0;

    /// <summary>
    /// Returns 0 when the tab's snapshot has not arrived. That makes every loop that indexes
    /// snapshot lists run zero times in that case.
    /// </summary>
    private int GetListEntryCount() => _tab switch
    {
        Tab.Browse => _search?.Listings.Count ?? 0,
        Tab.Listings => _account?.Listings.Count ?? 0,
        Tab.History => _history?.Activities.Count ?? 0,
        _ => 0,
    };

    private ItemGridItem? GetGridItem(int slot) =>
        _tab == Tab.Sell ? SellItem(EligibleSellItems(), slot) : null;

    private ItemGridItem? GetListItem(int slot) => _tab switch
    {
        Tab.Browse => ListingItem(_search?.Listings, slot),
        Tab.Listings => ListingItem(_account?.Listings, slot),
        Tab.History => HistoryItem(_history?.Activities, slot),
        _ => null,
    };

    /// <summary>
    /// Returns null for a slot past the end of the list or for an item whose definition is not
    /// known locally. That row is still drawn, just without an icon.
    /// </summary>
    private ItemGridItem? ListingItem(IReadOnlyList<MarketplaceListingSnapshot>? values, int slot)
    {
        if (values is null || slot >= values.Count)
            return null;
        return ToGridItem(values[slot].Item);
    }

    private static ItemGridItem? SellItem(IReadOnlyList<ItemGridItem> values, int slot)
    {
        if (slot >= values.Count)
            return null;
        return values[slot];
    }

    /// <summary>
    /// An activity with definition id 0 or an unknown definition has no icon. The quantity shown on
    /// the icon is raised to at least 1.
    /// </summary>
    private ItemGridItem? HistoryItem(IReadOnlyList<MarketplaceActivitySnapshot>? values, int slot)
    {
        if (values is null || slot >= values.Count || values[slot].ItemDefinitionId == 0 ||
            !_inventory.TryGetDefinition(values[slot].ItemDefinitionId, out var definition))
        {
            return null;
        }
        var activity = values[slot];
        return new ItemGridItem(
            activity.ActivityId,
            definition,
            Math.Max(1, activity.Quantity),
            activity.CurrentDurability,
            activity.AddedStats,
            activity.EnhancementStats,
            false);
    }

    /// <summary>
    /// Unlike the inventory overloads below, this conversion checks the definition first and gives
    /// null when it is unknown.
    /// </summary>
    private ItemGridItem? ToGridItem(MarketplaceItemSnapshot item)
    {
        if (!_inventory.TryGetDefinition(item.ItemDefinitionId, out var definition))
            return null;
        return new ItemGridItem(item.Id, definition, item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, false, item.Progress);
    }

    /// <summary>
    /// The list is rebuilt on every call, which happens several times per frame. It keeps only
    /// items whose definition is known and not marked CannotTrade, ordered by slot, so slot indexes
    /// match between calls as long as the source does not change.
    /// </summary>
    private IReadOnlyList<ItemGridItem> EligibleSellItems() => _sellSourceTabs.Selected switch
    {
        SellSource.Inventory => _inventory.Items
            .Where(item => _inventory.TryGetDefinition(item.ItemDefinitionId, out var definition) &&
                !definition.Restrictions.HasFlag(ItemRestrictions.CannotTrade))
            .OrderBy(item => item.Slot)
            .Select(item => ToGridItem(item))
            .ToArray(),
        SellSource.Storage => _inventory.Storage
            .Where(item => _inventory.TryGetDefinition(item.ItemDefinitionId, out var definition) &&
                !definition.Restrictions.HasFlag(ItemRestrictions.CannotTrade))
            .OrderBy(item => item.Slot)
            .Select(item => ToGridItem(item))
            .ToArray(),
        SellSource.CompanionBag => _inventory.CompanionBag
            .Where(item => _inventory.TryGetDefinition(item.ItemDefinitionId, out var definition) &&
                !definition.Restrictions.HasFlag(ItemRestrictions.CannotTrade))
            .OrderBy(item => item.Slot)
            .Select(item => ToGridItem(item))
            .ToArray(),
        _ => throw new ArgumentOutOfRangeException(),
    };

    /// <summary>
    /// Maps the selected source to an owner type so that MarketplaceAccessRules can decide whether
    /// selling from it requires a safe zone.
    /// </summary>
    private ItemOwnerType GetSellSourceOwnerType() => _sellSourceTabs.Selected switch
    {
        SellSource.Inventory => ItemOwnerType.CharacterInventory,
        SellSource.Storage => ItemOwnerType.AccountStorage,
        SellSource.CompanionBag => ItemOwnerType.CompanionBag,
        _ => throw new ArgumentOutOfRangeException(),
    };

    private ItemGridItem ToGridItem(InventoryItemSnapshot item) => new(
        item.Id,
        _inventory.GetDefinition(item.ItemDefinitionId),
        item.Amount,
        item.CurrentDurability,
        item.AddedStats,
        item.EnhancementStats,
        false,
        item.Progress);

    private ItemGridItem ToGridItem(StorageItemSnapshot item) => new(
        item.Id,
        _inventory.GetDefinition(item.ItemDefinitionId),
        item.Amount,
        item.CurrentDurability,
        item.AddedStats,
        item.EnhancementStats,
        false,
        item.Progress);

    private ItemGridItem ToGridItem(CompanionBagItemSnapshot item) => new(
        item.Id,
        _inventory.GetDefinition(item.ItemDefinitionId),
        item.Amount,
        item.CurrentDurability,
        item.AddedStats,
        item.EnhancementStats,
        false,
        item.Progress);

    /// <summary>
    /// Produces the key of every entry on the current tab, in slot order. ReconcileSelection uses
    /// it to test whether the selected key still exists.
    /// </summary>
    private IEnumerable<long> CurrentKeys()
    {
        var count = IsGridTab ? GetGridEntryCount() : GetListEntryCount();
        for (var slot = 0; slot < count; slot++)
            yield return IsGridTab ? GetGridEntryKey(slot) : GetListEntryKey(slot);
    }

    private long GetGridEntryKey(int slot) =>
        _tab == Tab.Sell ? EligibleSellItems()[slot].Id : 0;

    /// <summary>
    /// The non-null assertions rely on callers passing only slots below GetListEntryCount, which is
    /// 0 when the matching snapshot is absent.
    /// </summary>
    private long GetListEntryKey(int slot) => _tab switch
    {
        Tab.Browse => _search!.Value.Listings[slot].ListingId,
        Tab.Listings => _account!.Value.Listings[slot].ListingId,
        Tab.History => _history!.Value.Activities[slot].ActivityId,
        _ => 0,
    };

    private long? GetSelectedItemId() => GetSelectedPresentationItem()?.Id;

    /// <summary>
    /// A linear scan for the slot whose key equals the selection. It returns null when nothing
    /// matches or when the matching entry has no resolvable definition.
    /// </summary>
    private ItemGridItem? GetSelectedPresentationItem()
    {
        var count = IsGridTab ? GetGridEntryCount() : GetListEntryCount();
        for (var slot = 0; slot < count; slot++)
        {
            var key = IsGridTab ? GetGridEntryKey(slot) : GetListEntryKey(slot);
            if (key != _selectedKey)
                continue;
            return IsGridTab ? GetGridItem(slot) : GetListItem(slot);
        }
        return null;
    }

    /// <summary>
    /// Browse looks in the search results, and every other tab looks in the account's own listings.
    /// When no listing matches, FirstOrDefault yields a default snapshot with ListingId 0, which
    /// the positive-id test turns into null.
    /// </summary>
    private MarketplaceListingSnapshot? SelectedListing()
    {
        MarketplaceListingSnapshot? value = (_tab == Tab.Browse
            ? _search?.Listings
            : _account?.Listings)?.FirstOrDefault(value => value.ListingId == _selectedKey);
        return value is { ListingId: > 0 } ? value : null;
    }

    /// <summary>
    /// A default item with Id 0 comes back when nothing matches, and the positive-id test turns it
    /// into null.
    /// </summary>
    private ItemGridItem? SelectedSellItem()
    {
        var value = EligibleSellItems().FirstOrDefault(value => value.Id == _selectedKey);
        return value.Id > 0 ? value : null;
    }

    /// <summary>
    /// Keeps the selection only while its key still appears in the current entries. Otherwise it
    /// clears both the key and the grid's highlight.
    /// </summary>
    private void ReconcileSelection()
    {
        if (_selectedKey != 0 && !CurrentKeys().Contains(_selectedKey))
        {
            _selectedKey = 0;
            _grid.SetItemInteraction(null, null, null);
        }
    }

    /// <summary>
    /// Draws the heading, the workspace and the title, then the layout for the active tab. Sell is
    /// the only tab that reaches the grid layout.
    /// </summary>
    private void DrawBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.FillRounded(GetWorkspaceBounds(Bounds), 5f, palette.Field);
        renderer.Text(_language.MarketplaceTitle,
            UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        if (_tab == Tab.Browse)
            DrawBrowseBackground(renderer, palette);
        else if (_tab is Tab.Listings or Tab.History)
            DrawListBackground(renderer, palette);
        else
            DrawGridBackground(renderer, palette);
    }

    private void DrawBrowseBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        DrawButton(renderer, GetSearchButtonBounds(Bounds), _language.MarketplaceSearch, false, true, palette);
        DrawButton(renderer, GetClearButtonBounds(Bounds), _language.MarketplaceClear, false, true, palette);
        DrawListBackground(renderer, palette);
    }

    /// <summary>
    /// Rows use the button fill when selected or hovered. Only the selected row gets the 2-pixel
    /// border. The icon cell background is drawn only for rows whose item resolves. History has no
    /// detail panel, so its list spans the full width.
    /// </summary>
    private void DrawListBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        var panel = GetListPanelBounds(Bounds);
        DrawPanel(renderer, panel, palette);
        var header = new RectangleF(panel.Left, panel.Top, panel.Width, ListHeaderHeight);
        renderer.FillRounded(header, 5f, palette.Button);
        var count = GetListEntryCount();
        for (var visibleIndex = 0; visibleIndex < ListVisibleRows; visibleIndex++)
        {
            var slot = _listScrollBar.Offset + visibleIndex;
            if (slot >= count)
                break;
            var bounds = GetListRowBounds(panel, visibleIndex);
            var item = GetListItem(slot);
            var selected = GetListEntryKey(slot) == _selectedKey;
            var hovered = slot == _hoveredListSlot;
            renderer.FillRounded(bounds, 5f, selected || hovered ? palette.Button : palette.Field);
            renderer.OutlineRounded(bounds, 5f, selected ? palette.Border : palette.FieldBorder, selected ? 2f : 1f);
            if (item is not null)
                ItemPresentation.DrawCellBackground(renderer, GetListItemIconBounds(bounds), palette);
        }
        if (_tab != Tab.History)
        {
            var detail = GetDetailPanelBounds(Bounds);
            DrawPanel(renderer, detail, palette);
            if (GetSelectedPresentationItem() is not null)
                ItemPresentation.DrawCellBackground(renderer, GetDetailIconBounds(detail), palette);
            DrawDetailButtons(renderer, palette);
        }
        DrawPageButtons(renderer, palette);
    }

    /// <summary>
    /// The grid panel sits on the left and the detail panel fills the rest of the width.
    /// </summary>
    private void DrawGridBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        var panel = GetGridPanelBounds(Bounds);
        var detail = GetDetailPanelBounds(Bounds);
        DrawPanel(renderer, panel, palette);
        DrawPanel(renderer, detail, palette);
        _grid.DrawBackground(renderer, GetGridBounds(Bounds), palette);
        if (GetSelectedPresentationItem() is not null)
            ItemPresentation.DrawCellBackground(renderer, GetDetailIconBounds(detail), palette);
        DrawDetailButtons(renderer, palette);
    }

    /// <summary>
    /// Buy and List are drawn as active buttons and Cancel is not. Each is enabled according to
    /// CanUsePrimaryAction. History has no case here and draws no button.
    /// </summary>
    private void DrawDetailButtons(UiRasterizer renderer, InterfacePalette palette)
    {
        switch (_tab)
        {
            case Tab.Browse:
                DrawButton(renderer, GetPrimaryActionBounds(Bounds), _language.MarketplaceBuy, true,
                    CanUsePrimaryAction(), palette);
                break;
            case Tab.Sell:
                DrawButton(renderer, GetPrimaryActionBounds(Bounds), _language.MarketplaceListItem, true,
                    CanUsePrimaryAction(), palette);
                break;
            case Tab.Listings:
                DrawButton(renderer, GetPrimaryActionBounds(Bounds), _language.MarketplaceCancelListing, false,
                    CanUsePrimaryAction(), palette);
                break;
        }
    }

    private void DrawPageButtons(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_tab is not Tab.Browse and not Tab.History)
            return;
        DrawButton(renderer, GetPreviousBounds(Bounds), _language.MarketplacePrevious, false,
            CanPage(-1), palette);
        DrawButton(renderer, GetNextBounds(Bounds), _language.MarketplaceNext, false,
            CanPage(1), palette);
    }

    /// <summary>
    /// The filter drop-downs are drawn last so an open list covers the rows, the details and the
    /// status text beneath it.
    /// </summary>
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        _tabs.Draw(renderer, _tabStyle, palette);
        if (_tab == Tab.Browse)
            DrawBrowseFilters(renderer, palette);
        if (IsListTab)
            DrawListForeground(renderer, palette);
        else
            DrawGridForeground(renderer, palette);
        renderer.Text(_status, GetStatusBounds(Bounds), _smallStyle, palette.MutedText);
        if (_tab == Tab.Browse)
            DrawFilterDropDowns(renderer, palette);
    }

    private void DrawBrowseFilters(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text(_language.MarketplaceItem, GetItemSearchLabelBounds(Bounds),
            _smallStyle, palette.MutedText);
        renderer.Text(_language.MarketplaceSeller, GetSellerSearchLabelBounds(Bounds),
            _smallStyle, palette.MutedText);
        _itemSearchInput.Draw(renderer, palette);
        _sellerSearchInput.Draw(renderer, palette);
        _profileFilter.Draw(renderer, _buttonStyle, palette);
        _typeFilter.Draw(renderer, _buttonStyle, palette);
        _rarityFilter.Draw(renderer, _buttonStyle, palette);
        _usabilityFilter.Draw(renderer, _buttonStyle, palette);
        _sortFilter.Draw(renderer, _buttonStyle, palette);
        DrawCaret(renderer, _itemSearchInput, palette);
        DrawCaret(renderer, _sellerSearchInput, palette);
    }

    private void DrawFilterDropDowns(UiRasterizer renderer, InterfacePalette palette)
    {
        _profileFilter.DrawDropDown(renderer, _buttonStyle, palette);
        _typeFilter.DrawDropDown(renderer, _buttonStyle, palette);
        _rarityFilter.DrawDropDown(renderer, _buttonStyle, palette);
        _usabilityFilter.DrawDropDown(renderer, _buttonStyle, palette);
        _sortFilter.DrawDropDown(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// When there are no entries, the empty or loading text replaces the rows and the scroll bar.
    /// The rarity frame and count are drawn over the icon slot of each visible row whose item
    /// resolves.
    /// </summary>
    private void DrawListForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        var panel = GetListPanelBounds(Bounds);
        DrawListHeaders(renderer, panel, palette);
        var count = GetListEntryCount();
        if (count == 0)
            renderer.Text(GetEmptyText(), GetListEmptyBounds(panel), _bodyStyle, palette.MutedText);
        else
        {
            for (var visibleIndex = 0; visibleIndex < ListVisibleRows; visibleIndex++)
            {
                var slot = _listScrollBar.Offset + visibleIndex;
                if (slot >= count)
                    break;
                var row = GetListRowBounds(panel, visibleIndex);
                var item = GetListItem(slot);
                DrawListRow(renderer, palette, row, slot);
                if (item is { } value)
                    DrawItemFrame(renderer, palette, GetListItemIconBounds(row), value);
            }
            _listScrollBar.Draw(renderer, GetListScrollGridBounds(panel), count, palette);
        }
        if (_tab != Tab.History)
            DrawDetailForeground(renderer, palette);
        DrawPageSummary(renderer, palette);
    }

    /// <summary>
    /// The text for no sellable items appears just below the grid. While a safe-zone source is
    /// selected outside a safe zone, the summary line is replaced with the safe-zone notice.
    /// </summary>
    private void DrawGridForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        var panel = GetGridPanelBounds(Bounds);
        _sellSourceTabs.Draw(renderer, _tabStyle, palette);
        _grid.DrawForeground(renderer, GetGridBounds(Bounds), palette, _countStyle);
        if (GetGridEntryCount() == 0)
        {
            renderer.Text(_language.MarketplaceNoSellableItems,
                new RectangleF(panel.Left + PanelInset, GetGridBounds(Bounds).Bottom + 18,
                    panel.Width - PanelInset * 2, 38), _bodyStyle, palette.MutedText);
        }
        var sellerSafeZoneOnly = _tab == Tab.Sell &&
            MarketplaceAccessRules.RequiresSafeZone(GetSellSourceOwnerType()) &&
            !_canUseSafeZoneServices;
        var summary = sellerSafeZoneOnly ? _language.MarketplaceInventorySafeZoneRequired : GetSummary();
        renderer.Text(
            summary,
            GetGridSummaryBounds(panel),
            _smallStyle,
            palette.MutedText);
        DrawDetailForeground(renderer, palette);
    }

    /// <summary>
    /// History uses five proportional columns. The listing tabs use four fixed columns that start
    /// after a 50-pixel icon area.
    /// </summary>
    private void DrawListHeaders(UiRasterizer renderer, RectangleF panel, InterfacePalette palette)
    {
        var header = new RectangleF(panel.Left, panel.Top, panel.Width, ListHeaderHeight);
        if (_tab == Tab.History)
        {
            renderer.Text(_language.MarketplaceActivity, GetHistoryColumnBounds(header, 0, true),
                _smallStyle, palette.ButtonBorder);
            renderer.Text(_language.MarketplaceItem, GetHistoryColumnBounds(header, 1, true),
                _smallStyle, palette.ButtonBorder);
            renderer.Text(_language.MarketplaceQuantity, GetHistoryColumnBounds(header, 2, true),
                _smallStyle, palette.ButtonBorder);
            renderer.Text(_language.MarketplaceTotal, GetHistoryColumnBounds(header, 3, true),
                _smallStyle, palette.ButtonBorder);
            renderer.Text(_language.MarketplaceDate, GetHistoryColumnBounds(header, 4, true),
                _smallStyle, palette.ButtonBorder);
            return;
        }
        renderer.Text(_language.MarketplaceItem, GetListingColumnBounds(header, 0, true),
            _smallStyle, palette.ButtonBorder);
        renderer.Text(_language.MarketplaceQuantity, GetListingColumnBounds(header, 1, true),
            _smallStyle, palette.ButtonBorder);
        renderer.Text(_language.MarketplaceUnitPrice, GetListingColumnBounds(header, 2, true),
            _smallStyle, palette.ButtonBorder);
        renderer.Text(_language.MarketplaceSeller, GetListingColumnBounds(header, 3, true),
            _smallStyle, palette.ButtonBorder);
    }

    /// <summary>
    /// A listing row stacks the item name (20 pixels) above its end time (17 pixels) inside the
    /// 40-pixel row. History rows show quantity and gross price with "N0" grouping and the local
    /// time in the short "g" format.
    /// </summary>
    private void DrawListRow(UiRasterizer renderer, InterfacePalette palette,
        RectangleF row, int slot)
    {
        if (_tab == Tab.History)
        {
            var activity = _history!.Value.Activities[slot];
            renderer.Text(_language.MarketplaceActivityName(activity.Type),
                GetHistoryColumnBounds(row, 0, false), _smallStyle, palette.Text);
            renderer.Text(GetHistoryItemName(activity), GetHistoryItemTextBounds(row),
                _bodyStyle, palette.Text);
            renderer.Text(activity.Quantity.ToString("N0"), GetHistoryColumnBounds(row, 2, false),
                _bodyStyle, palette.Text);
            renderer.Text(activity.GrossPrice.ToString("N0"), GetHistoryColumnBounds(row, 3, false),
                _bodyStyle, palette.Text);
            renderer.Text(activity.OccurredUtc.ToLocalTime().ToString("g"),
                GetHistoryColumnBounds(row, 4, false), _smallStyle, palette.MutedText);
            return;
        }
        var listing = _tab == Tab.Browse
            ? _search!.Value.Listings[slot]
            : _account!.Value.Listings[slot];
        var itemBounds = GetListingColumnBounds(row, 0, false);
        renderer.Text(GetItemName(listing.Item.ItemDefinitionId),
            new RectangleF(itemBounds.Left, itemBounds.Top + 1, itemBounds.Width, 20), _bodyStyle, palette.Text);
        renderer.Text(_language.MarketplaceEnds(listing.ExpiresUtc.ToLocalTime()),
            new RectangleF(itemBounds.Left, itemBounds.Top + 20, itemBounds.Width, 17), _smallStyle, palette.MutedText);
        renderer.Text(listing.Item.Amount.ToString("N0"), GetListingColumnBounds(row, 1, false),
            _bodyStyle, palette.Text);
        renderer.Text(listing.UnitPrice.ToString("N0"), GetListingColumnBounds(row, 2, false),
            _bodyStyle, palette.Text);
        renderer.Text(listing.SellerName, GetListingColumnBounds(row, 3, false),
            _bodyStyle, palette.Text);
    }

    /// <summary>
    /// The tab-specific detail lookups search the same list the presentation item came from, using
    /// the same key. That is what the non-null assertions below depend on. History never reaches
    /// this method.
    /// </summary>
    private void DrawDetailForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        var panel = GetDetailPanelBounds(Bounds);
        renderer.Text(_language.MarketplaceSelectedItem,
            new RectangleF(panel.Left + PanelInset, panel.Top + 8, panel.Width - PanelInset * 2, 22),
            _tabStyle, palette.ButtonBorder);
        var selected = GetSelectedPresentationItem();
        if (selected is null)
        {
            renderer.Text(_language.MarketplaceSelectPrompt,
                new RectangleF(panel.Left + PanelInset, panel.Top + 54, panel.Width - PanelInset * 2, 48),
                _bodyStyle, palette.MutedText);
            return;
        }
        var icon = GetDetailIconBounds(panel);
        DrawItemFrame(renderer, palette, icon, selected.Value);
        renderer.Text(selected.Value.Definition.Name,
            new RectangleF(icon.Right + PanelInset, icon.Top, panel.Right - icon.Right - PanelInset * 2, 22),
            _bodyStyle, ItemPresentation.GetRarityColour(selected.Value.Definition.Rarity));
        renderer.Text(_language.ItemTypeName(selected.Value.Definition.Type),
            new RectangleF(icon.Right + PanelInset, icon.Top + 23, panel.Right - icon.Right - PanelInset * 2, 19),
            _smallStyle, palette.MutedText);
        switch (_tab)
        {
            case Tab.Browse:
                DrawBrowseDetails(renderer, panel, palette, SelectedListing()!.Value);
                break;
            case Tab.Sell:
                DrawSellDetails(renderer, panel, palette, SelectedSellItem()!.Value);
                break;
            case Tab.Listings:
                DrawListingDetails(renderer, panel, palette, SelectedListing()!.Value);
                break;
        }
    }

    private void DrawBrowseDetails(
        UiRasterizer renderer,
        RectangleF panel,
        InterfacePalette palette,
        MarketplaceListingSnapshot listing)
    {
        DrawDetailLine(renderer, panel, palette, 98,
            _language.MarketplaceSeller, listing.SellerName);
        DrawDetailLine(renderer, panel, palette, 124, _language.MarketplaceExpires,
            listing.ExpiresUtc.ToLocalTime().ToString("g"));
        DrawDetailLine(renderer, panel, palette, 150, _language.MarketplaceUnitPrice,
            $"{listing.UnitPrice:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 176, _language.MarketplaceNumberSold,
            listing.PriceStatistics.SaleQuantity.ToString("N0"));
        DrawDetailLine(renderer, panel, palette, 202, _language.MarketplacePriceHistory,
            listing.PriceStatistics.SaleQuantity > 0
                ? _language.MarketplacePriceStats(
                    listing.PriceStatistics.LastUnitPrice,
                    listing.PriceStatistics.WeightedAverageUnitPrice)
                : _language.MarketplaceNoPriceHistory);
        renderer.Text(_language.MarketplaceQuantity, GetQuantityLabelBounds(Bounds),
            _smallStyle, palette.MutedText);
        _quantityInput.Draw(renderer, palette);
        DrawCaret(renderer, _quantityInput, palette);
        // The multiplication is done in decimal so a large quantity times a large price cannot
        // overflow. For example, a parsed quantity of 3 at 1,500 gold shows a total of 4,500.
        var total = (decimal)ParseQuantity(listing.Item.Amount) * listing.UnitPrice;
        DrawDetailLine(renderer, panel, palette, panel.Height - 82, _language.MarketplaceTotal,
            $"{total:N0} {_language.ShopGold}");
    }

    /// <summary>
    /// The tax is the total times the policy's basis points over 10,000, rounded down. For example,
    /// a total of 10,000 at 500 basis points gives a tax of 500 and expected proceeds of 9,500. The
    /// listing fee is shown on its own line and is not subtracted.
    /// </summary>
    private void DrawSellDetails(
        UiRasterizer renderer,
        RectangleF panel,
        InterfacePalette palette,
        ItemGridItem item)
    {
        DrawDetailLine(renderer, panel, palette, 98, _language.MarketplaceAvailable, item.Amount.ToString("N0"));
        renderer.Text(_language.MarketplaceQuantity, GetQuantityLabelBounds(Bounds), _smallStyle, palette.MutedText);
        renderer.Text(_language.MarketplaceUnitPrice, GetPriceLabelBounds(Bounds), _smallStyle, palette.MutedText);
        _quantityInput.Draw(renderer, palette);
        _priceInput.Draw(renderer, palette);
        DrawCaret(renderer, _quantityInput, palette);
        DrawCaret(renderer, _priceInput, palette);
        var quantity = ParseQuantity(item.Amount);
        var price = ParseUnitPrice();
        var total = (decimal)quantity * price;
        // Until an account snapshot arrives, the preview uses MarketplacePolicy.Default.
        var policy = _account?.Policy ?? MarketplacePolicy.Default;
        var tax = decimal.Floor(total * policy.TaxBasisPoints / 10_000m);
        DrawDetailLine(renderer, panel, palette, 208, _language.MarketplaceTotal,
            $"{total:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 234, _language.MarketplaceListingFee,
            $"{policy.ListingFee:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 260, _language.MarketplaceSalesTax,
            $"{tax:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 286, _language.MarketplaceExpectedProceeds,
            $"{total - tax:N0} {_language.ShopGold}");
    }

    private void DrawListingDetails(
        UiRasterizer renderer,
        RectangleF panel,
        InterfacePalette palette,
        MarketplaceListingSnapshot listing)
    {
        DrawDetailLine(renderer, panel, palette, 98,
            _language.MarketplaceQuantity, listing.Item.Amount.ToString("N0"));
        DrawDetailLine(renderer, panel, palette, 124, _language.MarketplaceUnitPrice,
            $"{listing.UnitPrice:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 150, _language.MarketplaceTotal,
            $"{(decimal)listing.UnitPrice * listing.Item.Amount:N0} {_language.ShopGold}");
        DrawDetailLine(renderer, panel, palette, 176, _language.MarketplaceExpires,
            listing.ExpiresUtc.ToLocalTime().ToString("g"));
        DrawDetailLine(renderer, panel, palette, 202,
            _language.MarketplaceNumberSold, listing.PriceStatistics.SaleQuantity.ToString("N0"));
    }

    /// <summary>
    /// The label takes 112 pixels starting 10 in from the left. The value starts at 124 and is 134
    /// pixels narrower than the panel, leaving a 10-pixel right margin.
    /// </summary>
    private void DrawDetailLine(
        UiRasterizer renderer,
        RectangleF panel,
        InterfacePalette palette,
        float offset,
        string label,
        string value)
    {
        renderer.Text(label, new RectangleF(panel.Left + PanelInset, panel.Top + offset, 112, 21),
            _smallStyle, palette.MutedText);
        renderer.Text(value, new RectangleF(panel.Left + 124, panel.Top + offset, panel.Width - 134, 21),
            _bodyStyle, palette.Text);
    }

    /// <summary>
    /// The page count is the total divided by the page size, rounded up, with a minimum of 1. For
    /// example, 45 entries give (45 + 19) / 20 = 3 pages, and 0 entries still show page 1 of 1.
    /// </summary>
    private void DrawPageSummary(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_tab is not Tab.Browse and not Tab.History)
            return;
        var page = _tab == Tab.Browse ? _searchPage : _historyPage;
        var total = _tab == Tab.Browse ? _search?.TotalListings ?? 0 : _history?.TotalActivities ?? 0;
        var pageCount = Math.Max(1, (total + PageSize - 1) / PageSize);
        renderer.Text(GetSummary(), GetSummaryBounds(Bounds), _smallStyle, palette.MutedText);
        renderer.Text(_language.MarketplacePage(page + 1, pageCount), GetPageBounds(Bounds),
            _smallStyle, palette.Text);
    }

    /// <summary>
    /// Icons are drawn as textures directly on the device, not into the cached layers. The
    /// visible-row loop here has to match the loops in DrawListBackground and DrawListForeground.
    /// </summary>
    private void DrawListIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (!IsListTab)
            return;
        var panel = GetListPanelBounds(Bounds);
        var count = GetListEntryCount();
        for (var visibleIndex = 0; visibleIndex < ListVisibleRows; visibleIndex++)
        {
            var slot = _listScrollBar.Offset + visibleIndex;
            if (slot >= count)
                break;
            if (GetListItem(slot) is { } item)
                DrawItemIcon(graphicsDevice, viewport,
                    GetListItemIconBounds(GetListRowBounds(panel, visibleIndex)), item);
        }
    }

    /// <summary>
    /// History has no detail panel, so it draws no selected icon.
    /// </summary>
    private void DrawSelectedIcon(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (_tab == Tab.History || GetSelectedPresentationItem() is not { } item)
            return;
        DrawItemIcon(graphicsDevice, viewport,
            GetDetailIconBounds(GetDetailPanelBounds(Bounds)), item);
    }

    private void DrawItemIcon(GraphicsDevice graphicsDevice, UiViewport viewport,
        RectangleF cell, ItemGridItem item)
    {
        // An item without a loaded texture simply draws no icon. Its frame and count are still
        // drawn by the foreground pass.
        if (!_textures.TryGet(item.Definition, out var texture))
            return;
        graphicsDevice.DrawTexture(texture,
            ItemPresentation.GetCellIconBounds(cell, texture.Width, texture.Height), viewport, TextureBlend.Alpha, 1);
    }

    /// <summary>
    /// The amount is drawn only for stacks larger than one, along the bottom 18 pixels of the cell.
    /// </summary>
    private void DrawItemFrame(UiRasterizer renderer, InterfacePalette palette,
        RectangleF cell, ItemGridItem item)
    {
        ItemPresentation.DrawRarityBorder(renderer, cell, item.Definition.Rarity);
        if (item.Amount > 1)
            renderer.Text(item.Amount.ToString("N0"),
                new RectangleF(cell.Left + 2, cell.Bottom - 18, cell.Width - 4, 16),
                _countStyle, palette.Text);
        ItemPresentation.DrawDurability(renderer, cell, item.Definition,
            item.CurrentDurability, item.EnhancementStats);
    }

    /// <summary>
    /// A non-blank item name sent by the server takes precedence. Otherwise the name is looked up
    /// from the local definition, falling back to the Unknown text.
    /// </summary>
    private string GetHistoryItemName(MarketplaceActivitySnapshot activity)
    {
        if (!string.IsNullOrWhiteSpace(activity.ItemName))
            return activity.ItemName;
        return GetItemName(activity.ItemDefinitionId);
    }

    private string GetItemName(long definitionId) =>
        _inventory.TryGetDefinition(definitionId, out var definition)
            ? definition.Name
            : _language.Unknown;

    /// <summary>
    /// The Sell and Listings summaries stay empty until an account snapshot has arrived, because
    /// they need its policy and listing count.
    /// </summary>
    private string GetSummary() => _tab switch
    {
        Tab.Browse => _language.MarketplaceBrowseSummary(_search?.TotalListings ?? 0, _searchPage + 1),
        Tab.Sell when _account is { } account => _language.MarketplaceSellSummary(account.Policy.ListingFee,
            account.Listings.Count, account.Policy.ListingLimit),
        Tab.Listings when _account is { } account => _language.MarketplaceListingsSummary(
            account.Listings.Count, account.Policy.ListingLimit),
        Tab.History => _language.MarketplaceHistorySummary(_history?.TotalActivities ?? 0, _historyPage + 1),
        _ => string.Empty,
    };

    private string GetEmptyText() => _tab switch
    {
        Tab.Browse => _searchLoading ? _language.MarketplaceSearching : _language.MarketplaceNoResults,
        Tab.Listings => _language.MarketplaceNoActiveListings,
        Tab.History => _historyLoading ? _language.MarketplaceLoadingHistory : _language.MarketplaceNoHistory,
        _ => string.Empty,
    };

    /// <summary>
    /// Only controls how the button is drawn. Browse and Listings are enabled whenever a key is
    /// selected, Sell additionally respects the safe-zone rule, and PerformPrimaryAction repeats
    /// its own checks when clicked.
    /// </summary>
    private bool CanUsePrimaryAction() => _selectedKey != 0 && _tab switch
    {
        Tab.Browse or Tab.Listings => true,
        Tab.Sell => !MarketplaceAccessRules.RequiresSafeZone(GetSellSourceOwnerType()) ||
            _canUseSafeZoneServices,
        _ => false,
    };

    /// <summary>
    /// Previous needs a page above 0, and Next needs more entries past the current page. For
    /// example, with 45 listings, page 1 allows Next because 40 &lt; 45, but page 2 does not
    /// because 60 is not less than 45.
    /// </summary>
    private bool CanPage(int direction) => _tab switch
    {
        Tab.Browse => direction < 0
            ? _searchPage > 0
            : (_searchPage + 1) * PageSize < (_search?.TotalListings ?? 0),
        Tab.History => direction < 0
            ? _historyPage > 0
            : (_historyPage + 1) * PageSize < (_history?.TotalActivities ?? 0),
        _ => false,
    };

    /// <summary>
    /// Returns the absolute entry index under the point, or -1 when the point misses every visible
    /// row or lands on an empty row past the last entry.
    /// </summary>
    private int GetListSlot(PointF point)
    {
        var panel = GetListPanelBounds(Bounds);
        for (var visibleIndex = 0; visibleIndex < ListVisibleRows; visibleIndex++)
        {
            if (!GetListRowBounds(panel, visibleIndex).Contains(point))
                continue;
            var slot = _listScrollBar.Offset + visibleIndex;
            return slot < GetListEntryCount() ? slot : -1;
        }
        return -1;
    }

    /// <summary>
    /// Invalidates only on an actual change, so moving the pointer within one row does not redraw
    /// both caches.
    /// </summary>
    private void SetHoveredListSlot(int slot)
    {
        if (_hoveredListSlot == slot)
            return;
        _hoveredListSlot = slot;
        Invalidate();
    }

    /// <summary>
    /// The text colour follows the enabled flag, so disabled buttons render with muted text.
    /// </summary>
    private void DrawButton(UiRasterizer renderer, RectangleF bounds, string text, bool active,
        bool enabled, InterfacePalette palette)
    {
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, active, false, false);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette) =>
        UiWindowChrome.DrawInset(renderer, bounds, palette, false, false);

    private static void DrawCaret(UiRasterizer renderer, UiTextBox input, InterfacePalette palette)
    {
        if (input.TryGetCaret(out var caret))
            renderer.Fill(caret, palette.Text);
    }

    /// <summary>
    /// Every state change goes through this method so that both cached layers are rebuilt together
    /// on the next draw.
    /// </summary>
    private void Invalidate()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Copies the value out, then nulls the slot, which makes each pending message single-use.
    /// </summary>
    private static T? Take<T>(ref T? value) where T : struct
    {
        var result = value;
        value = null;
        return result;
    }

    /// <summary>
    /// Leaves 34 pixels for the heading at the top and 6-pixel margins on the other sides.
    /// </summary>
    private static RectangleF GetWorkspaceBounds(RectangleF bounds) => new(
        bounds.Left + 6, bounds.Top + 34, bounds.Width - 12, bounds.Height - 34 - 6);
    private static RectangleF GetTabsBounds(RectangleF bounds) => new(
        bounds.Left + Inset, bounds.Top + TabTop, bounds.Width - Inset * 2f, 28);

    private static RectangleF GetItemSearchLabelBounds(RectangleF bounds) => new(
        bounds.Left + Inset, bounds.Top + FilterTop, 40, InputHeight);
    private static RectangleF GetItemSearchBounds(RectangleF bounds) => new(
        bounds.Left + 58, bounds.Top + FilterTop, 220, InputHeight);
    private static RectangleF GetSellerSearchLabelBounds(RectangleF bounds) => new(
        bounds.Left + 292, bounds.Top + FilterTop, 46, InputHeight);
    private static RectangleF GetSellerSearchBounds(RectangleF bounds) => new(
        bounds.Left + 344, bounds.Top + FilterTop, 280, InputHeight);
    private static RectangleF GetSearchButtonBounds(RectangleF bounds) => new(
        bounds.Left + 636, bounds.Top + FilterTop, 100, InputHeight);
    private static RectangleF GetClearButtonBounds(RectangleF bounds) => new(
        bounds.Left + 748, bounds.Top + FilterTop, 100, InputHeight);
    /// <summary>
    /// Five equal filter columns share the inner width: (860 - 24) / 5 = 167.2 each, drawn 161.2
    /// wide to leave a 6-pixel gap. For example, index 4 starts 12 + 668.8 pixels from the left.
    /// </summary>
    private static RectangleF GetFilterBounds(RectangleF bounds, int index)
    {
        const float width = (WindowWidth - Inset * 2f) / 5f;
        return new RectangleF(bounds.Left + Inset + index * width, bounds.Top + FilterSecondTop, width - 6, InputHeight);
    }
    /// <summary>
    /// History spans the full inner width of 836 pixels, and the other tabs use 560. Heights are
    /// 560 - 150 - 72 = 338 on Browse and 560 - 84 - 72 = 404 elsewhere.
    /// </summary>
    private RectangleF GetListPanelBounds(RectangleF bounds)
    {
        var top = _tab == Tab.Browse ? BrowseContentTop : StandardContentTop;
        var width = _tab == Tab.History
            ? bounds.Width - Inset * 2f
            : ListPanelWidth;
        return new RectangleF(bounds.Left + Inset, bounds.Top + top,
            width, bounds.Height - top - FooterHeight);
    }
    /// <summary>
    /// The grid panel is 350 wide and 560 - 84 - 34 = 442 high.
    /// </summary>
    private static RectangleF GetGridPanelBounds(RectangleF bounds) => new(
        bounds.Left + Inset, bounds.Top + StandardContentTop, 350,
        bounds.Height - StandardContentTop - 34);
    /// <summary>
    /// The detail panel starts 10 pixels to the right of the list or grid panel and runs to the
    /// right inset. That gives 860 - 12 - 582 = 266 pixels beside the list and 476 beside the grid.
    /// On Browse it matches the list's height, and elsewhere it extends to 34 pixels from the
    /// bottom.
    /// </summary>
    private RectangleF GetDetailPanelBounds(RectangleF bounds)
    {
        var top = _tab == Tab.Browse ? BrowseContentTop : StandardContentTop;
        var left = _tab == Tab.Sell ? GetGridPanelBounds(bounds).Right + PanelGap : GetListPanelBounds(bounds).Right + PanelGap;
        return new RectangleF(left, bounds.Top + top,
            bounds.Right - Inset - left, bounds.Height - top - (_tab == Tab.Browse ? FooterHeight : 34));
    }
    /// <summary>
    /// The grid is 320 by 240, which fits its 8 columns and 6 rows of 40-pixel cells exactly,
    /// starting one row height below the panel top to leave room for the source tabs.
    /// </summary>
    private static RectangleF GetGridBounds(RectangleF bounds)
    {
        var panel = GetGridPanelBounds(bounds);
        return new RectangleF(panel.Left + PanelInset, panel.Top + ListRowHeight, 320, 240);
    }
    private static RectangleF GetSellSourceTabsBounds(RectangleF bounds)
    {
        var panel = GetGridPanelBounds(bounds);
        return new RectangleF(panel.Left + PanelInset, panel.Top + 6, SellSourceTabsWidth, ListHeaderHeight);
    }
    /// <summary>
    /// Row i starts at 28 + 4 + i × 44 below the panel top, so the seventh row (i = 6) spans 296 to
    /// 336. Rows are 26 pixels narrower than the panel, which leaves room for the scroll bar.
    /// </summary>
    private static RectangleF GetListRowBounds(RectangleF panel, int visibleIndex) => new(
        panel.Left + PanelInset - 4,
        panel.Top + ListHeaderHeight + ListRowGap + visibleIndex * (ListRowHeight + ListRowGap),
        panel.Width - 26,
        ListRowHeight);
    private static RectangleF GetListIconBounds(RectangleF row) => new(
        row.Left + 2, row.Top, ListRowHeight, ListRowHeight);
    private RectangleF GetListItemIconBounds(RectangleF row) =>
        _tab == Tab.History ? GetHistoryIconBounds(row) : GetListIconBounds(row);
    private static RectangleF GetHistoryIconBounds(RectangleF row) =>
        new(GetHistoryColumnBounds(row, 1, false).Left, row.Top, ListRowHeight, ListRowHeight);
    private static RectangleF GetHistoryItemTextBounds(RectangleF row)
    {
        var itemBounds = GetHistoryColumnBounds(row, 1, false);
        var icon = GetHistoryIconBounds(row);
        return new RectangleF(icon.Right + 8, itemBounds.Top,
            itemBounds.Right - icon.Right - 8, itemBounds.Height);
    }
    private static RectangleF GetListScrollGridBounds(RectangleF panel) => new(
        panel.Left, panel.Top + ListHeaderHeight + ListRowGap, panel.Width - 16,
        304);
    private static RectangleF GetDetailIconBounds(RectangleF panel) => new(
        panel.Left + PanelInset, panel.Top + ListRowHeight, ListRowHeight, ListRowHeight);
    /// <summary>
    /// On Browse the quantity label is anchored 116 pixels above the panel bottom. On Sell it sits
    /// at top + 140, above the price label at top + 174.
    /// </summary>
    private RectangleF GetQuantityLabelBounds(RectangleF bounds)
    {
        var panel = GetDetailPanelBounds(bounds);
        var top = _tab == Tab.Browse ? panel.Bottom - 116 : panel.Top + 140;
        return new RectangleF(panel.Left + PanelInset, top, 90, InputHeight);
    }
    private RectangleF GetQuantityBounds(RectangleF bounds)
    {
        var label = GetQuantityLabelBounds(bounds);
        return new RectangleF(label.Left + 112, label.Top, GetDetailPanelBounds(bounds).Width - 132, InputHeight);
    }
    private RectangleF GetPriceLabelBounds(RectangleF bounds)
    {
        var panel = GetDetailPanelBounds(bounds);
        return new RectangleF(panel.Left + PanelInset, panel.Top + 174, 90, InputHeight);
    }
    private RectangleF GetPriceBounds(RectangleF bounds)
    {
        var label = GetPriceLabelBounds(bounds);
        return new RectangleF(label.Left + 112, label.Top, GetDetailPanelBounds(bounds).Width - 132, InputHeight);
    }
    /// <summary>
    /// The button is 10 pixels in from the panel edges and rests 10 pixels above its bottom.
    /// </summary>
    private RectangleF GetPrimaryActionBounds(RectangleF bounds)
    {
        var panel = GetDetailPanelBounds(bounds);
        return new RectangleF(panel.Left + 10, panel.Bottom - PanelInset - ActionHeight,
            panel.Width - PanelInset * 2, ActionHeight);
    }
    /// <summary>
    /// Previous and Next are 88 wide with a 6-pixel gap between them, ending at the right inset.
    /// The page text fills the space between the 250-pixel summary and these buttons.
    /// </summary>
    private static RectangleF GetPreviousBounds(RectangleF bounds) => new(
        bounds.Right - Inset - 190, bounds.Bottom - 64, 88, ActionHeight);
    private static RectangleF GetNextBounds(RectangleF bounds) => new(
        bounds.Right - Inset - 94, bounds.Bottom - 64, 88, ActionHeight);
    private static RectangleF GetSummaryBounds(RectangleF bounds) => new(
        bounds.Left + Inset, bounds.Bottom - 64, 250, ActionHeight);
    private static RectangleF GetPageBounds(RectangleF bounds) => new(
        bounds.Left + 270, bounds.Bottom - 64, bounds.Width - 490, ActionHeight);
    private static RectangleF GetStatusBounds(RectangleF bounds) => new(
        bounds.Left + Inset, bounds.Bottom - 30, bounds.Width - 24, 18);
    private static RectangleF GetListEmptyBounds(RectangleF panel) => new(
        panel.Left + PanelInset, panel.Top + ListHeaderHeight + 80, panel.Width - PanelInset * 2, 48);
    private static RectangleF GetGridSummaryBounds(RectangleF panel) => new(
        panel.Left + PanelInset, panel.Bottom - 34, panel.Width - PanelInset * 2, 24);
    /// <summary>
    /// Columns begin after a 50-pixel icon area and have widths 220, 58 and 100. The seller column
    /// takes the rest, with a minimum of 70. Header cells are inset 4 pixels horizontally and
    /// vertically.
    /// </summary>
    private static RectangleF GetListingColumnBounds(
        RectangleF bounds,
        int column,
        bool header)
    {
        const float iconWidth = ListRowHeight + 10f;
        var innerInset = header ? 4f : 0f;
        var left = bounds.Left + iconWidth + innerInset;
        var top = header ? bounds.Top + 4 : bounds.Top;
        var height = header ? bounds.Height - 8 : bounds.Height;
        return column switch
        {
            0 => new RectangleF(left, top, 220, height),
            1 => new RectangleF(left + 224, top, 58, height),
            2 => new RectangleF(left + 286, top, 100, height),
            3 => new RectangleF(left + 390, top, Math.Max(70,
                bounds.Right - (left + 390) - 6), height),
            _ => default,
        };
    }

    /// <summary>
    /// The column area is the width less 34. The columns take 17%, 31%, 10% and 17% of it, and the
    /// date takes the remaining 25%. For example, an 810-pixel row gives 776 pixels, so the item
    /// column is about 240 pixels wide.
    /// </summary>
    private static RectangleF GetHistoryColumnBounds(
        RectangleF bounds,
        int column,
        bool header)
    {
        var left = bounds.Left + (header ? Inset : PanelInset);
        var top = header ? bounds.Top + 4 : bounds.Top;
        var height = header ? bounds.Height - 8 : bounds.Height;
        var columnAreaWidth = bounds.Width - 34;
        var first = columnAreaWidth * 0.17f;
        var item = columnAreaWidth * 0.31f;
        var quantity = columnAreaWidth * 0.10f;
        var total = columnAreaWidth * 0.17f;
        return column switch
        {
            0 => new RectangleF(left, top, first, height),
            1 => new RectangleF(left + first, top, item, height),
            2 => new RectangleF(left + first + item, top, quantity, height),
            3 => new RectangleF(left + first + item + quantity, top, total, height),
            4 => new RectangleF(left + first + item + quantity + total, top, columnAreaWidth - (first + item + quantity + total), height),
            _ => default,
        };
    }

    /// <summary>
    /// A null value stands for "all profiles", which the search request sends as no profile filter.
    /// </summary>
    private static UiComboOption<MirProfile?>[] CreateProfileOptions(InterfaceLanguage language) =>
    [
        new(null, language.MarketplaceAllProfiles),
        new(MirProfile.Mir2, "Mir 2"),
        new(MirProfile.Mir3, "Mir 3"),
    ];

    /// <summary>
    /// The null "all types" option comes first, followed by every ItemType value in enum order,
    /// each labelled in the current language.
    /// </summary>
    private static UiComboOption<ItemType?>[] CreateTypeOptions(InterfaceLanguage language) =>
        new UiComboOption<ItemType?>[] { new(null, language.MarketplaceAllTypes) }
        .Concat(Enum.GetValues<ItemType>().Select(type => new UiComboOption<ItemType?>(
            type, language.ItemTypeName(type)))).ToArray();

    private static UiComboOption<ItemRarity?>[] CreateRarityOptions(InterfaceLanguage language) =>
        new UiComboOption<ItemRarity?>[] { new(null, language.MarketplaceAllRarities) }
        .Concat(Enum.GetValues<ItemRarity>().Select(rarity => new UiComboOption<ItemRarity?>(
            rarity, language.ItemRarityName(rarity)))).ToArray();

    /// <summary>
    /// false means any usability and true limits results to usable items. Clear resets the combo to
    /// false.
    /// </summary>
    private static UiComboOption<bool>[] CreateUsabilityOptions(InterfaceLanguage language) =>
    [
        new(false, language.MarketplaceAnyUsability),
        new(true, language.MarketplaceUsableOnly),
    ];

    /// <summary>
    /// Every sort order appears, in enum order, and there is no "none" option.
    /// </summary>
    private static UiComboOption<MarketplaceSortOrder>[] CreateSortOptions(InterfaceLanguage language) =>
        Enum.GetValues<MarketplaceSortOrder>().Select(sort => new UiComboOption<MarketplaceSortOrder>(
            sort, language.MarketplaceSortName(sort))).ToArray();

    /// <summary>
    /// The member order matches the indices 0 to 3 passed to MarketplaceTabName.
    /// </summary>
    private enum Tab { Browse, Sell, Listings, History }
    private enum SellSource { Inventory, Storage, CompanionBag }
    private const float SellSourceTabsWidth = 320f;

    /// <summary>
    /// The tuple order (title, tab, body, small, count, button) must match the deconstruction in
    /// the constructor and in SetLanguage. The count style is trailing-aligned so stack counts sit
    /// at the right of a cell.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle) CreateStyles(
        UiRasterizer renderer, InterfaceLanguage language)
    {
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language, false),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.SemiBold),
            renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Leading, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 10, TextAlignment.Leading, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 10, TextAlignment.Trailing, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, FontWeight.Normal));
    }

    /// <summary>
    /// Disposes all six current styles. Callers must assign new ones before the next draw, as
    /// SetLanguage does.
    /// </summary>
    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _countStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _tabStyle.Dispose();
        _titleStyle.Dispose();
    }
}
