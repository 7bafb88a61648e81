/*
 * Draws and handles input for a floating window that shows the character's storage slots as an
 * eight-column item grid, with a sort button, a footer line and a close button. Each frame draws a
 * cached background layer, then live item icons from the grid, then a cached foreground layer. The
 * caches are rebuilt only after one of them is invalidated by a language change, a transfer-access
 * change or a callback from the grid or sort button. Pointer input goes to the sort button first,
 * then the grid, then window dragging. Sort, click and move requests wait until a caller collects
 * them through the Take methods.
 */
using System.Drawing;

using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class StorageWindow : GameFloatingWindow, IDisposable
{
    internal const float WindowWidth = 366f;
    internal const float WindowHeight = 360f;

    /// <summary>
    /// The grid shows eight columns by six rows at once. Its slot count comes from StorageCapacity,
    /// and Scroll moves the visible rows.
    /// </summary>
    private const int ColumnCount = 8;
    private const int VisibleRowCount = 6;
    private const float ContentInset = 16f;
    private const float FooterHeight = 22f;

    /// <summary>
    /// The background holds the heading, the grid frame and the footer box. The foreground holds
    /// parts that change with hover, transfer access and the sort button state, so only that layer
    /// is redrawn.
    /// </summary>
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly CharacterInventory _inventory;
    private readonly ItemGrid _grid;
    private readonly ItemSortButton _sortButton;
    /// <summary>
    /// The four text styles are owned here and must be disposed. SetLanguage and Dispose release
    /// them.
    /// </summary>
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _countStyle;
    private UiTextStyle _closeStyle;

    public StorageWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        UiWindowLayout? layout)
        : base(WindowWidth, WindowHeight, 34f, WindowWidth, WindowHeight, WindowWidth, WindowHeight, layout)
    {
        _language = language;
        // The sort button and the grid get the foreground invalidate callback, so their own state
        // changes repaint only the foreground layer.
        _sortButton = new ItemSortButton(renderer, language, _foregroundCache.Invalidate);
        _inventory = inventory;
        (_titleStyle, _labelStyle, _countStyle, _closeStyle) = CreateStyles(renderer, language);
        // Capacity and slot validity are lambdas, so they read the inventory's current
        // StorageCapacity on every call. With a capacity of 40, slots 0 to 39 pass, and -1 and 40
        // are rejected.
        _grid = new ItemGrid(
            ColumnCount,
            VisibleRowCount,
            true,
            () => _inventory.StorageCapacity,
            slot => slot >= 0 && slot < _inventory.StorageCapacity,
            GetGridItem,
            textures,
            _foregroundCache.Invalidate);
    }

    public bool CanTransfer { get; private set; }

    /// <summary>
    /// This is null while the window is closed, even if the grid still records a hover.
    /// </summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _grid.HoveredItem is { } item ? item.ToTooltipItem() : null;

    /// <summary>
    /// A right-click quick transfer sets this. It holds a single move: a newer one replaces an
    /// older one, and TakeItemMove or a cancel clears it.
    /// </summary>
    public ItemMoveRequestMessage? PendingItemMove { get; private set; }

    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        // The window is arranged before its bounds are read, so every layer uses the position for
        // this viewport.
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(
            _backgroundCache,
            bounds,
            viewport.Scale.Factor,
            renderer => DrawBackground(renderer, bounds, palette));
        // Icons are drawn between the two cached layers, so grid foreground details such as counts
        // appear above the item textures.
        _grid.DrawIcons(graphicsDevice, viewport, GetGridBounds(bounds));
        graphicsDevice.DrawUiCache(
            _foregroundCache,
            bounds,
            viewport.Scale.Factor,
            renderer => DrawForeground(renderer, bounds, palette));
    }

    public void Invalidate()
    {
        _grid.Invalidate();
    }

    public void SetTransferAccess(bool canTransfer)
    {
        // Returning early skips the foreground rebuild when the caller passes the same value every
        // frame.
        if (CanTransfer == canTransfer)
            return;

        CanTransfer = canTransfer;
        _foregroundCache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        _sortButton.SetLanguage(renderer, language);
        (var title, var label, var count, var close) = CreateStyles(renderer, language);
        // The new styles are installed and both caches invalidated before the old styles are
        // disposed, so no cached drawing refers to a released style.
        var previousTitle = _titleStyle;
        var previousLabel = _labelStyle;
        var previousCount = _countStyle;
        var previousClose = _closeStyle;
        _language = language;
        _titleStyle = title;
        _labelStyle = label;
        _countStyle = count;
        _closeStyle = close;
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
        previousCount.Dispose();
        previousLabel.Dispose();
        previousTitle.Dispose();
        previousClose.Dispose();
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void InvalidateChrome()
    {
        _foregroundCache.Invalidate();
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        // The sort button gets the press first, then the grid, then window dragging. Each handler
        // returns true once it has taken the press.
        if (_sortButton.PointerDown(point, Bounds))
            return;

        if (_grid.BeginLeftPointerDown(point, GetGridBounds(Bounds)))
            return;

        BeginWindowInteraction(point);
    }

    protected override void OnRightPointerDown(PointF point)
    {
        // A right-click on a stored item queues a move to the character inventory, but only when
        // transfer is allowed and GetQuickTransferSlot returns a slot. An empty slot or a null
        // target queues nothing.
        int slot = _grid.GetSlot(point, GetGridBounds(Bounds));
        if (CanTransfer && _inventory.TryGetStorage(slot, out var item) &&
            _inventory.GetQuickTransferSlot(item.Id, ItemOwnerType.CharacterInventory) is { } targetSlot)
        {
            PendingItemMove = new ItemMoveRequestMessage(item.Id, ItemOwnerType.CharacterInventory, targetSlot);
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
        PendingItemMove = null;
        _grid.CancelInteraction();
    }

    protected override void OnLeftPointerUp()
    {
        _sortButton.PointerUp();
        _grid.EndLeftPointerInteraction();
    }

    public bool TakeSortRequest()
    {
        return _sortButton.TakeRequest();
    }

    /// <summary>
    /// Hover and any interaction in progress are cleared, so a reopened window starts with no stale
    /// state.
    /// </summary>
    protected override void OnClosed()
    {
        _grid.ResetHover();
        CancelInteraction();
    }

    public bool Scroll(PointF point, int delta)
    {
        // Returning false lets the caller pass the wheel elsewhere when the pointer is outside or
        // the delta is zero.
        if (!Contains(point) || delta == 0)
            return false;

        _grid.Scroll(point, GetGridBounds(Bounds), delta);
        return true;
    }

    public int? TakeItemClick()
    {
        return _grid.TakeItemClick();
    }

    public ItemMoveRequestMessage? TakeItemMove()
    {
        // The request is read and then cleared, so each move is handed out only once.
        var request = PendingItemMove;
        PendingItemMove = null;
        return request;
    }

    public void SetItemInteraction(long? selectedItemId, long? pendingItemId, int? pendingDestinationSlot)
    {
        _grid.SetItemInteraction(selectedItemId, pendingItemId, pendingDestinationSlot);
    }

    public void Dispose()
    {
        // The sort button is released and interactions cancelled before the styles and caches are
        // disposed.
        _sortButton.Dispose();
        CancelInteraction();
        _closeStyle.Dispose();
        _countStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    private void DrawBackground(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.StorageTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        _grid.DrawBackground(renderer, GetGridBounds(bounds), palette);
        var footer = GetFooterBounds(bounds);
        renderer.FillRounded(footer, 5f, palette.Field);
        renderer.OutlineRounded(footer, 5f, palette.FieldBorder);
    }

    private void DrawForeground(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette)
    {
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        _sortButton.Draw(renderer, bounds, palette);
        // With transfer access the footer shows the transfer-available text in normal colour.
        // Without it, it shows the organization-only text in muted colour.
        renderer.Text(
            CanTransfer ? _language.StorageTransferAvailable : _language.StorageOrganizationOnly,
            GetFooterBounds(bounds),
            _labelStyle,
            CanTransfer ? palette.Text : palette.MutedText);
        _grid.DrawForeground(renderer, GetGridBounds(bounds), palette, _countStyle);
    }

    /// <summary>
    /// Turns a storage slot into the grid's item record and resolves the item definition. Returns
    /// null when TryGetStorage finds no item.
    /// </summary>
    private ItemGridItem? GetGridItem(int slot)
    {
        return _inventory.TryGetStorage(slot, out var item)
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
    }

    /// <summary>
    /// The grid is a fixed 320 by 240 box, 16 in from the left and 42 below the top (34 plus an 8
    /// gap). If the grid divides evenly, each of its 8 by 6 cells is 40 by 40.
    /// </summary>
    private static RectangleF GetGridBounds(RectangleF bounds)
    {
        return new RectangleF(
            bounds.Left + ContentInset,
            bounds.Top + 34f + 8f,
            320f,
            240f);
    }

    /// <summary>
    /// For the 360-high window the footer top is 360 - 16 - 22 - 32 = 290, which is 8 below the
    /// grid bottom at 42 + 240 = 282. Its width is 366 - 32 = 334.
    /// </summary>
    private static RectangleF GetFooterBounds(RectangleF bounds)
    {
        return new RectangleF(
            bounds.Left + ContentInset,
            bounds.Bottom - ContentInset - FooterHeight - 32f,
            bounds.Width - (ContentInset * 2f),
            FooterHeight);
    }

    /// <summary>
    /// Returns the chrome title style, then a size 12 centered label style, a size 11 trailing
    /// count style and a size 17 centered style, all in the language's locale and reading
    /// direction.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Label, UiTextStyle Count, UiTextStyle Close)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale,
                12f,
                TextAlignment.Center,
                language.ReadingDirection,
                ParagraphAlignment.Center,
                FontWeight.Normal),
            renderer.CreateTextStyle(
                language.Locale,
                11f,
                TextAlignment.Trailing,
                language.ReadingDirection,
                ParagraphAlignment.Center,
                FontWeight.Normal),
            renderer.CreateTextStyle(
                language.Locale,
                17f,
                TextAlignment.Center,
                language.ReadingDirection,
                ParagraphAlignment.Center,
                FontWeight.Normal));
    }
}
