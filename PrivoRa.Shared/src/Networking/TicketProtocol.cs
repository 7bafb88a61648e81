/*
 * Defines byte codes for ticket categories, statuses and submission results, and for the request,
 * decision and archive steps of support logs.
 */
namespace PrivoRa.Shared.Networking;

public enum TicketCategory : byte
{
    Bug = 0,
    GeneralIssue = 1,
    Refund = 2,
    LostItem = 3,
    ReportPlayer = 4,
    Other = 5
}

/// <summary>
/// InProgress is 5, after Closed at 4, so a numeric comparison such as status &gt;= Resolved also
/// matches InProgress.
/// </summary>
public enum TicketStatus : byte
{
    Open = 0,
    GMReplied = 1,
    PlayerReplied = 2,
    Resolved = 3,
    Closed = 4,
    InProgress = 5
}

public enum TicketSubmitResult : byte
{
    Success = 0,
    TooManyActiveTickets = 1,
    InvalidContent = 2
}

public enum TicketSupportLogDecision : byte
{
    Decline = 0,
    Upload = 1
}

public enum TicketSupportLogDecisionResult : byte
{
    Accepted = 0,
    Rejected = 1
}

public enum TicketSupportLogState : byte
{
    None = 0,
    Requested = 1,
    Uploaded = 2,
    Declined = 3
}

public enum TicketLogArchiveResult : byte
{
    Continue = 0,
    Complete = 1,
    Failed = 2,
    Download = 3
}
