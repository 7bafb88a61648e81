/*
 * Runs a mailbox window with two views: an inbox that pages through received mail and a compose
 * form with up to five item attachments. Server replies arrive through the Apply overloads, which
 * update the summary, the page and the status line. User actions never send anything themselves;
 * they fill pending request fields that the host drains through the Take methods. The
 * _requestPending flag blocks further mutating actions and attachment edits until a
 * MailOperationResultMessage clears it. Drawing goes through two texture caches, and any state
 * change invalidates them so DrawContents rebuilds the text and the clickable hit areas.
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

namespace PrivoRa.Client.World;

internal sealed class MailboxWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Shared layout sizes in pixels; Inset (12) also serves as the font size of the body, button
    /// and message text styles.
    /// </summary>
    private const float Width = 880f, Height = 600f, Inset = 12f, Gap = 10f, ButtonHeight = 30f, RowHeight = 42f;
    private readonly UiRasterizer _renderer;
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly ItemGrid _attachmentGrid;
    private readonly UiTextBox _recipientInput, _subjectInput, _bodyInput, _goldInput, _amountInput;
    private readonly UiTabControl<View> _tabs;
    /// <summary>
    /// _backgroundCache holds only the panels and grid backgrounds, which change with the view or
    /// the chrome; _cache holds everything drawn over them and is invalidated on almost every state
    /// change.
    /// </summary>
    private readonly UiTextureCache _cache = new(), _backgroundCache = new();
    /// <summary>
    /// Rebuilt on each DrawContents pass and read by FindHitArea, so clicks only reach buttons and
    /// rows drawn in the last rendered frame.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Draft attachment per grid slot; the array length 5 matches the 5x1 attachment grid and the
    /// 0..4 slot checks.
    /// </summary>
    private readonly MailAttachmentReference?[] _attachments = new MailAttachmentReference?[5];
    private readonly TextEditor _recipientEditor = new(), _subjectEditor = new(), _bodyEditor = new(), _goldEditor = new(), _amountEditor = new();
    private readonly UiComboBox<MailCollectionDestination> _destination;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle, _messageStyle;
    private MailboxSummaryMessage _summary = new(MailPolicy.Default, 0, 0, 0);
    private MailboxPageMessage? _page;
    private View _view;
    private long _selectedMailId;
    /// <summary>
    /// _pageNumber is zero-based and shown as _pageNumber + 1; _mailOffset is the index of the
    /// first visible row within the current page.
    /// </summary>
    private int _pageNumber, _mailOffset;
    /// <summary>
    /// Rows that fit in the list after its 34px header, the pager button and a 16px margin. At the
    /// default 600px height the list is 484px tall, giving (484 - 34 - 30 - 16) / 42 = 9.6, so 9
    /// rows.
    /// </summary>
    private int VisibleRows => Math.Max(1, (int)((InboxListBounds().Height - 34f - ButtonHeight - 16f) / RowHeight));
    private string _status = string.Empty;
    private HitArea? _hoveredAction;
    /// <summary>
    /// Each pending field holds at most one outgoing request; a newer action overwrites an untaken
    /// one, and the matching Take method clears it.
    /// </summary>
    private ItemOwnerType? _pendingSourceWindow;
    /// <summary>
    /// Set when a collect, delete or send is queued and cleared only by
    /// Apply(MailOperationResultMessage); while set, mutating buttons are disabled and attachments
    /// cannot change.
    /// </summary>
    private bool _requestPending;
    private MailboxPageRequestMessage? _pendingPage;
    private MailSendMessage? _pendingSend;
    private MailIdentityMessage? _pendingRead;
    private MailCollectMessage? _pendingCollect;
    private MailCollectAllMessage? _pendingCollectAll;
    private MailIdentityMessage? _pendingDelete;
    private bool _pendingDeleteAll;

    public MailboxWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures, UiTextInputScope textInput)
        : base(Width, Height, 34f, 720f, 520f, 1120f, 820f)
    {
        _renderer = renderer; _language = language; _inventory = inventory; _textures = textures;
        // The grid always reports 5 slots and accepts slots 0 to 4; GetAttachmentItem decides per
        // view whether a slot shows the selected mail's items or the draft.
        _attachmentGrid = new ItemGrid(5, 1, false, () => 5, slot => slot >= 0 && slot < 5, GetAttachmentItem, textures, _cache.Invalidate);
        _destination = new UiComboBox<MailCollectionDestination>(150f, ButtonHeight, ButtonHeight, [new(MailCollectionDestination.Inventory, language.MailboxInventory), new(MailCollectionDestination.Storage, language.MailboxStorage)]);
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
        _messageStyle = CreateMessageStyle(renderer, language);
        _tabs = new UiTabControl<View>(320f, 4f, [new(View.Inbox, language.MailboxInbox), new(View.Compose, language.MailboxCompose)]);
        // Maximum lengths: gold allows 19 characters, the digit count of long.MaxValue, and amount
        // allows 10, the digit count of int.MaxValue. Text that still fails to parse falls back to
        // 0 for gold and to 1 for amount.
        _recipientInput = CreateInput(_recipientEditor, textInput, 20);
        _subjectInput = CreateInput(_subjectEditor, textInput, 80);
        _bodyInput = CreateInput(_bodyEditor, textInput, 1000);
        // The body uses the message style, aligned to the top, rather than the body style given by
        // CreateInput.
        _bodyInput.SetTextStyle(_messageStyle);
        _goldInput = CreateInput(_goldEditor, textInput, 19);
        _amountInput = CreateInput(_amountEditor, textInput, 10);
        // Default draft values: no gold, and an attachment amount of one.
        _goldEditor.SetText("0");
        _amountEditor.SetText("1");
    }

    /// <summary>
    /// True while any of the five text boxes has focus.
    /// </summary>
    public bool HasTextInputFocus => _recipientInput.IsFocused || _subjectInput.IsFocused || _bodyInput.IsFocused || _goldInput.IsFocused || _amountInput.IsFocused;
    /// <summary>
    /// Tooltip for the attachment slot under the pointer, only while the window is open.
    /// </summary>
    public ItemTooltipItem? HoveredItem => IsOpen && _attachmentGrid.HoveredItem is { } gridItem ? gridItem.ToTooltipItem() : null;
    public int? TakeAttachmentSlotClick() => _attachmentGrid.TakeItemClick();
    public ItemOwnerType? TakeSourceWindowRequest() => Take(ref _pendingSourceWindow);

    /// <summary>
    /// Attaches an owned item to an empty draft slot, using the amount editor for the quantity;
    /// returns false when the mailbox is busy, not composing, the slot is out of range or taken, or
    /// the item is already attached elsewhere.
    /// </summary>
    public bool TryAttachItem(ItemOwnerType owner, long id, int slot)
    {
        // Comparing by item id alone rejects an item that already sits in any slot, whichever
        // owner collection it came from.
        if (_requestPending || _view != View.Compose || slot is < 0 or >= 5 || _attachments[slot] is not null || _attachments.Any(value => value?.ItemId == id)) return false;
        var source = GetAllSourceItems().FirstOrDefault(value => value.OwnerType == owner && value.Id == id);
        // FirstOrDefault on a struct yields a default SourceItem with Id 0 when nothing matches,
        // so Id 0 means the item is not owned.
        if (source.Id == 0) return false;
        // The requested amount is clamped to between one and the owned stack. With the editor at
        // "50" and 20 owned, 20 is attached; non-numeric text attaches 1.
        var amount = int.TryParse(_amountEditor.Text, out var requested) ? Math.Clamp(requested, 1, source.Amount) : 1;
        _attachments[slot] = new MailAttachmentReference(owner, id, amount);
        _cache.Invalidate();
        return true;
    }

    /// <summary>
    /// Clears one draft slot, ignored while a request is pending so the queued send keeps matching
    /// what is shown.
    /// </summary>
    public void RemoveAttachment(int slot) { if (!_requestPending) { _attachments[slot] = null; _cache.Invalidate(); } }

    /// <summary>
    /// Opening also queues a fetch of the last viewed page so the list reflects the server's
    /// current state.
    /// </summary>
    public void ToggleAndRefresh()
    {
        if (IsOpen) { Close(); return; }
        OpenWindow();
        QueuePage(_pageNumber);
        _cache.Invalidate();
    }

    public void Apply(MailboxSummaryMessage summary) { _summary = summary; _cache.Invalidate(); }

    public void Apply(MailboxPageMessage page)
    {
        // The stored offset is clamped to the new page's length. With 12 mails and 9 visible rows
        // an offset of 7 becomes 3; with 5 mails it becomes 0.
        _page = page; _pageNumber = page.Page; _mailOffset = Math.Clamp(_mailOffset, 0, Math.Max(0, page.Mail.Count - VisibleRows));
        // Drops the selection when the selected mail is no longer on this page, so the detail pane
        // and Collect or Delete never act on a missing id.
        if (_selectedMailId != 0 && page.Mail.All(mail => mail.Id != _selectedMailId)) _selectedMailId = 0;
        _cache.Invalidate();
    }

    public void Apply(MailChangedMessage changed)
    {
        // A new-mail notice replaces the status line even when the window is closed; the page is
        // refetched only while the window is open.
        if (changed.IsNew) _status = _language.MailboxNewMail(changed.Sender, changed.Subject);
        if (IsOpen) QueuePage(_pageNumber);
        _cache.Invalidate();
    }

    /// <summary>
    /// Ends the pending state whatever the outcome and shows the localized result text.
    /// </summary>
    public void Apply(MailOperationResultMessage result)
    {
        _requestPending = false;
        _status = _language.MailboxResult(result.Result);
        // Only a successful send resets the draft; the recipient, subject, body, gold and
        // attachments are cleared, while the amount editor keeps its value.
        if (result.Kind == MailMutationKind.Send && result.Result == MailOperationResult.Success)
        {
            _recipientEditor.SetText(string.Empty); _subjectEditor.SetText(string.Empty); _bodyEditor.SetText(string.Empty);
            // Array.Clear sets every slot to null.
            _goldEditor.SetText("0"); Array.Clear(_attachments);
        }
        if (IsOpen) QueuePage(_pageNumber);
        _cache.Invalidate();
    }

    /// <summary>
    /// Re-validates draft attachments after inventory changes: items no longer owned are removed,
    /// and amounts drop to the owned count. For example, 10 attached with 4 now owned leaves 4.
    /// </summary>
    public void RefreshItems()
    {
        var source = GetAllSourceItems().ToArray();
        for (var index = 0; index < _attachments.Length; index++)
            if (_attachments[index] is { } reference)
            {
                var item = source.FirstOrDefault(value => value.Id == reference.ItemId && value.OwnerType == reference.OwnerType);
                _attachments[index] = item.Id == 0 ? null : reference with { Amount = Math.Min(reference.Amount, item.Amount) };
            }
        _attachmentGrid.ResetHover();
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Old styles are disposed before being replaced; the deconstruction order must match
        // CreateStyles' tuple order.
        DisposeStyles(); _language = language; (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
        _messageStyle = CreateMessageStyle(renderer, language);
        _tabs.SetText(View.Inbox, language.MailboxInbox); _tabs.SetText(View.Compose, language.MailboxCompose);
        _destination.SetOptions([new(MailCollectionDestination.Inventory, language.MailboxInventory), new(MailCollectionDestination.Storage, language.MailboxStorage)]);
        // Every input gets the body style first, and the body input is then switched back to the
        // message style; reversing these two steps would leave the body in the wrong style.
        foreach (var input in Inputs()) input.SetTextStyle(_bodyStyle);
        _bodyInput.SetTextStyle(_messageStyle);
        InvalidateChrome();
    }

    public void DefocusText() { foreach (var input in Inputs()) input.SetFocused(false); _cache.Invalidate(); }

    /// <summary>
    /// Enter inserts a newline in the multi-line body and ends editing in any other field.
    /// </summary>
    public void CompleteTextInput()
    {
        if (_bodyInput.IsFocused) _bodyInput.Input("\n");
        else DefocusText();
    }

    /// <summary>
    /// Moves the inbox list by one row per wheel event, scrolling down for a negative delta, and
    /// reports whether the window consumed the scroll.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!IsOpen || !Bounds.Contains(point)) return false;
        if (_view != View.Inbox || _page is not { } page) return false;
        // The clamp keeps the last row of the page at the bottom of the list; for pages no longer
        // than VisibleRows the offset stays 0.
        _mailOffset = Math.Clamp(_mailOffset + (delta < 0 ? 1 : -1), 0, Math.Max(0, page.Mail.Count - VisibleRows));
        _attachmentGrid.ResetHover();
        _cache.Invalidate();
        return true;
    }

    /// <summary>
    /// Each Take method hands its pending request to the caller once and clears it, so polling
    /// every frame sends each request at most once.
    /// </summary>
    public MailboxPageRequestMessage? TakePageRequest() => Take(ref _pendingPage);
    public MailSendMessage? TakeSendRequest() => Take(ref _pendingSend);
    public MailIdentityMessage? TakeReadRequest() => Take(ref _pendingRead);
    public MailCollectMessage? TakeCollectRequest() => Take(ref _pendingCollect);
    public MailCollectAllMessage? TakeCollectAllRequest() => Take(ref _pendingCollectAll);
    public MailIdentityMessage? TakeDeleteRequest() => Take(ref _pendingDelete);
    /// <summary>
    /// The boolean version of Take for the payload-free delete-all request.
    /// </summary>
    public bool TakeDeleteAllRequest() { var value = _pendingDeleteAll; _pendingDeleteAll = false; return value; }

    /// <summary>
    /// Lays out the tabs and the destination combo every frame from the current window bounds; the
    /// compose inputs are arranged only in the compose view, so their bounds are stale while the
    /// inbox is shown.
    /// </summary>
    public override void Arrange(UiViewport viewport)
    {
        ArrangeWindow(viewport);
        _tabs.Arrange(new RectangleF(Bounds.Left + (Bounds.Width - 320f) / 2f, Bounds.Top + RowHeight, 320f, 28f), _language.FlowDirection);
        var detail = InboxDetailBounds();
        // The combo sits one button row above the bottom action buttons, at the same height as the
        // Collect-to label and the Delete All button.
        _destination.Arrange(new RectangleF(detail.Left + 100f, detail.Bottom - ButtonHeight * 2f - 16f, Math.Min(150f, detail.Width - 270f), ButtonHeight), _language.FlowDirection);
        _destination.IsEnabled = !_requestPending;
        if (_view != View.Compose) return;
        _recipientInput.Arrange(FieldBounds(0), _language.FlowDirection); _subjectInput.Arrange(FieldBounds(1), _language.FlowDirection); _bodyInput.Arrange(BodyBounds(), _language.FlowDirection);
        _goldInput.Arrange(FieldBounds(2), _language.FlowDirection); _amountInput.Arrange(AttachmentAmountBounds(), _language.FlowDirection);
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        // Draw order: window skin, cached panels, grid icons, then cached text and overlays, so
        // labels and hover effects paint over item icons.
        if (!IsOpen) return;
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor, renderer => DrawBackground(renderer, palette));
        _attachmentGrid.DrawIcons(graphicsDevice, viewport, AttachmentGridBounds());
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // The gold icon is drawn directly, outside both caches, and only where a gold amount is
        // shown: the compose gold field or the selected mail's gold line.
        if ((_view == View.Compose || GetSelectedMail().HasValue) &&
            _textures.TryGet(_inventory.BeltProfile, ItemPresentation.GetGoldIconIndex(_inventory.BeltProfile), out var icon))
        {
            var iconBounds = _view == View.Compose
                ? new RectangleF(ComposeFormBounds().Left + Inset, FieldBounds(2).Top + 7f, 18f, 16f)
                : new RectangleF(InboxDetailBounds().Left + Inset, InboxDetailBounds().Bottom - 172f, 18f, 16f);
            graphicsDevice.DrawTexture(icon, ItemPresentation.GetCellIconBounds(iconBounds, icon.Width, icon.Height), viewport);
        }
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    protected override void InvalidateChrome() { _cache.Invalidate(); _backgroundCache.Invalidate(); }

    /// <summary>
    /// Click priority: tabs, then the inbox destination combo, then the draft grid, then the
    /// compose text boxes, then drawn hit areas, and finally the base window handler.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (_tabs.Contains(point))
        {
            // Switching tabs clears the grid drag, the open dropdown and text focus, and
            // invalidates both caches because the panel layout differs per view.
            _tabs.Select(point); _view = _tabs.Selected; _attachmentGrid.CancelInteraction(); _destination.Collapse(); DefocusText(); UiButtonFeedback.Play(); InvalidateChrome(); return;
        }
        if (_view == View.Inbox && _destination.Contains(point))
        {
            _destination.Click(point);
            _cache.Invalidate();
            UiButtonFeedback.Play();
            return;
        }
        // Any click outside the combo closes its dropdown before the click is handled further.
        _destination.Collapse();
        // Grid interaction is only allowed while composing and idle, which keeps a pending send's
        // attachments fixed.
        if (_view == View.Compose && !_requestPending && _attachmentGrid.BeginLeftPointerDown(point, AttachmentGridBounds())) { DefocusText(); return; }
        if (_view == View.Compose && FocusInput(point)) return;
        if (FindHitArea(point) is not { } area) { base.OnLeftPointerDown(point); return; }
        Handle(area); UiButtonFeedback.Play(); _cache.Invalidate();
    }

    protected override void OnPointerMove(PointF point)
    {
        _attachmentGrid.PointerMove(point, AttachmentGridBounds());
        var hitArea = FindHitArea(point);
        // The non-short-circuit | makes sure both the tabs and the combo receive the move, even
        // when the first reports a change.
        var updateControls = _tabs.PointerMove(point) | _destination.PointerMove(point);
        // The cache is only invalidated when hover actually changes, which avoids redrawing on
        // every pointer move.
        if (hitArea != _hoveredAction || updateControls) { _hoveredAction = hitArea; _cache.Invalidate(); }
    }

    protected override void OnCancelInteraction()
    {
        _attachmentGrid.CancelInteraction(); _hoveredAction = null; _destination.Collapse(); _cache.Invalidate();
    }

    private void Handle(HitArea area)
    {
        switch (area.Action)
        {
            case Action.SelectMail:
                // Selecting is local; a read request is queued only for unread mail on the current
                // page.
                _selectedMailId = area.Value;
                if (_page?.Mail.FirstOrDefault(mail => mail.Id == area.Value) is { IsRead: false })
                    _pendingRead = new MailIdentityMessage(area.Value);
                break;
            case Action.PreviousPage: QueuePage(_pageNumber - 1); break;
            case Action.NextPage: QueuePage(_pageNumber + 1); break;
            // Collect, Collect All, Delete and Delete All all set _requestPending, which disables
            // their buttons until the result arrives.
            case Action.Collect: _pendingCollect = new MailCollectMessage(_selectedMailId, _destination.Selected); _requestPending = true; break;
            case Action.CollectAll: _pendingCollectAll = new MailCollectAllMessage(_destination.Selected); _requestPending = true; break;
            case Action.Delete: _pendingDelete = new MailIdentityMessage(_selectedMailId); _requestPending = true; break;
            case Action.DeleteAll: _pendingDeleteAll = true; _requestPending = true; break;
            // Asks the host to open a source window so items can be dragged into the draft; the
            // mailbox itself does not open it.
            case Action.OpenInventory: _pendingSourceWindow = ItemOwnerType.CharacterInventory; break;
            case Action.OpenStorage: _pendingSourceWindow = ItemOwnerType.AccountStorage; break;
            case Action.Send: QueueSend(); break;
            default: throw new ArgumentOutOfRangeException();
        }
    }

    private void QueuePage(int page)
    {
        // Negative pages are ignored; the previous button is also disabled on page 0.
        if (page < 0) return;
        _pendingPage = new MailboxPageRequestMessage(page);
    }

    private void QueueSend()
    {
        // Send is silently skipped while busy or when the recipient or subject is blank, the same
        // conditions that disable the Send button.
        if (_requestPending || string.IsNullOrWhiteSpace(_recipientEditor.Text) || string.IsNullOrWhiteSpace(_subjectEditor.Text)) return;
        // Gold that is unparseable or negative is sent as 0. Recipient and subject are trimmed,
        // while the body is sent as typed.
        var gold = long.TryParse(_goldEditor.Text, out var parsed) && parsed >= 0 ? parsed : 0;
        _pendingSend = new MailSendMessage(_recipientEditor.Text.Trim(), _subjectEditor.Text.Trim(), _bodyEditor.Text, gold, DraftAttachments().ToArray());
        _requestPending = true; _status = _language.MailboxWorking;
    }

    /// <summary>
    /// Non-empty draft slots in slot order; empty slots are skipped, so a slot's position is not
    /// kept in the send message.
    /// </summary>
    private IEnumerable<MailAttachmentReference> DraftAttachments() => _attachments.Where(value => value.HasValue).Select(value => value!.Value);

    /// <summary>
    /// Supplies grid contents: in the inbox, the selected mail's item at the matching slot; while
    /// composing, the draft's referenced item with the draft amount in place of the owned stack
    /// size.
    /// </summary>
    private ItemGridItem? GetAttachmentItem(int slot)
    {
        if (_view == View.Inbox)
        {
            var mailItem = GetSelectedMail()?.Items.FirstOrDefault(value => value.Slot == slot);
            // Snapshots with Id 0 count as empty slots.
            return mailItem is { Id: not 0 } snapshot ? new ItemGridItem(snapshot.Id, _inventory.GetDefinition(snapshot.ItemDefinitionId), snapshot.Amount, snapshot.CurrentDurability, snapshot.AddedStats, snapshot.EnhancementStats, false, snapshot.Progress) : null;
        }
        if (_attachments[slot] is not { } reference) return null;
        return CreateOwnedTooltipItem(reference.ItemId) is { } item ? new ItemGridItem(item.Id, item.Definition, reference.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, false, item.Progress) : null;
    }

    private bool FocusInput(PointF point)
    {
        // Hit-tests the compose text boxes in a fixed order and gives pointer focus to the first
        // box whose bounds contain the point.
        foreach (var (input, area) in new[] { (_recipientInput, FieldBounds(0)), (_subjectInput, FieldBounds(1)), (_bodyInput, BodyBounds()), (_goldInput, FieldBounds(2)), (_amountInput, AttachmentAmountBounds()) })
            if (area.Contains(point)) { input.PointerDown(_renderer, point, ExtendPointerSelection); return true; }
        return false;
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Hit areas are rebuilt here, so buttons that are not drawn or are disabled stop being
        // clickable.
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        renderer.Text(_language.MailboxTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        _tabs.Draw(renderer, _buttonStyle, palette);
        if (_view == View.Inbox) DrawInbox(renderer, palette); else DrawCompose(renderer, palette);
        _attachmentGrid.DrawForeground(renderer, AttachmentGridBounds(), palette, _smallStyle);
        // The dropdown list is drawn after the grid and contents so it overlaps them when
        // expanded.
        if (_view == View.Inbox) _destination.DrawDropDown(renderer, _buttonStyle, palette);
        renderer.Text(_status, new RectangleF(Bounds.Left + Inset, Bounds.Bottom - 24f, Bounds.Width - 24f, 18f), _smallStyle, palette.MutedText);
    }

    private void DrawBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_view == View.Inbox) { DrawPanel(renderer, InboxListBounds(), palette); DrawPanel(renderer, InboxDetailBounds(), palette); }
        else { DrawPanel(renderer, ComposeFormBounds(), palette); DrawPanel(renderer, ComposeTrayBounds(), palette); }
        _attachmentGrid.DrawBackground(renderer, AttachmentGridBounds(), palette);
    }

    private void DrawInbox(UiRasterizer renderer, InterfacePalette palette)
    {
        var list = InboxListBounds(); var detail = InboxDetailBounds();
        renderer.Text(_language.MailboxSummary(_summary.TotalMail, _summary.UnreadMail, _summary.ValueMail), new RectangleF(list.Left + 8f, list.Top + 6f, list.Width - 16f, 22f), _smallStyle, palette.MutedText);
        var mailPage = _page?.Mail ?? Array.Empty<MailSnapshot>();
        // Only the slice starting at _mailOffset and VisibleRows long is drawn, and row positions
        // are relative to that slice.
        var rows = mailPage.Skip(_mailOffset).Take(VisibleRows).ToArray();
        // An empty slice shows a placeholder, including while no page has arrived yet.
        if (rows.Length == 0) renderer.Text(_language.MailboxNoMail, new RectangleF(list.Left + 16f, list.Top + list.Height * 0.4f, list.Width - 32f, 50f), _buttonStyle, palette.MutedText);
        for (var index = 0; index < rows.Length; index++)
        {
            // Rows are 39px tall on a 42px step, leaving a 3px gap; the hit area carries the mail
            // id for Handle.
            var mail = rows[index]; var area = new RectangleF(list.Left + 8f, list.Top + 34f + index * RowHeight, list.Width - 16f, 39f);
            AddHit(area, Action.SelectMail, mail.Id);
            renderer.FillRounded(area, 5f, mail.Id == _selectedMailId ? palette.ButtonBorder : palette.Button);
            // A dot marks unread mail, and a diamond after the subject marks mail carrying gold or
            // items.
            renderer.Text((mail.IsRead ? string.Empty : "● ") + mail.Sender, new RectangleF(area.Left + 6f, area.Top + 2f, area.Width - 12f, 18f), _smallStyle, palette.Text);
            renderer.Text(mail.Subject + (mail.Gold > 0 || mail.Items.Count > 0 ? "  ◆" : string.Empty), new RectangleF(area.Left + 6f, area.Top + 20f, area.Width - 12f, 18f), _smallStyle, palette.MutedText);
        }
        DrawInboxButtons(renderer, palette, list, detail);
        if (GetSelectedMail() is not { } mailDetail) { renderer.Text(_language.MailboxSelectMail, new RectangleF(detail.Left + 20f, detail.Top + detail.Height * 0.4f, detail.Width - 40f, 50f), _buttonStyle, palette.MutedText); return; }
        renderer.Text(mailDetail.Subject, new RectangleF(detail.Left + Inset, detail.Top + Gap, detail.Width - 24f, 26f), _sectionStyle, palette.Text);
        renderer.Text($"{_language.MailboxSender}: {mailDetail.Sender} · {mailDetail.CreatedUtc.ToLocalTime():g}", new RectangleF(detail.Left + Inset, detail.Top + 38f, detail.Width - 24f, 20f), _smallStyle, palette.MutedText);
        renderer.Text(mailDetail.Body, new RectangleF(detail.Left + Inset, detail.Top + 68f, detail.Width - 24f, Math.Max(70f, detail.Height - 250f)), _messageStyle, palette.Text);
        var attachmentTop = detail.Bottom - 174f;
        renderer.Text($"{mailDetail.Gold:N0}", new RectangleF(detail.Left + 38f, attachmentTop, detail.Width - 50f, 20f), _bodyStyle, palette.Text);
        renderer.Text(_language.MailboxAttachments, new RectangleF(detail.Left + Inset, attachmentTop + 24f, detail.Width - 24f, 18f), _smallStyle, palette.MutedText);
    }

    /// <summary>
    /// Draws the pager and the mail action buttons; each button's enabled flag decides whether it
    /// registers a hit area.
    /// </summary>
    private void DrawInboxButtons(UiRasterizer renderer, InterfacePalette palette, RectangleF list, RectangleF detail)
    {
        DrawButton(renderer, palette, new RectangleF(list.Left + 8f, list.Bottom - ButtonHeight - 8f, 78f, ButtonHeight), "‹", Action.PreviousPage, 0, _pageNumber > 0);
        // Treats each page as 50 mails. On page 0 with 120 mails, 50 < 120 enables Next; on page
        // 2, 150 < 120 disables it.
        DrawButton(renderer, palette, new RectangleF(list.Right - 86f, list.Bottom - ButtonHeight - 8f, 78f, ButtonHeight), "›", Action.NextPage, 0, (_pageNumber + 1) * 50 < _summary.TotalMail);
        renderer.Text($"{_pageNumber + 1}", new RectangleF(list.Left + 90f, list.Bottom - ButtonHeight - 8f, list.Width - 180f, ButtonHeight), _buttonStyle, palette.MutedText);
        var selected = GetSelectedMail(); var hasAttachments = selected is { } mail && (mail.Gold > 0 || mail.Items.Count > 0);
        // Three equal buttons share the detail width with 6px gaps; at the default size the detail
        // is 496px wide, so each button is about 151px.
        var valueButtonWidth = (detail.Width - 42f) / 3f;
        var collectX = detail.Left + Gap;
        DrawButton(renderer, palette, new RectangleF(collectX, detail.Bottom - ButtonHeight - Gap, valueButtonWidth, ButtonHeight), _language.MailboxCollect, Action.Collect, 0, hasAttachments && !_requestPending, true);
        DrawButton(renderer, palette, new RectangleF(detail.Left + 16f + valueButtonWidth, detail.Bottom - ButtonHeight - Gap, valueButtonWidth, ButtonHeight), _language.MailboxCollectAll, Action.CollectAll, 0, _summary.ValueMail > 0 && !_requestPending);
        // Delete is offered only for selected mail without gold or items, which must be collected
        // first.
        DrawButton(renderer, palette, new RectangleF(detail.Left + 22f + valueButtonWidth * 2f, detail.Bottom - ButtonHeight - Gap, valueButtonWidth, ButtonHeight), _language.MailboxDelete, Action.Delete, 0, selected is not null && !hasAttachments && !_requestPending);
        var destinationY = detail.Bottom - ButtonHeight * 2f - 16f;
        // Delete All is enabled when the total exceeds the mail carrying value, meaning at least
        // one mail has neither gold nor items.
        DrawButton(renderer, palette, new RectangleF(detail.Right - 138f, destinationY, 128f, ButtonHeight), _language.MailboxDeleteAll, Action.DeleteAll, 0, _summary.TotalMail > _summary.ValueMail && !_requestPending);
        renderer.Text(_language.MailboxCollectTo, new RectangleF(detail.Left + Gap, destinationY, 86f, ButtonHeight), _smallStyle, palette.MutedText);
        _destination.Draw(renderer, _buttonStyle, palette);
    }

    private void DrawCompose(UiRasterizer renderer, InterfacePalette palette)
    {
        var form = ComposeFormBounds(); var tray = ComposeTrayBounds();
        DrawFieldLabel(renderer, palette, _language.MailboxRecipient, FieldBounds(0)); DrawFieldLabel(renderer, palette, _language.MailboxSubject, FieldBounds(1));
        renderer.Text(_language.MailboxBody, new RectangleF(form.Left + Inset, form.Top + 126f, form.Width - 24f, 22f), _sectionStyle, palette.Text);
        foreach (var input in Inputs())
        {
            input.Draw(renderer, palette);
            if (input.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);
        }
        var count = DraftAttachments().Count();
        renderer.Text($"{_language.MailboxAttachments} ({count}/{5})", new RectangleF(tray.Left + Inset, tray.Top + Inset, tray.Width - 24f, 24f), _sectionStyle, palette.Text);
        renderer.Text(_language.MailboxAmount, new RectangleF(tray.Left + Inset, tray.Top + 100f, tray.Width - 108f, ButtonHeight), _bodyStyle, palette.Text);
        renderer.Text(_language.MailboxAttachmentHint, new RectangleF(tray.Left + Inset, tray.Top + 150f, tray.Width - 24f, 88f), _messageStyle, palette.MutedText);
        var composeTrayButtonWidth = (tray.Width - 30f) / 2f;
        DrawButton(renderer, palette, new RectangleF(tray.Left + Inset, tray.Top + 248f, composeTrayButtonWidth, ButtonHeight), _language.MailboxInventory, Action.OpenInventory, 0, true);
        DrawButton(renderer, palette, new RectangleF(tray.Left + 18f + composeTrayButtonWidth, tray.Top + 248f, composeTrayButtonWidth, ButtonHeight), _language.MailboxStorage, Action.OpenStorage, 0, true);
        var gold = long.TryParse(_goldEditor.Text, out var parsed) && parsed > 0 ? parsed : 0;
        // Postage is the base fee plus a fee per attachment plus the gold sent. With base 10, 5
        // per attachment, 2 attachments and 100 gold, it shows 120.
        var postage = _summary.Policy.BasePostage + _summary.Policy.AttachmentPostage * count + gold;
        renderer.Text($"{_language.MailboxPostage}: {postage:N0} {_language.ShopGold}", new RectangleF(tray.Left + Inset, tray.Bottom - 76f, tray.Width - 24f, 32f), _bodyStyle, palette.Text);
        DrawButton(renderer, palette, new RectangleF(tray.Left + Inset, tray.Bottom - ButtonHeight - Inset, tray.Width - 24f, ButtonHeight), _language.MailboxSend, Action.Send, 0, !_requestPending && !string.IsNullOrWhiteSpace(_recipientEditor.Text) && !string.IsNullOrWhiteSpace(_subjectEditor.Text), true);
    }

    /// <summary>
    /// Every owned item tagged with the collection it lives in, used to validate draft attachments
    /// and their owned amounts.
    /// </summary>
    private IEnumerable<SourceItem> GetAllSourceItems() =>
        _inventory.Items.Select(item => new SourceItem(ItemOwnerType.CharacterInventory, item.Id, item.Amount))
        .Concat(_inventory.Storage.Select(item => new SourceItem(ItemOwnerType.AccountStorage, item.Id, item.Amount)))
        .Concat(_inventory.CompanionBag.Select(item => new SourceItem(ItemOwnerType.CompanionBag, item.Id, item.Amount)));

    private MailSnapshot? GetSelectedMail()
    {
        // Id 0 or below means nothing is selected; a selection is only resolved against the loaded
        // page.
        if (_selectedMailId <= 0 || _page?.Mail is not { } mail) return null;
        var selected = mail.FirstOrDefault(message => message.Id == _selectedMailId);
        // FirstOrDefault returns a default snapshot with Id 0 when there is no match, so the id
        // comparison turns a miss into null.
        return selected.Id == _selectedMailId ? selected : null;
    }

    /// <summary>
    /// Looks the id up in the inventory, then storage, then the companion bag, and returns the
    /// first match as tooltip data.
    /// </summary>
    private ItemTooltipItem? CreateOwnedTooltipItem(long itemId)
    {
        if (_inventory.TryGetItem(itemId, out var item)) return new ItemTooltipItem(item.Id, _inventory.GetDefinition(item.ItemDefinitionId), item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, Progress: item.Progress);
        if (_inventory.TryGetStorage(itemId, out var stored)) return new ItemTooltipItem(stored.Id, _inventory.GetDefinition(stored.ItemDefinitionId), stored.Amount, stored.CurrentDurability, stored.AddedStats, stored.EnhancementStats, Progress: stored.Progress);
        return _inventory.TryGetCompanionBag(itemId, out var companionItem) ? new ItemTooltipItem(companionItem.Id, _inventory.GetDefinition(companionItem.ItemDefinitionId), companionItem.Amount, companionItem.CurrentDurability, companionItem.AddedStats, companionItem.EnhancementStats, Progress: companionItem.Progress) : null;
    }

    /// <summary>
    /// All inputs start with the body style and invalidate the content cache when their text
    /// changes.
    /// </summary>
    private UiTextBox CreateInput(TextEditor editor, UiTextInputScope scope, int maximumLength) => new(0f, 0f, editor, _bodyStyle, false, scope, maximumLength, _cache.Invalidate);
    private IEnumerable<UiTextBox> Inputs() { yield return _recipientInput; yield return _subjectInput; yield return _bodyInput; yield return _goldInput; yield return _amountInput; }

    private RectangleF ContentBounds() => new(Bounds.Left + Inset, Bounds.Top + 78f, Bounds.Width - 24f, Bounds.Height - 116f);
    /// <summary>
    /// The list takes 43% of the content width, capped at 350px, and sits on the right for
    /// right-to-left languages. At the default width 0.43 * 856 = 368, so 350 is used.
    /// </summary>
    private RectangleF InboxListBounds() { var b = ContentBounds(); var width = Math.Min(350f, b.Width * .43f); return new RectangleF(_language.FlowDirection == UiFlowDirection.RightToLeft ? b.Right - width : b.Left, b.Top, width, b.Height); }
    /// <summary>
    /// The detail pane fills the rest of the width after a Gap, on the opposite side from the list.
    /// </summary>
    private RectangleF InboxDetailBounds() { var content = ContentBounds(); var list = InboxListBounds(); return new RectangleF(_language.FlowDirection == UiFlowDirection.RightToLeft ? content.Left : list.Right + Gap, content.Top, content.Width - list.Width - Gap, content.Height); }
    /// <summary>
    /// The tray is a fixed 260px column, mirrored for right-to-left layouts just as the form is
    /// mirrored in ComposeFormBounds.
    /// </summary>
    private RectangleF ComposeTrayBounds() { var b = ContentBounds(); return new RectangleF(_language.FlowDirection == UiFlowDirection.RightToLeft ? b.Left : b.Right - 260f, b.Top, 260f, b.Height); }
    private RectangleF ComposeFormBounds() { var b = ContentBounds(); return new RectangleF(_language.FlowDirection == UiFlowDirection.RightToLeft ? b.Left + 260f + Gap : b.Left, b.Top, b.Width - 260f - Gap, b.Height); }
    /// <summary>
    /// The 200x40 grid is centered in the compose tray below its heading, or sits at the lower left
    /// of the inbox detail pane.
    /// </summary>
    private RectangleF AttachmentGridBounds() { var compose = _view == View.Compose; var b = compose ? ComposeTrayBounds() : InboxDetailBounds(); var width = 200f; return new RectangleF(compose ? b.Left + (b.Width - width) / 2f : b.Left + Inset, compose ? b.Top + 46f : b.Bottom - 128f, width, 40f); }
    /// <summary>
    /// Fields 0 to 2 (recipient, subject, gold) are stacked 36px apart, with 110px reserved on the
    /// left for labels.
    /// </summary>
    private RectangleF FieldBounds(int index) { var f = ComposeFormBounds(); return new RectangleF(f.Left + 110f, f.Top + Inset + index * 36f, f.Width - 122f, ButtonHeight); }
    private RectangleF BodyBounds() { var f = ComposeFormBounds(); return new RectangleF(f.Left + Inset, f.Top + 152f, f.Width - 24f, f.Height - 164f); }
    private RectangleF AttachmentAmountBounds() { var b = ComposeTrayBounds(); return new RectangleF(b.Right - 88f, b.Top + 100f, 76f, ButtonHeight); }
    private void DrawFieldLabel(UiRasterizer renderer, InterfacePalette palette, string text, RectangleF field) => renderer.Text(text, new RectangleF(field.Left - 98f, field.Top, 88f, field.Height), _bodyStyle, palette.MutedText);
    /// <summary>
    /// Registers a hit area only when enabled; hover is matched by action and value, so a disabled
    /// button never shows hover.
    /// </summary>
    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, Action action, long value, bool enabled, bool primary = false)
    {
        if (enabled) AddHit(bounds, action, value);
        var hovered = _hoveredAction is { } hover && hover.Action == action && hover.Value == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, primary, hovered, false);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8f, palette.Field);
        renderer.OutlineRounded(bounds, 8f, palette.FieldBorder);
    }

    /// <summary>
    /// Hit areas are stored relative to the window's top-left corner, so they still match the drawn
    /// content if the window moves between rebuilds.
    /// </summary>
    private void AddHit(RectangleF bounds, Action action, long value) => _hitAreas.Add(new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, value));
    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // Casting to nullable makes FirstOrDefault return null on a miss rather than a default
        // area with empty bounds.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// Returns the stored value and clears the field, so one request is handed out only once.
    /// </summary>
    private static T? Take<T>(ref T? value) where T : struct { var result = value; value = null; return result; }
    /// <summary>
    /// Builds, in this order: title, section (14pt semibold Georgia), body, small (11pt) and
    /// centered button styles.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language), renderer.CreateTextStyle(language.Locale, 14f, TextAlignment.Leading, language.ReadingDirection, fontWeight: FontWeight.SemiBold, fontFamily: "Georgia"),
         renderer.CreateTextStyle(language.Locale, Inset, TextAlignment.Leading, language.ReadingDirection), renderer.CreateTextStyle(language.Locale, 11f, TextAlignment.Leading, language.ReadingDirection),
         renderer.CreateTextStyle(language.Locale, Inset, TextAlignment.Center, language.ReadingDirection));
    /// <summary>
    /// Top-aligned paragraphs so long bodies and hints start at the top of their box.
    /// </summary>
    private static UiTextStyle CreateMessageStyle(UiRasterizer renderer, InterfaceLanguage language) => renderer.CreateTextStyle(language.Locale, Inset, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Near);
    private void DisposeStyles() { _titleStyle.Dispose(); _sectionStyle.Dispose(); _bodyStyle.Dispose(); _smallStyle.Dispose(); _buttonStyle.Dispose(); _messageStyle.Dispose(); }
    /// <summary>
    /// Disposes the inputs, all six styles and both caches.
    /// </summary>
    public void Dispose() { foreach (var input in Inputs()) input.Dispose(); DisposeStyles(); _cache.Dispose(); _backgroundCache.Dispose(); }

    /// <summary>
    /// Value is the mail id for SelectMail rows and 0 for every button.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, Action Action, long Value);
    /// <summary>
    /// Owner, id and owned amount of an item that can be attached.
    /// </summary>
    private readonly record struct SourceItem(ItemOwnerType OwnerType, long Id, int Amount);
    private enum View { Inbox, Compose }
    private enum Action { SelectMail, PreviousPage, NextPage, Collect, CollectAll, Delete, DeleteAll, OpenInventory, OpenStorage, Send }
}
