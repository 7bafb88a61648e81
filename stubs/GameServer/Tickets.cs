// Stand-in for the PrivoRa game server: support tickets. Each account's tickets are kept in memory
// with their replies and the logs the player sends (the text bundle of a support-log decision, or
// the ZIP archive uploaded in chunks), answered with Shared's ticket messages and TicketRules. Game
// masters answer from a tool that is not part of this code; this console gives their part:
// "tickets" lists them, "reply <id> <text>" answers as a game master, "status <id> <status>" sets
// the status, "logs <id>" asks the player for the logs. The game-master account (--admin,
// GameMaster.cs) also gets the staff side of the client's tickets window.
using System.Security.Cryptography;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

/// <summary>One support ticket, as the player wrote it, with its thread and the logs received.</summary>
internal sealed class Ticket(long id, Account account, string characterName, TicketSubmitMessage request, DateTime createdUtc)
{
    public long Id { get; } = id;
    public Account Account { get; } = account;
    public string Description { get; } = request.Description.Trim();
    public TicketStatus Status { get; set; } = TicketStatus.Open;
    public DateTime UpdatedUtc { get; set; } = createdUtc;
    public List<TicketReplyEntry> Replies { get; } = [];
    public TicketSupportLogState LogState { get; set; }
    public DateTime? LogRequestedUtc { get; set; }
    public DateTime? LogRespondedUtc { get; set; }
    /// <summary>The text bundle of an accepted upload decision.</summary>
    public string LogContent { get; set; } = string.Empty;
    /// <summary>An archive upload is welcome: ticked at submission, or while logs are asked for.</summary>
    public bool ArchiveWelcome { get; set; } = request.UploadAllLogs;
    /// <summary>The archive chunks received so far, for the hash named by the first one.</summary>
    public MemoryStream? ArchiveUpload { get; set; }
    public string ArchiveHash { get; set; } = string.Empty;
    public byte[]? Archive { get; set; }

    public TicketSummary Summary { get; } = new(id, characterName, request.Title.Trim(), request.Category, TicketStatus.Open, createdUtc, createdUtc, 0);
    public TicketSummary Current => Summary with { Status = Status, UpdatedUtc = UpdatedUtc, ReplyCount = Replies.Count };
}

internal sealed partial class GameServer
{
    private const string GameMasterName = "Support";
    private readonly List<Ticket> _supportTickets = [];
    private long _nextTicketId;
    private long _nextReplyId;

    /// <summary>A player sees the account's own tickets; a game master sees every ticket.</summary>
    private Ticket? FindTicket(Session session, long ticketId) =>
        _supportTickets.FirstOrDefault(ticket => ticket.Id == ticketId && (ticket.Account == session.Account || IsAdmin(session)));

    private int ActiveTickets(Account account) => _supportTickets.Count(ticket => ticket.Account == account && TicketRules.IsActive(ticket.Status));

    private void SendTickets(Session session) =>
        session.Send(NetworkMessageId.TicketList, new TicketListMessage(_supportTickets
            .Where(ticket => ticket.Account == session.Account || IsAdmin(session))
            .OrderByDescending(ticket => ticket.UpdatedUtc)
            .Take(TicketRules.MaximumListEntries)
            .Select(ticket => ticket.Current).ToArray()).Write);

    private void SendTicket(Session session, long ticketId)
    {
        if (FindTicket(session, ticketId) is not { } ticket)
        {
            // Gone, or never this player's: the window drops it.
            session.Send(NetworkMessageId.TicketRemoved, new TicketRemovedMessage(ticketId).Write);
            return;
        }
        session.Send(NetworkMessageId.TicketDetail, new TicketDetailMessage(ticket.Current, ticket.Description, ticket.Account == session.Account,
            ticket.LogState, ticket.LogRequestedUtc, ticket.LogRespondedUtc, ticket.Replies, ticket.ArchiveHash).Write);
    }

    private void SubmitTicket(Session session, TicketSubmitMessage request)
    {
        string title = request.Title.Trim(), description = request.Description.Trim();
        var result = title.Length is 0 or > TicketRules.MaximumTitleLength || description.Length is 0 or > TicketRules.MaximumDescriptionLength
            ? TicketSubmitResult.InvalidContent
            : ActiveTickets(session.Account!) >= settings.MaxActiveTicketsPerAccount ? TicketSubmitResult.TooManyActiveTickets
            : TicketSubmitResult.Success;
        var ticket = result == TicketSubmitResult.Success
            ? new Ticket(++_nextTicketId, session.Account!, session.Character!.Name, request, DateTime.UtcNow)
            : null;
        session.Log($"ticket submit \"{title}\" ({request.Category}{(request.UploadAllLogs ? ", all logs" : "")}): {result}{(ticket is null ? "" : $" #{ticket.Id}")}");
        session.Send(NetworkMessageId.TicketSubmitResult, new TicketSubmitResultMessage(result, ticket?.Id ?? 0).Write);
        if (ticket is null) return;
        _supportTickets.Add(ticket);
        SendTickets(session);
        TicketChanged(ticket, except: session);
    }

    private void ReplyToTicket(Session session, TicketReplyMessage request)
    {
        if (FindTicket(session, request.TicketId) is not { } ticket)
            session.Send(NetworkMessageId.TicketRemoved, new TicketRemovedMessage(request.TicketId).Write);
        else if (!TryReply(ticket, IsAdmin(session), session.Character!.Name, request.Message, out var refusal))
        {
            // The window sends no reply it would refuse; the thread as it is comes back.
            session.Log($"ticket #{ticket.Id} reply refused: {refusal}");
            session.Send(NetworkMessageId.TicketUpdated, new TicketUpdatedMessage(ticket.Current).Write);
        }
    }

    private bool TryReply(Ticket ticket, bool gameMaster, string name, string message, out string refusal)
    {
        message = message.Trim();
        refusal = message.Length is 0 or > TicketRules.MaximumReplyLength ? $"a reply holds 1 to {TicketRules.MaximumReplyLength} characters"
            : ticket.Status == TicketStatus.Closed ? "the ticket is closed"
            : ticket.Replies.Count >= TicketRules.MaximumRepliesPerTicket ? $"the ticket has {TicketRules.MaximumRepliesPerTicket} replies"
            : string.Empty;
        if (refusal.Length != 0) return false;
        ticket.UpdatedUtc = DateTime.UtcNow;
        ticket.Replies.Add(new TicketReplyEntry(++_nextReplyId, gameMaster, name, message, ticket.UpdatedUtc));
        ticket.Status = gameMaster ? TicketStatus.GMReplied : TicketStatus.PlayerReplied;
        TicketChanged(ticket);
        return true;
    }

    /// <summary>
    /// A game master sets any status; the player may close the ticket, or reopen a finished one
    /// while the account has room for another active ticket.
    /// </summary>
    private void ChangeTicketStatus(Session session, TicketStatusChangeMessage request)
    {
        if (FindTicket(session, request.TicketId) is not { } ticket)
        {
            session.Send(NetworkMessageId.TicketRemoved, new TicketRemovedMessage(request.TicketId).Write);
            return;
        }
        var allowed = IsAdmin(session) || request.Status == TicketStatus.Closed
            || request.Status == TicketStatus.Open && !TicketRules.IsActive(ticket.Status) && ActiveTickets(ticket.Account) < settings.MaxActiveTicketsPerAccount;
        session.Log($"ticket #{ticket.Id} {ticket.Status} -> {request.Status}: {(allowed ? "done" : "refused")}");
        if (allowed) SetTicketStatus(ticket, request.Status);
        else session.Send(NetworkMessageId.TicketUpdated, new TicketUpdatedMessage(ticket.Current).Write);
    }

    private void SetTicketStatus(Ticket ticket, TicketStatus status)
    {
        ticket.Status = status;
        ticket.UpdatedUtc = DateTime.UtcNow;
        TicketChanged(ticket);
    }

    private void DeleteTicket(Session session, long ticketId)
    {
        var ticket = FindTicket(session, ticketId);
        session.Log($"ticket #{ticketId} delete: {(ticket is null ? "not found" : "done")}");
        if (ticket is null)
        {
            session.Send(NetworkMessageId.TicketRemoved, new TicketRemovedMessage(ticketId).Write);
            return;
        }
        foreach (var watcher in TicketWatchers(ticket))
            watcher.Send(NetworkMessageId.TicketRemoved, new TicketRemovedMessage(ticketId).Write);
        _supportTickets.Remove(ticket);
    }

    /// <summary>The staff side of the window asks for the player's logs.</summary>
    private void RequestTicketLogs(Session session, long ticketId)
    {
        var ticket = IsAdmin(session) ? FindTicket(session, ticketId) : null;
        if (ticket is null || !TryRequestLogs(ticket))
            session.Log($"ticket #{ticketId} logs request refused");
    }

    /// <summary>Logs are asked for once on an active ticket, or again after the player declined.</summary>
    private bool TryRequestLogs(Ticket ticket)
    {
        if (ticket.LogState is not (TicketSupportLogState.None or TicketSupportLogState.Declined) || !TicketRules.IsActive(ticket.Status))
            return false;
        (ticket.LogState, ticket.LogRequestedUtc, ticket.LogRespondedUtc) = (TicketSupportLogState.Requested, DateTime.UtcNow, null);
        ticket.ArchiveWelcome = true;
        ticket.UpdatedUtc = DateTime.UtcNow;
        TicketChanged(ticket);
        return true;
    }

    /// <summary>The player answers a request for logs: the text bundle, or a refusal.</summary>
    private void DecideTicketLogs(Session session, TicketSupportLogDecisionMessage request)
    {
        var ticket = FindTicket(session, request.TicketId);
        var accepted = ticket is not null && ticket.Account == session.Account && ticket.LogState == TicketSupportLogState.Requested;
        session.Log($"ticket #{request.TicketId} logs {request.Decision} ({request.Content.Length} characters): {(accepted ? "accepted" : "rejected")}");
        session.Send(NetworkMessageId.TicketSupportLogDecisionResult, new TicketSupportLogDecisionResultMessage(request.TicketId,
            accepted ? TicketSupportLogDecisionResult.Accepted : TicketSupportLogDecisionResult.Rejected).Write);
        if (!accepted) return;
        ticket!.LogState = request.Decision == TicketSupportLogDecision.Upload ? TicketSupportLogState.Uploaded : TicketSupportLogState.Declined;
        ticket.LogContent = request.Content;
        ticket.LogRespondedUtc = ticket.UpdatedUtc = DateTime.UtcNow;
        ticket.ArchiveWelcome = false;
        TicketChanged(ticket);
    }

    /// <summary>The text bundle, for the staff's Copy (or the player's own ticket).</summary>
    private void SendTicketLogs(Session session, long ticketId)
    {
        var ticket = FindTicket(session, ticketId);
        if (ticket is null || ticket.LogContent.Length == 0)
        {
            session.Log($"ticket #{ticketId} holds no text logs");
            return;
        }
        session.Send(NetworkMessageId.TicketSupportLogContent, new TicketSupportLogContentMessage(ticketId, ticket.LogRespondedUtc!.Value, ticket.LogContent).Write);
    }

    /// <summary>
    /// One chunk of the player's log archive. The reply names the offset wanted next, so a chunk
    /// out of place is asked for again; the whole archive must match the hash its chunks name.
    /// </summary>
    private void ReceiveTicketArchive(Session session, TicketLogArchiveUploadMessage chunk)
    {
        var ticket = FindTicket(session, chunk.TicketId);
        // The upload buffer was sized to the total that the first chunk named.
        var upload = ticket?.ArchiveUpload;
        if (ticket is null || ticket.Account != session.Account || !ticket.ArchiveWelcome
            || chunk.Offset != 0 && (upload is null || chunk.Hash != ticket.ArchiveHash || chunk.Total != upload.Capacity))
        {
            session.Log($"ticket #{chunk.TicketId} archive chunk at {chunk.Offset} refused");
            if (ticket is not null) ticket.ArchiveUpload = null;
            session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(chunk.TicketId, TicketLogArchiveResult.Failed, 0, 0, string.Empty, []).Write);
            return;
        }
        if (chunk.Offset == 0)
            (ticket.ArchiveUpload, ticket.ArchiveHash) = (upload = new MemoryStream(chunk.Total), chunk.Hash);
        if (chunk.Offset == upload!.Length)
            upload.Write(chunk.Data, 0, chunk.Data.Length);
        if (upload.Length < chunk.Total)
        {
            session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(chunk.TicketId, TicketLogArchiveResult.Continue,
                (int)upload.Length, chunk.Total, chunk.Hash, []).Write);
            return;
        }
        var archive = upload.ToArray();
        var intact = Convert.ToHexString(SHA256.HashData(archive)) == chunk.Hash;
        session.Log($"ticket #{ticket.Id} archive of {archive.Length} bytes, SHA-256 {chunk.Hash}: {(intact ? "kept" : "damaged, dropped")}");
        ticket.ArchiveUpload = null;
        if (!intact)
        {
            ticket.ArchiveHash = string.Empty;
            session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(chunk.TicketId, TicketLogArchiveResult.Failed, 0, 0, string.Empty, []).Write);
            return;
        }
        ticket.Archive = archive;
        ticket.ArchiveWelcome = false;
        ticket.LogState = TicketSupportLogState.Uploaded;
        ticket.LogRespondedUtc = ticket.UpdatedUtc = DateTime.UtcNow;
        ticket.LogRequestedUtc ??= ticket.LogRespondedUtc;
        session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(chunk.TicketId, TicketLogArchiveResult.Complete,
            chunk.Total, chunk.Total, chunk.Hash, []).Write);
        TicketChanged(ticket);
    }

    /// <summary>The kept archive, one chunk from the offset asked for, for the staff's Save.</summary>
    private void SendTicketArchive(Session session, TicketLogArchiveDownloadMessage request)
    {
        var ticket = FindTicket(session, request.TicketId);
        if (ticket?.Archive is not { } archive || request.Offset >= archive.Length)
        {
            session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(request.TicketId, TicketLogArchiveResult.Failed, 0, 0, string.Empty, []).Write);
            return;
        }
        var data = archive.AsSpan(request.Offset, Math.Min(TicketLogArchiveRules.ChunkBytes, archive.Length - request.Offset)).ToArray();
        session.Send(NetworkMessageId.TicketLogArchiveResult, new TicketLogArchiveResultMessage(request.TicketId, TicketLogArchiveResult.Download,
            request.Offset, archive.Length, ticket.ArchiveHash, data).Write);
    }

    /// <summary>The ticket's player and every game master in the game.</summary>
    private IEnumerable<Session> TicketWatchers(Ticket ticket) =>
        Playing().Where(session => session.Account == ticket.Account || IsAdmin(session));

    private void TicketChanged(Ticket ticket, Session? except = null)
    {
        foreach (var watcher in TicketWatchers(ticket).Where(watcher => watcher != except))
            watcher.Send(NetworkMessageId.TicketUpdated, new TicketUpdatedMessage(ticket.Current).Write);
    }

    /// <summary>The game master's console commands; other lines are not for this part.</summary>
    public void TicketCommand(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0] is not ("tickets" or "reply" or "status" or "logs")) return;
        if (words[0] == "tickets")
        {
            foreach (var each in _supportTickets)
                Console.WriteLine($"[tickets] #{each.Id} {each.Account.Email} ({each.Summary.CharacterName}) {each.Status}, logs {each.LogState}" +
                    $"{(each.Archive is null ? "" : $" (archive {each.Archive.Length} bytes)")}: {each.Summary.Title}");
            return;
        }
        var ticket = words.Length > 1 && long.TryParse(words[1], out var id) ? _supportTickets.FirstOrDefault(value => value.Id == id) : null;
        var outcome = ticket is null ? "no such ticket"
            : words[0] == "reply" ? TryReply(ticket, true, GameMasterName, words.Length > 2 ? words[2] : string.Empty, out var refusal) ? "sent" : refusal
            : words[0] == "logs" ? TryRequestLogs(ticket) ? "asked for" : $"not asked: logs {ticket.LogState}, ticket {ticket.Status}"
            : words.Length > 2 && Enum.TryParse<TicketStatus>(words[2], true, out var status) && Enum.IsDefined(status) ? Set(ticket, status)
            : $"status is one of {string.Join(", ", Enum.GetNames<TicketStatus>())}";
        Console.WriteLine($"[tickets] {line}: {outcome}");

        string Set(Ticket target, TicketStatus value)
        {
            SetTicketStatus(target, value);
            return "set";
        }
    }
}
