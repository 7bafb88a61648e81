/*
 * Shows the local character's guild in a floating window: a name form and create button when the
 * character has no guild, otherwise Notice, Members and Storage tabs. Clicks never send anything
 * themselves; they fill pending fields (create, invite, leave, notice edit, depot open, item
 * move), and the caller drains each one through its Take method. Drawing goes through two texture
 * caches: the background pass paints panels, text and buttons and rebuilds the hit-area list, and
 * the foreground pass paints text boxes, the caret and depot overlays. Each state change calls
 * Invalidate, which clears both caches so the next Draw repaints them. Pointer handlers test tabs
 * first, then the depot grid, then text boxes, then the hit areas recorded by the last background
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static PrivoRa.Client.UserInterface.UiWindowChrome;

namespace PrivoRa.Client.World;

/// <summary>Displays and manages the guild of the local character.</summary>
internal sealed class GuildWindow : GameFloatingWindow, IDisposable
{
    private const float Width = 780f;
    private const float Height = 540f;
    private const float Inset = 12f;
    private const float PanelGap = 10f;
    private const float PanelInset = 10f;
    private const float TabHeight = 28f;
    private const float ButtonHeight = 30f;
    private const float HeaderRowHeight = 24f;
    private const float HeaderRowGap = 3f;
    private const float MemberRowHeight = 26f;
    private const float FooterCaptionHeight = 22f;
    /// <summary>
    /// Sixteen columns by the five rows given to the grid make the 80 depot slots used elsewhere in
    /// this class, and 16 columns of 40 units fill the 640-unit grid width.
    /// </summary>
    private const int StorageColumns = 16;
    private static readonly Color4 HoveredRow = new(1f, 1f, 1f, 0.08f);
    private static readonly Color4 OnlineColour = new(0.45f, 0.85f, 0.45f, 1f);
    private static readonly Color4 LeaderColour = new(1f, 0.72f, 0.35f, 1f);
    /// <summary>
    /// Width fractions of the name, class, level, title and status columns; they add up to 1.0, so
    /// the columns fill the row exactly.
    /// </summary>
    private static readonly float[] ColumnShares = [0.30f, 0.17f, 0.10f, 0.27f, 0.16f];
    private readonly UiRasterizer _renderer;
    private readonly GuildClientState _state;
    private readonly CharacterInventory _inventory;
    private readonly ItemGrid _storageGrid;
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Clickable rectangles in window-local coordinates, cleared and refilled at the start of every
    /// DrawContents run, so clicks are matched against the layout last painted.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    private readonly TextEditor _nameEditor = new();
    private readonly TextEditor _inviteEditor = new();
    private readonly TextEditor _noticeEditor = new();
    private readonly UiTextBox _nameInput;
    private readonly UiTextBox _inviteInput;
    private readonly UiTextBox _noticeInput;
    private readonly UiTabControl<GuildTab> _tabs = new(
        Width - Inset * 2f,
        Inset / 3f,
        new UiTab<GuildTab>(GuildTab.Notice, "Notice"),
        new UiTab<GuildTab>(GuildTab.Members, "Members"),
        new UiTab<GuildTab>(GuildTab.Storage, "Storage"));
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle, _editorStyle;
    /// <summary>
    /// _confirmingLeave makes leaving a two-click action; it is cleared when a tab is clicked.
    /// </summary>
    private bool _editingNotice, _confirmingLeave;
    private int _listScrollOffset, _storageUsed;
    private bool _storageOpenRequested, _canTransfer;
    private string? _status;
    private HitArea? _hovered;
    /// <summary>
    /// One-shot requests set by clicks and cleared by the matching Take method, so each request
    /// reaches the caller at most once.
    /// </summary>
    private GuildCreateMessage? _pendingCreate;
    private GuildInviteMessage? _pendingInvite;
    private bool _pendingLeave;
    private GuildNoticeEditMessage? _pendingNoticeEdit;

    /// <summary>Creates the window for one world session.</summary>
    public GuildWindow(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput,
        GuildClientState state, CharacterInventory inventory, ItemTextureCatalog textures)
        : base(Width, Height, 34f, Width, Height, Width, Height)
    {
        _renderer = renderer;
        _language = language;
        _state = state;
        _inventory = inventory;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle, _editorStyle) =
            CreateStyles(renderer, language);
        // The slot check accepts only 0 to 79, and items are read through GetStorageGridItem; the
        // grid is handed only the foreground cache's invalidation.
        _storageGrid = new ItemGrid(StorageColumns, 5,
            false, () => 80,
            slot => slot >= 0 && slot < 80, GetStorageGridItem, textures,
            _foregroundCache.Invalidate);
        // The 20 and 300 passed here are the figures that the counters in DrawCreate and
        // DrawNotice show as limits.
        _nameInput = new UiTextBox(0f, 0f, _nameEditor, _bodyStyle, false, textInput, 20, Invalidate);
        _inviteInput = new UiTextBox(0f, 0f, _inviteEditor, _bodyStyle, false, textInput, 20, Invalidate);
        _noticeInput = new UiTextBox(0f, 0f, _noticeEditor, _editorStyle, false, textInput,
            300, Invalidate);
    }

    /// <summary>Raised when the local character selects a member row.</summary>
    public Action<long>? MemberSelected { get; set; }

    /// <summary>Gets the hovered guild depot item.</summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _state.InGuild && _tabs.Selected == GuildTab.Storage
        && _storageGrid.HoveredItem is { } item ? item.ToTooltipItem() : null;

    /// <summary>Gets guild depot state awaiting server confirmation.</summary>
    public ItemMoveRequestMessage? PendingItemMove { get; private set; }

    /// <summary>Gets whether one guild text editor owns keyboard input.</summary>
    public bool HasTextInputFocus => _nameInput.IsFocused || _inviteInput.IsFocused || _noticeInput.IsFocused;

    /// <summary>Removes keyboard focus from every guild text editor.</summary>
    public void DefocusText()
    {
        // Each box is unfocused first and the caches are invalidated once at the end, so the caret
        // disappears on the next frame.
        _nameInput.SetFocused(false);
        _inviteInput.SetFocused(false);
        _noticeInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>Focuses the guild name editor while the character has no guild.</summary>
    public void FocusNextText()
    {
        // Only the name box exists without a guild, so there is nothing to focus once the
        // character is in one.
        if (_state.InGuild) return;
        _nameInput.SetFocused(true);
        Invalidate();
    }

    /// <summary>Activates the focused default action or inserts a notice line break.</summary>
    public void CompleteTextInput()
    {
        // The notice editor is multi-line, so Enter adds a newline there; in the single-line boxes
        // Enter just drops focus.
        if (_noticeInput.IsFocused) _noticeInput.Input("\n");
        else DefocusText();
    }

    /// <summary>Shows the window.</summary>
    public void Open()
    {
        OpenWindow();
        Invalidate();
    }

    /// <summary>Applies refreshed guild state.</summary>
    public void Refresh()
    {
        // Leaving or losing the guild ends notice editing, so that editor is not shown again if
        // the character later joins one.
        if (!_state.InGuild) _editingNotice = false;
        // Keeps the roster window inside the list after it shrinks: with 15 members, 11 visible
        // rows and an offset of 10, the offset clamps to 15 - 11 = 4.
        _listScrollOffset = Math.Clamp(_listScrollOffset, 0,
            Math.Max(0, _state.Members.Count - GetVisibleRowCount()));
        // Hit areas may now point at members that moved or left, so the hover is dropped until the
        // pointer moves again.
        _hovered = null;
        Invalidate();
    }

    /// <summary>Shows a guild operation result.</summary>
    public void ShowStatus(string status)
    {
        _status = status;
        Invalidate();
    }

    /// <summary>Applies the guild depot occupancy.</summary>
    public void ApplyStorage(int itemCount)
    {
        _storageUsed = itemCount;
        Invalidate();
    }

    /// <summary>Applies guild depot move authorization.</summary>
    public void SetTransferAccess(bool canTransfer)
    {
        // Skips repainting when the flag is unchanged, because callers may send the same value
        // often.
        if (_canTransfer == canTransfer) return;
        _canTransfer = canTransfer;
        Invalidate();
    }

    /// <summary>Applies item state shared with the open inventory window.</summary>
    public void SetItemInteraction(long? selectedItemId, long? pendingItemId, int? pendingStorageSlot)
    {
        _storageGrid.SetItemInteraction(selectedItemId, pendingItemId, pendingStorageSlot);
    }

    /// <summary>Takes a completed item interaction from the guild depot.</summary>
    public int? TakeItemClick() => _storageGrid.TakeItemClick();

    /// <summary>Takes a guild depot movement request.</summary>
    public ItemMoveRequestMessage? TakeItemMove()
    {
        // Reads and clears in one step, so a move request is handed out only once.
        var request = PendingItemMove; PendingItemMove = null; return request;
    }

    /// <summary>Takes a requested guild creation message.</summary>
    public GuildCreateMessage? TakeCreateRequest() { var r = _pendingCreate; _pendingCreate = null; return r; }

    /// <summary>Takes a requested member invitation message.</summary>
    public GuildInviteMessage? TakeInviteRequest() { var r = _pendingInvite; _pendingInvite = null; return r; }

    /// <summary>Takes a requested guild leave message flag.</summary>
    public bool TakeLeaveRequest() { var r = _pendingLeave; _pendingLeave = false; return r; }

    /// <summary>Takes a requested notice edit message.</summary>
    public GuildNoticeEditMessage? TakeNoticeEditRequest()
    {
        var r = _pendingNoticeEdit; _pendingNoticeEdit = null; return r;
    }

    /// <summary>Takes a request to open the guild depot.</summary>
    public bool TakeStorageOpenRequest()
    {
        var r = _storageOpenRequested; _storageOpenRequested = false; return r;
    }

    /// <summary>Scrolls the member roster or the guild depot.</summary>
    public bool Scroll(PointF point, int delta)
    {
        // Returns false so the caller can send the wheel elsewhere when the pointer is outside,
        // the create form is showing, or there is no movement.
        if (!Contains(point) || !_state.InGuild || delta == 0) return false;
        if (_tabs.Selected == GuildTab.Storage)
        {
            _storageGrid.Scroll(point, GetStorageGridBounds(), delta);
            return true;
        }
        if (_tabs.Selected != GuildTab.Members) return false;
        // Each wheel notch moves one row; a negative delta scrolls down. With 30 members and 11
        // visible rows the offset stays within 0 to 19.
        var offset = Math.Clamp(_listScrollOffset + (delta < 0 ? 1 : -1), 0,
            Math.Max(0, _state.Members.Count - GetVisibleRowCount()));
        if (offset != _listScrollOffset)
        {
            _listScrollOffset = offset; _hovered = null; Invalidate();
        }
        return true;
    }

    /// <summary>Applies the selected interface language.</summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // New styles are built before the old ones are disposed, and the text boxes are given the
        // new styles at once so none keeps a disposed style.
        var (title, section, body, small, count, button, editor) = CreateStyles(renderer, language);
        DisposeStyles(); (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _countStyle, _buttonStyle,
            _editorStyle) = (title, section, body, small, count, button, editor);
        _nameInput.SetTextStyle(_bodyStyle); _inviteInput.SetTextStyle(_bodyStyle);
        _noticeInput.SetTextStyle(_editorStyle);
        // The status text was written in the previous language, so it is cleared instead of being
        // left untranslated.
        _language = language; _status = null; Invalidate();
    }

    /// <summary>Draws the window.</summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // Layout is refreshed every frame before painting, so hit areas, inputs and the grid
        // follow window moves and viewport scale changes.
        ArrangeWindow(viewport);
        ArrangeInputs();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawContents(renderer, palette));
        // Item icons are drawn between the two caches, so panels sit below them and counts and
        // overlays from the foreground pass sit above them.
        if (_state.InGuild && _tabs.Selected == GuildTab.Storage)
            _storageGrid.DrawIcons(graphicsDevice, viewport, GetStorageGridBounds());
        // While a box has focus the foreground is repainted every frame, keeping the caret and
        // typed text current without a call to Invalidate.
        if (HasTextInputFocus) _foregroundCache.Invalidate();
        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, palette));
    }

    /// <summary>Gets guild depot slot bounds in window coordinates.</summary>
    private System.Drawing.RectangleF GetStorageGridBounds()
    {
        var panel = GetBodyBounds();
        const int rows = 5;
        const float width = 640f;
        // The grid is centred across the panel and, where there is room, vertically between 58
        // units below the panel top and 10 units above its bottom.
        var height = rows * 40f;
        var top = panel.Top + 58f;
        return new RectangleF(panel.Left + (panel.Width - width) / 2f,
            top + Math.Max(0f, (panel.Bottom - 10f - top - height) / 2f), width, height);
    }

    /// <summary>Returns an occupied guild depot slot without movement-pending fields.</summary>
    private ItemGridItem? GetStorageGridItem(int slot)
    {
        // Null marks an empty slot; occupied slots are rebuilt from inventory data on each call.
        if (!_inventory.TryGetGuildStorage(slot, out var item)) return null;
        return new ItemGridItem(item.Id, _inventory.GetDefinition(item.ItemDefinitionId), item.Amount,
            item.CurrentDurability, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>Handles a click on controls or editors.</summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        // Order matters: tabs, then depot slots, then text boxes, then buttons and rows. A click
        // used by an earlier step never reaches the later ones.
        if (_state.InGuild && _tabs.Contains(point))
        {
            _tabs.Select(point); _storageGrid.ResetHover();
            DefocusText(); _confirmingLeave = false; _status = null;
            // Every click on the Storage tab queues a depot open request, even when Storage was
            // already selected.
            if (_tabs.Selected == GuildTab.Storage) _storageOpenRequested = true;
            UiButtonFeedback.Play();
            Invalidate(); return;
        }
        if (_state.InGuild && _tabs.Selected == GuildTab.Storage
            && _storageGrid.BeginLeftPointerDown(point, GetStorageGridBounds()))
        {
            return;
        }
        foreach (var input in ActiveInputs())
            if (input.Contains(point))
            {
                input.PointerDown(_renderer, point, ExtendPointerSelection); Invalidate(); return;
            }
        // A point outside every recorded hit area is passed to the base window handler.
        if (FindHitArea(point) is not { } hit) { base.OnLeftPointerDown(point); return; }
        DefocusText(); _status = null;
        switch (hit.Action)
        {
            case GuildAction.Create: SubmitCreate(); break;
            case GuildAction.SelectMember: MemberSelected?.Invoke(hit.Value); break;
            case GuildAction.AddMember: SubmitInvite(); break;
            case GuildAction.EditNotice:
                // Editing starts from the current notice text, so an unchanged save sends the same
                // notice back.
                _editingNotice = true; _noticeEditor.SetText(_state.Notice); _noticeInput.SetFocused(true); break;
            case GuildAction.SaveNotice:
                _pendingNoticeEdit = new GuildNoticeEditMessage(_noticeEditor.Text.Trim());
                _editingNotice = false; break;
            case GuildAction.Leave:
                // The first click only relabels the button as a confirmation; the second click
                // queues the leave request.
                if (_confirmingLeave) { _pendingLeave = true; _confirmingLeave = false; }
                else _confirmingLeave = true;
                break;
            // Every GuildAction value has a case, so this is reached only if a new action is added
            // without one.
            default: throw new ArgumentOutOfRangeException();
        }
        UiButtonFeedback.Play();
        Invalidate();
    }

    /// <summary>Handles a right-click on an authorized guild depot item.</summary>
    protected override void OnRightPointerDown(PointF point)
    {
        // A right-click does nothing unless the depot tab is open, transfer access has been
        // granted, and the character holds the TakeItem permission.
        if (!_state.InGuild || _tabs.Selected != GuildTab.Storage || !_canTransfer
            || !_state.SelfHas(GuildPermissions.TakeItem)) return;
        var storageSlot = _storageGrid.GetSlot(point, GetStorageGridBounds());
        if (_inventory.TryGetGuildStorage(storageSlot, out var item)
            && _inventory.GetQuickTransferSlot(item.Id, ItemOwnerType.CharacterInventory) is { } target)
        {
            // Only a request is recorded; the caller takes it through TakeItemMove and the item
            // stays in place until the server applies the move.
            PendingItemMove = new ItemMoveRequestMessage(item.Id, ItemOwnerType.CharacterInventory, target);
        }
    }

    /// <summary>Updates hover highlight.</summary>
    protected override void OnPointerMove(PointF point)
    {
        // Depot hover is tracked only while its tab is showing; otherwise it is reset so no stale
        // tooltip remains.
        if (_state.InGuild && _tabs.Selected == GuildTab.Storage) _storageGrid.PointerMove(point, GetStorageGridBounds());
        else _storageGrid.ResetHover();
        var hit = FindHitArea(point);
        var changed = false;
        // HitArea is a record struct compared by value, so the same button rebuilt by a later
        // redraw still counts as the hovered one and no repaint is triggered.
        if (_hovered != hit) { _hovered = hit; changed = true; }
        if (changed) Invalidate();
    }

    /// <summary>Clears transient interaction state.</summary>
    protected override void OnCancelInteraction()
    {
        _hovered = null;
        // A move request not yet taken by the caller is dropped along with the hover and the
        // grid's own interaction.
        PendingItemMove = null;
        _storageGrid.ResetHover();
        _storageGrid.CancelInteraction();
    }

    /// <summary>Ends the guild depot pointer interaction.</summary>
    protected override void OnLeftPointerUp() => _storageGrid.EndLeftPointerInteraction();

    protected override void InvalidateChrome() => Invalidate();

    /// <summary>Enumerates the text boxes for the active tab.</summary>
    private IEnumerable<UiTextBox> ActiveInputs()
    {
        // Without a guild the name box is the only input; inside one, the inputs follow the tab
        // and the character's permissions.
        if (!_state.InGuild) { yield return _nameInput; yield break; }
        switch (_tabs.Selected)
        {
            // The notice box takes clicks and is drawn only while editing has been started.
            case GuildTab.Notice: if (_editingNotice) yield return _noticeInput; break;
            case GuildTab.Members:
                if (_state.SelfHas(GuildPermissions.AddMember)) yield return _inviteInput;
                break;
        }
    }

    private RectangleF GetBodyBounds()
    {
        var content = GetWindowContentBounds(Inset);
        // Without a guild there is no tab strip, so the body uses the whole content area.
        if (!_state.InGuild) return content;
        return new RectangleF(
            content.Left, content.Top + TabHeight + PanelGap, content.Width,
            content.Bottom - content.Top - TabHeight - PanelGap);
    }
    private int GetVisibleRowCount()
    {
        var body = GetBodyBounds();
        // Leaves out panel padding, the header row and its gap, the footer caption, the button row
        // and a gap; whatever is left is split into 26-unit rows.
        var available = body.Height - PanelInset * 2f - HeaderRowHeight - HeaderRowGap -
                        FooterCaptionHeight - ButtonHeight - PanelGap;
        // For example, 300 units of space give 300 / 26 = 11.5, truncated to 11 rows; at least one
        // row is always reported.
        return Math.Max(1, (int)(available / MemberRowHeight));
    }
    private void SubmitCreate()
    {
        // An invalid name sets a status message and queues nothing.
        if (!GuildRules.TryNormalizeName(_nameEditor.Text.Trim(), out var name))
        {
            _status = _language.GuildCreateInvalidName;
            return;
        }
        _pendingCreate = new GuildCreateMessage(name);
    }

    private void SubmitInvite()
    {
        var name = _inviteEditor.Text.Trim();
        // An empty name queues nothing and puts focus back in the invite box.
        if (name.Length == 0) { _inviteInput.SetFocused(true); return; }
        _pendingInvite = new GuildInviteMessage(name);
        // The box is cleared after queuing, so a second click cannot send the same invitation
        // again.
        _inviteEditor.SetText(string.Empty); _inviteInput.SetFocused(false);
    }

    /// <summary>
    /// All three boxes are arranged every frame, even when hidden, so their bounds are ready for
    /// the drawing and click code that reads them.
    /// </summary>
    private void ArrangeInputs()
    {
        var content = GetWindowContentBounds(Inset);
        _tabs.Arrange(new RectangleF(content.Left, content.Top,
            content.Width, TabHeight), _language.FlowDirection);
        var panel = GetBodyBounds();
        var left = panel.Left + PanelInset;
        var width = panel.Width - PanelInset * 2f;
        _nameInput.Arrange(new RectangleF(left, panel.Top + 150f,
            width, ButtonHeight), _language.FlowDirection);
        _inviteInput.Arrange(new RectangleF(left, panel.Bottom - PanelInset - ButtonHeight,
            width - 260f, ButtonHeight), _language.FlowDirection);
        _noticeInput.Arrange(new RectangleF(left, panel.Top + 66f,
            width, 200f), _language.FlowDirection);
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Hit areas are collected while painting, so only controls drawn in this pass can be
        // clicked.
        _hitAreas.Clear();
        DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_state.InGuild ? _state.Name : _language.MenuGuild,
            GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        var panel = GetBodyBounds();
        // Without a guild, only the create form and any status text are painted.
        if (!_state.InGuild) { DrawPanel(renderer, panel, palette); DrawCreate(renderer, palette, panel); DrawStatus(renderer, palette, panel); return; }
        _tabs.Draw(renderer, _buttonStyle, palette);
        DrawPanel(renderer, panel, palette);
        switch (_tabs.Selected)
        {
            case GuildTab.Members: DrawMembers(renderer, palette, panel); break;
            case GuildTab.Notice: DrawNotice(renderer, palette, panel); break;
            case GuildTab.Storage: DrawStorage(renderer, palette, panel); break;
            default: throw new ArgumentOutOfRangeException();
        }
        DrawStatus(renderer, palette, panel);
    }
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        foreach (var input in ActiveInputs())
        {
            input.Draw(renderer, palette);
            if (input.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);
        }
        if (_state.InGuild && _tabs.Selected == GuildTab.Storage)
        {
            _storageGrid.DrawForeground(renderer, GetStorageGridBounds(), palette, _countStyle);
        }
    }
    private void DrawCreate(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        var left = panel.Left + PanelInset;
        var width = panel.Width - PanelInset * 2f;
        renderer.Text(_language.GuildCreatePrompt, new RectangleF(left, panel.Top + 6f,
            width, HeaderRowHeight), _sectionStyle, palette.Text);
        renderer.Text(_language.GuildRequirements(_state.CreationLevel, _state.CreationGoldCost),
            new RectangleF(left, panel.Top + 40f,
                width, PanelInset * 4f), _bodyStyle, palette.MutedText);
        // Shows the typed length against the 20-character limit of the name box.
        renderer.Text($"{_language.GuildNameLabel} · {_nameEditor.Text.Length}/{20}",
            new RectangleF(left, _nameInput.Bounds.Top - PanelGap - PanelInset, width,
                18f), _smallStyle, palette.MutedText);
        DrawButton(renderer, palette, new RectangleF(left, _nameInput.Bounds.Bottom + Inset,
            150f, ButtonHeight), _language.GuildCreateButton, GuildAction.Create, 0);
    }
    private void DrawMembers(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        var left = panel.Left + PanelInset; var width = panel.Width - PanelInset * 2f;
        var columns = GetColumnOffsets(left, width);
        var header = new RectangleF(left, panel.Top + 10f, width, HeaderRowHeight);
        DrawRowText(renderer, header, columns, palette.ButtonBorder, _language.GuildColumnName,
            _language.GuildColumnClass, _language.GuildColumnLevel, _language.GuildColumnTitle,
            _language.GuildColumnStatus);
        renderer.Fill(new RectangleF(left, header.Bottom, width, 1f), palette.FieldBorder);
        var visibleRows = GetVisibleRowCount();
        var y = header.Bottom + HeaderRowGap;
        foreach (var member in _state.Members.Skip(_listScrollOffset).Take(visibleRows))
        {
            var row = new RectangleF(left, y, width, MemberRowHeight);
            // Each member row's hit area carries the member's character id, which a click passes
            // to MemberSelected.
            var hit = AddHitArea(row, GuildAction.SelectMember, member.CharacterId);
            if (_hovered == hit) renderer.FillRounded(row, 5f, HoveredRow);
            var isLeader = member.Permissions.HasFlag(GuildPermissions.Leader);
            // The status value is passed only to keep column positions; DrawRowText skips column
            // 4, and the status is painted just below in its own colour.
            DrawRowText(renderer, row, columns, isLeader ? LeaderColour : palette.Text, member.Name,
                _language.ClassName(member.Class), member.Level.ToString(), member.Title,
                member.Online ? _language.GuildOnline : _language.GuildOffline);
            if (!member.Online) renderer.Text(_language.GuildOffline, new RectangleF(
                columns[4], row.Top, left + width - columns[4], row.Height), _smallStyle, palette.MutedText);
            else
                renderer.Text(_language.GuildOnline, new RectangleF(columns[4], row.Top,
                    left + width - columns[4], row.Height), _smallStyle, OnlineColour);
            y += MemberRowHeight;
        }
        var governs = _state.SelfHas(GuildPermissions.AddMember);
        var footer = _inviteInput.Bounds.Top - FooterCaptionHeight;
        // When the character may invite, the member count moves right of the invite box; otherwise
        // it starts at the left edge.
        var countLeft = governs ? _inviteInput.Bounds.Right + 8f : left;
        if (governs) renderer.Text(_language.GuildInviteNameLabel, new RectangleF(_inviteInput.Bounds.Left, footer, _inviteInput.Bounds.Width, HeaderRowGap * 6f), _smallStyle, palette.Text);
        renderer.Text(_language.GuildMembersLabel(_state.Members.Count, _state.MemberLimit),
            new RectangleF(countLeft, footer, left + width - countLeft, HeaderRowGap * 6f), _smallStyle, palette.MutedText);
        var buttonTop = panel.Bottom - PanelInset - ButtonHeight;
        if (governs) DrawButton(renderer, palette, new RectangleF(_inviteInput.Bounds.Right + 8f,
            buttonTop, 120f, ButtonHeight), _language.GuildAddMember, GuildAction.AddMember, 0);
        DrawButton(renderer, palette, new RectangleF(left + width - 124f, buttonTop, 124f, ButtonHeight),
            _confirmingLeave ? _language.GuildConfirmLeave : _language.GuildLeave, GuildAction.Leave, 0);
    }
    /// <summary>
    /// Returns each column's left edge. With left 0 and width 700, the offsets are 0, 210, 329, 399
    /// and 588.
    /// </summary>
    private static float[] GetColumnOffsets(float left, float width)
    {
        var offsets = new float[ColumnShares.Length]; var x = left;
        for (var i = 0; i < ColumnShares.Length; i++) { offsets[i] = x; x += width * ColumnShares[i]; }
        return offsets;
    }
    private void DrawRowText(UiRasterizer renderer, RectangleF row, float[] columns, Color4 nameColour,
        params string[] values)
    {
        // Each cell runs to the next column's edge minus 6 units of padding; the last one runs to
        // the row's right edge. Column 0 uses the body style and the given colour, and the others
        // use the small style in white.
        for (var i = 0; i < values.Length && i < columns.Length; i++)
        {
            if (i == 4) continue;
            var right = i + 1 < columns.Length ? columns[i + 1] : row.Right;
            renderer.Text(values[i], new RectangleF(columns[i], row.Top, right - columns[i] - 6f, row.Height),
                i == 0 ? _bodyStyle : _smallStyle, i == 0 ? nameColour : Colors.White);
        }
    }
    private void DrawNotice(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        var left = panel.Left + PanelInset; var width = panel.Width - PanelInset * 2f;
        renderer.Text(_language.GuildCreatedLabel + " " + FormatDate(_state.CreatedUtc),
            new RectangleF(left, panel.Top + PanelInset - 2f, width, PanelInset * 2f), _smallStyle, palette.MutedText);
        // An empty author name shows the plain notice label instead of an author line.
        renderer.Text(_state.NoticeAuthorName.Length == 0 ? _language.GuildNoticeLabel
            : _language.GuildNoticeBy(_state.NoticeAuthorName), new RectangleF(left, panel.Top + 32f, width,
            PanelInset * 2f), _sectionStyle, palette.ButtonBorder);
        if (_editingNotice)
        {
            renderer.Text($"{_noticeEditor.Text.Length}/{300}",
                new RectangleF(left, panel.Top + 52f, width, HeaderRowGap * 6f), _smallStyle, palette.MutedText);
            DrawButton(renderer, palette, new RectangleF(left, _noticeInput.Bounds.Bottom + PanelGap,
                150f, ButtonHeight), _language.GuildSaveNotice, GuildAction.SaveNotice, 0);
        }
        else
        {
            var governs = _state.SelfHas(GuildPermissions.EditNotice);
            // The notice box stops higher only when an Edit button will be drawn below it.
            var actionHeight = governs ? ButtonHeight + PanelInset : 0f;
            var bottom = panel.Bottom - PanelInset - actionHeight;
            var bounds = new RectangleF(left, panel.Top + 58f, width, bottom - (panel.Top + 58f));
            renderer.FillRounded(bounds, 5f, palette.Panel); renderer.OutlineRounded(bounds, 5f, palette.FieldBorder, 1f);
            var textBounds = new RectangleF(bounds.Left + 8f, bounds.Top + 6f, bounds.Width - 16f,
                bounds.Height - 12f);
            // Clipping keeps long notices inside the box; the layout is sized to the same bounds
            // and disposed at the end of the block.
            renderer.PushClip(textBounds);
            using var layout = renderer.CreateTextLayout(_state.Notice.Length == 0 ? _language.GuildNoticeEmpty
                : _state.Notice, _editorStyle, new SizeF(textBounds.Width, textBounds.Height));
            renderer.Text(layout, new PointF(textBounds.Left, textBounds.Top),
                _state.Notice.Length == 0 ? palette.MutedText : palette.Text);
            renderer.PopClip();
            if (governs)
                DrawButton(renderer, palette, new RectangleF(left, bounds.Bottom + PanelGap,
                    150f, ButtonHeight), _language.GuildEditNotice, GuildAction.EditNotice, 0);
        }
    }
    private void DrawStorage(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        var left = panel.Left + PanelInset;
        var width = panel.Width - PanelInset * 2f;
        renderer.Text(_language.GuildStorageLabel(_storageUsed, 80),
            new RectangleF(left, panel.Top + PanelInset - 2f, width, FooterCaptionHeight), _sectionStyle, palette.ButtonBorder);
        // Shows no-access text when the character can neither take nor store items; otherwise it
        // depends on whether transfer access has been granted.
        var capability = !_state.SelfHas(GuildPermissions.TakeItem) && !_state.SelfHas(GuildPermissions.StoreItem)
            ? _language.GuildStorageNoAccess : _canTransfer
                ? _language.StorageTransferAvailable : _language.StorageOrganizationOnly;
        renderer.Text(capability, new RectangleF(left, panel.Top + 32f, width, 20f), _smallStyle, palette.MutedText);
        _storageGrid.DrawBackground(renderer, GetStorageGridBounds(), palette);
    }
    private void DrawStatus(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        if (string.IsNullOrEmpty(_status)) return;
        // Placed in the strip just above the bottom button row.
        renderer.Text(_status, new RectangleF(panel.Left + PanelInset,
            panel.Bottom - PanelInset - ButtonHeight - FooterCaptionHeight,
            panel.Width - PanelInset * 2f, 20f), _smallStyle, palette.MutedText);
    }
    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text,
        GuildAction action, long value)
    {
        // The hit area is recorded before painting, so the hover check here compares against the
        // area the pointer was last over.
        var hit = AddHitArea(bounds, action, value);
        DrawButtonSurface(renderer, bounds, palette, true, false, _hovered == hit);
        renderer.Text(text, bounds, _buttonStyle, palette.Text);
    }
    private HitArea AddHitArea(RectangleF bounds, GuildAction action, long value)
    {
        // Stored relative to the window origin, so the areas still match clicks after the window
        // moves.
        var hit = new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top,
            bounds.Width, bounds.Height), action, value); _hitAreas.Add(hit); return hit;
    }
    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The first matching area wins; areas are tested in the order they were drawn.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value.Value.LocalBounds.Contains(local));
    }
    /// <summary>
    /// Converts the stored UTC time to local time before formatting it as year-month-day.
    /// </summary>
    private static string FormatDate(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd");
    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8f, palette.Field);
        renderer.OutlineRounded(bounds, 8f, palette.FieldBorder, 1f);
    }
    /// <summary>
    /// The tuple order matches the style fields: title, section (14), body (13), small (12), count
    /// (11, trailing), button (12, centred) and editor (13, top-aligned for multi-line notices).
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language, false),
         renderer.CreateTextStyle(language.Locale, 14f, TextAlignment.Leading, language.ReadingDirection,
             ParagraphAlignment.Center, FontWeight.Regular, "Segoe UI", false),
         renderer.CreateTextStyle(language.Locale, 13f, TextAlignment.Leading, language.ReadingDirection,
             ParagraphAlignment.Center, FontWeight.Regular, "Segoe UI", false),
         renderer.CreateTextStyle(language.Locale, 12f, TextAlignment.Leading, language.ReadingDirection,
             ParagraphAlignment.Center, FontWeight.Regular, "Segoe UI", false),
         renderer.CreateTextStyle(language.Locale, 11f, TextAlignment.Trailing, language.ReadingDirection,
             ParagraphAlignment.Center, FontWeight.Regular, "Segoe UI", false),
         renderer.CreateTextStyle(language.Locale, 12f, TextAlignment.Center, language.ReadingDirection,
             ParagraphAlignment.Center, FontWeight.Regular, "Segoe UI", false),
         renderer.CreateTextStyle(language.Locale, 13f, TextAlignment.Leading, language.ReadingDirection,
             ParagraphAlignment.Near, FontWeight.Regular, "Segoe UI", false));
    private void DisposeStyles()
    {
        // Disposes every style field that CreateStyles filled; SetLanguage calls this only after
        // new styles already exist.
        _editorStyle.Dispose(); _buttonStyle.Dispose(); _countStyle.Dispose(); _smallStyle.Dispose();
        _bodyStyle.Dispose(); _sectionStyle.Dispose(); _titleStyle.Dispose();
    }
    /// <summary>
    /// Any state change clears both caches, since most changes affect both passes.
    /// </summary>
    private void Invalidate() { _backgroundCache.Invalidate(); _foregroundCache.Invalidate(); }
    public void Dispose()
    {
        // Ends any pointer interaction before disposing the text boxes, styles and caches.
        CancelInteraction(); _noticeInput.Dispose(); _inviteInput.Dispose(); _nameInput.Dispose();
        DisposeStyles(); _foregroundCache.Dispose(); _backgroundCache.Dispose();
    }
    /// <summary>
    /// Each action has its own case in OnLeftPointerDown.
    /// </summary>
    private enum GuildAction { Create, SelectMember, AddMember, EditNotice, SaveNotice, Leave }
    /// <summary>
    /// Value holds a member's character id for SelectMember and 0 for button actions.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, GuildAction Action, long Value);
}
