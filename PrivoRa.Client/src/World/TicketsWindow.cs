/*
 * Runs the support-ticket window. A scrollable ticket list sits on the left. The right panel shows
 * either a prompt, the selected ticket's thread with its status and support-log controls, or a
 * form for a new ticket. Server messages come in through the Apply overloads, which update the
 * local list, the selection and the loaded detail. Clicks never send ticket messages themselves:
 * each one parks at most one outgoing message per kind in a pending field, and the caller drains
 * it with the matching Take method, while log archives move only when PumpLogs is called. Drawing
 * uses two texture caches, one for the static contents and one for the text inputs, and every
 * state change calls Invalidate so both get redrawn.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed partial class TicketsWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Layout constants in window pixels. The right panel's width is whatever remains after
    /// ListWidth plus PanelGap is taken from the content bounds. ArrangeInputs and the Draw methods
    /// both derive positions from these values, so changing one moves hit areas, text boxes and
    /// drawn text together.
    /// </summary>
    private const float Width = 780;
    private const float Height = 540;
    private const float Inset = 12;
    private const float PanelGap = 12;
    private const float ListWidth = 280;
    private const float PanelInset = 10;
    private const float HeaderHeight = 30;
    private const float RowHeight = 48;
    private const float RowGap = 4;
    private const float ButtonHeight = 30;
    private const float ThreadRowGap = 10;
    private const float CategoryChipHeight = 24;
    /// <summary>
    /// Vertical distance between wrapped rows of category chips. Both CountCategoryRows and
    /// DrawNewTicket use it, which keeps the title box placed directly below the last chip row.
    /// </summary>
    private const float CategoryRowPitch = ButtonHeight;
    /// <summary>
    /// Upper bound on list rows drawn, and the basis for clamping the list scroll offset. Example:
    /// with 10 tickets the offset can range from 0 to 3. DrawList may still show fewer rows if they
    /// would run into the new-ticket button.
    /// </summary>
    private const int VisibleRows = 7;
    private static readonly Color4 SelectedRow = new(0.58f, 0.40f, 0.12f, 0.34f);
    private static readonly Color4 HoveredRow = new(1.0f, 1.0f, 1.0f, 0.08f);
    private static readonly Color4 OpenColour = new(1.0f, 0.72f, 0.35f, 1.0f);
    private static readonly Color4 GameMasterColour = new(0.45f, 0.85f, 0.45f, 1.0f);
    private static readonly Color4 PlayerColour = new(0.45f, 0.75f, 0.95f, 1.0f);
    private static readonly Color4 InProgressColour = new(0.35f, 0.78f, 1.0f, 1.0f);
    private static readonly Color4 ResolvedColour = new(0.72f, 0.55f, 0.90f, 1.0f);
    private static readonly Color4 ClosedColour = new(0.62f, 0.60f, 0.58f, 1.0f);
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// The background cache holds everything drawn by DrawContents. The foreground cache holds only
    /// the text boxes and carets, so it can be redrawn every frame while typing without
    /// re-rendering the whole window.
    /// </summary>
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Rebuilt from scratch on each DrawContents pass. Pointer handling only sees the areas from
    /// the last background render, and only enabled buttons are added.
    /// </summary>
    private readonly System.Collections.Generic.List<HitArea> _hitAreas = [];
    private readonly System.Collections.Generic.List<TicketSummary> _tickets = [];
    private readonly UiTextBox _titleInput;
    private readonly UiTextBox _descriptionInput;
    private readonly UiTextBox _replyInput;
    private readonly TextEditor _titleEditor = new();
    private readonly TextEditor _descriptionEditor = new();
    private readonly TextEditor _replyEditor = new();
    private readonly TicketLogTransfer _logTransfer = new();
    /// <summary>
    /// Last transfer status and busy flag that were seen, so PumpLogs can skip invalidating when
    /// nothing visible has changed.
    /// </summary>
    private string _lastTransferStatus = string.Empty;
    private bool _lastTransferBusy;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _editorStyle;
    private TicketsView _view = TicketsView.List;
    private bool _isAdmin;
    /// <summary>
    /// Zero means no ticket is selected. FocusNextText, SubmitReply, DrawInputs and the CancelNew
    /// action all test for that value.
    /// </summary>
    private long _selectedTicketId;
    private TicketDetailMessage? _detail;
    private TicketCategory _newCategory = TicketCategory.GeneralIssue;
    /// <summary>
    /// Index of the first ticket shown in the list. It is clamped to between 0 and the ticket count
    /// minus VisibleRows whenever the list shrinks or scrolls.
    /// </summary>
    private int _listScrollOffset;
    /// <summary>
    /// Number of thread entries skipped from the top. Entry 0 is the ticket description and each
    /// reply follows in order.
    /// </summary>
    private int _threadScrollOffset;
    /// <summary>
    /// Armed by the first Delete click. The second click queues the delete. It is disarmed when
    /// another ticket is selected, the selection is cleared, or the new-ticket form is opened.
    /// </summary>
    private bool _confirmingDelete;
    /// <summary>
    /// Message for the list and new-ticket views only. DrawStatus hides it in the detail view,
    /// where _supportLogStatus plays that role instead.
    /// </summary>
    private string? _status;
    private string? _supportLogStatus;
    private HitArea? _hovered;
    /// <summary>
    /// Outgoing requests waiting for the caller. Each Take method returns one and clears it, so a
    /// second click before the caller drains the field overwrites the earlier request instead of
    /// queuing another.
    /// </summary>
    private TicketDetailRequestMessage? _pendingDetail;
    private TicketSubmitMessage? _pendingSubmit;
    private TicketReplyMessage? _pendingReply;
    private TicketStatusChangeMessage? _pendingStatusChange;
    private TicketDeleteMessage? _pendingDelete;
    private TicketSupportLogRequestMessage? _pendingSupportLogRequest;
    /// <summary>
    /// Unlike the other pending requests, the decision stays set until a result or a detail showing
    /// a non-Requested state arrives. That lets it be resent, and it keeps the consent buttons
    /// disabled in the meantime.
    /// </summary>
    private TicketSupportLogDecisionMessage? _pendingSupportLogDecision;
    /// <summary>
    /// Set when TakeSupportLogDecision hands the decision out, so the same decision is not sent
    /// twice. RetrySupportLogDecision clears it to allow another send.
    /// </summary>
    private bool _supportLogDecisionInFlight;
    private TicketSupportLogContentRequestMessage? _pendingSupportLogContentRequest;
    /// <summary>
    /// Text waiting for the caller to place on the clipboard. It comes either from a ticket
    /// transcript or from support-log content the server returned.
    /// </summary>
    private string? _pendingClipboardText;
    private bool _includeAllLogs;
    private bool _submitInFlight;
    /// <summary>
    /// Snapshot of _includeAllLogs taken at submit time. On success, the log archive upload uses
    /// this value rather than the live checkbox.
    /// </summary>
    private bool _submittedWithAllLogs;

    public void PumpLogs(Func<byte[], bool> send)
    {
        // Lets the transfer push its next chunk through the caller's send delegate. The status and
        // busy flag are then compared with the last values seen, so a steady transfer does not
        // force a full cache redraw every frame.
        _logTransfer.Pump(send);
        string status = _logTransfer.Status;
        bool busy = _logTransfer.Busy;
        if (_lastTransferStatus == status && _lastTransferBusy == busy)
            return;
        _lastTransferStatus = status;
        _lastTransferBusy = busy;
        Invalidate();
    }

    public void Apply(TicketLogArchiveResultMessage message) => _logTransfer.Apply(message);

    /// <summary>
    /// Re-queues a submit the caller could not deliver. _submitInFlight is left as it is, so the
    /// submit button stays disabled until a result arrives.
    /// </summary>
    public void RetrySubmit(TicketSubmitMessage message) => _pendingSubmit = message;

    public TicketsWindow(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput)
        : base(Width, Height, 34, Width, Height, Width, Height)
    {
        _renderer = renderer;
        _language = language;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle, _editorStyle) = CreateStyles(renderer, language);
        // The text boxes start at the origin and are positioned by ArrangeInputs on each Draw.
        // DrawNewTicket's counters print the same 100 and 800 that are passed here, so the two
        // must be changed together.
        _titleInput = new UiTextBox(0, 0, _titleEditor, _bodyStyle, false, textInput, 100, Invalidate);
        _descriptionInput = new UiTextBox(0, 0, _descriptionEditor, _editorStyle, false, textInput, 800, Invalidate);
        _replyInput = new UiTextBox(0, 0, _replyEditor, _editorStyle, false, textInput, 500, Invalidate);
    }

    public bool HasTextInputFocus => _titleInput.IsFocused || _descriptionInput.IsFocused || _replyInput.IsFocused;

    public void DefocusText()
    {
        _titleInput.SetFocused(false);
        _descriptionInput.SetFocused(false);
        _replyInput.SetFocused(false);
        Invalidate();
    }

    public void FocusNextText()
    {
        // In the new-ticket form, focus alternates between title and description: from the
        // description, or from nothing, it goes to the title. In the detail view it moves to the
        // reply box, but only while a ticket is selected.
        if (_view == TicketsView.New)
        {
            if (_titleInput.IsFocused) _descriptionInput.SetFocused(true);
            else _titleInput.SetFocused(true);
            Invalidate();
            return;
        }
        if (_view == TicketsView.Detail && _selectedTicketId != 0)
        {
            _replyInput.SetFocused(true);
            Invalidate();
        }
    }

    public void CompleteTextInput()
    {
        // The description is multi-line, so Enter inserts a newline there. In the title, Enter
        // moves on to the description. Anywhere else, including the reply box, Enter only drops
        // focus and never sends the reply.
        if (_descriptionInput.IsFocused)
        {
            _descriptionInput.Input("\n");
            return;
        }
        if (_titleInput.IsFocused)
        {
            _descriptionInput.SetFocused(true);
            Invalidate();
            return;
        }

        DefocusText();
    }

    public void SetAdmin(bool isAdmin)
    {
        if (_isAdmin == isAdmin)
            return;
        _isAdmin = isAdmin;
        // Re-sorting is needed because admins and players rank tickets by different priority rules
        // in SortTickets.
        SortTickets();
        Invalidate();
    }

    public void Apply(TicketListMessage message)
    {
        // Replaces the whole list. A selected ticket that is no longer listed is deselected, and
        // the scroll offset is pulled back into range for the new count. Hover is cleared because
        // the old hit areas no longer match. Receiving a list also opens the window.
        _tickets.Clear();
        _tickets.AddRange(message.Tickets);
        SortTickets();
        if (_selectedTicketId != 0 && _tickets.All(ticket => ticket.TicketId != _selectedTicketId))
            ClearSelection();
        _listScrollOffset = Math.Clamp(_listScrollOffset, 0, Math.Max(0, _tickets.Count - VisibleRows));
        _hovered = null;
        OpenWindow();
        Invalidate();
    }

    public void Apply(TicketDetailMessage message)
    {
        // Details for any ticket other than the current selection are dropped. This covers late
        // replies to a request made before the player clicked a different row.
        if (message.Summary.TicketId != _selectedTicketId)
            return;
        _detail = message;
        // While a consent decision for this ticket is pending, the "uploading" text stays until
        // the server reports the log state has left Requested. At that point the decision counts
        // as done and its status is cleared.
        if (_pendingSupportLogDecision is { } sent && sent.TicketId == message.Summary.TicketId)
        {
            if (message.SupportLogState != TicketSupportLogState.Requested)
            {
                _pendingSupportLogDecision = null;
                _supportLogDecisionInFlight = false;
                _supportLogStatus = null;
            }
        }
        else if (_supportLogStatus != _language.TicketsSupportLogsResponseFailed
            || message.SupportLogState != TicketSupportLogState.Requested)
        {
            _supportLogStatus = null;
        }
        // Only the bare list view switches to the detail view. An open new-ticket form is not
        // replaced by a late detail reply.
        if (_view == TicketsView.List)
            _view = TicketsView.Detail;
        Invalidate();
    }

    public void Apply(TicketSubmitResultMessage message)
    {
        _submitInFlight = false;
        switch (message.Result)
        {
            case TicketSubmitResult.Success:
                // The log archive is uploaded against the ticket id the server just assigned,
                // which is why the upload waits for this result instead of starting at submit
                // time.
                if (_submittedWithAllLogs)
                    _logTransfer.Upload(message.TicketId);
                _includeAllLogs = false;
                _submittedWithAllLogs = false;
                _status = _language.TicketsSubmitted;
                _titleEditor.SetText(string.Empty);
                _descriptionEditor.SetText(string.Empty);
                _newCategory = TicketCategory.GeneralIssue;
                // Jumps to the new ticket only if the form is still showing. If the player picked
                // a list row while waiting, the form is cleared but the view is left alone.
                if (_view == TicketsView.New)
                {
                    _view = TicketsView.Detail;
                    _selectedTicketId = message.TicketId;
                    _detail = null;
                    _threadScrollOffset = 0;
                    _replyEditor.SetText(string.Empty);
                    _pendingDetail = new TicketDetailRequestMessage(message.TicketId);
                }
                break;
            case TicketSubmitResult.TooManyActiveTickets:
                _status = _language.TicketsLimitReached;
                break;
            // Every result other than success and the active-ticket limit is shown as the
            // content-required message. The form text is kept so it can be edited and resent.
            default:
                _status = _language.TicketsContentRequired;
                break;
        }
        Invalidate();
    }

    public void Apply(TicketUpdatedMessage message)
    {
        // Inserts or replaces the ticket, then re-sorts, since both status and update time affect
        // order. The open detail is refetched only when this exact ticket is being viewed.
        int index = _tickets.FindIndex(ticket => ticket.TicketId == message.Ticket.TicketId);
        if (index >= 0)
            _tickets[index] = message.Ticket;
        else
            _tickets.Add(message.Ticket);
        SortTickets();
        if (IsOpen && _selectedTicketId == message.Ticket.TicketId && _view == TicketsView.Detail)
            _pendingDetail = new TicketDetailRequestMessage(message.Ticket.TicketId);
        Invalidate();
    }

    public void Apply(TicketRemovedMessage message)
    {
        _tickets.RemoveAll(ticket => ticket.TicketId == message.TicketId);
        if (_selectedTicketId == message.TicketId)
            ClearSelection();
        // Removal can shrink the list below the current offset, so the offset is clamped again.
        // Example: with 8 tickets at offset 1, removing one leaves a maximum offset of 0.
        _listScrollOffset = Math.Clamp(_listScrollOffset, 0, Math.Max(0, _tickets.Count - VisibleRows));
        Invalidate();
    }

    public void Apply(TicketSupportLogContentMessage message)
    {
        // Content for a ticket that is no longer selected is discarded, and nothing is copied.
        if (message.TicketId != _selectedTicketId)
            return;
        _pendingClipboardText = message.Content;
        _supportLogStatus = _language.TicketsSupportLogsCopied;
        Invalidate();
    }

    public void Apply(TicketSupportLogDecisionResultMessage message)
    {
        // Results are matched to the pending decision by ticket id only. A result for any other
        // ticket, or one arriving with nothing pending, is ignored.
        if (_pendingSupportLogDecision is not { } sent || sent.TicketId != message.TicketId)
            return;
        _pendingSupportLogDecision = null;
        _supportLogDecisionInFlight = false;
        if (_selectedTicketId == message.TicketId)
        {
            // Only a rejected response keeps a message; other results clear it and the refetched
            // detail supplies the state text.
            _supportLogStatus = message.Result == TicketSupportLogDecisionResult.Rejected
                ? _language.TicketsSupportLogsResponseFailed
                : null;
            // The detail is refetched so the panel shows the server's new support-log state.
            _pendingDetail = new TicketDetailRequestMessage(message.TicketId);
        }
        Invalidate();
    }

    public TicketDetailRequestMessage? TakeDetailRequest()
    {
        TicketDetailRequestMessage? request = _pendingDetail;
        _pendingDetail = null;
        return request;
    }

    public TicketSubmitMessage? TakeSubmitRequest()
    {
        TicketSubmitMessage? request = _pendingSubmit;
        _pendingSubmit = null;
        return request;
    }

    public TicketReplyMessage? TakeReplyRequest()
    {
        TicketReplyMessage? request = _pendingReply;
        _pendingReply = null;
        return request;
    }

    public TicketStatusChangeMessage? TakeStatusChangeRequest()
    {
        TicketStatusChangeMessage? request = _pendingStatusChange;
        _pendingStatusChange = null;
        return request;
    }

    public TicketDeleteMessage? TakeDeleteRequest()
    {
        TicketDeleteMessage? request = _pendingDelete;
        _pendingDelete = null;
        return request;
    }

    public TicketSupportLogRequestMessage? TakeSupportLogRequest()
    {
        TicketSupportLogRequestMessage? request = _pendingSupportLogRequest;
        _pendingSupportLogRequest = null;
        return request;
    }

    public TicketSupportLogDecisionMessage? TakeSupportLogDecision()
    {
        // Hands out the pending decision at most once per send. The field itself stays set, and
        // later calls return null until a retry clears the in-flight flag.
        if (_supportLogDecisionInFlight || _pendingSupportLogDecision is not { } decision)
            return null;
        _supportLogDecisionInFlight = true;
        return decision;
    }

    public void RetrySupportLogDecision(TicketSupportLogDecisionMessage message)
    {
        // A retry only counts when it is for the decision still pending. If the player has since
        // clicked again and replaced it, the newer decision is left waiting to be taken.
        if (_pendingSupportLogDecision is { } pending && pending == message)
            _supportLogDecisionInFlight = false;
    }

    public TicketSupportLogContentRequestMessage? TakeSupportLogContentRequest()
    {
        TicketSupportLogContentRequestMessage? request = _pendingSupportLogContentRequest;
        _pendingSupportLogContentRequest = null;
        return request;
    }

    public string? TakeClipboardText()
    {
        string? text = _pendingClipboardText;
        _pendingClipboardText = null;
        return text;
    }

    public bool Scroll(PointF point, int delta)
    {
        // Returns true for any wheel event inside the window, even when nothing moves, so the
        // wheel is consumed and does not reach whatever lies behind the window.
        if (!Contains(point))
            return false;
        RectangleF content = GetWindowContentBounds(Inset);
        RectangleF list = new(content.Left, content.Top, ListWidth, content.Height);
        if (list.Contains(point))
        {
            // A negative delta (wheel toward the player) scrolls down by one whole row, and a
            // positive delta scrolls up. Hover is reset because the rows under the pointer have
            // changed.
            int next = Math.Clamp(_listScrollOffset + (delta < 0 ? 1 : -1), 0, Math.Max(0, _tickets.Count - VisibleRows));
            if (next != _listScrollOffset)
            {
                _listScrollOffset = next;
                _hovered = null;
                Invalidate();
            }
            return true;
        }
        if (_view == TicketsView.Detail && _detail is { } detail)
        {
            // The description counts as one extra thread entry. The offset may go up to the last
            // entry, so the final reply can be scrolled to the top of the thread box.
            int rows = detail.Replies.Count + 1;
            int next = Math.Clamp(_threadScrollOffset + (delta < 0 ? 1 : -1), 0, Math.Max(0, rows - 1));
            if (next != _threadScrollOffset)
            {
                _threadScrollOffset = next;
                Invalidate();
            }
        }
        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, and the text boxes are
        // handed the new ones straight away. That way no style in use is left disposed. The status
        // is dropped because its text belongs to the previous language.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle, _editorStyle) = styles;
        _titleInput.SetTextStyle(_bodyStyle);
        _descriptionInput.SetTextStyle(_editorStyle);
        _replyInput.SetTextStyle(_editorStyle);
        _language = language;
        _status = null;
        Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        // The window and inputs are arranged before either cache draws, because DrawContents reads
        // the text boxes' bounds to place the thread and the form labels.
        ArrangeWindow(viewport);
        ArrangeInputs();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // While a text box has focus, its layer is redrawn every frame, so typing and the caret
        // stay current without redrawing the background cache.
        if (HasTextInputFocus)
            _foregroundCache.Invalidate();
        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor, renderer => DrawInputs(renderer, palette));
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Text boxes of the current view are checked before hit areas. Boxes belonging to other
        // views are ignored even though all three are always arranged.
        if (_view == TicketsView.New)
        {
            if (_titleInput.Contains(point))
            {
                _titleInput.PointerDown(_renderer, point, ExtendPointerSelection);
                Invalidate();
                return;
            }
            if (_descriptionInput.Contains(point))
            {
                _descriptionInput.PointerDown(_renderer, point, ExtendPointerSelection);
                Invalidate();
                return;
            }
        }
        else if (_view == TicketsView.Detail && _replyInput.Contains(point))
        {
            _replyInput.PointerDown(_renderer, point, ExtendPointerSelection);
            Invalidate();
            return;
        }

        HitArea? hit = FindHitArea(point);
        // A click on no hit area goes to the base window handling, and the text focus and status
        // are left untouched.
        if (hit is not { } area)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        DefocusText();
        _status = null;
        switch (area.Action)
        {
            case TicketAction.SelectRow:
                SelectTicket(area.Value);
                break;
            case TicketAction.NewTicket:
                _view = TicketsView.New;
                _confirmingDelete = false;
                _titleInput.SetFocused(true);
                break;
            case TicketAction.SelectCategory:
                // AddHitArea stored the category as its byte value, so it is cast back through
                // byte here.
                _newCategory = (TicketCategory)(byte)area.Value;
                break;
            case TicketAction.Submit:
                SubmitNewTicket();
                break;
            case TicketAction.ToggleAllLogs:
                _includeAllLogs = !_includeAllLogs;
                break;
            case TicketAction.UploadAllLogs:
                _logTransfer.Upload(area.Value);
                break;
            case TicketAction.DownloadAllLogs:
                // Opens a modal save dialog, then starts downloading the archive named by the
                // loaded detail's hash. If the dialog is cancelled, nothing is queued.
                using (SaveFileDialog dialog = new()
                {
                    Filter = "ZIP archives (*.zip)|*.zip",
                    FileName = $"Ticket-{area.Value}-ClientLogs.zip",
                    DefaultExt = "zip",
                    AddExtension = true
                })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        _logTransfer.Download(area.Value,
                            _detail!.Value.SupportLogArchiveHash, dialog.FileName);
                }
                break;
            case TicketAction.CancelNew:
                _includeAllLogs = false;
                _titleEditor.SetText(string.Empty);
                _descriptionEditor.SetText(string.Empty);
                // Closing the form returns to the selected ticket if there is one, otherwise to
                // the bare list. The chosen category is kept.
                _view = _selectedTicketId == 0 ? TicketsView.List : TicketsView.Detail;
                break;
            case TicketAction.SendReply:
                SubmitReply();
                break;
            case TicketAction.MarkInProgress:
                _pendingStatusChange = new TicketStatusChangeMessage(area.Value, TicketStatus.InProgress);
                break;
            case TicketAction.MarkResolved:
                _pendingStatusChange = new TicketStatusChangeMessage(area.Value, TicketStatus.Resolved);
                break;
            case TicketAction.MarkClosed:
                _pendingStatusChange = new TicketStatusChangeMessage(area.Value, TicketStatus.Closed);
                break;
            case TicketAction.Reopen:
                _pendingStatusChange = new TicketStatusChangeMessage(area.Value, TicketStatus.Open);
                break;
            case TicketAction.Delete:
                // Delete needs two clicks. The first only changes the button text to the confirm
                // label; the second queues the delete and disarms the confirmation.
                if (_confirmingDelete)
                {
                    _pendingDelete = new TicketDeleteMessage(area.Value);
                    _confirmingDelete = false;
                }
                else
                {
                    _confirmingDelete = true;
                }
                break;
            case TicketAction.CopyTicket:
                CopyTicket();
                break;
            case TicketAction.RequestSupportLogs:
                _pendingSupportLogRequest = new TicketSupportLogRequestMessage(area.Value);
                break;
            case TicketAction.UploadSupportLogs:
                // The log bundle is built at the moment of the click and carried inside the
                // decision. Resetting the in-flight flag lets the next TakeSupportLogDecision send
                // this new decision.
                _pendingSupportLogDecision = new TicketSupportLogDecisionMessage(
                    area.Value,
                    TicketSupportLogDecision.Upload,
                    SupportLogBundle.Create());
                _supportLogDecisionInFlight = false;
                _supportLogStatus = _language.TicketsSupportLogsUploading;
                break;
            case TicketAction.DeclineSupportLogs:
                // A decline carries an empty bundle.
                _pendingSupportLogDecision = new TicketSupportLogDecisionMessage(
                    area.Value,
                    TicketSupportLogDecision.Decline,
                    string.Empty);
                _supportLogDecisionInFlight = false;
                break;
            case TicketAction.CopySupportLogs:
                _pendingSupportLogContentRequest = new TicketSupportLogContentRequestMessage(area.Value);
                _supportLogStatus = _language.TicketsSupportLogsLoading;
                break;
            default:
                // Every TicketAction value has a case above, so reaching this means a hit area was
                // registered with an action this switch does not cover.
                throw new ArgumentOutOfRangeException();
        }
        UiButtonFeedback.Play();
        Invalidate();
    }

    protected override void OnPointerMove(PointF point)
    {
        HitArea? hit = FindHitArea(point);
        // HitArea is a record struct, so this comparison is by value. Hover therefore survives a
        // redraw that re-adds the same area, and only a real change triggers Invalidate.
        if (hit == _hovered)
            return;
        _hovered = hit;
        Invalidate();
    }

    protected override void OnCancelInteraction() => _hovered = null;

    protected override void InvalidateChrome() => Invalidate();

    public void Dispose()
    {
        // The log transfer is disposed first, so no transfer work continues once the text boxes,
        // styles and caches below are gone.
        _logTransfer.Dispose();
        CancelInteraction();
        _replyInput.Dispose();
        _descriptionInput.Dispose();
        _titleInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    private void SelectTicket(long ticketId)
    {
        // Clicking the row that is already selected only switches to the detail view. A new detail
        // is requested, and the per-ticket state reset, only when the selection actually changes.
        if (_selectedTicketId != ticketId)
        {
            _selectedTicketId = ticketId;
            _detail = null;
            _threadScrollOffset = 0;
            _confirmingDelete = false;
            _supportLogStatus = null;
            _replyEditor.SetText(string.Empty);
            _pendingDetail = new TicketDetailRequestMessage(ticketId);
        }
        _view = TicketsView.Detail;
    }

    private void ClearSelection()
    {
        _selectedTicketId = 0;
        _detail = null;
        _threadScrollOffset = 0;
        _confirmingDelete = false;
        _supportLogStatus = null;
        // An open new-ticket form stays open when its underlying selection disappears. Only the
        // detail view falls back to the list.
        if (_view == TicketsView.Detail)
            _view = TicketsView.List;
    }

    private void SubmitNewTicket()
    {
        // Blocked while a submit is awaiting its result or a log transfer is running, since a
        // successful submit may need to start a new upload. Title and description are trimmed, and
        // a blank result of either shows the content-required message instead.
        if (_submitInFlight || _logTransfer.Busy)
            return;
        string title = _titleEditor.Text.Trim();
        string description = _descriptionEditor.Text.Trim();
        if (title.Length == 0 || description.Length == 0)
        {
            _status = _language.TicketsContentRequired;
            return;
        }
        _submittedWithAllLogs = _includeAllLogs;
        _submitInFlight = true;
        _pendingSubmit = new TicketSubmitMessage(_newCategory, title, description, _includeAllLogs);
    }

    private void SubmitReply()
    {
        string message = _replyEditor.Text.Trim();
        // An empty reply, or one with no selected ticket, is silently ignored. Otherwise the
        // editor is cleared as soon as the reply is queued, not when the server confirms it.
        if (message.Length == 0 || _selectedTicketId == 0)
            return;
        _pendingReply = new TicketReplyMessage(_selectedTicketId, message);
        _replyEditor.SetText(string.Empty);
        _replyInput.SetFocused(false);
    }

    private void CopyTicket()
    {
        // Only reachable from the Copy button, which DrawDetail draws only after a matching detail
        // has loaded.
        TicketDetailMessage detail = _detail
            ?? throw new InvalidOperationException("A loaded ticket detail is required to copy it.");
        _pendingClipboardText = BuildTicketTranscript(detail);
    }

    /// <summary>
    /// Builds a Markdown transcript: a heading with the id and title, a bullet list of metadata,
    /// the initial message, then each reply under a bold author-and-time line. Game master replies
    /// get the localized tag in front of the name. All times are local.
    /// </summary>
    private string BuildTicketTranscript(TicketDetailMessage detail)
    {
        TicketSummary summary = detail.Summary;
        StringBuilder builder = new();
        builder.AppendLine($"# Ticket #{summary.TicketId}: {summary.Title}");
        builder.AppendLine();
        builder.AppendLine($"- Character: {summary.CharacterName}");
        builder.AppendLine($"- Category: {_language.TicketCategoryName(summary.Category)}");
        builder.AppendLine($"- Status: {_language.TicketStatusName(summary.Status)}");
        builder.AppendLine($"- Created: {FormatTime(summary.CreatedUtc)}");
        builder.AppendLine($"- Updated: {FormatTime(summary.UpdatedUtc)}");
        builder.AppendLine();
        builder.AppendLine("## Initial message");
        builder.AppendLine();
        builder.AppendLine($"**{summary.CharacterName} · {FormatTime(summary.CreatedUtc)}**");
        builder.AppendLine();
        builder.AppendLine(detail.Description);
        builder.AppendLine();
        builder.AppendLine("## Replies");
        // With no replies the text ends with "None." and no trailing newline. The other path trims
        // the trailing newline, so both forms end the same way.
        if (detail.Replies.Count == 0)
        {
            builder.AppendLine();
            builder.Append("None.");
            return builder.ToString();
        }
        foreach (TicketReplyEntry entry in detail.Replies)
        {
            string author = entry.IsGameMaster
                ? $"[{_language.TicketsGameMasterTag}] {entry.ResponderName}"
                : entry.ResponderName;
            builder.AppendLine();
            builder.AppendLine($"**{author} · {FormatTime(entry.CreatedUtc)}**");
            builder.AppendLine();
            builder.AppendLine(entry.Message);
        }
        return builder.ToString().TrimEnd();
    }

    private void SortTickets() => _tickets.Sort((left, right) =>
    {
        // Admins rank tickets that need attention first, and players rank their active tickets
        // first. Within each group, the newest update comes first. Since true compares above
        // false, reversing the comparison puts priority tickets on top. List.Sort is not stable,
        // so tickets tied on both keys may swap places between sorts.
        bool leftPriority = _isAdmin ? TicketRules.NeedsAttention(left.Status) : TicketRules.IsActive(left.Status);
        bool rightPriority = _isAdmin ? TicketRules.NeedsAttention(right.Status) : TicketRules.IsActive(right.Status);
        if (leftPriority != rightPriority)
            return rightPriority.CompareTo(leftPriority);
        return right.UpdatedUtc.CompareTo(left.UpdatedUtc);
    });

    private void ArrangeInputs()
    {
        RectangleF content = GetWindowContentBounds(Inset);
        // Repeats the panel geometry from DrawContents. Both must change together or the text
        // boxes will drift away from their labels and buttons.
        RectangleF panel = new(content.Left + ListWidth + PanelGap, content.Top, content.Width - ListWidth - PanelGap, content.Height);
        float inputWidth = panel.Width - 20;
        // The reply box starts 96 above the panel bottom and is 52 tall. That leaves 44 below it
        // for the Send reply button, which is 30 high and sits 10 above the bottom.
        float replyTop = panel.Bottom - 96;
        _replyInput.Arrange(new RectangleF(panel.Left + PanelInset, replyTop, inputWidth, 52), _language.FlowDirection);
        // The title box goes below the last chip row plus 28 for its label. Example: with two chip
        // rows it lands at panel top + 54 + 30 + 24 + 28 = top + 136.
        float categoryBottom = panel.Top + 54 + ((CountCategoryRows(inputWidth) - 1) * CategoryRowPitch) + CategoryChipHeight + 28;
        _titleInput.Arrange(new RectangleF(panel.Left + PanelInset, categoryBottom, inputWidth, ButtonHeight), _language.FlowDirection);
        float descriptionTop = categoryBottom + 60;
        // The description starts 60 below the title box: 30 for the box and 30 for its label. It
        // ends 150 above the panel bottom, just above the status line DrawStatus puts 144 above
        // the bottom in the form.
        _descriptionInput.Arrange(new RectangleF(panel.Left + PanelInset, descriptionTop, inputWidth, panel.Bottom - 150 - descriptionTop), _language.FlowDirection);
    }

    private int CountCategoryRows(float innerWidth)
    {
        // Mirrors the wrapping in DrawNewTicket. With the 8-pixel gap and a break only when the
        // cursor is past the row start, a chip wider than the row still occupies a row of its own
        // instead of producing an empty row.
        int rows = 1;
        float cursor = 0;
        foreach (TicketCategory category in Enum.GetValues<TicketCategory>())
        {
            float width = GetCategoryChipWidth(_language.TicketCategoryName(category));
            if (cursor > 0 && cursor + width > innerWidth)
            {
                rows++;
                cursor = 0;
            }
            cursor += width + 8;
        }
        return rows;
    }

    /// <summary>
    /// Estimated width of 8 pixels per character plus 22 of padding, with a minimum of 64. Example:
    /// a 3-letter name gives 46 and is raised to 64, while 10 letters give 102.
    /// </summary>
    private static float GetCategoryChipWidth(string text) => Math.Max(64, text.Length * 8 + 22);

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Hit areas are cleared and re-added as each element is drawn, so the clickable set always
        // matches the picture in the background cache.
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.MenuTickets, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        RectangleF content = GetWindowContentBounds(Inset);
        RectangleF list = new(content.Left, content.Top, ListWidth, content.Height);
        RectangleF panel = new(content.Left + ListWidth + PanelGap, content.Top, content.Width - ListWidth - PanelGap, content.Height);
        DrawPanel(renderer, list, palette);
        DrawPanel(renderer, panel, palette);
        DrawList(renderer, palette, list);
        switch (_view)
        {
            case TicketsView.Detail:
                DrawDetail(renderer, palette, panel);
                break;
            case TicketsView.New:
                DrawNewTicket(renderer, palette, panel);
                break;
            default:
                // The bare list view has no panel content, so the panel just shows a prompt to
                // pick a ticket.
                renderer.Text(_language.TicketsSelectPrompt, new RectangleF(panel.Left + PanelInset, panel.Top + HeaderHeight + 22, panel.Width - 20, RowHeight + 12), _bodyStyle, palette.MutedText);
                break;
        }
        DrawStatus(renderer, palette, panel);
    }

    private void DrawInputs(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_view == TicketsView.New)
        {
            _titleInput.Draw(renderer, palette);
            _descriptionInput.Draw(renderer, palette);
            if (_titleInput.TryGetCaret(out RectangleF titleCaret))
                renderer.Fill(titleCaret, palette.Text);
            if (_descriptionInput.TryGetCaret(out RectangleF descriptionCaret))
                renderer.Fill(descriptionCaret, palette.Text);
            return;
        }
        // The reply box is drawn only in the detail view with a ticket selected, matching the
        // focus rules in FocusNextText.
        if (_view != TicketsView.Detail || _selectedTicketId == 0)
            return;
        _replyInput.Draw(renderer, palette);
        if (_replyInput.TryGetCaret(out RectangleF caret))
            renderer.Fill(caret, palette.Text);
    }

    private void DrawList(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        float width = panel.Width - 20;
        renderer.Text(_isAdmin ? _language.TicketsAllTickets : _language.TicketsYourTickets, new RectangleF(panel.Left + PanelInset, panel.Top + 6, width, 22), _sectionStyle, palette.ButtonBorder);
        RectangleF newTicketBounds = new(panel.Left + PanelInset, panel.Bottom - PanelInset - ButtonHeight, width, ButtonHeight);
        // The new-ticket button is disabled while a submit awaits its result, which also stops the
        // form from being reopened and its fields reset mid-submit.
        DrawButton(renderer, palette, newTicketBounds, _language.TicketsNew, TicketAction.NewTicket, 0, !_submitInFlight);
        if (_tickets.Count == 0)
        {
            renderer.Text(_language.TicketsNone, new RectangleF(panel.Left + PanelInset, panel.Top + HeaderHeight + 8, width, RowHeight), _bodyStyle, palette.MutedText);
            return;
        }
        int row = 0;
        foreach (TicketSummary ticket in _tickets.Skip(_listScrollOffset).Take(VisibleRows))
        {
            // Rows are 52 apart: 48 high plus a 4 gap. A row that would reach into the new-ticket
            // button stops the loop, so fewer than VisibleRows may show on a short window.
            RectangleF bounds = new(panel.Left + PanelInset, panel.Top + HeaderHeight + row++ * 52, width, RowHeight);
            if (bounds.Bottom > newTicketBounds.Top - RowGap)
                break;
            HitArea area = AddHitArea(bounds, TicketAction.SelectRow, ticket.TicketId);
            bool selected = _selectedTicketId == ticket.TicketId;
            bool hovered = _hovered == area;
            renderer.FillRounded(bounds, 5, selected ? SelectedRow : hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(bounds, 5, selected ? palette.ButtonBorder : palette.FieldBorder, selected ? 2 : 1);
            renderer.Text($"#{ticket.TicketId} · {ticket.Title}", new RectangleF(bounds.Left + 8, bounds.Top + 4, bounds.Width - 16, 22), _bodyStyle, palette.Text);
            renderer.Text($"{_language.TicketStatusName(ticket.Status)} · {FormatTime(ticket.UpdatedUtc)}",
                new RectangleF(bounds.Left + 8, bounds.Top + 26, bounds.Width - 16, 18), _smallStyle, GetStatusColour(ticket.Status));
        }
    }

    /// <summary>
    /// The selected ticket: header, status actions, support logs, then the thread down to the reply
    /// box that ArrangeInputs places 96 above the panel bottom, and the send button beneath it.
    /// Staff move a ticket between statuses; anyone may reopen a finished ticket they can see.
    /// </summary>
    private void DrawDetail(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        float width = panel.Width - 20;
        float left = panel.Left + PanelInset;
        // Shows a placeholder until the detail for the current selection has arrived. This also
        // covers a stale detail left from a previous ticket.
        if (_detail is not { } detail || detail.Summary.TicketId != _selectedTicketId)
        {
            renderer.Text("…", new RectangleF(left, panel.Top + HeaderHeight + 22, width, RowHeight), _bodyStyle, palette.MutedText);
            return;
        }
        TicketSummary summary = detail.Summary;
        renderer.Text($"#{summary.TicketId} · {summary.Title}", new RectangleF(left, panel.Top + 6, width, 22), _sectionStyle, palette.Text);
        renderer.Text($"{_language.TicketCategoryName(summary.Category)} · {_language.TicketStatusName(summary.Status)} · {summary.CharacterName} · {FormatTime(summary.CreatedUtc)}",
            new RectangleF(left, panel.Top + 30, width, 18), _smallStyle, GetStatusColour(summary.Status));

        bool active = TicketRules.IsActive(summary.Status);
        // All status buttons are disabled while a status change is still queued and not yet taken,
        // so one click cannot be stacked on top of another.
        bool canChange = _pendingStatusChange is null;
        float top = panel.Top + 54;
        // Action buttons flow left to right. Each call returns the x where the next button starts,
        // so hidden buttons leave no gap.
        float x = DrawActionButton(renderer, palette, left, top, "Copy", TicketAction.CopyTicket, summary.TicketId, true);
        if (_isAdmin && active && summary.Status != TicketStatus.InProgress)
            x = DrawActionButton(renderer, palette, x, top, "In progress", TicketAction.MarkInProgress, summary.TicketId, canChange);
        if (_isAdmin && active)
            x = DrawActionButton(renderer, palette, x, top, "Resolve", TicketAction.MarkResolved, summary.TicketId, canChange);
        if (_isAdmin && summary.Status != TicketStatus.Closed)
            x = DrawActionButton(renderer, palette, x, top, "Close", TicketAction.MarkClosed, summary.TicketId, canChange);
        if (!active)
            x = DrawActionButton(renderer, palette, x, top, "Reopen", TicketAction.Reopen, summary.TicketId, canChange);
        if (_isAdmin || detail.ViewerOwnsTicket)
            DrawActionButton(renderer, palette, x, top, _confirmingDelete ? "Confirm delete" : "Delete", TicketAction.Delete, summary.TicketId, _pendingDelete is null);
        top = DrawSupportLogs(renderer, palette, panel, top + ButtonHeight + 8, detail);

        // The thread fills the space between the support-log section and the reply box. It is left
        // out entirely when less than 40 pixels remain.
        float threadBottom = _replyInput.Bounds.Top - 8;
        if (threadBottom - top >= 40)
            DrawThread(renderer, palette, new RectangleF(left, top, width, threadBottom - top), detail);
        // Replies are blocked on closed tickets and once the reply cap is reached. The button also
        // stays disabled while an earlier reply is queued.
        bool canReply = summary.Status != TicketStatus.Closed && detail.Replies.Count < TicketRules.MaximumRepliesPerTicket;
        DrawButton(renderer, palette, new RectangleF(left, panel.Bottom - PanelInset - ButtonHeight, width, ButtonHeight),
            "Send reply", TicketAction.SendReply, summary.TicketId,
            canReply && _pendingReply is null);
    }

    private float DrawSupportLogs(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        float top, TicketDetailMessage detail)
    {
        // Players see nothing here until staff have asked for logs. Admins always see the section.
        if (!_isAdmin && detail.SupportLogState == TicketSupportLogState.None)
            return top;
        float width = panel.Width - 20;
        string? transferStatus = _logTransfer.TicketId == detail.Summary.TicketId ? _logTransfer.Status : null;
        // The text shown is, in order of precedence: this ticket's transfer status, then a local
        // status message, then text for the server's log state. The owner and staff get different
        // wording while a request is open.
        string status = transferStatus ?? _supportLogStatus ?? detail.SupportLogState switch
        {
            TicketSupportLogState.None => _language.TicketsSupportLogsNone,
            TicketSupportLogState.Requested => detail.ViewerOwnsTicket
                ? _language.TicketsSupportLogsConsent
                : _language.TicketsSupportLogsAwaitingPlayer,
            TicketSupportLogState.Uploaded => _language.TicketsSupportLogsUploaded(
                detail.SupportLogRespondedUtc!.Value.ToLocalTime()),
            TicketSupportLogState.Declined => _language.TicketsSupportLogsDeclined,
            _ => throw new ArgumentOutOfRangeException()
        };
        // The taller 50-pixel line is used for transfer status and for the owner's consent text,
        // both of which may wrap. Every other message gets a single 20-pixel line.
        float height = transferStatus != null || (detail.SupportLogState == TicketSupportLogState.Requested && detail.ViewerOwnsTicket) ? 50 : 20;
        renderer.Text(status, new RectangleF(panel.Left + PanelInset, top, width, height),
            _smallStyle, palette.MutedText);
        top += height + 4;

        // Staff may request logs only on an active ticket that has no log state yet. The returned
        // top adds the button height plus a 6 gap.
        if (_isAdmin && detail.SupportLogState == TicketSupportLogState.None && TicketRules.IsActive(detail.Summary.Status))
        {
            DrawActionButton(renderer, palette, panel.Left + PanelInset, top,
                _language.TicketsRequestSupportLogs, TicketAction.RequestSupportLogs,
                detail.Summary.TicketId, _pendingSupportLogRequest is null);
            return top + 30 + 6;
        }
        if (_isAdmin && detail.SupportLogState == TicketSupportLogState.Uploaded)
        {
            // An empty archive hash means the uploaded logs exist only as text, so staff copy
            // them. Otherwise there is an archive to download to a file.
            DrawActionButton(renderer, palette, panel.Left + PanelInset, top,
                detail.SupportLogArchiveHash.Length == 0 ? _language.TicketsCopySupportLogs : _language.TicketsDownloadAllLogs,
                detail.SupportLogArchiveHash.Length == 0 ? TicketAction.CopySupportLogs : TicketAction.DownloadAllLogs,
                detail.Summary.TicketId, _pendingSupportLogContentRequest is null && !_logTransfer.Busy);
            return top + 30 + 6;
        }
        // The owner of a ticket with a pending request gets three choices: upload the full log
        // archive, send the log bundle as a consent decision, or decline. All three are disabled
        // while a decision is pending or a transfer is running.
        if (detail.ViewerOwnsTicket && detail.SupportLogState == TicketSupportLogState.Requested)
        {
            DrawButton(renderer, palette, new RectangleF(panel.Left + PanelInset, top, width, ButtonHeight),
                _language.TicketsUploadAllLogs, TicketAction.UploadAllLogs, detail.Summary.TicketId,
                !_logTransfer.Busy && _pendingSupportLogDecision is null);
            top += ButtonHeight + 6;
            float half = (width - 6) / 2;
            RectangleF upload = new(panel.Left + PanelInset, top, half, ButtonHeight);
            DrawButton(renderer, palette, upload, _language.TicketsUploadSupportLogs, TicketAction.UploadSupportLogs, detail.Summary.TicketId, _pendingSupportLogDecision is null && !_logTransfer.Busy);
            RectangleF decline = new(upload.Right + 6, top, half, ButtonHeight);
            DrawButton(renderer, palette, decline, _language.TicketsDeclineSupportLogs, TicketAction.DeclineSupportLogs, detail.Summary.TicketId, _pendingSupportLogDecision is null && !_logTransfer.Busy);
            return top + ButtonHeight + 6;
        }
        return top;
    }

    private void DrawThread(UiRasterizer renderer, InterfacePalette palette, RectangleF area, TicketDetailMessage detail)
    {
        renderer.FillRounded(area, 5, palette.Panel);
        renderer.OutlineRounded(area, 5, palette.FieldBorder);
        RectangleF text = new(area.Left + 8, area.Top + 6, area.Width - 16, area.Height - 12);
        // The clip keeps the last, partly visible entry from spilling over the reply box.
        renderer.PushClip(text);
        int total = detail.Replies.Count + 1;
        int index = _threadScrollOffset;
        float y = text.Top;
        // Draws whole entries from the scroll offset downward and stops when the cursor passes the
        // bottom. Nothing after the offset is measured ahead of time.
        while (index < total && y < text.Bottom)
        {
            (string header, string body, Color4 colour) = index == 0
                ? ($"{detail.Summary.CharacterName} · {FormatTime(detail.Summary.CreatedUtc)}", detail.Description, PlayerColour)
                : FormatReply(detail.Replies[index - 1], palette);
            index++;
            renderer.Text(header, new RectangleF(text.Left, y, text.Width, 16), _smallStyle, colour);
            y += 18;
            using UiTextLayout layout = renderer.CreateTextLayout(body, _editorStyle, new SizeF(text.Width, text.Height));
            float height = Math.Max(18, layout.Layout.Metrics.Height);
            renderer.Text(layout, new PointF(text.Left, y), palette.Text);
            y += height + ThreadRowGap;
        }
        renderer.PopClip();
    }

    private (string Header, string Body, Color4 Colour) FormatReply(TicketReplyEntry reply, InterfacePalette palette)
    {
        // Game master replies get the localized tag in front of the name and their own colour.
        // Everyone else shares the player colour that the description also uses.
        string author = reply.IsGameMaster ? $"[{_language.TicketsGameMasterTag}] {reply.ResponderName}" : reply.ResponderName;
        return ($"{author} · {FormatTime(reply.CreatedUtc)}", reply.Message, reply.IsGameMaster ? GameMasterColour : PlayerColour);
    }

    private void DrawNewTicket(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        float width = panel.Width - 20;
        renderer.Text(_language.TicketsNew, new RectangleF(panel.Left + PanelInset, panel.Top + 6, width, CategoryChipHeight), _sectionStyle, palette.Text);
        renderer.Text(_language.TicketsCategoryLabel, new RectangleF(panel.Left + PanelInset, panel.Top + 34, width, 18), _smallStyle, palette.MutedText);
        float categoryX = panel.Left + PanelInset;
        float categoryY = panel.Top + 54;
        foreach (TicketCategory category in Enum.GetValues<TicketCategory>())
        {
            string text = _language.TicketCategoryName(category);
            float chipWidth = GetCategoryChipWidth(text);
            // This wrap test is the same as the one in CountCategoryRows, measured from the
            // panel's inner edge, so the title box placed by ArrangeInputs lines up with the last
            // chip row.
            if (categoryX > panel.Left + PanelInset && categoryX + chipWidth > panel.Right - PanelInset)
            {
                categoryX = panel.Left + PanelInset;
                categoryY += CategoryRowPitch;
            }
            RectangleF bounds = new(categoryX, categoryY, chipWidth, CategoryChipHeight);
            // The category is stored as its byte value, and OnLeftPointerDown casts it back.
            HitArea area = AddHitArea(bounds, TicketAction.SelectCategory, (byte)category);
            bool selected = _newCategory == category;
            bool hovered = _hovered == area;
            renderer.FillRounded(bounds, 5, selected ? SelectedRow : hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(bounds, 5, selected ? palette.ButtonBorder : palette.FieldBorder, selected ? 2 : 1);
            renderer.Text(text, bounds, _buttonStyle, palette.Text);
            categoryX += chipWidth + 8;
        }
        renderer.Text($"{_language.TicketsTitleLabel} · {_titleEditor.Text.Length}/{100}", new RectangleF(panel.Left + PanelInset, _titleInput.Bounds.Top - 20, width, 18), _smallStyle, palette.MutedText);
        renderer.Text($"{_language.TicketsDescriptionLabel} · {_descriptionEditor.Text.Length}/{800}", new RectangleF(panel.Left + PanelInset, _descriptionInput.Bounds.Top - 20, width, 18), _smallStyle, palette.MutedText);

        float half = (width - 6) / 2;
        RectangleF submit = new(panel.Left + PanelInset, panel.Bottom - PanelInset - ButtonHeight, half, ButtonHeight);
        RectangleF cancel = new(submit.Right + 6, submit.Top, half, ButtonHeight);
        // The all-logs toggle sits 68 above the submit row. Its consent text takes the 32 pixels
        // below it, leaving a gap of 3 on either side.
        RectangleF allLogs = new(panel.Left + PanelInset, submit.Top - 68, width, ButtonHeight);
        DrawButton(renderer, palette, allLogs,
            $"{(_includeAllLogs ? "[x]" : "[ ]")} {_language.TicketsUploadAllLogs}",
            TicketAction.ToggleAllLogs, 0, !_submitInFlight && !_logTransfer.Busy);
        renderer.Text(_language.TicketsAllLogsConsent, new RectangleF(allLogs.Left, allLogs.Bottom + 3, width, 32), _smallStyle, palette.MutedText);
        // Submit is disabled while a submit is awaiting its result or a log transfer is running,
        // the same condition SubmitNewTicket checks. Cancel is disabled only during the submit.
        DrawButton(renderer, palette, submit, _language.TicketsSubmit, TicketAction.Submit, 0, !_submitInFlight && !_logTransfer.Busy);
        DrawButton(renderer, palette, cancel, _language.TicketsCancel, TicketAction.CancelNew, 0, !_submitInFlight);
    }

    private void DrawStatus(UiRasterizer renderer, InterfacePalette palette, RectangleF panel)
    {
        // The detail view is skipped because it shows support-log status in its own section.
        if (string.IsNullOrEmpty(_status) || _view == TicketsView.Detail)
            return;
        // In the form, the status takes the 20-pixel gap between the description box and the
        // all-logs toggle. In the list view it sits 24 above the button row.
        renderer.Text(_status, new RectangleF(panel.Left + PanelInset,
            _view == TicketsView.New ? panel.Bottom - 144 : panel.Bottom - PanelInset - ButtonHeight - CategoryChipHeight,
            panel.Width - 20, 20), _smallStyle, palette.MutedText);
    }

    private float DrawActionButton(UiRasterizer renderer, InterfacePalette palette, float left, float top, string text, TicketAction action, long ticketId, bool enabled)
    {
        // Width is estimated at 7 pixels per character plus 22, with a minimum of 92. Example: a
        // 14-character label gives 120. The returned value adds a 6 gap for the next button.
        float width = Math.Max(92, text.Length * 7 + 22);
        RectangleF bounds = new(left, top, width, ButtonHeight);
        DrawButton(renderer, palette, bounds, text, action, ticketId, enabled);
        return left + width + 6;
    }

    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, TicketAction action, long value, bool enabled)
    {
        // A disabled button registers no hit area, so it can be neither clicked nor hovered, and
        // no handler needs to check whether it is enabled.
        HitArea? area = enabled ? AddHitArea(bounds, action, value) : null;
        bool hovered = area is { } hit && _hovered == hit;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, false, hovered, false);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private HitArea AddHitArea(RectangleF bounds, TicketAction action, long value)
    {
        // Bounds are stored relative to the window's top-left corner. FindHitArea converts the
        // pointer the same way, so the test uses the window position at the moment of the click.
        HitArea area = new(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, value);
        _hitAreas.Add(area);
        return area;
    }

    private HitArea? FindHitArea(PointF point)
    {
        PointF local = new(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The areas are cast to nullable so that a miss returns null rather than a default
        // HitArea. A default would have empty bounds and the first action. Overlapping areas
        // resolve to whichever was drawn first.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    private static Color4 GetStatusColour(TicketStatus status) => status switch
    {
        TicketStatus.Open or TicketStatus.PlayerReplied => OpenColour,
        TicketStatus.GMReplied => GameMasterColour,
        TicketStatus.InProgress => InProgressColour,
        TicketStatus.Resolved => ResolvedColour,
        TicketStatus.Closed => ClosedColour,
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>
    /// Converts to local time and uses a 24-hour, year-first format. The list, the thread and the
    /// copied transcript all use this same form.
    /// </summary>
    private static string FormatTime(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8, palette.Field);
        renderer.OutlineRounded(bounds, 8, palette.FieldBorder);
    }

    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Body, UiTextStyle Small, UiTextStyle Button, UiTextStyle Editor) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The heading style is 14, the body and editor styles 13, and the small and button styles
        // 12, all in the language's locale and reading direction. The button style is centred, and
        // the editor style is aligned to the top so multi-line text starts at the box's upper
        // edge.
        UiTextStyle section = renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Leading, language.ReadingDirection);
        UiTextStyle body = renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection);
        UiTextStyle small = renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading, language.ReadingDirection);
        UiTextStyle button = renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection);
        UiTextStyle editor = renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Near);
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            section,
            body,
            small,
            button,
            editor);
    }

    private void DisposeStyles()
    {
        // Disposes the six styles in the reverse order of creation. SetLanguage calls this only
        // after the replacements exist.
        _editorStyle.Dispose();
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    private void Invalidate()
    {
        // Both caches are marked for redraw together, because the input layer depends on the
        // layout the contents layer was drawn with.
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Value is the ticket id for ticket actions, the category byte for chips, and 0 for buttons
    /// that need no value. Record equality is what makes the hover comparisons work.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, TicketAction Action, long Value);
    private enum TicketAction
    {
        SelectRow,
        NewTicket,
        SelectCategory,
        Submit,
        ToggleAllLogs,
        UploadAllLogs,
        DownloadAllLogs,
        CancelNew,
        SendReply,
        MarkInProgress,
        MarkResolved,
        MarkClosed,
        Reopen,
        Delete,
        CopyTicket,
        RequestSupportLogs,
        UploadSupportLogs,
        DeclineSupportLogs,
        CopySupportLogs
    }

    /// <summary>
    /// List shows only the prompt, Detail shows the selected ticket, and New shows the submission
    /// form. The ticket list on the left is drawn in all three.
    /// </summary>
    private enum TicketsView
    {
        List,
        Detail,
        New
    }
}
