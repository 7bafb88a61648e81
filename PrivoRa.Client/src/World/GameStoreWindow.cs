/*
 * Runs an in-game store window with three tabs: a filtered grid of items to buy, a paged purchase
 * history with refunds, and test gold top-ups. The same window also serves voucher services (name
 * change, hair change, armour gender change) after OpenService. Draw rebuilds the cached contents
 * on demand, and that rebuild refills _hits and _icons, which the pointer handlers then use to
 * resolve clicks and hovers. Nothing is sent directly: actions only fill _request or
 * _serviceRequest, which the owner drains with TakeRequest and TakeServiceRequest, and server
 * state comes back through Apply. Queue refuses new actions while _pending is set, and _pending
 * clears only when Apply sees a matching CompletedRequestId.
 */
using Vortice.Mathematics;
using Vortice.DirectWrite;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class GameStoreWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// The window has a fixed 940×650 size. CardHeight is the height of one shop card, and it is
    /// also used as the left inset of the search box and the card grid.
    /// </summary>
    private const float Width = 940f, Height = 650f, CardHeight = 184f;
    private const float Gap = 12f;
    /// <summary>
    /// Row counts round up per Columns. For example, 7 items give (7 + 2) / 3 = 3 rows.
    /// </summary>
    private const int Columns = 3;
    /// <summary>
    /// Bounds are stored relative to the window's top-left corner, and FindHit subtracts the window
    /// position before testing. Id holds the tab index, category row, item id, receipt id or top-up
    /// amount, depending on Action. Record equality compares all three fields, so a freshly built
    /// Hit can match _hovered.
    /// </summary>
    private readonly record struct Hit(RectangleF Bounds, Action Action, long Id = 0);
    private enum Action { Tab, Category, Buy, Refund, TopUp, Minus, Plus, Confirm, Cancel, Previous, Next, Retry, ServiceConfirm, ServiceCancel }
    /// <summary>
    /// The declaration order must match the tab buttons, because each button passes its loop index
    /// as Id and OnLeftPointerUp casts it back to Tab.
    /// </summary>
    private enum Tab { Shop, History, TopUp }
    private readonly UiRasterizer _renderer;
    private UiTextStyle _title, _body, _button;
    private InterfaceLanguage _language;
    private readonly CharacterInventory _inventory;
    private readonly TextEditor _searchEditor = new();
    private readonly UiTextBox _search;
    /// <summary>
    /// _cache holds the main window contents and _confirmationCache holds the buy/refund dialog.
    /// InvalidateChrome always clears both together.
    /// </summary>
    private readonly UiTextureCache _cache = new(), _confirmationCache = new();
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// _hits is rebuilt only while cached contents are redrawn, and it holds only enabled buttons.
    /// _icons holds item icon areas in window coordinates, used to draw textures over the cache and
    /// for hover tooltips.
    /// </summary>
    private readonly List<Hit> _hits = [];
    private readonly List<(long Id, RectangleF Bounds)> _icons = [];
    /// <summary>
    /// These hold per-item purchase amounts and per-receipt refund amounts. A missing key means an
    /// amount of 1.
    /// </summary>
    private readonly Dictionary<long, int> _quantities = [], _refundQuantities = [];
    private readonly UiComboBox<GameStoreCurrency> _currency;
    /// <summary>
    /// The constructor arguments match the rows drawn per page: two card rows, five history rows
    /// and ten category rows.
    /// </summary>
    private readonly ItemGridScrollBar _cardsScroll = new(2), _historyScroll = new(5), _categoryScroll = new(10);
    private string _status = string.Empty, _confirmationName = string.Empty, _selectedCategory = string.Empty;
    private string[] _categories = [];
    private Tab _tab;
    private GameStoreStateMessage? _state;
    /// <summary>
    /// _request waits for TakeRequest. _pending is the action still waiting for a server answer.
    /// _confirmation is the buy or refund the player has yet to approve in the dialog.
    /// </summary>
    private GameStoreRequestMessage? _request, _pending, _confirmation;
    /// <summary>
    /// All of these are Environment.TickCount64 milliseconds. _receivedAt anchors the Hunt Gold
    /// countdown, _requestedAt drives the Retry button, _nextRefresh paces polling, and _lastSecond
    /// forces one redraw per second.
    /// </summary>
    private long _receivedAt, _requestedAt, _nextRefresh, _lastSecond, _hoveredItemId;
    private Hit? _hovered, _pressed;
    /// <summary>
    /// A non-null _service switches every input and drawing path into service mode.
    /// </summary>
    private ItemDefinition? _service;
    private long _serviceItemId;
    private ItemUseRequestMessage? _serviceRequest;
    private CharacterAppearance _serviceAppearance;
    private EquipmentPaperDoll? _servicePreview;
    private CharacterAppearance? _previewAppearance;
    private Func<CharacterAppearance, EquipmentPaperDoll>? _createPreview;
    /// <summary>
    /// These service combo boxes start with placeholder options. OpenService replaces the options
    /// before they are shown.
    /// </summary>
    private readonly UiComboBox<int> _hair = new(300f, 30f, 30f, 8, new UiComboOption<int>(0, "Style 1"));
    private readonly UiComboBox<int> _colour = new(300f, 30f, 30f, 8, new UiComboOption<int>(0, "Original"));
    private readonly UiComboBox<long> _armour = new(600f, 30f, 30f, 8, new UiComboOption<long>(0, "No eligible armour"));
    /// <summary>
    /// The three text styles are owned by the window. They are disposed and recreated in
    /// SetLanguage and disposed in Dispose.
    /// </summary>
    public GameStoreWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures, UiTextInputScope textInput) : base(Width, Height, 34, Width, Height, Width, Height)
    {
        _renderer = renderer;
        _language = language;
        _inventory = inventory;
        _textures = textures;
        (_title, _body, _button) = Styles(renderer, language);
        // The search box asks for redraws through InvalidateChrome. Every text change goes through
        // FilterChanged, so the card grid scrolls back to the top.
        _search = new(350, 30, _searchEditor, _body, false, textInput, invalidated: InvalidateChrome, textChanged: FilterChanged);
        _currency = new(170, 30, 30,
            new UiComboOption<GameStoreCurrency>(GameStoreCurrency.GameGold, "Game Gold"),
            new UiComboOption<GameStoreCurrency>(GameStoreCurrency.HuntGold, "Hunt Gold"));
    }
    public bool HasTextInputFocus => _search.IsFocused;
    /// <summary>
    /// Builds a tooltip entry for the shop icon under the pointer. It is suppressed while the
    /// confirmation dialog is open, and its last argument carries whether Hunt Gold is the selected
    /// currency.
    /// </summary>
    public ItemTooltipItem? HoveredItem =>
        IsOpen && !_confirmation.HasValue && _hoveredItemId != 0
            ? new(0, _inventory.GetDefinition(_hoveredItemId), 1,
                _inventory.GetDefinition(_hoveredItemId).BaseDurability, new(), new(), null,
                new(0, 0, 0, false, _currency.Selected == GameStoreCurrency.HuntGold, 0))
            : null;
    public void DefocusText() => _search.SetFocused(false);
    /// <summary>
    /// Leaves service mode first so the store contents show. A fresh query is queued unless an
    /// action is still waiting for its answer.
    /// </summary>
    public void Open()
    {
        CloseService(); OpenWindow();
        if (_pending is null) QueueQuery();
    }
    /// <summary>
    /// The receive time is stored so the Hunt Gold countdown can subtract the time elapsed since
    /// this state arrived.
    /// </summary>
    public void Apply(GameStoreStateMessage state)
    {
        _state = state; _receivedAt = Environment.TickCount64;
        // Only the reply to the pending action clears it. The status text changes only when the
        // server sends a non-empty message, otherwise the previous text stays.
        if (_pending is { } pending && pending.RequestId == state.CompletedRequestId)
        {
            _pending = null;
            if (state.Message.Length > 0) _status = state.Message;
        }
        // Categories are rebuilt as a distinct sorted list. The selection is re-validated only
        // when that list actually changes.
        var categories = state.ItemIds.Select(id => _inventory.GetDefinition(id).GameStoreCategory)
            .Distinct().Order().ToArray();
        if (!_categories.SequenceEqual(categories)) { _categories = categories; UpdateCategories(); }
        ClampScroll(); InvalidateChrome();
    }
    /// <summary>
    /// Hands out the queued message once and clears it, so each request is sent a single time.
    /// </summary>
    public GameStoreRequestMessage? TakeRequest() { var request = _request; _request = null; return request; }
    /// <summary>
    /// Does nothing while another action is pending. Otherwise the same message becomes both the
    /// outgoing request and the pending one, so Retry can resend it. Queuing also closes the
    /// confirmation dialog.
    /// </summary>
    private void Queue(GameStoreRequestMessage request)
    {
        if (_pending is not null) return;
        _pending = _request = request;
        _requestedAt = Environment.TickCount64; _confirmation = null;
        DefocusText(); InvalidateChrome();
    }
    /// <summary>
    /// Queries never set _pending, so they neither block actions nor offer Retry. A query is
    /// skipped if anything is pending or still unsent. The page falls back to the current state's
    /// page, then to 0, and the next automatic poll is always pushed 2 seconds ahead.
    /// </summary>
    private void QueueQuery(int? page = null)
    {
        if (_pending is null && _request is null)
            _request = new GameStoreRequestMessage(GameStoreAction.Query, Guid.Empty, 0,
                GameStoreCurrency.GameGold, 1, 0, 0, page ?? _state?.Page ?? 0);
        _nextRefresh = Environment.TickCount64 + 2000;
    }
    private void UpdateCategories()
    {
        // An empty selected category means "All". A category that disappeared from the store falls
        // back to it.
        if (!_categories.Contains(_selectedCategory)) _selectedCategory = string.Empty;
        // The category list has one extra row for "All", hence the + 1 used everywhere the
        // category count is passed.
        _categoryScroll.Clamp(_categories.Length + 1);
    }
    private void FilterChanged()
    {
        _cardsScroll.Reset();
        _hoveredItemId = 0;
        InvalidateChrome();
    }
    /// <summary>
    /// Keeps items matching the selected category and containing the trimmed search text, ignoring
    /// case. An empty search matches everything, and no state yields an empty array.
    /// </summary>
    private ItemDefinition[] Filtered() => _state?.ItemIds.Select(_inventory.GetDefinition)
        .Where(item => (_selectedCategory.Length == 0 || item.GameStoreCategory == _selectedCategory) &&
            item.Name.Contains(_searchEditor.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray() ?? [];
    /// <summary>
    /// History uses one row per receipt; the shop uses card rows of Columns items each.
    /// </summary>
    private int RowCount => _tab == Tab.History ? _state?.Receipts.Count ?? 0 : (Filtered().Length + Columns - 1) / Columns;
    private ItemGridScrollBar ScrollBar => _tab == Tab.History ? _historyScroll : _cardsScroll;
    private RectangleF Grid => new(Bounds.Left + CardHeight, Bounds.Top + 168, 732, 380);
    private RectangleF CategoryList => new(Bounds.Left + 14, Bounds.Top + 168, 154, 380);
    private void ClampScroll() => ScrollBar.Clamp(RowCount);
    /// <summary>
    /// Wheel input is routed in priority order: service combos, then nothing during confirmation or
    /// on the top-up tab, then the currency combo, the category list and finally the grid.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (_service is not null)
        {
            bool handledService = _hair.Scroll(point, delta) || _colour.Scroll(point, delta) ||
                _armour.Scroll(point, delta);
            if (handledService) InvalidateChrome();
            return handledService;
        }
        if (_confirmation.HasValue || _tab == Tab.TopUp) return false;
        // Changing currency changes prices and affordability, so the grid goes through the same
        // reset as a filter change.
        if (_currency.Scroll(point, delta)) { FilterChanged(); return true; }
        if (_tab == Tab.Shop && (CategoryList.Contains(point) ||
            _categoryScroll.ContainsActiveTrack(point, CategoryList, _categories.Length + 1)))
        {
            bool handledCategory = _categoryScroll.Scroll(delta, _categories.Length + 1);
            // Scrolling moves every category row, so the stored pressed and hovered hits no longer
            // match and are dropped.
            if (handledCategory) { _pressed = _hovered = null; InvalidateChrome(); }
            return handledCategory;
        }
        // The wheel also works over the scroll bar track beside the grid, not only over the cards.
        if (!Grid.Contains(point) && !ScrollBar.ContainsActiveTrack(point, Grid, RowCount)) return false;
        bool handled = ScrollBar.Scroll(delta, RowCount);
        if (handled) { _hoveredItemId = 0; InvalidateChrome(); }
        return handled;
    }
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    protected override void InvalidateChrome()
    {
        _cache.Invalidate();
        _confirmationCache.Invalidate();
    }
    protected override void OnLeftPointerDown(PointF point)
    {
        // While the dialog is open, only the dialog buttons found by FindHit react. The combo,
        // search, category list and scroll bars are skipped.
        if (_service is not null) { ServicePointerDown(point); return; }
        if (_confirmation is null)
        {
            // When the currency list is open, a click outside it only collapses the list and is
            // otherwise swallowed.
            if (_currency.IsExpanded || _currency.Contains(point))
            {
                if (_currency.Contains(point)) _currency.Click(point); else _currency.Collapse();
                DefocusText(); InvalidateChrome(); return;
            }
            if (_tab == Tab.Shop && _search.Contains(point))
            {
                _search.PointerDown(_renderer, point, ExtendPointerSelection);
                return;
            }
            if (_tab == Tab.Shop &&
                _categoryScroll.BeginInteraction(point, CategoryList, _categories.Length + 1))
            { DefocusText(); InvalidateChrome(); return; }
            if (_tab != Tab.TopUp && ScrollBar.BeginInteraction(point, Grid, RowCount))
            { DefocusText(); InvalidateChrome(); return; }
        }
        DefocusText(); _pressed = FindHit(point); _hovered = _pressed;
        // A press on empty space starts moving the window, but not while the confirmation dialog
        // is open.
        if (_pressed is null && _confirmation is null) BeginWindowInteraction(point);
        InvalidateChrome();
    }
    protected override void OnPointerMove(PointF point)
    {
        if (_service is not null)
        {
            // In service mode, each move redraws so combo hover states stay current.
            _hovered = FindHit(point);
            _hair.PointerMove(point);
            _colour.PointerMove(point);
            _armour.PointerMove(point);
            InvalidateChrome();
            return;
        }
        // Icon hover is suppressed while the currency list is expanded, because the drop-down is
        // drawn over the cards.
        _hoveredItemId = _tab == Tab.Shop && !_currency.IsExpanded
            ? _icons.FirstOrDefault(icon => icon.Bounds.Contains(point)).Id
            : 0;
        // An active scroll bar drag takes every move until release.
        if (ScrollBar.IsDragging) { ScrollBar.MoveInteraction(point.Y, Grid, RowCount); InvalidateChrome(); return; }
        if (_categoryScroll.IsDragging)
        { _categoryScroll.MoveInteraction(point.Y, CategoryList, _categories.Length + 1); InvalidateChrome(); return; }
        Hit? hit = FindHit(point);
        // A redraw happens only when the hovered hit changes or the combo reports a hover change.
        if (hit != _hovered || _currency.PointerMove(point)) {_hovered = hit; InvalidateChrome(); }
    }
    protected override void OnLeftPointerUp()
    {
        // Releasing a scroll bar drag consumes the release, so no button fires.
        if (ScrollBar.EndInteraction()) { InvalidateChrome(); return; }
        if (_categoryScroll.EndInteraction()) { InvalidateChrome(); return; }
        // An action fires only if the pointer is released over the same hit it was pressed on.
        // Sliding off the button cancels it.
        if (_pressed is {} hit && _hovered == hit)
        {
            UiButtonFeedback.Play();
            switch (hit.Action)
            {
                case Action.ServiceConfirm: ConfirmService(); break;
                case Action.ServiceCancel: Close(); break;
                // Switching tabs discards any open confirmation and clamps the scroll bar that
                // belongs to the new tab.
                case Action.Tab: _tab = (Tab)hit.Id; _confirmation = null; _currency.Collapse();
                    ClampScroll(); break;
                case Action.Category:
                    // Id 0 is the "All" row; other ids are one-based indexes into _categories.
                    _selectedCategory = hit.Id == 0 ? string.Empty : _categories[(int)hit.Id - 1];
                    FilterChanged(); break;
                // On the history tab the amount is capped at the receipt's refundable count, and
                // in the shop at 999. Math.Max keeps the clamp range valid when nothing is
                // refundable. Example: refundable 3, current 3, Plus gives Clamp(4, 1, 3) = 3.
                case Action.Minus or Action.Plus:
                    var quantities = _tab == Tab.History ? _refundQuantities : _quantities;
                    var maximum = _tab == Tab.History
                        ? _state!.Value.Receipts.Single(receipt => receipt.Id == hit.Id).Refundable
                        : 999;
                    quantities[hit.Id] = Math.Clamp(quantities.GetValueOrDefault(hit.Id, 1) +
                        (hit.Action == Action.Plus ? 1 : -1), 1, Math.Max(1, maximum));
                    break;
                // Only prepares the dialog, with a new request id, the chosen amount and the unit
                // price for the selected currency. Nothing is sent until Confirm.
                case Action.Buy:
                    var purchase = _inventory.GetDefinition(hit.Id);
                    _confirmationName = purchase.Name;
                    _confirmation = new(GameStoreAction.Buy, Guid.NewGuid(), purchase.Id,
                        _currency.Selected, _quantities.GetValueOrDefault(purchase.Id, 1),
                        GameStoreRules.Price(purchase, _currency.Selected));
                    break;
                case Action.Refund:
                    var receipt = _state!.Value.Receipts.Single(receipt => receipt.Id == hit.Id);
                    _confirmationName = receipt.Name;
                    // The refund amount is capped again at the refundable count. The receipt id
                    // and current history page are carried in the request.
                    _confirmation = new(GameStoreAction.Refund, Guid.NewGuid(), 0, receipt.Currency,
                        Math.Min(receipt.Refundable, _refundQuantities.GetValueOrDefault(receipt.Id, 1)), receipt.UnitPrice, receipt.Id, _state.Value.Page);
                    break;
                // Top-ups skip the confirmation dialog. Id is the gold amount taken from the
                // top-up card.
                case Action.TopUp: Queue(new(GameStoreAction.TestTopUp, Guid.NewGuid(), 0,
                    GameStoreCurrency.GameGold, (int)hit.Id)); break;
                // The guard ignores a Confirm hit left over after the dialog has closed.
                case Action.Confirm when _confirmation is not null: Queue(_confirmation.Value); break;
                case Action.Cancel: _confirmation = null; break;
                // Paging resets the history scroll and asks for the adjacent page. The buttons are
                // only clickable when that page exists.
                case Action.Previous: _historyScroll.Reset(); QueueQuery(_state!.Value.Page - 1); break;
                case Action.Next: _historyScroll.Reset(); QueueQuery(_state!.Value.Page + 1); break;
                // Resends the pending message with its original RequestId so Apply can still match
                // the reply. It also restarts the 10-second Retry timer.
                case Action.Retry: _request = _pending; _requestedAt = Environment.TickCount64; break;
            }
        }
        _pressed = null; InvalidateChrome();
    }
    /// <summary>
    /// Drops every transient pointer state, including scroll drags and the open currency list.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        _hovered = _pressed = null;
        _hoveredItemId = 0;
        ScrollBar.EndInteraction();
        _categoryScroll.EndInteraction();
        _currency.Collapse();
        InvalidateChrome();
    }
    /// <summary>
    /// Closing leaves service mode and discards an unconfirmed buy or refund.
    /// </summary>
    protected override void OnClosed() { CloseService(); DefocusText(); _confirmation = null; _currency.Collapse(); }
    public override void Arrange(UiViewport viewport)
    {
        base.Arrange(viewport);
        if (_service is not null) { ArrangeService(); return; }
        _search.Arrange(new(Bounds.Left + CardHeight, Bounds.Top + 122, 350, 30), _language.FlowDirection);
        _currency.Arrange(new(Bounds.Right - 194, Bounds.Top + 122, 170, 30), _language.FlowDirection);
        // The currency can only change on the shop tab, when no action is pending and no dialog is
        // open.
        _currency.IsEnabled = _tab == Tab.Shop && _pending is null && _confirmation is null;
    }
    /// <summary>
    /// Drawing order matters: window skin, cached contents, item textures over the cache, then the
    /// confirmation dialog on top.
    /// </summary>
    public override void Draw(GraphicsDevice graphics, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        Arrange(viewport);
        graphics.WindowSkin.Draw(viewport, Bounds, 50);
        if (_service is not null)
        {
            // While the name field has focus in service mode, the cache is rebuilt every frame.
            if (HasTextInputFocus) InvalidateChrome();
            graphics.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer =>
                DrawService(renderer, palette));
            DrawServicePreview(viewport);
            return;
        }
        long now = Environment.TickCount64;
        // Polls the store every 2 seconds, but only while idle, with no dialog and no open
        // currency list.
        if (_pending is null && _confirmation is null && !_currency.IsExpanded && now >= _nextRefresh)
        { QueueQuery(); _nextRefresh = now + 2000; }
        // Rebuilds at least once per second for the Hunt Gold countdown, and every frame while the
        // search box has focus.
        if (_lastSecond != now / 1000 || HasTextInputFocus) { _lastSecond = now / 1000; InvalidateChrome(); }
        graphics.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        if (_confirmation is null)
        {
            // Icons are skipped while confirming so they do not show through the dimming overlay.
            foreach ((long id, RectangleF area) in _icons)
                if (_textures.TryGet(_inventory.GetDefinition(id), out var texture))
                    graphics.DrawTexture(texture, ItemPresentation.GetCellIconBounds(area,
                        texture.Width, texture.Height, 1), viewport);
        }
        if (_confirmation is { } confirmation)
        {
            var dialog = new RectangleF(Bounds.Left + 200, Bounds.Top + 205, 540, 240);
            graphics.WindowSkin.Draw(viewport, dialog, 50);
            graphics.DrawUiCache(_confirmationCache, dialog, viewport.Scale.Factor, renderer =>
                DrawConfirmation(renderer, dialog, confirmation, palette));
        }
    }
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Hit targets and icon areas are rebuilt here from scratch, so they always describe the
        // last cached render.
        _hits.Clear(); _icons.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.GameStoreTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _title,
            palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _title, palette, true);
        Text(renderer, palette, $"Game Gold: {_state?.GameGold ?? 0:N0}",
            new(Bounds.Left + 18, Bounds.Top + 39, 300, 30));
        // Remaining time is the server's value minus time elapsed since it arrived, rounded up to
        // whole seconds; without state it uses 180000. Example: 61500 left after 1000 elapsed
        // gives (60500 + 999) / 1000 = 61, shown as 1:01.
        long seconds = Math.Max(0, ((_state?.HuntGoldRemainingMilliseconds ?? 180_000) -
            (Environment.TickCount64 - _receivedAt) + 999) / 1000);
        Text(renderer, palette, $"Hunt Gold: {_state?.HuntGold ?? 0:N0}  ·  +1 in {seconds / 60}:{seconds % 60:00}",
            new(Bounds.Left + 410, Bounds.Top + 39, 506, 30));
        string[] tabs = [_language.GameStoreBrowse, _language.GameStoreHistory, _language.GameStoreTopUp];
        // Tab buttons sit 302 pixels apart and pass their index as Id.
        for (int i = 0; i < tabs.Length; i++) Button(renderer, palette,
            new(Bounds.Left + 14 + i * 302, Bounds.Top + 80, 290, 32), tabs[i], Action.Tab,
            true, i);
        if (_tab == Tab.TopUp) DrawTopUps(renderer, palette);
        else
        {
            if (_tab == Tab.Shop) DrawCategories(renderer, palette);
            if (_tab == Tab.Shop)
            {
                Text(renderer, palette, _language.GameStoreSearch,
                    new(Bounds.Left + 14, Bounds.Top + 122, 154, 30));
                _search.Draw(renderer, palette);
                Text(renderer, palette, _language.GameStorePayWith,
                    new(Bounds.Right - 282, Bounds.Top + 122, 80, 30));
                _currency.Draw(renderer, _button, palette);
                DrawCards(renderer, palette);
            } else DrawHistory(renderer, palette);
            ScrollBar.Draw(renderer, Grid, RowCount, palette);
        }
        Text(renderer, palette, _status, new(Bounds.Left + 14, Bounds.Top + 598, 912, 42));
        // Retry appears only after an action has waited more than 10 seconds for its answer.
        if (_pending is not null && Environment.TickCount64 - _requestedAt > 10000)
            Button(renderer, palette, new(Bounds.Right - 124, Bounds.Top + 556, 100, 32),
                _language.GameStoreRetry, Action.Retry, true);
        // The currency drop-down is drawn last so it covers the cards beneath it.
        _currency.DrawDropDown(renderer, _button, palette);
        // Dims the whole window behind the confirmation dialog.
        if (_confirmation is not null) renderer.Fill(Bounds, new Color4(0, 0, 0, .65f));
    }
    private void DrawConfirmation(UiRasterizer renderer, RectangleF dialog,
        GameStoreRequestMessage confirmation, InterfacePalette palette)
    {
        // Clearing _hits here leaves only the dialog's buttons as click targets.
        _hits.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, dialog, palette);
        renderer.Text(confirmation.Action == GameStoreAction.Buy
                ? _language.GameStoreConfirm : _language.GameStoreRefund,
            UiWindowChrome.GetArtworkTitleBounds(dialog, 52), _title, palette.Text);
        // The total is shown only when UnitPrice × Amount fits in a long; otherwise a dash
        // replaces it.
        string price = confirmation.UnitPrice <= long.MaxValue / confirmation.Amount
            ? (confirmation.UnitPrice * confirmation.Amount).ToString("N0") : "—";
        Text(renderer, palette,
            $"{confirmation.Amount:N0} × {_confirmationName}\n{price} {CurrencyName(confirmation.Currency)}",
            new RectangleF(dialog.Left + 24, dialog.Top + 65, dialog.Width - 48, 90));
        // Yes is disabled while an action is pending.
        Button(renderer, palette, UiWindowChrome.GetDialogButtonBounds(dialog, 0),
            _language.Yes, Action.Confirm, _pending is null);
        Button(renderer, palette, UiWindowChrome.GetDialogButtonBounds(dialog, 1),
            _language.Cancel, Action.Cancel, true);
    }
    /// <summary>
    /// Ten visible rows starting at the scroll offset. Row 0 is "All", and row n shows
    /// _categories[n − 1].
    /// </summary>
    private void DrawCategories(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.FillRounded(CategoryList, 8, palette.Field);
        renderer.OutlineRounded(CategoryList, 8, palette.FieldBorder);
        for (int i = 0; i < 10; i++)
        {
            int category = _categoryScroll.Offset + i;
            if (category > _categories.Length) break;
            string name = category == 0 ? string.Empty : _categories[category - 1];
            var area = new RectangleF(
                CategoryList.Left + 4,
                CategoryList.Top + i * 38 + 4,
                CategoryList.Width - 8,
                30);
            // Hit bounds are converted to window-relative coordinates, matching how FindHit tests
            // points.
            var hit = new Hit(new RectangleF(
                area.Left - Bounds.Left,
                area.Top - Bounds.Top,
                area.Width,
                area.Height), Action.Category, category);
            _hits.Add(hit);
            // With no selected category, the empty name of row 0 matches, so "All" shows as
            // selected.
            bool selected = name == _selectedCategory;
            renderer.FillRounded(area, 5, selected || _hovered == hit
                ? palette.Button : palette.Field);
            if (selected) renderer.OutlineRounded(area, 5, palette.ButtonBorder, 2);
            Text(renderer, palette, category == 0 ? _language.GameStoreAll : name,
                new RectangleF(area.Left + 6, area.Top, area.Width - Gap, area.Height));
        }
        _categoryScroll.Draw(renderer, CategoryList, _categories.Length + 1, palette);
    }
    private void DrawCards(UiRasterizer renderer, InterfacePalette palette)
    {
        var items = Filtered();
        // The scroll is clamped against the current filter result, because filtering may shrink
        // the grid below the offset.
        _cardsScroll.Clamp((items.Length + Columns - 1) / Columns);
        if (items.Length == 0) { Text(renderer, palette, _language.GameStoreEmpty, Grid); return; }
        // Three cards share the grid width minus two gaps: (732 − 24) / 3 = 236 pixels each.
        float width = (Grid.Width - Gap * 2) / 3;
        for (int i = 0; i < 2 * Columns; i++)
        {
            int index = _cardsScroll.Offset * Columns + i;
            if (index >= items.Length) break;
            var item = items[index];
            // Six slots are laid out as i % 3 for the column and i / 3 for the row. Rows are 196
            // pixels apart, which is the card height plus one gap.
            var card = new RectangleF(Grid.Left + i % 3 * (width + Gap), Grid.Top + i / 3 * 196, width, CardHeight);
            renderer.FillRounded(card, 8, palette.Field);
            renderer.OutlineRounded(card, 8, palette.FieldBorder);
            Text(renderer, palette, item.Name, new(card.Left + 10, card.Top + 6, card.Width - 20, 34));
            var iconBounds = new RectangleF(card.Left + Gap, card.Top + 46, 54, 54);
            ItemPresentation.DrawCellBackground(renderer, iconBounds, palette);
            ItemPresentation.DrawRarityBorder(renderer, iconBounds, item.Rarity);
            _icons.Add((item.Id, iconBounds));
            long price = GameStoreRules.Price(item, _currency.Selected);
            int quantity = _quantities.GetValueOrDefault(item.Id, 1);
            // _state is present here because Filtered returns no items without it.
            long balance = _currency.Selected == GameStoreCurrency.GameGold
                ? _state!.Value.GameGold : _state!.Value.HuntGold;
            Text(renderer, palette, price > 0 ? $"{price:N0}\n{CurrencyName(_currency.Selected)}" : "—",
                new RectangleF(iconBounds.Right + 10, card.Top + 46, card.Right - iconBounds.Right - 20, 50));
            Quantity(renderer, palette, item.Id, quantity, new(card.Left + Gap, card.Top + 111, card.Width - 24, 25),
                _pending is null);
            Button(renderer, palette, new(card.Left + Gap, card.Top + 148, card.Width - 24, 26),
                _language.ShopBuy, Action.Buy, _pending is null && price > 0 && price <= balance / quantity, item.Id);
        }
    }
    private void DrawHistory(UiRasterizer renderer, InterfacePalette palette)
    {
        // Shows the empty notice when there is no state or no receipts.
        if (_state is not { Receipts.Count: > 0 } state) { Text(renderer, palette, _language.GameStoreNoHistory, Grid); return; }
        for (int i = 0; i < 5; i++)
        {
            int index = _historyScroll.Offset + i;
            if (index >= state.Receipts.Count) break;
            var receipt = state.Receipts[index];
            var row = new RectangleF(Grid.Left, Grid.Top + i * 76, Grid.Width, 70);
            renderer.FillRounded(row, 8, palette.Field);
            Text(renderer, palette, $"{receipt.Name}  × {receipt.Amount:N0}\n{new DateTime(receipt.CreatedUtcTicks, DateTimeKind.Utc).ToLocalTime():g}",
                new(row.Left + 10, row.Top + 8, 280, 54));
            Text(renderer, palette, $"{receipt.UnitPrice:N0} {CurrencyName(receipt.Currency)}\n{_language.GameStoreUnused}: {receipt.Refundable} · {_language.GameStoreRefunded}: {receipt.Refunded}",
                new(row.Left + 300, row.Top + 8, 230, 54));
            // Test top-up receipts get no quantity or refund controls.
            if (!receipt.TestTopUp)
            {
                // The displayed amount is limited to the refundable count but never drops below 1.
                int quantity = Math.Min(Math.Max(1, receipt.Refundable), _refundQuantities.GetValueOrDefault(receipt.Id, 1));
                Quantity(renderer, palette, receipt.Id, quantity, new(row.Right - 166, row.Top + 7, 150, 22),
                    receipt.Refundable > 0 && _pending is null);
                Button(renderer, palette, new(row.Right - 166, row.Top + 36, 150, 25), _language.GameStoreRefund,
                    Action.Refund, receipt.Refundable > 0 && _pending is null, receipt.Id);
            }
        }
        // History is paged in 40 receipts per page; "◀" works from page 1 onward.
        Button(renderer, palette, new(Grid.Left, Bounds.Top + 556, 112, 30), "◀", Action.Previous, state.Page > 0 && _pending is null);
        // The page count rounds up and is at least 1. Example: 85 receipts give (85 + 39) / 40 = 3
        // pages.
        Text(renderer, palette, $"{state.Page + 1} / {Math.Max(1, (state.TotalReceipts + 39) / 40)}",
            new(Grid.Left + 128, Bounds.Top + 556, 120, 30));
        Button(renderer, palette, new(Grid.Left + 264, Bounds.Top + 556, 112, 30), "▶", Action.Next,
            (state.Page + 1L) * 40 < state.TotalReceipts && _pending is null);
    }
    private void DrawTopUps(UiRasterizer renderer, InterfacePalette palette)
    {
        Text(renderer, palette, _language.GameStoreTestNotice, new(Bounds.Left + 24, Bounds.Top + 132, 892, 55));
        // One card is drawn per entry in GameStoreRules.TestTopUps, and each button's Id is that
        // gold amount.
        for (int i = 0; i < GameStoreRules.TestTopUps.Length; i++)
        {
            int gold = GameStoreRules.TestTopUps[i];
            var card = new RectangleF(Bounds.Left + 24 + i * 302, Bounds.Top + 222, 286, 210);
            renderer.FillRounded(card, 8, palette.Field);
            renderer.OutlineRounded(card, 8, palette.ButtonBorder);
            renderer.Text($"{gold:N0}\nGame Gold",
                new(card.Left + 12, card.Top + 32, card.Width - 24, 90), _title, palette.Text);
            Button(renderer, palette, new(card.Left + 20, card.Bottom - 60, card.Width - 40, 36),
                _language.GameStoreTopUp, Action.TopUp, _pending is null, gold);
        }
        Text(renderer, palette, _language.GameStoreEarnNotice, new(Bounds.Left + 24, Bounds.Top + 465, 892, 55));
    }
    private void Quantity(UiRasterizer renderer, InterfacePalette palette, long id, int amount, RectangleF area, bool enabled)
    {
        // Minus is disabled at 1. Plus stays enabled, and the Plus handler enforces the upper cap.
        Button(renderer, palette, new(area.Left, area.Top, 30, area.Height), "−", Action.Minus, enabled && amount > 1, id);
        renderer.Text(amount.ToString("N0"), new(area.Left + 36, area.Top, area.Width - 72, area.Height), _button, palette.Text);
        Button(renderer, palette, new(area.Right - 30, area.Top, 30, area.Height), "+", Action.Plus, enabled, id);
    }
    /// <summary>
    /// Any value other than GameGold is shown as Hunt Gold.
    /// </summary>
    private static string CurrencyName(GameStoreCurrency currency) =>
        currency == GameStoreCurrency.GameGold ? "Game Gold" : "Hunt Gold";
    private void Text(UiRasterizer renderer, InterfacePalette palette, string text, RectangleF area) =>
        renderer.Text(text, area, _body, palette.Text);
    private void Button(UiRasterizer renderer, InterfacePalette palette, RectangleF area, string text, Action action,
        bool enabled, long id = 0)
    {
        var hit = new Hit(new(area.Left - Bounds.Left, area.Top - Bounds.Top, area.Width, area.Height), action, id);
        // Disabled buttons are drawn but never registered, so they cannot be pressed or found by
        // FindHit.
        if (enabled) _hits.Add(hit);
        // Hover is shown by comparing the whole Hit, so a button highlights only when bounds,
        // action and id all match.
        UiWindowChrome.DrawButtonSurface(renderer, area, palette, enabled, false, _hovered == hit);
        renderer.Text(text, area, _button, enabled ? palette.Text : palette.MutedText);
    }
    private Hit? FindHit(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // Returns the first registered hit containing the point, in drawing order.
        return _hits.Cast<Hit?>().FirstOrDefault(hit => hit!.Value.Bounds.Contains(local));
    }
    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) Styles(UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, Gap, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, Gap, TextAlignment.Center, language.ReadingDirection));
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The old styles are disposed before the new language's styles replace them. The search
        // box is handed the new body style.
        _title.Dispose(); _body.Dispose(); _button.Dispose();
        _language = language; (_title, _body, _button) = Styles(renderer, language);
        _search.SetTextStyle(_body);
        UpdateCategories();
        InvalidateChrome();
    }
    public void Dispose()
    {
        _servicePreview?.Dispose(); _search.Dispose(); _title.Dispose(); _body.Dispose(); _button.Dispose();
        _cache.Dispose(); _confirmationCache.Dispose();
    }
    public void SetPreviewFactory(Func<CharacterAppearance, EquipmentPaperDoll> factory) => _createPreview = factory;
    public void OpenService(long itemId, ItemDefinition definition, CharacterAppearance appearance)
    {
        // The search editor is reused as the name field, so it is cleared on entry.
        OpenWindow(); _service = definition; _serviceItemId = itemId; _serviceAppearance = appearance;
        _confirmation = null; _searchEditor.SetText(string.Empty);
        // Hair options cover every style index from 0 up to the maximum for this profile, class
        // and gender, inclusive.
        _hair.SetOptions([.. Enumerable.Range(
            0, CharacterAppearanceRules.GetMaximumHair(appearance.Profile, appearance.Class, appearance.Gender) + 1)
            .Select(value => new UiComboOption<int>(value, $"Style {value + 1}"))]);
        _hair.SetSelected(appearance.Hair);
        // Duplicate colour values are dropped, keeping the first option. The current colour
        // therefore appears once, under the "Current colour" label.
        _colour.SetOptions([.. new[]
            {
                new UiComboOption<int>(appearance.HairColour, "Current colour"),
                new(0, "Original colour"), new(unchecked((int)0xff202020), "Black"),
                new(unchecked((int)0xff805030), "Brown"), new(unchecked((int)0xffffd060), "Gold"),
                new(unchecked((int)0xffcc3030), "Red"), new(unchecked((int)0xff6080ff), "Blue"),
                new(unchecked((int)0xffffffff), "White")
            }.DistinctBy(option => option.Value)]);
        _colour.SetSelected(appearance.HairColour);
        // Lists unlocked carried items that have an armour counterpart, labelled "current →
        // counterpart". When none qualify, a placeholder with value 0 is shown instead.
        var armour = _inventory.CarriedItems.Where(item => !item.IsLocked)
            .Select(item => (item, counterpart: ShopServiceRules.ArmourCounterpart(
                _inventory.GetDefinition(item.ItemDefinitionId), _inventory.Definitions)))
            .Where(pair => pair.counterpart is not null)
            .Select(pair => new UiComboOption<long>(pair.item.Id, _inventory.GetDefinition(pair.item.ItemDefinitionId).Name +
                " → " + pair.counterpart!.Value.Name)).ToArray();
        _armour.SetOptions(armour.Length == 0 ? [new UiComboOption<long>(0, "No eligible armour in your bag")] : armour);
        _armour.SetSelected(armour.FirstOrDefault().Value);
        InvalidateChrome();
    }
    /// <summary>
    /// Hands out the service request once and clears it.
    /// </summary>
    public ItemUseRequestMessage? TakeServiceRequest() { var request = _serviceRequest; _serviceRequest = null; return request; }
    private void CloseService()
    {
        // Disposes the preview and forgets its appearance, so the next appearance service builds a
        // fresh one.
        _service = null;
        _servicePreview?.Dispose(); _servicePreview = null;
        _previewAppearance = null;
        _hair.Collapse(); _colour.Collapse(); _armour.Collapse();
        _searchEditor.SetText(string.Empty);
    }
    private void ArrangeService()
    {
        _search.Arrange(new(Bounds.Left + 36, Bounds.Top + 150, 500, 30), _language.FlowDirection);
        // Hair and armour share a position because each subtype shows only one of them.
        _hair.Arrange(new(Bounds.Left + 36, Bounds.Top + 180, 300, 30), _language.FlowDirection);
        _colour.Arrange(new(Bounds.Left + 36, Bounds.Top + 240, 300, 30), _language.FlowDirection);
        _armour.Arrange(new(Bounds.Left + 36, Bounds.Top + 180, 600, 30), _language.FlowDirection);
    }
    private void ServicePointerDown(PointF point)
    {
        // Only the control belonging to the current subtype reacts. Opening one hair combo
        // collapses the other.
        if (_service!.Value.SubType == ItemSubType.NameChange && _search.Contains(point))
        {
            _search.PointerDown(_renderer, point, ExtendPointerSelection); return;
        }
        if (_service.Value.SubType == ItemSubType.AppearanceChange)
        {
            if (_hair.Contains(point)) { _hair.Click(point); _colour.Collapse(); InvalidateChrome(); return; }
            if (_colour.Contains(point)) { _colour.Click(point); _hair.Collapse(); InvalidateChrome(); return; }
        }
        if (_service.Value.SubType == ItemSubType.ArmourGenderChange && _armour.Contains(point))
        { _armour.Click(point); InvalidateChrome(); return; }
        // A click elsewhere collapses every combo and is then treated like a normal button press
        // or window drag.
        _hair.Collapse(); _colour.Collapse(); _armour.Collapse();
        DefocusText(); _pressed = FindHit(point); _hovered = _pressed;
        if (_pressed is null) BeginWindowInteraction(point);
        InvalidateChrome();
    }
    private void ConfirmService()
    {
        // Packs the name, hair, colour and armour choices into a single request regardless of
        // subtype.
        _serviceRequest = new ItemUseRequestMessage(_serviceItemId, _searchEditor.Text.Trim(),
            _hair.Selected, _colour.Selected, _armour.Selected);
        Close();
    }
    private void DrawService(UiRasterizer renderer, InterfacePalette palette)
    {
        _hits.Clear(); _icons.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_service!.Value.Name, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _title, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _title, palette, true);
        // Every subtype other than name and appearance change gets the armour instructions.
        string instructions = _service.Value.SubType switch
        {
            ItemSubType.NameChange => "Choose a new character name (2–20 letters and digits). After a successful change, you must wait seven days to change it again.",
            ItemSubType.AppearanceChange => "Choose your hair style and colour. Check the preview before confirming. There is no cooldown.",
            _ => "Select the armour to change. Its upgrades, durability, colour and binding are retained. A Hunt Gold voucher also binds the armour.",
        };
        Text(renderer, palette, instructions, new(Bounds.Left + 36, Bounds.Top + 65, 868, 75));
        switch (_service.Value.SubType)
        {
            case ItemSubType.NameChange:
                _search.Draw(renderer, palette); break;
            case ItemSubType.AppearanceChange:
                Text(renderer, palette, "Hair style", new(Bounds.Left + 36, Bounds.Top + 150, 300, 26));
                Text(renderer, palette, "Hair colour", new(Bounds.Left + 36, Bounds.Top + 212, 300, 26));
                _hair.Draw(renderer, _button, palette);
                _colour.Draw(renderer, _button, palette);
                break;
            case ItemSubType.ArmourGenderChange:
                _armour.Draw(renderer, _button, palette); break;
        }
        Text(renderer, palette, "One voucher is consumed only when the change succeeds.", new(Bounds.Left + 36, Bounds.Bottom - 140, 868, 35));
        string name = _searchEditor.Text.Trim();
        // A name must be 2 to 20 characters, all letters or digits as char.IsLetterOrDigit judges
        // them. Armour needs a real selection, since the placeholder has value 0.
        bool confirmEnabled = _service.Value.SubType switch
        {
            ItemSubType.NameChange => name is { Length: >= 2 and <= 20 } && name.All(char.IsLetterOrDigit),
            ItemSubType.ArmourGenderChange => _armour.Selected != 0,
            _ => true,
        };
        Button(renderer, palette, new(Bounds.Left + 240, Bounds.Bottom - 75, 180, 36), "Confirm change",
            Action.ServiceConfirm, confirmEnabled);
        Button(renderer, palette, new(Bounds.Left + 440, Bounds.Bottom - 75, 180, 36), _language.Cancel,
            Action.ServiceCancel, true);
        // Drop-downs are drawn last so they overlay the rest of the panel.
        _hair.DrawDropDown(renderer, _button, palette); _colour.DrawDropDown(renderer, _button, palette);
        _armour.DrawDropDown(renderer, _button, palette);
    }
    private void DrawServicePreview(UiViewport viewport)
    {
        // The preview is only shown for appearance changes, and only once a preview factory is
        // set.
        if (_service!.Value.SubType != ItemSubType.AppearanceChange || _createPreview is null) return;
        var appearance = _serviceAppearance with { Hair = _hair.Selected, HairColour = _colour.Selected };
        // The paper doll is rebuilt only when the chosen hair or colour differs from the last
        // build; the old one is disposed first.
        if (_previewAppearance != appearance)
        {
            _servicePreview?.Dispose();
            _servicePreview = _createPreview(appearance);
            _previewAppearance = appearance;
        }
        _servicePreview?.Draw(viewport, new(Bounds.Right - 380, Bounds.Top + 140, 295, 365), new HairPreviewInventory(_inventory));
    }
    /// <summary>
    /// Forwards inventory lookups but hides the helmet, whether looked up by slot or by item id, so
    /// the hair shows in the preview.
    /// </summary>
    private sealed class HairPreviewInventory(CharacterInventory inventory) : IEquipmentView
    {
        public ItemDefinition GetDefinition(long id) => inventory.GetDefinition(id);
        public bool TryGetDefinition(long id, out ItemDefinition definition) => inventory.TryGetDefinition(id, out definition);
        public bool TryGetEquipment(EquipmentSlot slot, out EquipmentItemSnapshot item)
        {
            item = default;
            return slot != EquipmentSlot.Helmet && inventory.TryGetEquipment(slot, out item);
        }
        public bool TryGetEquipment(long itemId, out EquipmentItemSnapshot item) =>
            inventory.TryGetEquipment(itemId, out item) && item.Slot != EquipmentSlot.Helmet;
        public bool TryGetCarriedInventorySnapshot(long itemId, out InventoryItemSnapshot item) =>
            inventory.TryGetCarriedInventorySnapshot(itemId, out item);
    }
}
