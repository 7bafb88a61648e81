/*
 * Presents a floating window where the player manages two lists of named item filters, drop
 * filters and quick-sell filters, and sets a drop rule and a quick-sell mode for each item the
 * server lists. Apply loads a server state message into local arrays and sparse dictionaries,
 * closes any open prompt and rebuilds the filtered, name-sorted item list. Clicks change local
 * state at once and park an outgoing request in one pending field per message type, which the
 * matching Take method hands out and clears. Bounds are recomputed by ArrangeControls before each
 * draw, cursor query and click, so the bounds fields are only current after it runs. Drawing uses
 * two render caches, one for panels and rows and one for open drop-down lists, with item icons
 * drawn between them, and every state change calls Invalidate so both re-render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using Vortice.Mathematics;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>
/// The window owns its text styles, both text boxes and both render caches and releases them in
/// Dispose; the inventory, texture catalogue and rasterizer passed in are not disposed here.
/// </summary>
internal sealed class DropFilterWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 1050f;
    private const float Height = 640f;
    private const float Inset = 12f;
    private const float PanelInset = 10f;
    private const float PanelGap = 6f;
    /// <summary>
    /// Vertical layout: the management panel is 88 tall and the display panel 72, with 6 between
    /// panels, and the item list takes whatever height remains in the content area.
    /// </summary>
    private const float ManagementHeight = 88f;
    private const float ManagementCaptionGap = 8f;
    private const float SearchPlaceholderPadding = 8f;
    private const float DisplayHeight = 72f;
    private const float ControlHeight = 30f;
    private const float LabelHeight = 18f;
    /// <summary>
    /// Row pitch is RowHeight plus RowGap, 44 units, so the eight row slots span 8 × 42 + 7 × 2 =
    /// 350 units below the 28-unit table header.
    /// </summary>
    private const float RowHeight = 42f;
    private const float RowGap = 2f;
    private const float TableHeaderHeight = 28f;
    private const float ScrollBarWidth = 6f;
    private const float ScrollBarGutter = 14f;
    /// <summary>
    /// Number of row slots drawn at once; row buttons and row bounds are allocated to this size,
    /// and the scroll offset ranges from 0 to the visible item count minus this value.
    /// </summary>
    private const int VisibleRows = 8;
    /// <summary>
    /// Passed to the search box in the constructor slot where the name box receives 40, the same
    /// length CreateCopyName keeps copy names within.
    /// </summary>
    private const int MaximumSearchElements = 60;

    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiRasterizer _renderer;
    private readonly TextEditor _searchEditor = new();
    private readonly TextEditor _nameEditor = new();
    private readonly UiTextBox _searchInput;
    private readonly UiTextBox _nameInput;
    private readonly UiComboBox<long> _activeFilter;
    private readonly UiComboBox<long> _activeQuickSellFilter;
    private readonly UiComboBox<MirProfile?> _profileFilter;
    private readonly UiComboBox<DropFilterItemGroup> _typeFilter;
    private readonly UiComboBox<ItemRarity?> _rarityFilter;
    private readonly UiComboBox<DropFilterRule?> _ruleFilter;
    private readonly UiComboBox<QuickSellMode?> _quickSellModeFilter;
    private readonly UiButton<DropFilterRule>[] _rowRuleButtons;
    private readonly UiButton<QuickSellMode>[] _rowQuickSellButtons;
    /// <summary>
    /// Sparse per-item drop rules for the active drop filter: Apply and SetLocalRule store only
    /// rules other than AcceptAll, and readers use GetValueOrDefault, so an item with no entry
    /// reads as default(DropFilterRule).
    /// </summary>
    private readonly Dictionary<long, DropFilterRule> _rules = [];
    /// <summary>
    /// Sparse quick-sell modes kept the same way: only modes other than Never are stored, and an
    /// absent item reads as default(QuickSellMode).
    /// </summary>
    private readonly Dictionary<long, QuickSellMode> _quickSellModes = [];
    private readonly UiButton<DropFilterWindowAction> _newButton;
    private readonly UiButton<DropFilterWindowAction> _renameButton;
    private readonly UiButton<DropFilterWindowAction> _duplicateButton;
    private readonly UiButton<DropFilterWindowAction> _deleteButton;
    private readonly UiButton<DropFilterWindowAction> _quickSellNewButton;
    private readonly UiButton<DropFilterWindowAction> _quickSellRenameButton;
    private readonly UiButton<DropFilterWindowAction> _quickSellDuplicateButton;
    private readonly UiButton<DropFilterWindowAction> _quickSellDeleteButton;
    private readonly UiButton<DropFilterWindowAction> _createButton;
    private readonly UiButton<DropFilterWindowAction> _saveRenameButton;
    private readonly UiButton<DropFilterWindowAction> _cancelNameEditButton;
    private readonly UiButton<DropFilterWindowAction> _confirmDeleteButton;
    private readonly UiButton<DropFilterWindowAction> _cancelDeleteButton;
    /// <summary>
    /// _cache holds the panels, rows and close button; _overlayCache holds only the expanded
    /// drop-down lists and is drawn last, above the item icons. Invalidate always clears both.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private readonly UiTextureCache _overlayCache = new();
    /// <summary>
    /// Screen rectangles of the eight row slots, refreshed by ArrangeRowControls and shared by row
    /// drawing, icon drawing and icon hover tests.
    /// </summary>
    private readonly RectangleF[] _rowBounds = new RectangleF[VisibleRows];
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _centeredLabelStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Width of the caption column in the management panel: the widest of the three caption texts,
    /// so selectors and the name box start at the same x in every mode. It is remeasured when the
    /// language changes.
    /// </summary>
    private float _managementCaptionWidth;
    /// <summary>
    /// Latest filter summaries from the server. Only Apply assigns these arrays, so a queued
    /// create, rename or delete shows up only after the next Apply.
    /// </summary>
    private ItemFilterSummary[] _filters = [];
    private ItemFilterSummary[] _quickSellFilters = [];
    /// <summary>
    /// Active filter ids as the server last reported them. Picking another filter in a selector
    /// only queues a select request and leaves these unchanged until Apply.
    /// </summary>
    private long _activeFilterId;
    private long _activeQuickSellFilterId;
    /// <summary>
    /// _itemIds is every item the server listed; _visibleItemIds is the subset passing the display
    /// filters and search, sorted by name, and is what rows and scrolling index into.
    /// </summary>
    private long[] _itemIds = [];
    private long[] _visibleItemIds = [];
    /// <summary>
    /// Item whose icon cell is under the pointer, or null; HoveredItem builds tooltip data from it.
    /// </summary>
    private long? _hoveredItemId;
    /// <summary>
    /// Index in _visibleItemIds shown in the first row. The drag fields are set only while the
    /// scroll thumb is held; the grab offset is pointer Y minus thumb top at the press, so the
    /// thumb does not jump under the pointer.
    /// </summary>
    private int _scrollOffset;
    private bool _scrollBarDragging;
    private float _scrollThumbGrabOffset;
    /// <summary>
    /// Prompt states of the management panel. Each is entered only from the idle panel, so at most
    /// one is set at a time. Apply and OnClosed reset all three, and _editingKind names the row,
    /// drop or quick-sell, that the prompt replaces.
    /// </summary>
    private bool _creating;
    private bool _renaming;
    private bool _confirmingDelete;
    private ItemFilterKind _editingKind;
    /// <summary>
    /// Error text shown in place of the caption of the row being edited; it is drawn only while a
    /// prompt is open. It is cleared on any name or search edit, when a prompt opens or closes, and
    /// on success.
    /// </summary>
    private string? _validationMessage;
    private RectangleF _managementBounds;
    private RectangleF _displayBounds;
    private RectangleF _listBounds;
    /// <summary>
    /// Outgoing requests, one slot per message type. Setting a slot replaces any request not yet
    /// taken, so only the latest of each type survives until its Take method runs.
    /// </summary>
    private DropFilterChangeMessage? _pendingChange;
    private DropFilterSelectMessage? _pendingSelect;
    private DropFilterCreateMessage? _pendingCreate;
    private DropFilterDeleteMessage? _pendingDelete;
    private DropFilterRenameMessage? _pendingRename;
    private QuickSellFilterChangeMessage? _pendingQuickSellChange;
    private QuickSellFilterSelectMessage? _pendingQuickSellSelect;
    private QuickSellFilterCreateMessage? _pendingQuickSellCreate;
    private QuickSellFilterDeleteMessage? _pendingQuickSellDelete;
    private QuickSellFilterRenameMessage? _pendingQuickSellRename;

    public DropFilterWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures, UiTextInputScope textInput)
        : base(Width, Height, 34f, Width, Height, Width, Height)
    {
        _renderer = renderer;
        _inventory = inventory;
        _textures = textures;
        _language = language;
        (_titleStyle, _labelStyle, _centeredLabelStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
        // Measuring needs _renderer and _labelStyle, both assigned just above, so this must follow
        // style creation.
        _managementCaptionWidth = MeasureManagementCaptionWidth();
        // Each search edit calls SearchTextChanged, which refilters the list and scrolls to the
        // top; a name edit only clears the validation message. Both boxes also receive Invalidate
        // as a callback.
        _searchInput = new UiTextBox(230f, ControlHeight, _searchEditor, _bodyStyle, false, textInput, MaximumSearchElements, Invalidate, SearchTextChanged);
        _nameInput = new UiTextBox(360f, ControlHeight, _nameEditor, _bodyStyle, false, textInput, 40, Invalidate, NameTextChanged);
        // Both active-filter selectors start with a single option of id 0 and empty text. It stays
        // until Apply delivers a non-empty filter list, because UpdateActiveFilterOptions skips
        // empty lists.
        _activeFilter = new UiComboBox<long>(360f, ControlHeight, ControlHeight, [new UiComboOption<long>(0L, string.Empty)]);
        _activeQuickSellFilter = new UiComboBox<long>(360f, ControlHeight, ControlHeight, [new UiComboOption<long>(0L, string.Empty)]);
        _profileFilter = new UiComboBox<MirProfile?>(130f, ControlHeight, ControlHeight, CreateProfileOptions(language));
        _typeFilter = new UiComboBox<DropFilterItemGroup>(170f, ControlHeight, ControlHeight, CreateTypeOptions(language));
        _rarityFilter = new UiComboBox<ItemRarity?>(145f, ControlHeight, ControlHeight, CreateRarityOptions(language));
        _ruleFilter = new UiComboBox<DropFilterRule?>(145f, ControlHeight, ControlHeight, CreateRuleOptions(language));
        _quickSellModeFilter = new UiComboBox<QuickSellMode?>(145f, ControlHeight, ControlHeight, CreateQuickSellOptions(language));
        // Eight reusable row buttons. ArrangeRowControls overwrites their Action and Text for
        // whichever item occupies the row, so the initial AcceptAll and Never values last only
        // until the first arrangement.
        _rowRuleButtons = Enumerable.Range(0, VisibleRows).Select(_ => new UiButton<DropFilterRule>(150f, ControlHeight, language.DropFilterAcceptAll, DropFilterRule.AcceptAll)).ToArray();
        _rowQuickSellButtons = Enumerable.Range(0, VisibleRows).Select(_ => new UiButton<QuickSellMode>(150f, ControlHeight, language.QuickSellNever, QuickSellMode.Never)).ToArray();
        // The drop and quick-sell rows each get their own New, Rename, Duplicate and Delete
        // buttons carrying the same actions. ActivateButton tells them apart through _editingKind,
        // which HandleManagementRow sets before it activates one.
        _newButton = CreateButton(86f, language.DropFilterNew, DropFilterWindowAction.New);
        _renameButton = CreateButton(86f, language.DropFilterRename, DropFilterWindowAction.Rename);
        _duplicateButton = CreateButton(104f, language.DropFilterDuplicate, DropFilterWindowAction.Duplicate);
        _deleteButton = CreateButton(86f, language.DropFilterDelete, DropFilterWindowAction.Delete);
        _quickSellNewButton = CreateButton(86f, language.DropFilterNew, DropFilterWindowAction.New);
        _quickSellRenameButton = CreateButton(86f, language.DropFilterRename, DropFilterWindowAction.Rename);
        _quickSellDuplicateButton = CreateButton(104f, language.DropFilterDuplicate, DropFilterWindowAction.Duplicate);
        _quickSellDeleteButton = CreateButton(86f, language.DropFilterDelete, DropFilterWindowAction.Delete);
        // Prompt buttons are shared by both rows; ArrangeControls moves them onto the row named by
        // _editingKind.
        _createButton = CreateButton(96f, language.DropFilterCreate, DropFilterWindowAction.Create);
        _saveRenameButton = CreateButton(96f, language.DropFilterRename, DropFilterWindowAction.SaveRename);
        _cancelNameEditButton = CreateButton(86f, language.Cancel, DropFilterWindowAction.CancelNameEdit);
        _confirmDeleteButton = CreateButton(132f, language.DropFilterConfirmDelete, DropFilterWindowAction.ConfirmDelete);
        _cancelDeleteButton = CreateButton(86f, language.Cancel, DropFilterWindowAction.CancelDelete);
    }

    public bool HasTextInputFocus => _searchInput.IsFocused || _nameInput.IsFocused;
    /// <summary>
    /// Open drop-down lists count as an ongoing interaction, on top of whatever the base window
    /// tracks.
    /// </summary>
    public override bool IsInteracting => base.IsInteracting || AnyComboExpanded();
    public ItemTooltipItem? HoveredItem
    {
        get
        {
            // Builds tooltip data from the item definition alone, with quantity 1, the
            // definition's base durability and two empty stat blocks, because the filter list
            // holds item ids rather than concrete items.
            if (!IsOpen || _hoveredItemId is not { } id) return null;
            ItemDefinition definition = _inventory.GetDefinition(id);
            return new ItemTooltipItem(0, definition, 1, definition.BaseDurability, new Stats(), new Stats(), null, null);
        }
    }

    public void Apply(ItemFilterStateMessage state, bool openWindow)
    {
        // Collection expressions build new arrays, so later changes to the message's collections
        // do not reach the window.
        _filters = [.. state.DropFilters];
        _quickSellFilters = [.. state.QuickSellFilters];
        _activeFilterId = state.ActiveDropFilterId;
        _activeQuickSellFilterId = state.ActiveQuickSellFilterId;
        _itemIds = state.Items.Select(item => item.ItemId).ToArray();
        // Only rules other than AcceptAll are stored, which keeps the dictionary sparse; Add
        // throws if the same item id appears twice in state.Items.
        _rules.Clear();
        foreach (ItemFilterEntry entry in state.Items.Where(item => item.DropRule != DropFilterRule.AcceptAll))
            _rules.Add(entry.ItemId, entry.DropRule);
        _quickSellModes.Clear();
        foreach (ItemFilterEntry entry in state.Items.Where(item => item.QuickSellMode != QuickSellMode.Never))
            _quickSellModes.Add(entry.ItemId, entry.QuickSellMode);
        // Options are rebuilt first so that the ids selected next are among each selector's
        // options.
        UpdateActiveFilterOptions();
        _activeFilter.SetSelected(_activeFilterId);
        _activeQuickSellFilter.SetSelected(_activeQuickSellFilterId);
        // Any open prompt is closed, so a delete confirmation never applies to an active filter id
        // from before this update.
        _creating = false;
        _renaming = false;
        _confirmingDelete = false;
        _validationMessage = null;
        DefocusText();
        CollapseAllCombos();
        // Keeps the scroll position, clamped to the new number of visible items.
        RebuildVisibleItems(resetScroll: false);
        if (openWindow) OpenWindow();
        Invalidate();
    }

    /// <summary>
    /// Each Take method returns its pending request, or null, and clears the slot, so a request is
    /// handed out once.
    /// </summary>
    public DropFilterChangeMessage? TakeChangeRequest() { DropFilterChangeMessage? request = _pendingChange; _pendingChange = null; return request; }
    public DropFilterSelectMessage? TakeSelectRequest() { DropFilterSelectMessage? request = _pendingSelect; _pendingSelect = null; return request; }
    public DropFilterCreateMessage? TakeCreateRequest() { DropFilterCreateMessage? request = _pendingCreate; _pendingCreate = null; return request; }
    public DropFilterDeleteMessage? TakeDeleteRequest() { DropFilterDeleteMessage? request = _pendingDelete; _pendingDelete = null; return request; }
    public DropFilterRenameMessage? TakeRenameRequest() { DropFilterRenameMessage? request = _pendingRename; _pendingRename = null; return request; }
    public QuickSellFilterChangeMessage? TakeQuickSellChangeRequest() { QuickSellFilterChangeMessage? request = _pendingQuickSellChange; _pendingQuickSellChange = null; return request; }
    public QuickSellFilterSelectMessage? TakeQuickSellSelectRequest() { QuickSellFilterSelectMessage? request = _pendingQuickSellSelect; _pendingQuickSellSelect = null; return request; }
    public QuickSellFilterCreateMessage? TakeQuickSellCreateRequest() { QuickSellFilterCreateMessage? request = _pendingQuickSellCreate; _pendingQuickSellCreate = null; return request; }
    public QuickSellFilterDeleteMessage? TakeQuickSellDeleteRequest() { QuickSellFilterDeleteMessage? request = _pendingQuickSellDelete; _pendingQuickSellDelete = null; return request; }
    public QuickSellFilterRenameMessage? TakeQuickSellRenameRequest() { QuickSellFilterRenameMessage? request = _pendingQuickSellRename; _pendingQuickSellRename = null; return request; }

    /// <summary>
    /// Moves one row per wheel event whatever the size of delta; a negative delta scrolls down.
    /// With 20 visible items at offset 0, delta −120 gives offset 1. Returns false without
    /// scrolling when the point is outside the list, eight rows hold everything, or delta is 0.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!_listBounds.Contains(point) || _visibleItemIds.Length <= VisibleRows || delta == 0) return false;
        SetScrollOffset(Math.Clamp(_scrollOffset + (delta < 0 ? 1 : -1), 0, _visibleItemIds.Length - VisibleRows));
        return true;
    }
    /// <summary>
    /// Clears both caches so panels and drop-downs re-render on the next draw.
    /// </summary>
    public void Invalidate() { _cache.Invalidate(); _overlayCache.Invalidate(); }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle title, UiTextStyle label, UiTextStyle centered, UiTextStyle body, UiTextStyle small, UiTextStyle button) = CreateStyles(renderer, language);
        // New styles are created before the old ones are disposed, so a failure while creating
        // them leaves the current styles in place.
        DisposeStyles(); (_titleStyle, _labelStyle, _centeredLabelStyle, _bodyStyle, _smallStyle, _buttonStyle) = (title, label, centered, body, small, button);
        _language = language;
        // Caption texts change with the language, so the caption column width is measured again.
        _managementCaptionWidth = MeasureManagementCaptionWidth();
        _searchInput.SetTextStyle(_bodyStyle); _nameInput.SetTextStyle(_bodyStyle);
        _profileFilter.SetOptions(CreateProfileOptions(language)); _typeFilter.SetOptions(CreateTypeOptions(language));
        _rarityFilter.SetOptions(CreateRarityOptions(language)); _ruleFilter.SetOptions(CreateRuleOptions(language));
        _quickSellModeFilter.SetOptions(CreateQuickSellOptions(language));
        // Row button labels are rebuilt from each button's current Action in the new language.
        foreach (UiButton<DropFilterRule> ruleButton in _rowRuleButtons) ruleButton.Text = RuleText(ruleButton.Action);
        foreach (UiButton<QuickSellMode> quickSellButton in _rowQuickSellButtons) quickSellButton.Text = QuickSellText(quickSellButton.Action);
        _newButton.Text = language.DropFilterNew; _renameButton.Text = language.DropFilterRename; _duplicateButton.Text = language.DropFilterDuplicate; _deleteButton.Text = language.DropFilterDelete;
        _quickSellNewButton.Text = language.DropFilterNew; _quickSellRenameButton.Text = language.DropFilterRename; _quickSellDuplicateButton.Text = language.DropFilterDuplicate; _quickSellDeleteButton.Text = language.DropFilterDelete;
        _createButton.Text = language.DropFilterCreate; _saveRenameButton.Text = language.DropFilterRename; _cancelNameEditButton.Text = language.Cancel; _confirmDeleteButton.Text = language.DropFilterConfirmDelete; _cancelDeleteButton.Text = language.Cancel;
        // Refreshes the translated default-filter label in the selectors, refilters while keeping
        // the scroll position, and redraws everything.
        UpdateActiveFilterOptions(); RebuildVisibleItems(resetScroll: false); Invalidate();
    }

    public void DefocusText()
    {
        // Removes focus from both text boxes.
        _searchInput.SetFocused(false); _nameInput.SetFocused(false); Invalidate();
    }

    /// <summary>
    /// Confirms text entry. In the name box it submits the prompt, either a rename or a create with
    /// source id 0, meaning no filter to copy; in the search box it only drops focus.
    /// </summary>
    public void CompleteTextInput()
    {
        if (_nameInput.IsFocused)
        {
            if (_renaming) QueueRename();
            else QueueCreate(0L);
            return;
        }
        DefocusText();
    }

    /// <summary>
    /// Arranges first so hit tests use current bounds. The name box shows an I-beam only while a
    /// create or rename prompt puts it on screen.
    /// </summary>
    public override Cursor GetCursor(PointF point)
    {
        ArrangeControls();
        if (_searchInput.Contains(point) || ((_creating || _renaming) && _nameInput.Contains(point))) return Cursors.IBeam;
        return base.GetCursor(point);
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        ArrangeWindow(viewport);
        ArrangeControls();
        // While a text box has focus the content cache is cleared every frame, so the focused box
        // is redrawn each frame without an explicit Invalidate.
        if (HasTextInputFocus) _cache.Invalidate();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // Icons are drawn as textures between the two cache layers: above the panels and rows, and
        // below any open drop-down list.
        DrawItemIcons(graphicsDevice, viewport);
        graphicsDevice.DrawUiCache(_overlayCache, Bounds, viewport.Scale.Factor, renderer => DrawDropDowns(renderer, palette));
    }

    /// <summary>
    /// Places the close button according to the language's flow direction.
    /// </summary>
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Handles a click in a fixed order: an expanded combo, the scroll bar, an open prompt or the
    /// management rows, the search box, display combos, row buttons, and finally the base window.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        ArrangeControls();
        // An expanded combo takes the click first. A click outside it returns false, so every
        // combo collapses and the same click carries on to whatever lies beneath.
        if (HandleExpandedCombo(point)) return;
        CollapseAllCombos();
        // The scroll track is tested before the rows, so clicks on the track never reach a row.
        if (BeginScrollBarInteraction(point)) return;
        // While a prompt is open the management rows ignore clicks and only the name box and
        // prompt buttons respond there. The display controls and the item rows below stay usable.
        if (_creating || _renaming)
        {
            if (_nameInput.Contains(point)) { FocusText(_nameInput, point); return; }
            // && binds tighter than ||, so Create counts only while creating, SaveRename only
            // while renaming, and Cancel in either case.
            if (_creating && ActivateButton(_createButton, point) || _renaming && ActivateButton(_saveRenameButton, point) || ActivateButton(_cancelNameEditButton, point)) return;
        }
        else if (_confirmingDelete)
        {
            if (ActivateButton(_confirmDeleteButton, point) || ActivateButton(_cancelDeleteButton, point)) return;
        }
        else if (HandleManagementRow(ItemFilterKind.Drop, point) || HandleManagementRow(ItemFilterKind.QuickSell, point))
        {
            return;
        }
        if (_searchInput.Contains(point)) { FocusText(_searchInput, point); return; }
        if (OpenCombo(_profileFilter, point) || OpenCombo(_typeFilter, point) || OpenCombo(_rarityFilter, point) || OpenCombo(_ruleFilter, point) || OpenCombo(_quickSellModeFilter, point)) return;
        for (int index = 0; index < VisibleRows; index++)
        {
            long itemId = VisibleItemId(index);
            UiButton<DropFilterRule> button = _rowRuleButtons[index];
            // Item id 0 marks a slot past the end of the list; its button keeps stale state and is
            // skipped.
            if (itemId != 0L && button.Contains(point))
            {
                ItemDefinition definition = _inventory.GetDefinition(itemId);
                // Activate returns the button's action, which ArrangeRowControls set to the row's
                // current rule. LootPreferenceRules picks the next rule for the item's type, and
                // the change is applied locally at once and queued against the active drop filter.
                DropFilterRule rule = LootPreferenceRules.NextDropFilterRule(definition.Type, button.Activate());
                SetLocalRule(itemId, rule);
                _pendingChange = new DropFilterChangeMessage(_activeFilterId, itemId, rule);
                // With a rule filter selected, the item may no longer match, so the list is
                // rebuilt in place. Otherwise only the row buttons need their action and label
                // refreshed.
                if (_ruleFilter.Selected.HasValue) RebuildVisibleItems(resetScroll: false);
                else ArrangeRowControls();
                Invalidate();
                return;
            }
        }
        for (int index = 0; index < VisibleRows; index++)
        {
            long itemId = VisibleItemId(index);
            UiButton<QuickSellMode> button = _rowQuickSellButtons[index];
            if (itemId != 0L && button.Contains(point))
            {
                ItemDefinition definition = _inventory.GetDefinition(itemId);
                // Same cycle for quick-sell modes: the next mode is chosen from the current one
                // and the item type, applied locally and queued against the active quick-sell
                // filter.
                QuickSellMode mode = LootPreferenceRules.NextQuickSellMode(definition.Type, button.Activate());
                SetLocalQuickSellMode(itemId, mode);
                _pendingQuickSellChange = new QuickSellFilterChangeMessage(_activeQuickSellFilterId, itemId, mode);
                // A selected quick-sell mode filter may now exclude this item, so the list is
                // rebuilt; otherwise only the row buttons are refreshed.
                if (_quickSellModeFilter.Selected.HasValue) RebuildVisibleItems(resetScroll: false);
                else ArrangeRowControls();
                Invalidate();
                return;
            }
        }
        // A click that hit nothing above drops text focus and passes to the base window.
        DefocusText();
        base.OnLeftPointerDown(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        // While the thumb is held, moves only drive the scroll position and skip hover tracking.
        if (_scrollBarDragging)
        {
            UpdateScrollBarDrag(point.Y);
            return;
        }

        // Non-short-circuit | makes every combo receive the move even after an earlier one reports
        // a change.
        bool changed = _activeFilter.PointerMove(point) | _activeQuickSellFilter.PointerMove(point) | _profileFilter.PointerMove(point) | _typeFilter.PointerMove(point) | _rarityFilter.PointerMove(point) | _ruleFilter.PointerMove(point) | _quickSellModeFilter.PointerMove(point);
        foreach (UiButton<DropFilterRule> button in _rowRuleButtons) changed |= UpdateButtonHover(button, point);
        foreach (UiButton<QuickSellMode> button in _rowQuickSellButtons) changed |= UpdateButtonHover(button, point);
        changed |= UpdateButtonHover(_newButton, point);
        changed |= UpdateButtonHover(_renameButton, point);
        changed |= UpdateButtonHover(_duplicateButton, point);
        changed |= UpdateButtonHover(_deleteButton, point);
        changed |= UpdateButtonHover(_quickSellNewButton, point);
        changed |= UpdateButtonHover(_quickSellRenameButton, point);
        changed |= UpdateButtonHover(_quickSellDuplicateButton, point);
        changed |= UpdateButtonHover(_quickSellDeleteButton, point);
        changed |= UpdateButtonHover(_createButton, point);
        changed |= UpdateButtonHover(_saveRenameButton, point);
        changed |= UpdateButtonHover(_cancelNameEditButton, point);
        changed |= UpdateButtonHover(_confirmDeleteButton, point);
        changed |= UpdateButtonHover(_cancelDeleteButton, point);
        long? hovered = null;
        // Hover is tracked only over icon cells, which is what HoveredItem exposes for tooltips.
        for (int index = 0; index < VisibleRows; index++)
        {
            long itemId = VisibleItemId(index);
            if (itemId != 0L && GetIconBounds(_rowBounds[index]).Contains(point)) { hovered = itemId; break; }
        }
        if (_hoveredItemId != hovered) { _hoveredItemId = hovered; changed = true; }
        // Redraws only when a combo, button or hovered item actually changed.
        if (changed) Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        // Releasing the pointer ends a thumb drag; other releases change nothing.
        EndScrollBarInteraction();
    }

    protected override void OnCancelInteraction()
    {
        // An interaction cancelled without a release ends a thumb drag the same way.
        EndScrollBarInteraction();
    }

    /// <summary>
    /// Closing drops prompts, focus, open lists and hover, so the window reopens idle; filters,
    /// items and scroll position stay as last applied.
    /// </summary>
    protected override void OnClosed()
    {
        DefocusText();
        CollapseAllCombos();
        _creating = false;
        _renaming = false;
        _confirmingDelete = false;
        _hoveredItemId = null;
        CancelInteraction();
    }

    /// <summary>
    /// Changes to the window chrome re-render both caches.
    /// </summary>
    protected override void InvalidateChrome() => Invalidate();

    private void ArrangeControls()
    {
        RectangleF content = GetWindowContentBounds(Inset);
        _managementBounds = new RectangleF(content.Left, content.Top, content.Width, ManagementHeight);
        _displayBounds = new RectangleF(content.Left, _managementBounds.Bottom + PanelGap, content.Width, DisplayHeight);
        // The list gets what remains: content bottom minus the display panel's bottom minus one
        // gap.
        _listBounds = new RectangleF(content.Left, _displayBounds.Bottom + PanelGap, content.Width, content.Bottom - _displayBounds.Bottom - PanelGap);
        // Controls start after the caption column; a caption width of 90 puts them at panel left +
        // 10 + 90 + 8 = panel left + 108.
        float managementControlLeft = _managementBounds.Left + PanelInset + _managementCaptionWidth + ManagementCaptionGap;
        float managementTopRowTop = _managementBounds.Top + PanelInset;
        // The bottom row sits 38 below the top row (30 control height plus the 8 gap), so rows at
        // 10 and 48 end at 78, 10 short of the 88-unit panel.
        float managementBottomRowTop = managementTopRowTop + ControlHeight + ManagementCaptionGap;
        _activeFilter.Arrange(new RectangleF(managementControlLeft, managementTopRowTop, 280f, ControlHeight), _language.FlowDirection);
        _activeQuickSellFilter.Arrange(new RectangleF(managementControlLeft, managementBottomRowTop, 280f, ControlHeight), _language.FlowDirection);
        // The name box is laid over the selector of the row being edited, taking its place during
        // a prompt.
        UiComboBox<long> managementSelector = _editingKind == ItemFilterKind.Drop ? _activeFilter : _activeQuickSellFilter;
        _nameInput.Arrange(managementSelector.Bounds, _language.FlowDirection);
        // Both rows' buttons start 12 past the drop selector's right edge; both selectors are 280
        // wide with the same left edge, so the button columns line up.
        float managementButtonLeft = _activeFilter.Bounds.Right + Inset;
        ArrangeButton(_newButton, managementButtonLeft, managementTopRowTop);
        ArrangeButton(_renameButton, _newButton.Bounds.Right + 8f, managementTopRowTop);
        ArrangeButton(_duplicateButton, _renameButton.Bounds.Right + 8f, managementTopRowTop);
        ArrangeButton(_deleteButton, _duplicateButton.Bounds.Right + 8f, managementTopRowTop);
        ArrangeButton(_quickSellNewButton, managementButtonLeft, managementBottomRowTop);
        ArrangeButton(_quickSellRenameButton, _quickSellNewButton.Bounds.Right + 8f, managementBottomRowTop);
        ArrangeButton(_quickSellDuplicateButton, _quickSellRenameButton.Bounds.Right + 8f, managementBottomRowTop);
        ArrangeButton(_quickSellDeleteButton, _quickSellDuplicateButton.Bounds.Right + 8f, managementBottomRowTop);
        float managementActionTop = _editingKind == ItemFilterKind.Drop ? managementTopRowTop : managementBottomRowTop;
        // Create and SaveRename share one spot, and Cancel follows Create; only one of the pair is
        // drawn. The delete confirmation buttons use the same row and starting x.
        ArrangeButton(_createButton, managementButtonLeft, managementActionTop);
        ArrangeButton(_saveRenameButton, managementButtonLeft, managementActionTop);
        ArrangeButton(_cancelNameEditButton, _createButton.Bounds.Right + 8f, managementActionTop);
        ArrangeButton(_confirmDeleteButton, managementButtonLeft, managementActionTop);
        ArrangeButton(_cancelDeleteButton, _confirmDeleteButton.Bounds.Right + 8f, managementActionTop);
        // Display controls sit LabelHeight below the panel's inner top, leaving an 18-unit strip
        // where DrawFieldLabel puts each caption directly above its control.
        float fieldTop = _displayBounds.Top + PanelInset + LabelHeight;
        float left = _displayBounds.Left + PanelInset;
        // Each display control starts PanelInset after the previous control's right edge.
        _searchInput.Arrange(new RectangleF(left, fieldTop, 230f, ControlHeight), _language.FlowDirection); left = _searchInput.Bounds.Right + PanelInset;
        _profileFilter.Arrange(new RectangleF(left, fieldTop, 130f, ControlHeight), _language.FlowDirection); left = _profileFilter.Bounds.Right + PanelInset;
        _typeFilter.Arrange(new RectangleF(left, fieldTop, 170f, ControlHeight), _language.FlowDirection); left = _typeFilter.Bounds.Right + PanelInset;
        _rarityFilter.Arrange(new RectangleF(left, fieldTop, 145f, ControlHeight), _language.FlowDirection); left = _rarityFilter.Bounds.Right + PanelInset;
        _ruleFilter.Arrange(new RectangleF(left, fieldTop, 135f, ControlHeight), _language.FlowDirection); left = _ruleFilter.Bounds.Right + PanelInset;
        _quickSellModeFilter.Arrange(new RectangleF(left, fieldTop, 135f, ControlHeight), _language.FlowDirection);
        ArrangeRowControls();
    }

    /// <summary>
    /// Positions the eight row slots and loads each row's buttons with the current rule and mode of
    /// the item shown there. It runs after every scroll change, so the buttons follow the items.
    /// </summary>
    private void ArrangeRowControls()
    {
        float gridTop = _listBounds.Top + PanelInset + TableHeaderHeight;
        RectangleF rowsContent = GetRowsContentBounds();
        for (int index = 0; index < VisibleRows; index++)
        {
            // Row slot 3, for example, starts at gridTop + 3 × 44 = gridTop + 132.
            _rowBounds[index] = new RectangleF(rowsContent.Left, gridTop + index * (RowHeight + RowGap), rowsContent.Width, RowHeight);
            // Both buttons are right-aligned: rule from Right − 318 to Right − 168 and quick-sell
            // from Right − 158 to Right − 8. Both sit 6 below the row top, centring 30-unit
            // buttons in 42-unit rows.
            _rowRuleButtons[index].Arrange(new RectangleF(_rowBounds[index].Right - 318f, _rowBounds[index].Top + 6f, 150f, ControlHeight), _language.FlowDirection);
            _rowQuickSellButtons[index].Arrange(new RectangleF(_rowBounds[index].Right - 158f, _rowBounds[index].Top + 6f, 150f, ControlHeight), _language.FlowDirection);
            long itemId = VisibleItemId(index);
            // Slots without an item keep their previous button state; they are neither drawn nor
            // clickable.
            if (itemId != 0L)
            {
                // Absent entries read as the enum default, matching the sparse storage.
                DropFilterRule rule = _rules.GetValueOrDefault(itemId);
                _rowRuleButtons[index].Action = rule;
                _rowRuleButtons[index].Text = RuleText(rule);
                QuickSellMode mode = _quickSellModes.GetValueOrDefault(itemId);
                _rowQuickSellButtons[index].Action = mode;
                _rowQuickSellButtons[index].Text = QuickSellText(mode);
            }
        }
    }

    /// <summary>
    /// Draws into the content cache: heading art, title, close button, then the three panels from
    /// top to bottom.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.DropFilterTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        DrawManagement(renderer, palette);
        DrawDisplayControls(renderer, palette); DrawItemList(renderer, palette);
    }

    private void DrawManagement(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.FillRounded(_managementBounds, 8f, palette.Field);
        renderer.OutlineRounded(_managementBounds, 8f, palette.FieldBorder, 1f);
        DrawManagementRow(renderer, palette, ItemFilterKind.Drop);
        DrawManagementRow(renderer, palette, ItemFilterKind.QuickSell);
    }

    private void DrawManagementRow(UiRasterizer renderer, InterfacePalette palette, ItemFilterKind kind)
    {
        UiComboBox<long> selector = kind == ItemFilterKind.Drop ? _activeFilter : _activeQuickSellFilter;
        // row is true only for the row currently hosting an open prompt.
        bool row = kind == _editingKind && (_creating || _renaming || _confirmingDelete);
        // Caption priority for that row: a validation message, then the delete question naming the
        // filter, then the name label during create or rename. Any other row shows its
        // active-filter label.
        string caption = row && _validationMessage is not null ? _validationMessage : row && _confirmingDelete ? _language.DropFilterDeletePrompt(ActiveFilterName(kind)) : row && (_creating || _renaming) ? _language.DropFilterName : kind == ItemFilterKind.Drop ? _language.DropFilterActiveFilter : _language.QuickSellActiveFilter;
        float captionLeft = _managementBounds.Left + PanelInset;
        // During delete the caption stretches to the selector's right edge, using the space of the
        // hidden selector. Validation errors are drawn in a fixed red instead of muted text.
        renderer.Text(caption, new RectangleF(captionLeft, selector.Bounds.Top, row && _confirmingDelete ? selector.Bounds.Right - captionLeft : _managementCaptionWidth, ControlHeight), _labelStyle, row && _validationMessage is not null ? new Color4(0.92f, 0.36f, 0.34f, 1f) : palette.MutedText);
        if (row && (_creating || _renaming))
        {
            _nameInput.Draw(renderer, palette);
            // Placeholder text shows only when the name is empty and the box lacks focus.
            if (_nameEditor.Text.Length == 0 && !_nameInput.IsFocused) renderer.Text(_language.DropFilterNamePlaceholder, _nameInput.Bounds, _smallStyle, palette.MutedText);
            if (_creating) _createButton.Draw(renderer, _buttonStyle, palette);
            else _saveRenameButton.Draw(renderer, _buttonStyle, palette);
            _cancelNameEditButton.Draw(renderer, _buttonStyle, palette);
            return;
        }
        if (row && _confirmingDelete)
        {
            _confirmDeleteButton.Draw(renderer, _buttonStyle, palette);
            _cancelDeleteButton.Draw(renderer, _buttonStyle, palette);
            return;
        }
        // Idle row: the selector's closed face and its four buttons; the selector's open list is
        // drawn separately into the overlay cache.
        selector.Draw(renderer, _buttonStyle, palette);
        (UiButton<DropFilterWindowAction> @new, UiButton<DropFilterWindowAction> rename, UiButton<DropFilterWindowAction> duplicate, UiButton<DropFilterWindowAction> delete) = ManagementButtons(kind);
        @new.Draw(renderer, _buttonStyle, palette);
        rename.Draw(renderer, _buttonStyle, palette);
        duplicate.Draw(renderer, _buttonStyle, palette);
        delete.Draw(renderer, _buttonStyle, palette);
    }

    private void DrawDisplayControls(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.FillRounded(_displayBounds, 8f, palette.Field);
        renderer.OutlineRounded(_displayBounds, 8f, palette.FieldBorder, 1f);
        DrawFieldLabel(renderer, _searchInput.Bounds, _language.DropFilterFindItem, palette);
        DrawFieldLabel(renderer, _profileFilter.Bounds, _language.ItemProfileLabel, palette);
        DrawFieldLabel(renderer, _typeFilter.Bounds, _language.ItemTypeLabel, palette);
        DrawFieldLabel(renderer, _rarityFilter.Bounds, _language.DropFilterRarity, palette);
        DrawFieldLabel(renderer, _ruleFilter.Bounds, _language.DropFilterRule, palette);
        DrawFieldLabel(renderer, _quickSellModeFilter.Bounds, _language.QuickSell, palette);
        _searchInput.Draw(renderer, palette);
        // The search placeholder is inset 8 units on each side inside the box and shows only while
        // the box is empty and unfocused.
        if (_searchEditor.Text.Length == 0 && !_searchInput.IsFocused) renderer.Text(_language.DropFilterSearchPlaceholder, new RectangleF(_searchInput.Bounds.Left + SearchPlaceholderPadding, _searchInput.Bounds.Top, _searchInput.Bounds.Width - SearchPlaceholderPadding * 2f, _searchInput.Bounds.Height), _smallStyle, palette.MutedText);
        _profileFilter.Draw(renderer, _buttonStyle, palette);
        _typeFilter.Draw(renderer, _buttonStyle, palette);
        _rarityFilter.Draw(renderer, _buttonStyle, palette);
        _ruleFilter.Draw(renderer, _buttonStyle, palette);
        _quickSellModeFilter.Draw(renderer, _buttonStyle, palette);
    }

    private void DrawItemList(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.FillRounded(_listBounds, 8f, palette.Field);
        renderer.OutlineRounded(_listBounds, 8f, palette.FieldBorder, 1f);
        RectangleF rowsContent = GetRowsContentBounds();
        float headerTop = _listBounds.Top + PanelInset;
        // The header passes the visible count and the total to the language's count text. Its
        // column offsets (58, −542, −452, −318, −158) match those used for each row.
        renderer.Text(_language.DropFilterItems + " · " + _language.DropFilterItemCount(_visibleItemIds.Length, _itemIds.Length), new RectangleF(rowsContent.Left + 58f, headerTop, 370f, 20f), _labelStyle, palette.MutedText);
        renderer.Text(_language.ItemProfileLabel, new RectangleF(rowsContent.Right - 542f, headerTop, 82f, 20f), _labelStyle, palette.MutedText);
        renderer.Text(_language.DropFilterRarity, new RectangleF(rowsContent.Right - 452f, headerTop, 122f, 20f), _labelStyle, palette.MutedText);
        renderer.Text(_language.DropFilterRule, new RectangleF(rowsContent.Right - 318f, headerTop, 150f, 20f), _centeredLabelStyle, palette.MutedText);
        renderer.Text(_language.QuickSell, new RectangleF(rowsContent.Right - 158f, headerTop, 150f, 20f), _centeredLabelStyle, palette.MutedText);
        for (int index = 0; index < VisibleRows; index++)
        {
            long itemId = VisibleItemId(index);
            if (itemId == 0L) continue;
            ItemDefinition definition = _inventory.GetDefinition(itemId);
            RectangleF row = _rowBounds[index];
            bool hovered = _hoveredItemId.HasValue && _hoveredItemId.Value == itemId;
            renderer.FillRounded(row, 5f, hovered ? WithAlpha(palette.Button, 0.62f) : palette.Panel);
            renderer.OutlineRounded(row, 5f, hovered ? palette.ButtonBorder : palette.FieldBorder, 1f);
            RectangleF iconCell = GetIconBounds(row);
            ItemPresentation.DrawCellBackground(renderer, iconCell, palette);
            ItemPresentation.DrawRarityBorder(renderer, iconCell, definition.Rarity);
            // The name spans from 58 past the row's left edge to 10 before the profile column:
            // left + 58 + (width − 610) = right − 552.
            renderer.Text(definition.Name, new RectangleF(row.Left + 58f, row.Top + PanelInset, row.Width - 610f, 22f), _bodyStyle, ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text(_language.ItemProfileName(definition.Profile), new RectangleF(row.Right - 542f, row.Top + 11f, 82f, 20f), _smallStyle, palette.Text);
            renderer.Text(_language.ItemRarityName(definition.Rarity), new RectangleF(row.Right - 452f, row.Top + 11f, 122f, 20f), _smallStyle, palette.Text);
            // Button colours come from each button's action, so they follow the current rule and
            // mode.
            _rowRuleButtons[index].Draw(renderer, _buttonStyle, ItemFilterButtonStyle.GetDropRulePalette(_rowRuleButtons[index].Action, palette));
            _rowQuickSellButtons[index].Draw(renderer, _buttonStyle, ItemFilterButtonStyle.GetQuickSellPalette(_rowQuickSellButtons[index].Action, palette));
        }
        DrawScrollBar(renderer, palette);
    }

    private void DrawDropDowns(UiRasterizer renderer, InterfacePalette palette)
    {
        // Drawn into the overlay cache so an open list covers the rows and icons beneath it.
        _activeFilter.DrawDropDown(renderer, _buttonStyle, palette); _activeQuickSellFilter.DrawDropDown(renderer, _buttonStyle, palette); _profileFilter.DrawDropDown(renderer, _buttonStyle, palette); _typeFilter.DrawDropDown(renderer, _buttonStyle, palette); _rarityFilter.DrawDropDown(renderer, _buttonStyle, palette); _ruleFilter.DrawDropDown(renderer, _buttonStyle, palette); _quickSellModeFilter.DrawDropDown(renderer, _buttonStyle, palette);
    }

    private void DrawScrollBar(UiRasterizer renderer, InterfacePalette palette)
    {
        // No bar while eight rows hold every visible item; the thumb changes colour while it is
        // being dragged.
        if (!CanScroll) return;
        RectangleF track = GetScrollTrackBounds();
        RectangleF thumb = GetScrollThumbBounds(track);
        renderer.FillRounded(track, track.Width / 2f, palette.FieldBorder);
        renderer.FillRounded(thumb, thumb.Width / 2f, _scrollBarDragging ? palette.Border : palette.ButtonBorder);
    }

    private void DrawItemIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        for (int index = 0; index < VisibleRows; index++)
        {
            long itemId = VisibleItemId(index);
            if (itemId == 0L) continue;
            ItemDefinition definition = _inventory.GetDefinition(itemId);
            // Items without a texture keep the cell background and rarity border drawn in the
            // content layer, with no icon.
            if (!_textures.TryGet(definition, out GraphicsTexture texture)) continue;
            RectangleF cell = GetIconBounds(_rowBounds[index]);
            // The icon area is the 38-unit cell inset by 5 on every side, 28 × 28. The texture's
            // own size is passed so GetCellIconBounds can place it in that area.
            RectangleF icon = ItemPresentation.GetCellIconBounds(new RectangleF(cell.Left + 5f, cell.Top + 5f, cell.Width - PanelInset, cell.Height - PanelInset), texture.Width, texture.Height);
            graphicsDevice.DrawTexture(texture, icon, viewport, TextureBlend.Alpha, 1f, default, TextureEffect.None);
        }
    }

    private bool HandleExpandedCombo(PointF point)
    {
        if (_activeFilter.IsExpanded)
        {
            if (!_activeFilter.Contains(point)) return false;
            // A new choice only queues a select request; _activeFilterId and the item rules change
            // when the server's next state comes through Apply.
            if (_activeFilter.Click(point)) _pendingSelect = new DropFilterSelectMessage(_activeFilter.Selected);
            Invalidate();
            return true;
        }
        if (_activeQuickSellFilter.IsExpanded)
        {
            if (!_activeQuickSellFilter.Contains(point)) return false;
            if (_activeQuickSellFilter.Click(point)) _pendingQuickSellSelect = new QuickSellFilterSelectMessage(_activeQuickSellFilter.Selected);
            Invalidate();
            return true;
        }
        // Each display combo returns false unless it is expanded, so at most one of them handles
        // the click.
        return HandleExpandedDisplayCombo(_profileFilter, point)
            || HandleExpandedDisplayCombo(_typeFilter, point)
            || HandleExpandedDisplayCombo(_rarityFilter, point)
            || HandleExpandedDisplayCombo(_ruleFilter, point)
            || HandleExpandedDisplayCombo(_quickSellModeFilter, point);
    }

    private bool HandleManagementRow(ItemFilterKind kind, PointF point)
    {
        _editingKind = kind;
        UiComboBox<long> selector = kind == ItemFilterKind.Drop ? _activeFilter : _activeQuickSellFilter;
        // Clicking the selector opens or closes its list rather than choosing; choosing goes
        // through HandleExpandedCombo.
        if (selector.Contains(point)) { selector.ToggleExpanded(); Invalidate(); return true; }
        (UiButton<DropFilterWindowAction> @new, UiButton<DropFilterWindowAction> rename, UiButton<DropFilterWindowAction> duplicate, UiButton<DropFilterWindowAction> delete) = ManagementButtons(kind);
        return ActivateButton(@new, point) || ActivateButton(rename, point) || ActivateButton(duplicate, point) || ActivateButton(delete, point);
    }

    /// <summary>
    /// A changed display filter refilters the list and scrolls back to the top.
    /// </summary>
    private bool HandleExpandedDisplayCombo<T>(UiComboBox<T> combo, PointF point)
    {
        if (!combo.IsExpanded) return false;
        if (!combo.Contains(point)) return false;
        if (combo.Click(point)) RebuildVisibleItems(resetScroll: true);
        Invalidate();
        return true;
    }

    private bool OpenCombo<T>(UiComboBox<T> combo, PointF point)
    {
        if (!combo.Contains(point)) return false;
        // Called after CollapseAllCombos, so this toggle opens the list.
        combo.ToggleExpanded();
        Invalidate();
        return true;
    }

    private bool ActivateButton(UiButton<DropFilterWindowAction> button, PointF point)
    {
        if (!button.Contains(point)) return false;
        switch (button.Activate())
        {
            case DropFilterWindowAction.New:
                // The 12-filter limit per kind is checked here as well as through IsEnabled in
                // UpdateActiveFilterOptions.
                if (CurrentFilters().Length >= 12)
                {
                    _validationMessage = _language.DropFilterLimitReached;
                    break;
                }
                _creating = true;
                _nameEditor.SetText(string.Empty);
                _validationMessage = null;
                // Focuses the name box at its top-left corner and clears it for a new name.
                FocusText(_nameInput, _nameInput.Bounds.Location);
                break;
            case DropFilterWindowAction.Rename:
                _renaming = true;
                // Rename prefills the current name; for the default filter that is the translated
                // default label, though UpdateActiveFilterOptions disables Rename for it.
                _nameEditor.SetText(ActiveFilterName(_editingKind));
                _validationMessage = null;
                FocusText(_nameInput, _nameInput.Bounds.Location);
                break;
            case DropFilterWindowAction.Duplicate:
                if (CurrentFilters().Length >= 12)
                {
                    _validationMessage = _language.DropFilterLimitReached;
                    break;
                }
                // Duplicate skips the prompt: it picks a free copy name and queues a create
                // copying from the active filter of the row's kind.
                _nameEditor.SetText(CreateCopyName());
                QueueCreate(ActiveFilterId(_editingKind));
                break;
            case DropFilterWindowAction.Delete:
                _confirmingDelete = true;
                _validationMessage = null;
                break;
            case DropFilterWindowAction.Create:
                QueueCreate(0L);
                break;
            case DropFilterWindowAction.SaveRename:
                QueueRename();
                break;
            case DropFilterWindowAction.CancelNameEdit:
                _creating = false;
                _renaming = false;
                _validationMessage = null;
                DefocusText();
                break;
            case DropFilterWindowAction.ConfirmDelete:
                // The delete targets the filter active at the moment of confirmation.
                if (_editingKind == ItemFilterKind.Drop) _pendingDelete = new DropFilterDeleteMessage(_activeFilterId);
                else _pendingQuickSellDelete = new QuickSellFilterDeleteMessage(_activeQuickSellFilterId);
                _confirmingDelete = false;
                break;
            case DropFilterWindowAction.CancelDelete:
                _confirmingDelete = false;
                break;
            default:
                // Reached only by an action value outside the ones handled above.
                throw new ArgumentOutOfRangeException();
        }
        Invalidate();
        return true;
    }

    private void QueueCreate(long sourceFilterId)
    {
        // Surrounding spaces are trimmed, so a name of only spaces counts as empty.
        string name = _nameEditor.Text.Trim();
        if (name.Length == 0)
        {
            _validationMessage = _language.DropFilterNameRequired;
            Invalidate();
            return;
        }
        // The comparison ignores case and covers only filters of the kind being edited: with a
        // drop filter named "Farm", a new drop filter "farm" is rejected.
        if (CurrentFilters().Any(filter => string.Equals(filter.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            _validationMessage = _language.DropFilterNameExists;
            Invalidate();
            return;
        }
        if (_editingKind == ItemFilterKind.Drop) _pendingCreate = new DropFilterCreateMessage(name, sourceFilterId);
        else _pendingQuickSellCreate = new QuickSellFilterCreateMessage(name, sourceFilterId);
        // On success the prompt closes; the new filter appears in the selector only after the
        // server's next state.
        _creating = false;
        _validationMessage = null;
        DefocusText();
    }

    private void QueueRename()
    {
        string name = _nameEditor.Text.Trim();
        if (name.Length == 0)
        {
            _validationMessage = _language.DropFilterNameRequired;
            Invalidate();
            return;
        }
        long activeFilterId = ActiveFilterId(_editingKind);
        // The filter being renamed is left out of the clash test, so a case-only change such as
        // "farm" to "Farm" passes.
        if (CurrentFilters().Any(filter => filter.Id != activeFilterId && string.Equals(filter.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            _validationMessage = _language.DropFilterNameExists;
            Invalidate();
            return;
        }
        // An exact, case-sensitive match with the current name closes the prompt without a
        // request: "Farm" entered again, or "Farm " after trimming, sends nothing.
        if (string.Equals(ActiveFilterName(_editingKind), name, StringComparison.Ordinal))
        {
            _renaming = false;
            _validationMessage = null;
            DefocusText();
            return;
        }
        if (_editingKind == ItemFilterKind.Drop) _pendingRename = new DropFilterRenameMessage(_activeFilterId, name);
        else _pendingQuickSellRename = new QuickSellFilterRenameMessage(_activeQuickSellFilterId, name);
        _renaming = false;
        _validationMessage = null;
        DefocusText();
    }

    /// <summary>
    /// Builds a copy name for Duplicate: " copy" first, then " copy 2" up to " copy 12". The source
    /// is shortened so the result never exceeds 40 characters. "Farm" gives "Farm copy", then "Farm
    /// copy 2"; a 38-character name keeps 35 characters before " copy".
    /// </summary>
    private string CreateCopyName()
    {
        string sourceName = ActiveFilterName(_editingKind);
        for (int copyNumber = 1; copyNumber <= 12; copyNumber++)
        {
            string suffix = copyNumber == 1 ? " copy" : $" copy {copyNumber}";
            int sourceLength = Math.Min(sourceName.Length, 40 - suffix.Length);
            string candidate = sourceName[..sourceLength] + suffix;
            if (CurrentFilters().All(filter => !string.Equals(filter.Name, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
        }
        // Reached only when all twelve candidates already exist, ignoring case, among filters of
        // the kind being edited.
        throw new InvalidOperationException("A unique item-filter copy name could not be generated.");
    }

    private void RebuildVisibleItems(bool resetScroll)
    {
        string search = _searchEditor.Text.Trim();
        // Filters, then sorts by name ignoring case under the current culture. Ties fall back to
        // the item id, so items with equal names keep a fixed order.
        _visibleItemIds = _itemIds.Where(itemId => MatchesDisplay(_inventory.GetDefinition(itemId), search)).OrderBy(itemId => _inventory.GetDefinition(itemId).Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(itemId => itemId).ToArray();
        // Keeps the offset within the new range: offset 15 with 20 visible items becomes 12, and
        // with 5 items becomes 0.
        _scrollOffset = resetScroll ? 0 : Math.Clamp(_scrollOffset, 0, Math.Max(0, _visibleItemIds.Length - VisibleRows));
        // The old thumb geometry and hovered row no longer match the new list, so drag and hover
        // are cleared.
        _scrollBarDragging = false;
        _hoveredItemId = null;
        // While the window is closed, row arrangement waits for the next Draw, which arranges
        // everything.
        if (IsOpen) ArrangeRowControls();
        Invalidate();
    }

    /// <summary>
    /// A null combo selection means no constraint; every selected filter must match before the
    /// trimmed search is tested as a case-insensitive substring of the name.
    /// </summary>
    private bool MatchesDisplay(ItemDefinition definition, string search)
    {
        if (_profileFilter.Selected is { } profile && definition.Profile != profile) return false;
        if (!MatchesType(definition.Type, _typeFilter.Selected)) return false;
        if (_rarityFilter.Selected is { } rarity && definition.Rarity != rarity) return false;
        // Rule and mode are compared against the sparse dictionaries, with absent items reading as
        // the enum defaults.
        if (_ruleFilter.Selected is { } rule && _rules.GetValueOrDefault(definition.Id) != rule) return false;
        if (_quickSellModeFilter.Selected is { } quickSellMode && _quickSellModes.GetValueOrDefault(definition.Id) != quickSellMode) return false;
        return search.Length == 0 || definition.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The named groups list disjoint item types, and Other is their complement, so every type
    /// belongs to exactly one group besides All. An unknown group value throws.
    /// </summary>
    private static bool MatchesType(ItemType type, DropFilterItemGroup group) => group switch
    {
        DropFilterItemGroup.All => true,
        DropFilterItemGroup.Weapons => type is ItemType.Weapon,
        DropFilterItemGroup.Armour => type is ItemType.MaleArmour or ItemType.FemaleArmour or ItemType.Helmet or ItemType.Shield or ItemType.Light or ItemType.HorseArmour,
        DropFilterItemGroup.Necklaces => type is ItemType.Necklace,
        DropFilterItemGroup.Bracelets => type is ItemType.Bracelet,
        DropFilterItemGroup.Rings => type is ItemType.Ring,
        DropFilterItemGroup.Belts => type is ItemType.Belt,
        DropFilterItemGroup.Boots => type is ItemType.Boots,
        DropFilterItemGroup.Trinkets => type is ItemType.Trinket,
        DropFilterItemGroup.Consumables => type is ItemType.Consumable or ItemType.Meat or ItemType.Flower,
        DropFilterItemGroup.BooksAndScrolls => type is ItemType.Book or ItemType.Scroll,
        DropFilterItemGroup.Materials => type is ItemType.Stone or ItemType.Ore or ItemType.Gem or ItemType.Material or ItemType.Collectable or ItemType.DarkStone or ItemType.Soul or ItemType.Artifact or ItemType.Pickaxe or ItemType.System,
        DropFilterItemGroup.Other => !MatchesType(type, DropFilterItemGroup.Weapons) && !MatchesType(type, DropFilterItemGroup.Armour) && !MatchesType(type, DropFilterItemGroup.Necklaces) && !MatchesType(type, DropFilterItemGroup.Bracelets) && !MatchesType(type, DropFilterItemGroup.Rings) && !MatchesType(type, DropFilterItemGroup.Belts) && !MatchesType(type, DropFilterItemGroup.Boots) && !MatchesType(type, DropFilterItemGroup.Trinkets) && !MatchesType(type, DropFilterItemGroup.Consumables) && !MatchesType(type, DropFilterItemGroup.BooksAndScrolls) && !MatchesType(type, DropFilterItemGroup.Materials),
        _ => throw new ArgumentOutOfRangeException(nameof(group)),
    };

    private void UpdateActiveFilterOptions()
    {
        UpdateActiveFilterOptions(ItemFilterKind.Drop, _activeFilter, _filters, _activeFilterId);
        UpdateActiveFilterOptions(ItemFilterKind.QuickSell, _activeQuickSellFilter, _quickSellFilters, _activeQuickSellFilterId);
    }

    private void UpdateActiveFilterOptions(ItemFilterKind kind, UiComboBox<long> selector, ItemFilterSummary[] filters, long activeFilterId)
    {
        // With no filters the selector keeps whatever options it already had, and the buttons keep
        // their enabled state.
        if (filters.Length == 0) return;
        // The default filter is listed under the translated default label rather than its stored
        // name.
        selector.SetOptions([.. filters.Select(filter => new UiComboOption<long>(filter.Id, filter.IsDefault ? _language.DropFilterDefault : filter.Name))]);
        if (filters.Any(filter => filter.Id == activeFilterId)) selector.SetSelected(activeFilterId);
        // Single throws unless the active id appears exactly once in the list, so a non-empty
        // filter list must contain its active filter.
        bool activeIsDefault = filters.Single(filter => filter.Id == activeFilterId).IsDefault;
        (UiButton<DropFilterWindowAction> @new, UiButton<DropFilterWindowAction> rename, UiButton<DropFilterWindowAction> duplicate, UiButton<DropFilterWindowAction> delete) = ManagementButtons(kind);
        // The default filter cannot be renamed or deleted; New and Duplicate are disabled once a
        // kind has 12 filters.
        rename.IsEnabled = !activeIsDefault;
        delete.IsEnabled = !activeIsDefault;
        @new.IsEnabled = filters.Length < 12;
        duplicate.IsEnabled = filters.Length < 12;
    }

    /// <summary>
    /// Chooses the filter list by _editingKind, so the name and limit checks apply to the row being
    /// edited.
    /// </summary>
    private ItemFilterSummary[] CurrentFilters() => _editingKind == ItemFilterKind.Drop ? _filters : _quickSellFilters;
    private long ActiveFilterId(ItemFilterKind kind) => kind == ItemFilterKind.Drop ? _activeFilterId : _activeQuickSellFilterId;
    private string ActiveFilterName(ItemFilterKind kind)
    {
        long id = ActiveFilterId(kind);
        // A missing id yields the default summary, whose Id is 0, and that case is shown under the
        // default filter's label, as is a filter marked default.
        ItemFilterSummary filter = (kind == ItemFilterKind.Drop ? _filters : _quickSellFilters).SingleOrDefault(value => value.Id == id);
        return filter.Id == 0L || filter.IsDefault ? _language.DropFilterDefault : filter.Name;
    }

    /// <summary>
    /// Returns the four buttons of the row for the given kind, in New, Rename, Duplicate, Delete
    /// order.
    /// </summary>
    private (UiButton<DropFilterWindowAction>, UiButton<DropFilterWindowAction>, UiButton<DropFilterWindowAction>, UiButton<DropFilterWindowAction>) ManagementButtons(ItemFilterKind kind)
        => kind == ItemFilterKind.Drop ? (_newButton, _renameButton, _duplicateButton, _deleteButton) : (_quickSellNewButton, _quickSellRenameButton, _quickSellDuplicateButton, _quickSellDeleteButton);

    private void FocusText(UiTextBox input, PointF point)
    {
        // Exactly one of the two boxes holds focus afterwards; the pointer position is then passed
        // to the chosen box along with the renderer.
        _searchInput.SetFocused(input == _searchInput);
        _nameInput.SetFocused(input == _nameInput);
        input.PointerDown(_renderer, point, ExtendPointerSelection);
        CollapseAllCombos();
        Invalidate();
    }

    private void SearchTextChanged()
    {
        // Any search edit clears the validation message and shows results from the top.
        _validationMessage = null;
        RebuildVisibleItems(resetScroll: true);
    }

    private void NameTextChanged() => _validationMessage = null;

    private bool AnyComboExpanded() => _activeFilter.IsExpanded || _activeQuickSellFilter.IsExpanded || _profileFilter.IsExpanded || _typeFilter.IsExpanded || _rarityFilter.IsExpanded || _ruleFilter.IsExpanded || _quickSellModeFilter.IsExpanded;
    /// <summary>
    /// More than eight visible items. GetScrollThumbBounds divides by the visible count minus
    /// eight, so thumb geometry is used only when this holds.
    /// </summary>
    private bool CanScroll => _visibleItemIds.Length > VisibleRows;

    private bool BeginScrollBarInteraction(PointF point)
    {
        if (!CanScroll) return false;
        RectangleF track = GetScrollTrackBounds();
        if (!track.Contains(point)) return false;
        DefocusText();
        RectangleF thumb = GetScrollThumbBounds(track);
        // A press on the thumb starts a drag and records where on the thumb it was grabbed.
        if (thumb.Contains(point)) { _scrollBarDragging = true; _scrollThumbGrabOffset = point.Y - thumb.Top; Invalidate(); return true; }
        // A press on the bare track pages by eight rows toward the click: offset 16 with a click
        // above the thumb goes to 8, clamped by SetScrollOffset.
        SetScrollOffset(_scrollOffset + (point.Y < thumb.Top ? -VisibleRows : VisibleRows));
        return true;
    }

    private void UpdateScrollBarDrag(float pointerY)
    {
        RectangleF track = GetScrollTrackBounds();
        RectangleF thumb = GetScrollThumbBounds(track);
        float travel = track.Height - thumb.Height;
        // Maps the thumb top linearly onto the offset range. With a 300-unit track and 40 visible
        // items, the thumb is 60 tall, travel 240 and maximum 32; a thumb top 120 below the track
        // top gives round(120 × 32 / 240) = 16.
        float top = Math.Clamp(pointerY - _scrollThumbGrabOffset, track.Top, track.Bottom - thumb.Height);
        int maximum = _visibleItemIds.Length - VisibleRows;
        SetScrollOffset((int)Math.Round((top - track.Top) * maximum / travel));
    }

    private void EndScrollBarInteraction() { if (!_scrollBarDragging) return; _scrollBarDragging = false; Invalidate(); }

    /// <summary>
    /// All scroll changes go through here; an unchanged result does nothing.
    /// </summary>
    private void SetScrollOffset(int offset)
    {
        int clamped = Math.Clamp(offset, 0, Math.Max(0, _visibleItemIds.Length - VisibleRows));
        if (clamped == _scrollOffset) return;
        _scrollOffset = clamped;
        // Rows now show other items, so the hovered id is cleared and the row buttons are
        // reloaded.
        _hoveredItemId = null;
        ArrangeRowControls();
        Invalidate();
    }

    private RectangleF GetRowsContentBounds()
    {
        float contentLeft = _listBounds.Left + PanelInset;
        // Right-to-left layouts put the scroll gutter on the left, so rows shift right by 14; the
        // width always leaves room for the gutter.
        if (_language.FlowDirection == UiFlowDirection.RightToLeft) contentLeft += ScrollBarGutter;
        return new RectangleF(contentLeft, _listBounds.Top + PanelInset + TableHeaderHeight, _listBounds.Width - PanelInset * 2f - ScrollBarGutter, _listBounds.Height - PanelInset * 2f - TableHeaderHeight);
    }

    private RectangleF GetScrollTrackBounds()
    {
        // The track sits on the row side opposite the reading start and spans from the top of the
        // rows to the list's inner bottom.
        float left = _language.FlowDirection == UiFlowDirection.RightToLeft ? _listBounds.Left + PanelInset : _listBounds.Right - PanelInset - ScrollBarWidth;
        float top = _listBounds.Top + PanelInset + TableHeaderHeight;
        return new RectangleF(left, top, ScrollBarWidth, _listBounds.Bottom - PanelInset - top);
    }

    private RectangleF GetScrollThumbBounds(RectangleF track)
    {
        // Thumb height is the track's share for eight rows, at least 24: a 300-unit track with 40
        // items gives max(24, 60) = 60, and offset 16 of 32 puts its top 120 below the track top.
        float height = Math.Max(24f, track.Height * VisibleRows / _visibleItemIds.Length);
        float travel = track.Height - height;
        int maximum = _visibleItemIds.Length - VisibleRows;
        float top = track.Top + travel * _scrollOffset / maximum;
        return new RectangleF(track.Left, top, track.Width, height);
    }

    private void CollapseAllCombos()
    {
        _activeFilter.Collapse();
        _activeQuickSellFilter.Collapse();
        _profileFilter.Collapse();
        _typeFilter.Collapse();
        _rarityFilter.Collapse();
        _ruleFilter.Collapse();
        _quickSellModeFilter.Collapse();
    }

    private long VisibleItemId(int visibleIndex)
    {
        // Item id 0 is returned for slots past the end of the list, and every caller treats 0 as
        // an empty row.
        int index = _scrollOffset + visibleIndex;
        return index >= _visibleItemIds.Length ? 0L : _visibleItemIds[index];
    }

    /// <summary>
    /// A 38 × 38 cell inset 4 from the row's left and 2 from its top, leaving 2 below in a 42-unit
    /// row.
    /// </summary>
    private static RectangleF GetIconBounds(RectangleF row) => new(row.Left + 4f, row.Top + 2f, 38f, 38f);

    private void DrawFieldLabel(UiRasterizer renderer, RectangleF control, string text, InterfacePalette palette)
    {
        // Draws the caption in the strip of LabelHeight just above the control, matching its
        // width.
        renderer.Text(text, new RectangleF(control.Left, control.Top - LabelHeight, control.Width, LabelHeight), _labelStyle, palette.MutedText);
    }

    private void ArrangeButton(UiButton<DropFilterWindowAction> button, float left, float top)
        => button.Arrange(new RectangleF(left, top, button.DesiredSize.Width, ControlHeight), _language.FlowDirection);

    private UiButton<DropFilterWindowAction> CreateButton(float width, string text, DropFilterWindowAction action) => new(width, ControlHeight, text, action);
    private static bool UpdateButtonHover<TAction>(UiButton<TAction> button, PointF point) where TAction : struct, Enum
    {
        // Returns true only when the hover state flips, so the caller redraws on transitions
        // alone.
        bool hovered = button.Contains(point);
        if (button.IsHovered == hovered) return false;
        button.IsHovered = hovered;
        return true;
    }
    /// <summary>
    /// A null profile means all profiles and removes that constraint in MatchesDisplay.
    /// </summary>
    private static UiComboOption<MirProfile?>[] CreateProfileOptions(InterfaceLanguage language) => [new(null, language.BestiaryAllProfiles), new(MirProfile.Mir2, "Mir 2"), new(MirProfile.Mir3, "Mir 3")];
    private float MeasureManagementCaptionWidth()
    {
        using UiTextLayout drop = _renderer.CreateTextLayout(_language.DropFilterActiveFilter, _labelStyle, new SizeF(300f, ManagementHeight));
        using UiTextLayout quickSell = _renderer.CreateTextLayout(_language.QuickSellActiveFilter, _labelStyle, new SizeF(300f, ManagementHeight));
        using UiTextLayout editing = _renderer.CreateTextLayout(_language.DropFilterName, _labelStyle, new SizeF(300f, ManagementHeight));
        // Caption texts are laid out in a 300 × 88 box, and the widest, trailing spaces included,
        // is rounded up to a whole unit.
        return MathF.Ceiling(Math.Max(Math.Max(drop.Layout.Metrics.WidthIncludingTrailingWhitespace, quickSell.Layout.Metrics.WidthIncludingTrailingWhitespace), editing.Layout.Metrics.WidthIncludingTrailingWhitespace));
    }
    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha.
    /// </summary>
    private static Color4 WithAlpha(Color4 colour, float alpha) => new(colour.R, colour.G, colour.B, alpha);
    private static UiComboOption<DropFilterItemGroup>[] CreateTypeOptions(InterfaceLanguage language) => [new(DropFilterItemGroup.All, language.DropFilterAllTypes), new(DropFilterItemGroup.Weapons, language.DropFilterWeapons), new(DropFilterItemGroup.Armour, language.DropFilterArmour), new(DropFilterItemGroup.Necklaces, language.ItemTypeName(ItemType.Necklace)), new(DropFilterItemGroup.Bracelets, language.ItemTypeName(ItemType.Bracelet)), new(DropFilterItemGroup.Rings, language.ItemTypeName(ItemType.Ring)), new(DropFilterItemGroup.Belts, language.ItemTypeName(ItemType.Belt)), new(DropFilterItemGroup.Boots, language.ItemTypeName(ItemType.Boots)), new(DropFilterItemGroup.Trinkets, language.ItemTypeName(ItemType.Trinket)), new(DropFilterItemGroup.Consumables, language.DropFilterConsumables), new(DropFilterItemGroup.BooksAndScrolls, language.DropFilterBooksAndScrolls), new(DropFilterItemGroup.Materials, language.DropFilterMaterials), new(DropFilterItemGroup.Other, language.DropFilterOtherTypes)];
    /// <summary>
    /// One option per ItemRarity value, in enum order, after the null "all rarities" option.
    /// </summary>
    private static UiComboOption<ItemRarity?>[] CreateRarityOptions(InterfaceLanguage language) => [new(null, language.DropFilterAllRarities), .. Enum.GetValues<ItemRarity>().Select(rarity => new UiComboOption<ItemRarity?>(rarity, language.ItemRarityName(rarity)))];
    private static UiComboOption<DropFilterRule?>[] CreateRuleOptions(InterfaceLanguage language) => [new(null, language.DropFilterAllRules), new(DropFilterRule.AcceptAll, language.DropFilterAcceptAll), new(DropFilterRule.SpecialOnly, language.DropFilterSpecialOnly), new(DropFilterRule.Reject, language.DropFilterReject)];
    /// <summary>
    /// The quick-sell filter's null option reuses the drop filter's "all rules" label.
    /// </summary>
    private static UiComboOption<QuickSellMode?>[] CreateQuickSellOptions(InterfaceLanguage language) => [new(null, language.DropFilterAllRules), new(QuickSellMode.Never, language.QuickSellNever), new(QuickSellMode.NormalOnly, language.QuickSellNormalOnly), new(QuickSellMode.Always, language.QuickSellAlways)];
    /// <summary>
    /// Throws for values outside the three rules the window labels, so row buttons must hold one of
    /// them.
    /// </summary>
    private string RuleText(DropFilterRule rule) => rule switch { DropFilterRule.AcceptAll => _language.DropFilterAcceptAll, DropFilterRule.SpecialOnly => _language.DropFilterSpecialOnly, DropFilterRule.Reject => _language.DropFilterReject, _ => throw new ArgumentOutOfRangeException(nameof(rule)) };
    private string QuickSellText(QuickSellMode mode) => mode switch { QuickSellMode.Never => _language.QuickSellNever, QuickSellMode.NormalOnly => _language.QuickSellNormalOnly, QuickSellMode.Always => _language.QuickSellAlways, _ => throw new ArgumentOutOfRangeException(nameof(mode)) };
    /// <summary>
    /// Keeps the sparse invariant: AcceptAll removes the entry instead of storing it.
    /// </summary>
    private void SetLocalRule(long itemId, DropFilterRule rule)
    {
        if (rule == DropFilterRule.AcceptAll) _rules.Remove(itemId);
        else _rules[itemId] = rule;
    }

    private void SetLocalQuickSellMode(long itemId, QuickSellMode mode)
    {
        // Same invariant for quick-sell: Never removes the entry.
        if (mode == QuickSellMode.Never) _quickSellModes.Remove(itemId);
        else _quickSellModes[itemId] = mode;
    }
    /// <summary>
    /// The tuple order must match every deconstruction into the style fields. The button style's
    /// text size reuses the Inset constant, 12.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Label, UiTextStyle CenteredLabel, UiTextStyle Body, UiTextStyle Small, UiTextStyle Button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language),
        renderer.CreateTextStyle(language.Locale, 11f, alignment: Vortice.DirectWrite.TextAlignment.Leading, readingDirection: language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 11f, alignment: Vortice.DirectWrite.TextAlignment.Center, readingDirection: language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 13f, alignment: Vortice.DirectWrite.TextAlignment.Leading, readingDirection: language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 11f, alignment: Vortice.DirectWrite.TextAlignment.Leading, readingDirection: language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, Inset, alignment: Vortice.DirectWrite.TextAlignment.Center, readingDirection: language.ReadingDirection));
    /// <summary>
    /// Releases the six styles in reverse order of creation; called again only after SetLanguage
    /// has replaced the fields.
    /// </summary>
    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _centeredLabelStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
    }

    public void Dispose()
    {
        // Ends any pointer interaction before the text boxes, styles and caches it may use are
        // released.
        CancelInteraction();
        _searchInput.Dispose();
        _nameInput.Dispose();
        DisposeStyles();
        _overlayCache.Dispose();
        _cache.Dispose();
    }
}
