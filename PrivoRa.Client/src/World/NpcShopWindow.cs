/*
 * Shows an NPC shop as a scrolling stock list beside a detail panel, where the player picks a
 * quantity to buy or edits per-item auto-buy targets, plus a full-width confirmation list for a
 * quick-buy preview. Server data enters only through the two Apply overloads. Clicks become
 * pending request fields, which the caller drains with the Take methods, so the window never sends
 * anything itself. DrawContents paints the cached raster and rebuilds the hit-area list that the
 * pointer handlers test against. Item icons are drawn afterwards as textures outside the cache. A
 * three-value mode picks the layout, the scrolled list and the live text box, and nearly every
 * state change invalidates the cache so the next Draw repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Owns two text boxes, five text styles and a raster cache, all released in Dispose; SetLanguage
/// replaces the styles as a set and rebinds the text boxes to the new button style.
/// </summary>
internal sealed class NpcShopWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 820;
    private const float Height = 480;
    private const float Inset = 12;
    private const float PanelGap = 12;
    /// <summary>
    /// The list panel has a fixed width; the detail panel gets the rest of the content width after
    /// this and the 12-pixel gap.
    /// </summary>
    private const float ListPanelWidth = 410;
    private const float PanelInset = 10;
    private const float ListHeaderHeight = 34;
    /// <summary>
    /// Each row takes RowHeight plus RowGap, so 56 pixels. Six rows span 5 × 56 + 52 = 332 pixels
    /// below the 34-pixel list header.
    /// </summary>
    private const float RowHeight = 52;
    private const float RowGap = 4;
    /// <summary>
    /// Both lists show this many rows. The scroll offset therefore ranges from 0 to count minus 6,
    /// and every scroll path treats a list of six or fewer items as unscrollable.
    /// </summary>
    private const int VisibleRows = 6;
    private const float ScrollBarWidth = 6;
    private const float SmallButtonWidth = 36;
    private const float LargeStepButtonWidth = 44;
    private const float SelectorGap = 6;
    private const float SelectorHeight = 30;
    private const float SelectorValueWidth = 70;
    private const float RangeEdgeButtonWidth = 44;
    private const float HeaderButtonWidth = 88;

    /// <summary>
    /// The selected-row tint is drawn in place of the hover tint, so a selected row never shows
    /// hover feedback.
    /// </summary>
    private static readonly Color4 SelectedRow = new(0.58f, 0.40f, 0.12f, 0.34f);
    private static readonly Color4 HoveredRow = new(1.00f, 1.00f, 1.00f, 0.08f);

    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// One empty Stats instance, shared by every tooltip this window builds.
    /// </summary>
    private readonly Stats _previewAddedStats = new();
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Rectangles relative to the window's top-left corner, rebuilt each time DrawContents runs.
    /// FindHitArea returns the first match in insertion order.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Only one box is live at a time. The purchase box is live in Purchase mode, and the target
    /// box in QuickBuySettings mode when the selected item can quick-buy.
    /// </summary>
    private readonly UiTextBox _purchaseAmountInput;
    private readonly UiTextBox _targetInput;
    private readonly TextEditor _purchaseAmountEditor = new();
    private readonly TextEditor _targetEditor = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Null before the first Apply and again after CloseFromServer. Most drawing and actions are
    /// skipped while it is null.
    /// </summary>
    private NpcShopStateMessage? _state;
    private ShopMode _mode;
    private HitArea? _hovered;
    /// <summary>
    /// Null when the stock is empty or its first item has an id of zero or below. Apply keeps the
    /// id only while it is still present in the stock.
    /// </summary>
    private long? _selectedItemId;
    /// <summary>
    /// Always between 1 and max(1, selected MaximumPurchaseAmount). SetPurchaseAmount and
    /// PurchaseAmountTextChanged enforce this on every change.
    /// </summary>
    private int _purchaseAmount = 1;
    private int _targetDraft;
    /// <summary>
    /// True only while _targetDraft differs from the selected stock's saved QuickBuyTarget. It
    /// enables the Set Target button and keeps Apply from overwriting an unsaved edit in settings
    /// mode.
    /// </summary>
    private bool _targetDirty;
    /// <summary>
    /// Each pending field is set by a click and cleared by its Take method, so a request is handed
    /// out once. A second click before draining overwrites the first.
    /// </summary>
    private NpcShopBuyMessage? _pendingBuy;
    private NpcQuickBuyTargetMessage? _pendingTarget;
    /// <summary>
    /// A plain flag: the preview request carries no data, so the caller builds the message itself.
    /// </summary>
    private bool _pendingQuickBuyPreview;
    private NpcQuickBuyConfirmMessage? _pendingQuickBuyConfirmation;
    private NpcQuickBuyPreviewMessage? _quickBuyPreview;
    /// <summary>
    /// Item ids the player struck from the current preview. They are filtered out by
    /// GetActiveQuickBuyItems, and the set is cleared whenever a preview is applied, confirmed,
    /// cancelled or dropped.
    /// </summary>
    private readonly HashSet<long> _removedQuickBuyItems = [];
    /// <summary>
    /// First visible row index. The stock list and the confirmation list share it, so every mode
    /// switch into or out of confirmation resets or re-clamps it.
    /// </summary>
    private int _scrollOffset;
    private bool _scrollBarDragging;
    /// <summary>
    /// Distance from the thumb's top to the pointer at grab time. It keeps the thumb from jumping
    /// under the pointer while dragging.
    /// </summary>
    private float _scrollThumbGrabOffset;

    public NpcShopWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        UiTextInputScope textInput)
        : base(
            Width,
            Height,
            34,
            Width,
            Height,
            Width,
            Height,
            null,
            UiWindowAnchor.TopRight,
            0,
            false,
            true,
            true,
            false)
    {
        _inventory = inventory;
        _textures = textures;
        _renderer = renderer;
        _language = language;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
        _purchaseAmountInput = new UiTextBox(
            SelectorValueWidth,
            SelectorHeight,
            _purchaseAmountEditor,
            _buttonStyle,
            false,
            textInput,
            10,
            _cache.Invalidate,
            PurchaseAmountTextChanged);
        // Seeds the box text to match the initial _purchaseAmount of 1.
        _purchaseAmountEditor.SetText("1");
        _targetInput = new UiTextBox(
            SelectorValueWidth,
            SelectorHeight,
            _targetEditor,
            _buttonStyle,
            false,
            textInput,
            10,
            _cache.Invalidate,
            TargetTextChanged);
        // Seeds the box text to match the initial _targetDraft of 0.
        _targetEditor.SetText("0");
    }

    /// <summary>
    /// True while either text box has focus, checked across both boxes whatever the mode.
    /// </summary>
    public bool HasTextInputFocus => _purchaseAmountInput.IsFocused || _targetInput.IsFocused;

    /// <summary>
    /// Takes a full shop snapshot and reconciles it with local UI state. It first validates the
    /// amounts, then resets mode and preview for a new shop, then re-clamps scroll, selection,
    /// quantity and target draft, and finally opens the window.
    /// </summary>
    public void Apply(NpcShopStateMessage state)
    {
        // A drag computed against the old list length would map the thumb to the wrong offsets, so
        // any drag in progress ends here.
        _scrollBarDragging = false;
        // A snapshot counts as a new shop when the window was closed or the shop id changed. Only
        // then is typing focus dropped, so a refresh of the same open shop does not interrupt
        // editing.
        var replaced = !IsOpen || _state?.ShopId != state.ShopId;
        if (replaced)
        {
            _purchaseAmountInput.SetFocused(false);
            _targetInput.SetFocused(false);
        }

        foreach (var stock in state.Stock)
        {
            // The per-item ceiling is 20 stacks, computed in long. For a stack size of 99 it is
            // 1,980, and a saved target or purchasable amount above that rejects the whole
            // message.
            var definition = _inventory.GetDefinition(stock.ItemId);
            var maximumAmount = 20L * definition.StackSize;
            if (stock.QuickBuyTarget > maximumAmount || stock.MaximumPurchaseAmount > maximumAmount)
            {
                // Thrown before _state is assigned, so the previous snapshot, selection and mode
                // stay in place.
                throw new InvalidDataException("The NPC shop amount exceeds the item limit.");
            }
        }

        _state = state;
        // A new shop, or any refresh arriving while the confirmation list is showing, drops back
        // to Purchase mode and discards the preview along with its removals.
        if (replaced || _mode == ShopMode.QuickBuyConfirmation)
        {
            _mode = ShopMode.Purchase;
            _quickBuyPreview = null;
            _removedQuickBuyItems.Clear();
        }
        // Keeps the offset inside the new stock. With 10 items it stays between 0 and 4; with 3
        // items it becomes 0.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, state.Stock.Count - VisibleRows));
        if (_selectedItemId is not { } selected || state.Stock.All(stock => stock.ItemId != selected))
        {
            // On empty stock FirstOrDefault yields a default entry whose id is 0. That fails the >
            // 0 pattern, so the selection becomes null instead of a phantom item.
            _selectedItemId = state.Stock.FirstOrDefault().ItemId is > 0 and var itemId ? itemId : null;
        }

        if (TryGetSelectedStock(out var selectedStock))
        {
            // Re-clamps the current quantity against the selected item's possibly changed maximum,
            // instead of resetting it to 1.
            SetPurchaseAmount(_purchaseAmount);
            // In Purchase mode the draft always follows the saved target. In settings mode it is
            // replaced only when the player has no unsaved edit and is not typing in the target
            // box.
            if (_mode == ShopMode.Purchase || (!_targetDirty && !_targetInput.IsFocused))
            {
                SetTargetDraft(selectedStock.QuickBuyTarget);
            }

            // Scrolls just far enough that the selected row is among the six drawn.
            EnsureSelectionVisible(state);
        }
        else
        {
            // With nothing selected, both the quantity and the draft fall back to their neutral
            // values.
            SetPurchaseAmount(1);
            SetTargetDraft(0);
        }

        // The hovered area refers to the old layout, so it is cleared until the next pointer move
        // finds a new one.
        _hovered = null;
        OpenWindow();
        _cache.Invalidate();
    }

    public NpcShopBuyMessage? TakeBuyRequest()
    {
        var request = _pendingBuy;
        _pendingBuy = null;
        return request;
    }

    public NpcQuickBuyTargetMessage? TakeTargetRequest()
    {
        var request = _pendingTarget;
        _pendingTarget = null;
        return request;
    }

    /// <summary>
    /// Returns whether the player asked for a quick-buy preview since the last call, and resets the
    /// flag.
    /// </summary>
    public bool TakeQuickBuyRequest()
    {
        var requested = _pendingQuickBuyPreview;
        _pendingQuickBuyPreview = false;
        return requested;
    }

    public NpcQuickBuyConfirmMessage? TakeQuickBuyConfirmation()
    {
        var request = _pendingQuickBuyConfirmation;
        _pendingQuickBuyConfirmation = null;
        return request;
    }

    /// <summary>
    /// Accepts a quick-buy preview only for the shop currently shown and only for items in its
    /// stock, then switches to the confirmation list with a fresh scroll and no removals.
    /// </summary>
    public void Apply(NpcQuickBuyPreviewMessage preview)
    {
        if (_state is not { } state || preview.ShopId != state.ShopId)
        {
            // A preview can only follow a snapshot, because each entry is checked against _state's
            // stock.
            throw new InvalidDataException("The NPC quick-buy preview references another shop.");
        }

        foreach (var item in preview.Items)
        {
            if (state.Stock.All(stock => stock.ItemId != item.ItemId))
            {
                throw new InvalidDataException("The NPC quick-buy preview references unavailable stock.");
            }

            // The returned definition is discarded. The lookup runs before the preview is stored,
            // so anything it throws leaves the window in its previous mode.
            _inventory.GetDefinition(item.ItemId);
        }

        _quickBuyPreview = preview;
        // Commits whatever was typed in either box before the layout that holds those boxes is
        // replaced.
        DefocusText();
        _removedQuickBuyItems.Clear();
        _scrollBarDragging = false;
        _scrollOffset = 0;
        _hovered = null;
        _mode = ShopMode.QuickBuyConfirmation;
        _cache.Invalidate();
    }

    /// <summary>
    /// A tooltip is offered only over Select areas, meaning stock rows or the name part of
    /// confirmation rows. Buttons and the scroll bar yield null.
    /// </summary>
    public ItemTooltipItem? HoveredItem =>
        IsOpen && _hovered is { Action: ShopAction.Select } hit
            ? CreateTooltipItem(hit.ItemId)
            : null;

    /// <summary>
    /// Closes the window and forgets the snapshot, the selection, settings mode and any preview, so
    /// the next Apply is treated as a new shop.
    /// </summary>
    public void CloseFromServer()
    {
        Close();
        _scrollBarDragging = false;
        _state = null;
        _selectedItemId = null;
        _mode = ShopMode.Purchase;
        _targetDirty = false;
        _quickBuyPreview = null;
        _removedQuickBuyItems.Clear();
    }

    /// <summary>
    /// Passes the dialogue's bottom-left corner to PlaceWindow as the placement point.
    /// </summary>
    public void PlaceBelow(UiViewport viewport, RectangleF dialogueBounds) =>
        PlaceWindow(viewport, new PointF(dialogueBounds.Left, dialogueBounds.Bottom));

    /// <summary>
    /// Returns true when the wheel event belongs to this window: the point is inside and the active
    /// list has more than six items. A negative delta moves one row down. With 9 items at offset 3,
    /// a negative delta clamps 4 back to 3 and still returns true without repainting.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point))
        {
            return false;
        }

        var itemCount = _mode == ShopMode.QuickBuyConfirmation
            ? GetActiveQuickBuyItems().Count
            : _state?.Stock.Count ?? 0;
        if (itemCount <= VisibleRows)
        {
            return false;
        }

        var offset = Math.Clamp(_scrollOffset + (delta < 0 ? 1 : -1), 0, itemCount - VisibleRows);
        if (offset == _scrollOffset)
        {
            return true;
        }

        _scrollOffset = offset;
        _hovered = null;
        _cache.Invalidate();
        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so the window is never left
        // holding disposed styles if creation throws.
        var (title, section, body, small, button) = CreateStyles(renderer, language);
        _titleStyle.Dispose();
        _sectionStyle.Dispose();
        _bodyStyle.Dispose();
        _smallStyle.Dispose();
        _buttonStyle.Dispose();
        _titleStyle = title;
        _sectionStyle = section;
        _bodyStyle = body;
        _smallStyle = small;
        _buttonStyle = button;
        // The text boxes hold their own reference to the button style, so they must be rebound
        // before the old style is out of use.
        _purchaseAmountInput.SetTextStyle(_buttonStyle);
        _targetInput.SetTextStyle(_buttonStyle);
        _language = language;
        _cache.Invalidate();
    }

    public void Invalidate() => _cache.Invalidate();

    /// <summary>
    /// Draws in three layers: the window skin, then the cached raster of text, panels and buttons,
    /// then live item textures on top. The icons have to come last or the raster would cover them.
    /// </summary>
    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        // Arranging first keeps Bounds current for the viewport, which DrawContents and the hit
        // areas rely on.
        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(
            _cache,
            Bounds,
            viewport.Scale.Factor,
            renderer => DrawContents(renderer, palette));
        DrawItemIcons(graphicsDevice, viewport);
    }

    /// <summary>
    /// The close button follows the language's flow direction, so it mirrors for right-to-left
    /// languages.
    /// </summary>
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    /// <summary>
    /// Closing commits any half-typed quantity or target through DefocusText before the base close
    /// logic runs.
    /// </summary>
    protected override void OnClosed()
    {
        DefocusText();
        base.OnClosed();
    }

    /// <summary>
    /// Routes a press in priority order: live text box, scroll bar, then recorded hit areas, and
    /// finally the base window. It plays button feedback after any handled action.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (_mode == ShopMode.Purchase && _purchaseAmountInput.Contains(point))
        {
            _purchaseAmountInput.PointerDown(
                _renderer,
                point,
                ExtendPointerSelection);
            return;
        }
        // This condition matches the one under which DrawQuickBuySettings draws the target box. A
        // click where the box is not shown therefore never focuses it.
        if (_mode == ShopMode.QuickBuySettings &&
            TryGetSelectedStock(out var stock) &&
            stock.CanQuickBuy &&
            _targetInput.Contains(point))
        {
            _targetInput.PointerDown(
                _renderer,
                point,
                ExtendPointerSelection);
            return;
        }

        // Any press outside the live text box commits its text, clamps it and removes focus before
        // the click acts. A button such as Buy therefore sees the committed amount.
        DefocusText();

        // Checked before the hit areas because the scroll track sits inside the right edge of the
        // rows. A row's Select area would otherwise swallow track clicks.
        if (BeginScrollBarInteraction(point))
        {
            return;
        }

        // Clicks on no recorded area, or with no snapshot yet, go to the base window handler.
        if (FindHitArea(point) is not { } hit || _state is null)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        switch (hit.Action)
        {
            case ShopAction.Select:
                SelectItem(hit.ItemId);
                break;

            case ShopAction.Buy:
                // The item id comes from the button's hit area, and the amount from the already
                // clamped _purchaseAmount.
                _pendingBuy = new NpcShopBuyMessage(hit.ItemId, _purchaseAmount);
                break;

            case ShopAction.QuantityMinimum:
                SetPurchaseAmount(1);
                break;

            case ShopAction.QuantityDownTen:
                ChangePurchaseAmount(-10);
                break;

            case ShopAction.QuantityDown:
                ChangePurchaseAmount(-1);
                break;

            case ShopAction.QuantityUp:
                ChangePurchaseAmount(1);
                break;

            case ShopAction.QuantityUpTen:
                ChangePurchaseAmount(10);
                break;

            case ShopAction.QuantityMaximum:
                // With no selection the maximum is 0, and SetPurchaseAmount clamps the result to
                // 1.
                SetPurchaseAmount(GetSelectedPurchaseMaximum());
                break;

            case ShopAction.TargetDownTen:
                ChangeTarget(-10);
                break;

            case ShopAction.TargetDown:
                ChangeTarget(-1);
                break;

            case ShopAction.TargetUp:
                ChangeTarget(1);
                break;

            case ShopAction.TargetUpTen:
                ChangeTarget(10);
                break;

            case ShopAction.QuickBuy:
                _pendingQuickBuyPreview = true;
                break;

            case ShopAction.OpenSettings:
                OpenSettings();
                break;

            case ShopAction.CloseSettings:
                CloseSettings();
                break;

            case ShopAction.SaveTarget:
                // Dirty is cleared right away. In settings mode the next Apply then sees no edit
                // and replaces the draft with the stock's saved target.
                _pendingTarget = new NpcQuickBuyTargetMessage(hit.ItemId, _targetDraft);
                _targetDirty = false;
                break;

            // Clearing resets the draft and queues a zero target at once; no separate save step is
            // needed.
            case ShopAction.ClearTarget:
                SetTargetDraft(0);
                _targetDirty = false;
                _pendingTarget = new NpcQuickBuyTargetMessage(hit.ItemId, 0);
                _cache.Invalidate();
                break;

            case ShopAction.RemoveQuickBuyItem:
                _removedQuickBuyItems.Add(hit.ItemId);
                // Removing a row shortens the list. With 8 active items at offset 2, removing one
                // leaves 7, and the offset is clamped to 1.
                _scrollOffset = Math.Clamp(
                    _scrollOffset,
                    0,
                    Math.Max(0, GetActiveQuickBuyItems().Count - VisibleRows));
                _hovered = null;
                _cache.Invalidate();
                break;

            case ShopAction.ConfirmQuickBuy:
                ConfirmQuickBuy();
                break;

            case ShopAction.CancelQuickBuy:
                CloseQuickBuyConfirmation();
                break;

            default:
                // Thrown for any action value without a case, so a new ShopAction member must be
                // handled here.
                throw new ArgumentOutOfRangeException();
        }

        // Reached only after an action ran. Text-box presses, scroll-bar presses and clicks passed
        // to the base window return earlier without feedback.
        UiButtonFeedback.Play();
    }

    /// <summary>
    /// While dragging, movement only moves the thumb; hover tracking is suspended. Otherwise a
    /// repaint is requested only when the hovered area changes. HitArea is a record struct, so
    /// equal bounds, action and id count as the same area.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        if (_scrollBarDragging)
        {
            UpdateScrollBarDrag(point.Y);
            return;
        }

        var hovered = FindHitArea(point);
        if (_hovered == hovered)
        {
            return;
        }

        _hovered = hovered;
        _cache.Invalidate();
    }

    protected override void OnLeftPointerUp() => EndScrollBarInteraction();

    protected override void OnCancelInteraction() => EndScrollBarInteraction();

    protected override void InvalidateChrome() => _cache.Invalidate();

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Emptied first so areas from a previous mode or scroll position cannot be hit. Everything
        // drawn below re-adds its own areas.
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);

        var title = _mode == ShopMode.QuickBuyConfirmation
            ? _language.ShopQuickBuyConfirmation
            : _language.ShopTitle;
        renderer.Text(
            title,
            UiWindowChrome.GetArtworkTitleBounds(Bounds, RowHeight),
            _titleStyle,
            palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        // All panel geometry below is derived from this rectangle. DrawItemIcons recomputes it the
        // same way so the textures land in the painted cells.
        var content = GetWindowContentBounds(Inset);
        if (_mode == ShopMode.QuickBuyConfirmation)
        {
            DrawQuickBuyConfirmation(renderer, palette, content);
            return;
        }

        // The list and detail panels are drawn even without a snapshot, leaving an empty frame
        // until the first Apply.
        var list = GetListPanelBounds(content);
        var detail = GetDetailPanelBounds(content);

        DrawPanel(renderer, list, palette);
        DrawPanel(renderer, detail, palette);

        if (_state is not { } state)
        {
            return;
        }

        DrawStockList(renderer, palette, list, state);
        DrawPurchasePanel(renderer, palette, detail, state);
    }

    /// <summary>
    /// Lays out the preview as one full-width panel with name, quantity, unit price and total
    /// columns, a Remove button per row, a grand total, the preview's gold figure, and Back and
    /// Confirm buttons.
    /// </summary>
    private void DrawQuickBuyConfirmation(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF content)
    {
        DrawPanel(renderer, content, palette);

        var items = GetActiveQuickBuyItems();
        renderer.Text(
            _language.ShopItems,
            new RectangleF(content.Left + PanelInset, content.Top + 6, 230, 22),
            _sectionStyle,
            palette.ButtonBorder);
        // The header columns sit 286, 370 and 474 pixels from the content edge. The row cells
        // below use 276, 360 and 464 from the row edge, which is 10 pixels further in, so each
        // cell lines up with its header.
        var amountLeft = content.Left + 286;
        var priceLeft = content.Left + 370;
        var totalLeft = content.Left + 474;
        renderer.Text(
            _language.ShopQuantity,
            new RectangleF(amountLeft, content.Top + 7, SelectorValueWidth, 20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            _language.ShopPrice,
            new RectangleF(priceLeft, content.Top + 7, 90, 20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            _language.ShopTotal,
            new RectangleF(totalLeft, content.Top + 7, 92, 20),
            _smallStyle,
            palette.MutedText);
        // An empty list shows a message, but the footer is still drawn with Confirm disabled, so
        // Back remains the way out.
        if (items.Count == 0)
        {
            renderer.Text(
                _language.ShopNothingToQuickBuy,
                new RectangleF(
                    content.Left + PanelInset,
                    content.Top + 80,
                    content.Width - 20,
                    SelectorHeight),
                _bodyStyle,
                palette.MutedText);
        }

        var visible = items
            .Skip(_scrollOffset)
            .Take(VisibleRows);
        var visibleIndex = 0;
        foreach (var item in visible)
        {
            var definition = _inventory.GetDefinition(item.ItemId);
            var row = GetQuickBuyRowBounds(content, visibleIndex++);
            // The Select area stops 88 pixels short of the row's right edge. The Remove button, 70
            // wide and starting 80 pixels in from the edge, therefore never overlaps it.
            var selectBounds = new RectangleF(
                row.Left,
                row.Top,
                row.Width - HeaderButtonWidth,
                row.Height);
            var selectArea = AddHitArea(selectBounds, ShopAction.Select, item.ItemId);
            var hovered = _hovered == selectArea;
            // Confirmation rows have no selected state; only hover changes their fill.
            renderer.FillRounded(row, 5, hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(row, 5, palette.FieldBorder, 1);

            var iconBounds = GetQuickBuyRowIconBounds(row);
            ItemPresentation.DrawCellBackground(renderer, iconBounds, palette);
            ItemPresentation.DrawRarityBorder(renderer, iconBounds, definition.Rarity);
            renderer.Text(
                definition.Name,
                new RectangleF(row.Left + 56, row.Top + 5, 210, 22),
                _bodyStyle,
                ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text(
                $"{item.Amount:N0}",
                new RectangleF(row.Left + 276, row.Top + 5, 72, 22),
                _bodyStyle,
                palette.Text);
            renderer.Text(
                $"{item.UnitPrice:N0}",
                new RectangleF(row.Left + 360, row.Top + 5, 94, 22),
                _bodyStyle,
                palette.Text);
            renderer.Text(
                $"{item.Total:N0}",
                new RectangleF(row.Left + 464, row.Top + 5, 96, 22),
                _bodyStyle,
                palette.ButtonBorder);
            AddButton(
                renderer,
                palette,
                new RectangleF(
                    row.Right - 80,
                    row.Top + (row.Height - SelectorHeight) / 2,
                    SelectorValueWidth,
                    SelectorHeight),
                _language.Remove,
                ShopAction.RemoveQuickBuyItem,
                item.ItemId,
                enabled: true);
        }

        // Drawn only when more than six items remain after removals.
        DrawScrollBar(renderer, palette, content, items.Count);

        // Sums every active entry, including rows scrolled out of view.
        var total = items.Sum(item => item.Total);
        var footerTop = content.Bottom - 48;
        renderer.Text(
            $"{_language.ShopTotal}: {total:N0}",
            new RectangleF(
                content.Left + PanelInset,
                footerTop,
                230,
                ListHeaderHeight),
            _sectionStyle,
            palette.ButtonBorder);
        // Shows the gold figure carried in the preview rather than the snapshot's gold, and 0 when
        // no preview is held.
        renderer.Text(
            $"{_language.ShopGold}: {_quickBuyPreview?.Gold ?? 0:N0}",
            new RectangleF(
                content.Left + 240,
                footerTop,
                150,
                ListHeaderHeight),
            _smallStyle,
            palette.MutedText);

        AddButton(
            renderer,
            palette,
            new RectangleF(
                content.Right - 282,
                footerTop,
                132,
                SelectorHeight),
            _language.Back,
            ShopAction.CancelQuickBuy,
            0,
            enabled: true);
        AddButton(
            renderer,
            palette,
            new RectangleF(
                content.Right - 144,
                footerTop,
                132,
                SelectorHeight),
            _language.ShopConfirmPurchase,
            ShopAction.ConfirmQuickBuy,
            0,
            enabled: items.Count > 0,
            primary: true);
    }

    /// <summary>
    /// Draws the header labels and up to six stock rows starting at the scroll offset. Each row is
    /// a single Select area with its name, type, unit price and saved auto-buy target.
    /// </summary>
    private void DrawStockList(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF panel,
        NpcShopStateMessage state)
    {
        renderer.Text(
            _language.ShopItems,
            new RectangleF(panel.Left + PanelInset, panel.Top + 6, 170, 22),
            _sectionStyle,
            palette.ButtonBorder);
        renderer.Text(
            _language.ShopPrice,
            new RectangleF(
                panel.Right - 130,
                panel.Top + 7,
                SelectorValueWidth,
                20),
            _buttonStyle,
            palette.MutedText);
        renderer.Text(
            _language.ShopAuto,
            new RectangleF(
                panel.Right - 58,
                panel.Top + 7,
                48,
                20),
            _buttonStyle,
            palette.MutedText);

        var visibleIndex = 0;
        foreach (var stock in state.Stock.Skip(_scrollOffset).Take(VisibleRows))
        {
            var row = GetRowBounds(panel, visibleIndex++);
            var hitArea = AddHitArea(row, ShopAction.Select, stock.ItemId);
            var selected = _selectedItemId == stock.ItemId;
            var hovered = _hovered == hitArea;
            // Selection takes precedence over hover, and selected rows also get a thicker,
            // brighter outline.
            renderer.FillRounded(row, 5, selected ? SelectedRow : hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(row, 5, selected ? palette.ButtonBorder : palette.FieldBorder, selected ? 2 : 1);

            var iconBounds = GetRowIconBounds(row);
            ItemPresentation.DrawCellBackground(renderer, iconBounds, palette);
            var definition = _inventory.GetDefinition(stock.ItemId);
            ItemPresentation.DrawRarityBorder(renderer, iconBounds, definition.Rarity);
            renderer.Text(
                definition.Name,
                new RectangleF(row.Left + 60, row.Top + 5, 190, 24),
                _bodyStyle,
                ItemPresentation.GetRarityColour(definition.Rarity));
            renderer.Text(
                _language.ItemTypeName(definition.Type),
                new RectangleF(row.Left + 60, row.Top + 27, 190, 19),
                _smallStyle,
                palette.ButtonBorder);
            // The price turns to the danger colour when the player cannot afford even one unit.
            renderer.Text(
                $"{stock.Price:N0}",
                new RectangleF(
                    row.Right - 130,
                    row.Top + 5,
                    SelectorValueWidth,
                    22),
                _buttonStyle,
                state.Gold < stock.Price ? ItemPresentation.Danger : palette.Text);
            // The target text shows only for items that can quick-buy and have a positive target.
            // The colour depends on the target alone, so an item with a target but CanQuickBuy
            // false shows a highlighted dash.
            renderer.Text(
                stock.CanQuickBuy && stock.QuickBuyTarget > 0
                    ? $"{stock.QuickBuyTarget:N0}"
                    : "—",
                new RectangleF(
                    row.Right - 58,
                    row.Top + 5,
                    48,
                    22),
                _buttonStyle,
                stock.QuickBuyTarget > 0 ? palette.ButtonBorder : palette.MutedText);
        }

        DrawScrollBar(renderer, palette, panel, state.Stock.Count);
    }

    /// <summary>
    /// Draws the header buttons for both non-confirmation modes, then the selected item's identity
    /// block, and then either the purchase controls or the quick-buy settings.
    /// </summary>
    private void DrawPurchasePanel(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF panel,
        NpcShopStateMessage state)
    {
        var purchase = _mode == ShopMode.Purchase;
        var headerButtonsLeft = panel.Right - PanelInset - HeaderButtonWidth;
        // In Purchase mode the title leaves 176 pixels for two 88-pixel header buttons plus 16
        // pixels of spacing. In settings mode only one button shares the row.
        var titleWidth = purchase
            ? panel.Width - 20 - 176 - 16
            : headerButtonsLeft - panel.Left - PanelInset - 8;
        renderer.Text(
            purchase ? _language.ShopPurchase : _language.ShopQuickBuySettings,
            new RectangleF(panel.Left + PanelInset, panel.Top + 6, titleWidth, 22),
            _sectionStyle,
            palette.ButtonBorder);

        if (purchase)
        {
            // Quick Buy is enabled only when at least one stock item can quick-buy and has a saved
            // target above zero.
            var quickBuyExists = state.Stock.Any(value => value.CanQuickBuy && value.QuickBuyTarget > 0);
            AddButton(
                renderer,
                palette,
                new RectangleF(
                    headerButtonsLeft - HeaderButtonWidth - 6,
                    panel.Top + 5,
                    HeaderButtonWidth,
                    SelectorHeight),
                _language.ShopQuickBuy,
                ShopAction.QuickBuy,
                0,
                quickBuyExists);
        }

        // The settings button is disabled when no item in the shop can quick-buy; its Back form in
        // settings mode is always enabled.
        AddButton(
            renderer,
            palette,
            new RectangleF(
                headerButtonsLeft,
                panel.Top + 5,
                HeaderButtonWidth,
                SelectorHeight),
            purchase ? _language.ShopSettings : _language.Back,
            purchase ? ShopAction.OpenSettings : ShopAction.CloseSettings,
            0,
            enabled: !purchase || state.Stock.Any(value => value.CanQuickBuy));

        // Without a selection, only the header buttons are drawn.
        if (!TryGetSelectedStock(out var stock))
        {
            return;
        }

        var definition = _inventory.GetDefinition(stock.ItemId);
        var iconBounds = GetDetailIconBounds(panel);
        ItemPresentation.DrawCellBackground(renderer, iconBounds, palette);
        ItemPresentation.DrawRarityBorder(renderer, iconBounds, definition.Rarity);
        renderer.Text(
            definition.Name,
            new RectangleF(
                panel.Left + 88,
                panel.Top + 42,
                panel.Width - 100,
                22),
            _sectionStyle,
            ItemPresentation.GetRarityColour(definition.Rarity));
        renderer.Text(
            _language.ItemTypeName(definition.Type),
            new RectangleF(
                panel.Left + 88,
                panel.Top + 65,
                panel.Width - 100,
                20),
            _bodyStyle,
            palette.MutedText);
        renderer.Text(
            $"{stock.Price:N0} {_language.ShopGold}",
            new RectangleF(
                panel.Left + 88,
                panel.Top + 87,
                panel.Width - 100,
                20),
            _smallStyle,
            palette.ButtonBorder);

        if (!purchase)
        {
            DrawQuickBuySettings(renderer, palette, panel, state, stock);
            return;
        }

        renderer.Text(
            _language.ShopStack,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 120,
                90,
                20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            $"{definition.StackSize:N0} {_language.ShopMaximumSuffix}",
            new RectangleF(
                panel.Left + 108,
                panel.Top + 120,
                panel.Width - 120,
                20),
            _bodyStyle,
            palette.Text);
        renderer.Text(
            _language.ShopAvailability,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 145,
                90,
                20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            $"{stock.MaximumPurchaseAmount:N0} {_language.ShopCanBuyNow}",
            new RectangleF(
                panel.Left + 108,
                panel.Top + 145,
                panel.Width - 120,
                20),
            _bodyStyle,
            stock.MaximumPurchaseAmount > 0 ? palette.Text : ItemPresentation.Danger);
        renderer.Text(
            _language.ShopQuantity,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 177,
                panel.Width - 20,
                20),
            _smallStyle,
            palette.MutedText);
        DrawPurchaseSelector(
            renderer,
            palette,
            GetPurchaseSelectorBounds(panel, panel.Top + 199),
            _purchaseAmount,
            stock.ItemId,
            stock.MaximumPurchaseAmount);
        // Checked arithmetic, so an overflowing price times quantity throws instead of wrapping to
        // a misleading total.
        var total = checked(stock.Price * _purchaseAmount);
        var totalBounds = new RectangleF(
            panel.Left + PanelInset,
            panel.Top + 241,
            panel.Width - 20,
            76);
        DrawPanel(renderer, totalBounds, palette);
        renderer.Text(
            $"{_language.ShopTotal}: {total:N0} {_language.ShopGold}",
            new RectangleF(
                totalBounds.Left + 12,
                totalBounds.Top + PanelInset,
                totalBounds.Width - 24,
                24),
            _sectionStyle,
            total > state.Gold || stock.MaximumPurchaseAmount == 0
                ? ItemPresentation.Danger
                : palette.ButtonBorder);
        renderer.Text(
            $"{_language.ShopMaximumNow}: {stock.MaximumPurchaseAmount:N0}",
            new RectangleF(
                totalBounds.Left + 12,
                totalBounds.Top + 42,
                totalBounds.Width - 24,
                20),
            _bodyStyle,
            palette.Text);
        // When nothing can be bought the full gold is shown as remaining. Otherwise the total is
        // subtracted, and the result can go below zero when the total exceeds the gold held.
        var remainingGold = stock.MaximumPurchaseAmount == 0
            ? state.Gold
            : state.Gold - total;
        DrawGoldSummary(
            renderer,
            palette,
            panel,
            state.Gold,
            remainingGold);

        // The Buy button takes half the inner width, right-aligned, and its label repeats the
        // chosen quantity.
        var buyWidth = (panel.Width - 20 - SelectorGap) / 2;
        AddButton(
            renderer,
            palette,
            new RectangleF(
                panel.Right - PanelInset - buyWidth,
                panel.Bottom - 40,
                buyWidth,
                SelectorHeight),
            $"{_language.ShopBuy} {_purchaseAmount:N0}",
            ShopAction.Buy,
            stock.ItemId,
            stock.MaximumPurchaseAmount > 0 && _purchaseAmount <= stock.MaximumPurchaseAmount,
            primary: true);
    }

    /// <summary>
    /// Shows the carried amount and the saved target, the target selector when the item can
    /// quick-buy, the cost of topping up this item, a count of active targets, and the gold left
    /// after topping up every auto-buy item.
    /// </summary>
    private void DrawQuickBuySettings(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF panel,
        NpcShopStateMessage state,
        NpcShopStockEntry stock)
    {
        var carried = _inventory.GetInventoryAmount(stock.ItemId);
        renderer.Text(
            _language.ShopCarried,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 120,
                100,
                20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            $"{carried:N0}",
            new RectangleF(
                panel.Left + 108,
                panel.Top + 120,
                panel.Width - 120,
                20),
            _bodyStyle,
            palette.Text);
        renderer.Text(
            _language.ShopSavedTarget,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 145,
                100,
                20),
            _smallStyle,
            palette.MutedText);
        renderer.Text(
            stock.QuickBuyTarget > 0 ? $"{stock.QuickBuyTarget:N0}" : "—",
            new RectangleF(
                panel.Left + 108,
                panel.Top + 145,
                panel.Width - 120,
                20),
            _bodyStyle,
            stock.QuickBuyTarget > 0 ? palette.ButtonBorder : palette.MutedText);
        renderer.Text(
            _language.ShopAutoBuyTarget,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Top + 177,
                panel.Width - 20,
                20),
            _smallStyle,
            palette.MutedText);
        if (stock.CanQuickBuy)
        {
            DrawSelector(
                renderer,
                palette,
                GetSelectorBounds(panel, panel.Top + 199),
                stock.ItemId,
                ShopAction.TargetDownTen,
                ShopAction.TargetDown,
                ShopAction.TargetUp,
                ShopAction.TargetUpTen,
                _targetDraft > 0,
                _targetDraft < GetMaximumAmount(stock.ItemId));
        }

        // The shortfall is what the draft target asks for beyond what is carried. A target of 50
        // with 20 carried gives 30 units at the item's price; carrying more than the target gives
        // 0.
        var shortfall = Math.Max(0, _targetDraft - carried);
        var shortfallCost = checked(stock.Price * shortfall);
        // The selected item is counted with its unsaved draft, so the count previews the effect of
        // saving. Other items use their saved targets.
        var activeTargets = state.Stock.Count(value =>
            value.CanQuickBuy &&
            (value.ItemId == stock.ItemId ? _targetDraft : value.QuickBuyTarget) > 0);
        var totalShortfallCost = 0L;
        // Adds up the top-up cost over every quick-buy item, using the draft for the selected one.
        // The addition is checked, so an overflow throws.
        foreach (var value in state.Stock.Where(value => value.CanQuickBuy))
        {
            var target = value.ItemId == stock.ItemId ? _targetDraft : value.QuickBuyTarget;
            var itemShortfall = Math.Max(0, target - _inventory.GetInventoryAmount(value.ItemId));
            totalShortfallCost = checked(totalShortfallCost + value.Price * itemShortfall);
        }

        var totalBounds = new RectangleF(
            panel.Left + PanelInset,
            panel.Top + 241,
            panel.Width - 20,
            76);
        DrawPanel(renderer, totalBounds, palette);
        renderer.Text(
            $"{_language.ShopShortfall}: {shortfall:N0} — {shortfallCost:N0} {_language.ShopGold}",
            new RectangleF(
                totalBounds.Left + 12,
                totalBounds.Top + PanelInset,
                totalBounds.Width - 24,
                24),
            _sectionStyle,
            shortfallCost > state.Gold ? ItemPresentation.Danger : palette.ButtonBorder);
        renderer.Text(
            $"{_language.ShopTargetsOnPage}: {activeTargets:N0}",
            new RectangleF(
                totalBounds.Left + 12,
                totalBounds.Top + 42,
                totalBounds.Width - 24,
                20),
            _bodyStyle,
            palette.Text);
        // Unlike the purchase panel, the figure after topping up is floored at zero.
        DrawGoldSummary(
            renderer,
            palette,
            panel,
            state.Gold,
            Math.Max(0, state.Gold - totalShortfallCost));

        var buttonWidth = (panel.Width - PanelInset * 2 - SelectorGap) / 2;
        // Clear is offered when either the draft or the saved target is non-zero, so an unsaved
        // draft can be cleared too.
        AddButton(
            renderer,
            palette,
            new RectangleF(
                panel.Left + PanelInset,
                panel.Bottom - 40,
                buttonWidth,
                SelectorHeight),
            _language.ShopClearTarget,
            ShopAction.ClearTarget,
            stock.ItemId,
            stock.CanQuickBuy && (_targetDraft > 0 || stock.QuickBuyTarget > 0));
        // Set Target is enabled only while the draft differs from the saved target.
        AddButton(
            renderer,
            palette,
            new RectangleF(
                panel.Left + PanelInset + buttonWidth + SelectorGap,
                panel.Bottom - 40,
                buttonWidth,
                SelectorHeight),
            _language.ShopSetTarget,
            ShopAction.SaveTarget,
            stock.ItemId,
            stock.CanQuickBuy && _targetDirty,
            primary: true);
    }

    /// <summary>
    /// Lays out −10, −, the target text box, + and +10 left to right. The widths
    /// 44+6+36+6+70+6+36+6+44 add up to the 254 pixels GetSelectorBounds centres. The middle box is
    /// always the target box, whatever actions are passed in.
    /// </summary>
    private void DrawSelector(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        long itemId,
        ShopAction downTen,
        ShopAction down,
        ShopAction up,
        ShopAction upTen,
        bool canDecrease,
        bool canIncrease)
    {
        var left = bounds.Left;
        AddButton(renderer, palette, new RectangleF(left, bounds.Top, LargeStepButtonWidth, SelectorHeight), "−10", downTen, itemId, canDecrease);
        left += LargeStepButtonWidth + SelectorGap;
        AddButton(renderer, palette, new RectangleF(left, bounds.Top, SmallButtonWidth, SelectorHeight), "−", down, itemId, canDecrease);
        left += SmallButtonWidth + SelectorGap;
        var inputBounds = new RectangleF(left, bounds.Top, SelectorValueWidth, SelectorHeight);
        _targetInput.Arrange(inputBounds, _language.FlowDirection);
        _targetInput.Draw(renderer, palette);
        if (_targetInput.TryGetCaret(out var caret))
        {
            renderer.Fill(caret, palette.Text);
        }

        left += SelectorValueWidth + SelectorGap;
        AddButton(renderer, palette, new RectangleF(left, bounds.Top, SmallButtonWidth, SelectorHeight), "+", up, itemId, canIncrease);
        left += SmallButtonWidth + SelectorGap;
        AddButton(renderer, palette, new RectangleF(left, bounds.Top, LargeStepButtonWidth, SelectorHeight), "+10", upTen, itemId, canIncrease);
    }

    /// <summary>
    /// Lays out seven controls whose widths and gaps add up to the 354 pixels
    /// GetPurchaseSelectorBounds centres. The lower buttons share one enabled state, and so do the
    /// upper ones.
    /// </summary>
    private void DrawPurchaseSelector(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        int value,
        long itemId,
        int maximum)
    {
        // With a maximum of 0 the amount is pinned at 1, so both flags are true and every step
        // button is disabled. With a maximum of 25 and a value of 25, only the lower buttons stay
        // enabled.
        var atMinimum = maximum <= 0 || value <= 1;
        var atMaximum = value >= maximum;
        var left = bounds.Left;
        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, RangeEdgeButtonWidth, SelectorHeight),
            _language.ShopMinimumButton,
            ShopAction.QuantityMinimum,
            itemId,
            !atMinimum);
        left += RangeEdgeButtonWidth + SelectorGap;

        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, LargeStepButtonWidth, SelectorHeight),
            "−10",
            ShopAction.QuantityDownTen,
            itemId,
            !atMinimum);
        left += LargeStepButtonWidth + SelectorGap;

        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, SmallButtonWidth, SelectorHeight),
            "−",
            ShopAction.QuantityDown,
            itemId,
            !atMinimum);
        left += SmallButtonWidth + SelectorGap;

        var inputBounds = new RectangleF(left, bounds.Top, SelectorValueWidth, SelectorHeight);
        _purchaseAmountInput.Arrange(inputBounds, _language.FlowDirection);
        _purchaseAmountInput.Draw(renderer, palette);
        if (_purchaseAmountInput.TryGetCaret(out var caret))
        {
            renderer.Fill(caret, palette.Text);
        }

        left += SelectorValueWidth + SelectorGap;

        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, SmallButtonWidth, SelectorHeight),
            "+",
            ShopAction.QuantityUp,
            itemId,
            !atMaximum);
        left += SmallButtonWidth + SelectorGap;

        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, LargeStepButtonWidth, SelectorHeight),
            "+10",
            ShopAction.QuantityUpTen,
            itemId,
            !atMaximum);
        left += LargeStepButtonWidth + SelectorGap;

        AddButton(
            renderer,
            palette,
            new RectangleF(left, bounds.Top, LargeStepButtonWidth, SelectorHeight),
            _language.ShopMaximumButton,
            ShopAction.QuantityMaximum,
            itemId,
            !atMaximum);
    }

    /// <summary>
    /// Sits below the 76-pixel totals box, which ends 317 pixels down, and splits its width into
    /// two equal cells for gold before and after.
    /// </summary>
    private void DrawGoldSummary(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF panel,
        long available,
        long after)
    {
        var summary = new RectangleF(
            panel.Left + PanelInset,
            panel.Top + 326,
            panel.Width - 20,
            ListHeaderHeight);
        DrawPanel(renderer, summary, palette);
        var cellWidth = summary.Width / 2;
        renderer.Text(
            $"{_language.ShopAvailable}: {available:N0} {_language.ShopGold}",
            new RectangleF(
                summary.Left + PanelInset,
                summary.Top + 7,
                cellWidth - 12,
                20),
            _smallStyle,
            palette.ButtonBorder);
        renderer.Text(
            $"{_language.ShopAfter}: {after:N0} {_language.ShopGold}",
            new RectangleF(
                summary.Left + cellWidth,
                summary.Top + 7,
                cellWidth - PanelInset,
                20),
            _smallStyle,
            palette.Text);
    }

    /// <summary>
    /// Recomputes the same row, list and detail rectangles that the raster pass used, and draws
    /// each visible item's texture into its icon cell. Any layout change in the draw methods has to
    /// be repeated here.
    /// </summary>
    private void DrawItemIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        if (_mode == ShopMode.QuickBuyConfirmation)
        {
            var confirmationContent = GetWindowContentBounds(Inset);
            var confirmationVisibleIndex = 0;
            foreach (var item in GetActiveQuickBuyItems().Skip(_scrollOffset).Take(VisibleRows))
            {
                var row = GetQuickBuyRowBounds(confirmationContent, confirmationVisibleIndex++);
                DrawItemIcon(graphicsDevice, viewport, item.ItemId, GetQuickBuyRowIconBounds(row));
            }

            return;
        }

        if (_state is not { } state)
        {
            return;
        }

        var content = GetWindowContentBounds(Inset);
        var list = GetListPanelBounds(content);
        var visibleIndex = 0;
        foreach (var stock in state.Stock.Skip(_scrollOffset).Take(VisibleRows))
        {
            var row = GetRowBounds(list, visibleIndex++);
            DrawItemIcon(graphicsDevice, viewport, stock.ItemId, GetRowIconBounds(row));
        }

        if (TryGetSelectedStock(out var selected))
        {
            DrawItemIcon(
                graphicsDevice,
                viewport,
                selected.ItemId,
                GetDetailIconBounds(GetDetailPanelBounds(content)));
        }
    }

    /// <summary>
    /// Items without a texture are skipped, leaving only the painted cell background. The icon is
    /// fitted into the cell shrunk by 5 pixels on each side, so a 44-pixel cell gives a 34-pixel
    /// box.
    /// </summary>
    private void DrawItemIcon(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        long itemId,
        RectangleF cell)
    {
        var definition = _inventory.GetDefinition(itemId);
        if (!_textures.TryGet(definition, out var texture))
        {
            return;
        }

        var cellBounds = new RectangleF(
            cell.Left + 5,
            cell.Top + 5,
            cell.Width - PanelInset,
            cell.Height - PanelInset);
        var bounds = ItemPresentation.GetCellIconBounds(cellBounds, texture.Width, texture.Height, 1);
        graphicsDevice.DrawTexture(texture, bounds, viewport);
    }

    /// <summary>
    /// Disabled buttons get no hit area. They can neither be hovered nor clicked, and a click on
    /// one falls through to the base window.
    /// </summary>
    private void AddButton(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        string text,
        ShopAction action,
        long itemId,
        bool enabled,
        bool primary = false)
    {
        var hitArea = enabled ? AddHitArea(bounds, action, itemId) : (HitArea?)null;
        var hovered = hitArea is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, primary, hovered);
        renderer.Text(
            text,
            bounds,
            _buttonStyle,
            enabled ? palette.Text : palette.MutedText);
    }

    /// <summary>
    /// Stores bounds relative to the window. FindHitArea converts the pointer with the current
    /// Bounds, so the areas stay aligned if the window moves without a repaint.
    /// </summary>
    private HitArea AddHitArea(RectangleF absoluteBounds, ShopAction action, long itemId)
    {
        var window = Bounds;
        var value = new HitArea(
            new RectangleF(
                absoluteBounds.Left - window.Left,
                absoluteBounds.Top - window.Top,
                absoluteBounds.Width,
                absoluteBounds.Height),
            action,
            itemId);
        _hitAreas.Add(value);
        return value;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var window = Bounds;
        var local = new PointF(point.X - window.Left, point.Y - window.Top);
        // Casting to the nullable type makes FirstOrDefault return null when nothing matches,
        // instead of a default area with empty bounds.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value.Value.LocalBounds.Contains(local));
    }

    private ItemTooltipItem CreateTooltipItem(long itemId)
    {
        var definition = _inventory.GetDefinition(itemId);
        // Single expects exactly one stock entry with the id. Select areas are only created for
        // stock rows and for preview items, which Apply checked against the stock.
        var stock = _state!.Value.Stock.Single(value => value.ItemId == itemId);
        return new ItemTooltipItem(
            0,
            definition,
            1,
            definition.BaseDurability,
            _previewAddedStats,
            new Stats(),
            stock.Price,
            null);
    }

    /// <summary>
    /// Reselecting the current item does nothing, keeping the chosen quantity. A new item resets
    /// the quantity to 1 and loads its saved target into the draft.
    /// </summary>
    private void SelectItem(long itemId)
    {
        if (_selectedItemId == itemId)
        {
            return;
        }

        _selectedItemId = itemId;
        SetPurchaseAmount(1);
        SetTargetDraft(_state!.Value.Stock.Single(stock => stock.ItemId == itemId).QuickBuyTarget);
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Widening to long keeps a step near int.MaxValue from overflowing before the clamp.
    /// </summary>
    private void ChangePurchaseAmount(int delta) =>
        SetPurchaseAmount((long)_purchaseAmount + delta);

    /// <summary>
    /// Clamps to between 1 and max(1, maximum): with a maximum of 25, 30 becomes 25 and −9 becomes
    /// 1, and with a maximum of 0 the result is 1. The editor text is rewritten only when it
    /// differs from the result.
    /// </summary>
    private void SetPurchaseAmount(long amount)
    {
        var maximum = GetSelectedPurchaseMaximum();
        _purchaseAmount = (int)Math.Clamp(
            amount,
            1L,
            Math.Max(1, maximum));
        var text = _purchaseAmount.ToString();
        if (_purchaseAmountEditor.Text != text)
        {
            _purchaseAmountEditor.SetText(text);
        }

        _cache.Invalidate();
    }

    /// <summary>
    /// Runs on each edit of the quantity box. Text that does not parse, such as an empty box,
    /// leaves the amount as it was. The box text is not rewritten, so typing 500 against a maximum
    /// of 25 shows 500 while the amount is 25 until DefocusText syncs it.
    /// </summary>
    private void PurchaseAmountTextChanged()
    {
        if (!int.TryParse(_purchaseAmountEditor.Text, out var amount))
        {
            return;
        }

        _purchaseAmount = Math.Clamp(
            amount,
            1,
            Math.Max(1, GetSelectedPurchaseMaximum()));
        _cache.Invalidate();
    }

    /// <summary>
    /// Commits both boxes. Each is reparsed, falling back to the current value when the text is
    /// unparsable, then clamped and written back, and focus is removed.
    /// </summary>
    public void DefocusText()
    {
        SetPurchaseAmount(
            int.TryParse(_purchaseAmountEditor.Text, out var purchaseAmount)
                ? purchaseAmount
                : _purchaseAmount);
        _purchaseAmountInput.SetFocused(false);
        SetTargetDraft(
            long.TryParse(_targetEditor.Text, out var target)
                ? target
                : _targetDraft);
        _targetInput.SetFocused(false);
    }

    public void CompleteTextInput() => DefocusText();

    /// <summary>
    /// Returns 0 when nothing is selected, which callers turn into a ceiling of 1 for the quantity.
    /// </summary>
    private int GetSelectedPurchaseMaximum() =>
        TryGetSelectedStock(out var stock) ? stock.MaximumPurchaseAmount : 0;

    private void ChangeTarget(int delta) => SetTargetDraft((long)_targetDraft + delta);

    /// <summary>
    /// Parses on each edit without rewriting the text, so the caret and partial input survive.
    /// Unparsable text leaves the draft as it was.
    /// </summary>
    private void TargetTextChanged()
    {
        if (long.TryParse(_targetEditor.Text, out var target))
        {
            SetTargetDraft(target, synchronizeText: false);
        }
    }

    /// <summary>
    /// Clamps the draft to between 0 and 20 stacks: for a stack size of 50, 1,500 becomes 1,000.
    /// Dirty is recomputed against the saved target. With no selection the draft is forced to 0 and
    /// is never dirty.
    /// </summary>
    private void SetTargetDraft(long target, bool synchronizeText = true)
    {
        if (TryGetSelectedStock(out var stock))
        {
            _targetDraft = (int)Math.Clamp(target, 0, GetMaximumAmount(stock.ItemId));
            _targetDirty = _targetDraft != stock.QuickBuyTarget;
        }
        else
        {
            _targetDraft = 0;
            _targetDirty = false;
        }

        if (synchronizeText && _targetEditor.Text != _targetDraft.ToString())
        {
            _targetEditor.SetText(_targetDraft.ToString());
        }

        _cache.Invalidate();
    }

    /// <summary>
    /// Entering settings loads the saved target into the draft. The explicit dirty reset also
    /// covers the case with no selection, where SetTargetDraft is not called.
    /// </summary>
    private void OpenSettings()
    {
        _mode = ShopMode.QuickBuySettings;
        if (TryGetSelectedStock(out var stock))
        {
            SetTargetDraft(stock.QuickBuyTarget);
        }

        _targetDirty = false;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Leaving settings discards any unsaved draft by reloading the saved target.
    /// </summary>
    private void CloseSettings()
    {
        _mode = ShopMode.Purchase;
        if (TryGetSelectedStock(out var stock))
        {
            SetTargetDraft(stock.QuickBuyTarget);
        }

        _targetDirty = false;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Builds a new array on each call, leaving out removed ids, and returns an empty list when no
    /// preview is held.
    /// </summary>
    private IReadOnlyList<NpcQuickBuyPreviewEntry> GetActiveQuickBuyItems() =>
        _quickBuyPreview?.Items
            .Where(item => !_removedQuickBuyItems.Contains(item.ItemId))
            .ToArray() ??
        [];

    /// <summary>
    /// Echoes each remaining entry's amount and unit price from the preview. If every row was
    /// removed, nothing is queued and the confirmation list stays open.
    /// </summary>
    private void ConfirmQuickBuy()
    {
        if (_quickBuyPreview is not { } preview)
        {
            return;
        }

        var confirmed = GetActiveQuickBuyItems()
            .Select(item => new NpcQuickBuyConfirmEntry(
                item.ItemId,
                item.Amount,
                item.UnitPrice))
            .ToArray();
        if (confirmed.Length == 0)
        {
            return;
        }

        _pendingQuickBuyConfirmation = new NpcQuickBuyConfirmMessage(
            preview.ShopId,
            confirmed);
        CloseQuickBuyConfirmation();
    }

    private void CloseQuickBuyConfirmation()
    {
        _mode = ShopMode.Purchase;
        _quickBuyPreview = null;
        _removedQuickBuyItems.Clear();
        _scrollBarDragging = false;
        _scrollOffset = 0;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// The same 20-stack ceiling that Apply validates, computed in long and capped at int.MaxValue
    /// before narrowing.
    /// </summary>
    private int GetMaximumAmount(long itemId) =>
        (int)Math.Min(
            int.MaxValue,
            20L * _inventory.GetDefinition(itemId).StackSize);

    /// <summary>
    /// A linear search of the snapshot by the selected id. It fails when either the snapshot or the
    /// selection is missing.
    /// </summary>
    private bool TryGetSelectedStock(out NpcShopStockEntry stock)
    {
        if (_state is { } state && _selectedItemId is { } selected)
        {
            foreach (var value in state.Stock)
            {
                if (value.ItemId != selected)
                {
                    continue;
                }

                stock = value;
                return true;
            }
        }

        stock = default;
        return false;
    }

    /// <summary>
    /// Scrolls the least amount needed. At offset 0, an item at index 8 moves the offset to 3, so
    /// rows 3 to 8 show; an item above the view becomes the top row.
    /// </summary>
    private void EnsureSelectionVisible(NpcShopStateMessage state)
    {
        var index = state.Stock
            .ToList()
            .FindIndex(stock => stock.ItemId == _selectedItemId);
        if (index < _scrollOffset)
        {
            _scrollOffset = index;
        }
        else if (index >= _scrollOffset + VisibleRows)
        {
            _scrollOffset = index - VisibleRows + 1;
        }
    }

    private int GetScrollItemCount() =>
        _mode == ShopMode.QuickBuyConfirmation
            ? GetActiveQuickBuyItems().Count
            : _state?.Stock.Count ?? 0;

    /// <summary>
    /// A press on the thumb starts a drag. A press elsewhere on the track pages six rows toward the
    /// press. Both return true so the press does not reach the rows underneath.
    /// </summary>
    private bool BeginScrollBarInteraction(PointF point)
    {
        var itemCount = GetScrollItemCount();
        if (itemCount <= VisibleRows)
        {
            return false;
        }

        var track = GetScrollTrackBounds(GetActiveListBounds());
        if (!track.Contains(point))
        {
            return false;
        }

        var thumb = GetScrollThumbBounds(track, itemCount);
        if (thumb.Contains(point))
        {
            _scrollBarDragging = true;
            _scrollThumbGrabOffset = point.Y - thumb.Top;
            _cache.Invalidate();
            return true;
        }

        SetScrollOffset(_scrollOffset + (point.Y < thumb.Top ? -VisibleRows : VisibleRows));
        return true;
    }

    /// <summary>
    /// Maps the thumb's top proportionally onto the offset range. With 12 items the 326-pixel track
    /// has a 163-pixel thumb and 163 pixels of travel, so a thumb 81.5 pixels down gives offset
    /// 81.5 × 6 / 163 = 3.
    /// </summary>
    private void UpdateScrollBarDrag(float pointerY)
    {
        var itemCount = GetScrollItemCount();
        var track = GetScrollTrackBounds(GetActiveListBounds());
        var thumb = GetScrollThumbBounds(track, itemCount);
        var travel = track.Height - thumb.Height;
        var thumbTop = Math.Clamp(
            pointerY - _scrollThumbGrabOffset,
            track.Top,
            track.Bottom - thumb.Height);
        SetScrollOffset((int)Math.Round((thumbTop - track.Top) * (itemCount - VisibleRows) / travel));
    }

    /// <summary>
    /// Only a real drag needs a repaint, because the thumb colour changes back.
    /// </summary>
    private void EndScrollBarInteraction()
    {
        if (!_scrollBarDragging)
        {
            return;
        }

        _scrollBarDragging = false;
        _cache.Invalidate();
    }

    /// <summary>
    /// Clamps against the active list's length. Unchanged offsets skip the repaint and keep the
    /// hover state.
    /// </summary>
    private void SetScrollOffset(int offset)
    {
        var clamped = Math.Clamp(offset, 0, Math.Max(0, GetScrollItemCount() - VisibleRows));
        if (clamped == _scrollOffset)
        {
            return;
        }

        _scrollOffset = clamped;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// The confirmation list uses the whole content area while the stock list uses only the left
    /// panel, so the track follows whichever list is showing.
    /// </summary>
    private RectangleF GetActiveListBounds()
    {
        var content = GetWindowContentBounds(Inset);
        return _mode == ShopMode.QuickBuyConfirmation
            ? content
            : GetListPanelBounds(content);
    }

    /// <summary>
    /// The track runs along the right edge inside the rows, from 3 pixels below the first row's top
    /// to 3 pixels above the last visible row's bottom: 332 − 6 = 326 pixels tall.
    /// </summary>
    private static RectangleF GetScrollTrackBounds(RectangleF list)
    {
        var firstRow = GetRowBounds(list, 0);
        var lastRow = GetRowBounds(list, VisibleRows - 1);
        return new RectangleF(
            firstRow.Right - ScrollBarWidth,
            firstRow.Top + 3,
            ScrollBarWidth,
            lastRow.Bottom - firstRow.Top - 6);
    }

    /// <summary>
    /// The thumb's share of the track equals the share of rows visible, but it is never shorter
    /// than 24 pixels. The divisor is count minus 6, so callers only use this for lists longer than
    /// six.
    /// </summary>
    private RectangleF GetScrollThumbBounds(RectangleF track, int itemCount)
    {
        var height = Math.Max(24, track.Height * VisibleRows / itemCount);
        var travel = track.Height - height;
        var top = track.Top + travel * _scrollOffset / (itemCount - VisibleRows);
        return new RectangleF(track.Left, top, track.Width, height);
    }

    /// <summary>
    /// Drawn only for lists longer than six rows, and recoloured while a drag is in progress.
    /// </summary>
    private void DrawScrollBar(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF list,
        int itemCount)
    {
        if (itemCount <= VisibleRows)
        {
            return;
        }

        var track = GetScrollTrackBounds(list);
        renderer.FillRounded(track, 3, palette.FieldBorder);
        renderer.FillRounded(
            GetScrollThumbBounds(track, itemCount),
            3,
            _scrollBarDragging ? palette.Border : palette.ButtonBorder);
    }

    private static RectangleF GetListPanelBounds(RectangleF content) =>
        new(content.Left, content.Top, ListPanelWidth, content.Height);

    private static RectangleF GetDetailPanelBounds(RectangleF content) =>
        new(
            content.Left + ListPanelWidth + PanelGap,
            content.Top,
            content.Width - ListPanelWidth - PanelGap,
            content.Height);

    private static RectangleF GetRowBounds(RectangleF panel, int visibleIndex) =>
        new(
            panel.Left + PanelInset,
            panel.Top + ListHeaderHeight + visibleIndex * (RowHeight + RowGap),
            panel.Width - 20,
            RowHeight);

    private static RectangleF GetRowIconBounds(RectangleF row) =>
        new(
            row.Left + 6,
            row.Top + 4,
            44,
            44);

    /// <summary>
    /// The same formula as GetRowBounds, applied to the whole content area. This lets the scroll
    /// track from GetActiveListBounds line up with confirmation rows.
    /// </summary>
    private static RectangleF GetQuickBuyRowBounds(RectangleF content, int visibleIndex) =>
        new(
            content.Left + PanelInset,
            content.Top + ListHeaderHeight + visibleIndex * (RowHeight + RowGap),
            content.Width - 20,
            RowHeight);

    private static RectangleF GetQuickBuyRowIconBounds(RectangleF row) =>
        new(
            row.Left + 5,
            row.Top + 4,
            44,
            44);

    private static RectangleF GetDetailIconBounds(RectangleF panel) =>
        new(panel.Left + PanelInset, panel.Top + 38, 66, 66);

    private static RectangleF GetSelectorBounds(RectangleF panel, float top)
    {
        var width = 254f;
        return new RectangleF(panel.Left + (panel.Width - width) / 2, top, width, SelectorHeight);
    }

    private static RectangleF GetPurchaseSelectorBounds(RectangleF panel, float top)
    {
        var width = 354f;
        return new RectangleF(panel.Left + (panel.Width - width) / 2, top, width, SelectorHeight);
    }

    private static void DrawPanel(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette)
    {
        renderer.FillRounded(
            bounds,
            8,
            palette.Field);
        renderer.OutlineRounded(
            bounds,
            8,
            palette.FieldBorder,
            1);
    }

    /// <summary>
    /// Returns new styles in the order title, section (14), body (13), small (12, leading) and
    /// button (12, centred). The caller owns them and must dispose them.
    /// </summary>
    private static (
        UiTextStyle Title,
        UiTextStyle Section,
        UiTextStyle Body,
        UiTextStyle Small,
        UiTextStyle Button) CreateStyles(
            UiRasterizer renderer,
            InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language, false),
        renderer.CreateTextStyle(
            language.Locale,
            14,
            alignment: Vortice.DirectWrite.TextAlignment.Leading,
            readingDirection: language.ReadingDirection,
            paragraphAlignment: Vortice.DirectWrite.ParagraphAlignment.Center),
        renderer.CreateTextStyle(
            language.Locale,
            13,
            alignment: Vortice.DirectWrite.TextAlignment.Leading,
            readingDirection: language.ReadingDirection,
            paragraphAlignment: Vortice.DirectWrite.ParagraphAlignment.Center),
        renderer.CreateTextStyle(
            language.Locale,
            12,
            alignment: Vortice.DirectWrite.TextAlignment.Leading,
            readingDirection: language.ReadingDirection,
            paragraphAlignment: Vortice.DirectWrite.ParagraphAlignment.Center),
        renderer.CreateTextStyle(
            language.Locale,
            12,
            alignment: Vortice.DirectWrite.TextAlignment.Center,
            readingDirection: language.ReadingDirection,
            paragraphAlignment: Vortice.DirectWrite.ParagraphAlignment.Center));

    /// <summary>
    /// Releases the text boxes, cancels any pointer interaction in progress, then disposes the
    /// styles and the cache.
    /// </summary>
    public void Dispose()
    {
        _purchaseAmountInput.Dispose();
        _targetInput.Dispose();
        CancelInteraction();
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    /// <summary>
    /// Purchase and QuickBuySettings share the list and detail layout. QuickBuyConfirmation
    /// replaces both panels with the preview list.
    /// </summary>
    private enum ShopMode
    {
        Purchase,
        QuickBuySettings,
        QuickBuyConfirmation
    }

    private enum ShopAction
    {
        Select,
        Buy,
        QuantityMinimum,
        QuantityDownTen,
        QuantityDown,
        QuantityUp,
        QuantityUpTen,
        QuantityMaximum,
        TargetDownTen,
        TargetDown,
        TargetUp,
        TargetUpTen,
        QuickBuy,
        OpenSettings,
        CloseSettings,
        SaveTarget,
        ClearTarget,
        RemoveQuickBuyItem,
        ConfirmQuickBuy,
        CancelQuickBuy
    }

    /// <summary>
    /// LocalBounds is relative to the window's top-left corner. ItemId is 0 for actions that do not
    /// concern one item.
    /// </summary>
    private readonly record struct HitArea(
        RectangleF LocalBounds,
        ShopAction Action,
        long ItemId);
}
