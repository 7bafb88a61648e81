/*
 * Holds ticket limits and pure predicates over ticket status and support-log state. A support-log
 * decision is valid only when its content fits the decision, and a log state is valid only when
 * its request and response timestamps fit that state.
 */
using System;
using System.Text;

namespace PrivoRa.Shared.Networking;

public static class TicketRules
{
    public const int MaximumTitleLength = 100;
    public const int MaximumDescriptionLength = 800;
    public const int MaximumReplyLength = 500;
    public const int MaximumRepliesPerTicket = 20;
    public const int MaximumListEntries = 100;
    public const int MaximumSupportLogBytes = 48 * 1024;

    /// <summary>
    /// Any status other than Resolved or Closed counts as active, including values outside the
    /// enum.
    /// </summary>
    public static bool IsActive(TicketStatus status) =>
        status is not (TicketStatus.Resolved or TicketStatus.Closed);

    public static bool NeedsAttention(TicketStatus status) =>
        status is TicketStatus.Open or TicketStatus.PlayerReplied;

    /// <summary>
    /// The cap is in UTF-8 bytes, not characters: 20,000 three-byte characters make 60,000 bytes,
    /// which exceeds 49,152.
    /// </summary>
    public static bool IsValidSupportLogContent(string content) =>
        !string.IsNullOrWhiteSpace(content) &&
        Encoding.UTF8.GetByteCount(content) <= MaximumSupportLogBytes;

    /// <summary>
    /// Decline must carry null or empty content, Upload needs non-blank content within the byte
    /// cap, and any other decision is rejected.
    /// </summary>
    public static bool IsValidSupportLogDecision(
        TicketSupportLogDecision decision,
        string content) =>
        decision switch
        {
            TicketSupportLogDecision.Decline => string.IsNullOrEmpty(content),
            TicketSupportLogDecision.Upload => IsValidSupportLogContent(
                content),
            _ => false,
        };

    /// <summary>
    /// Timestamps must have Kind Utc, not merely a UTC-like value, and a response equal to the
    /// request time passes.
    /// </summary>
    public static bool IsValidSupportLogTimeline(
        TicketSupportLogState state,
        DateTime? requestedUtc,
        DateTime? respondedUtc) =>
        state switch
        {
            TicketSupportLogState.None =>
                !requestedUtc.HasValue && !respondedUtc.HasValue,
            TicketSupportLogState.Requested =>
                requestedUtc is
                {
                    Kind: DateTimeKind.Utc,
                } &&
                !respondedUtc.HasValue,
            TicketSupportLogState.Uploaded or
                TicketSupportLogState.Declined =>
                requestedUtc is
                {
                    Kind: DateTimeKind.Utc,
                } &&
                respondedUtc is
                {
                    Kind: DateTimeKind.Utc,
                } &&
                respondedUtc >= requestedUtc,
            _ => false,
        };
}
