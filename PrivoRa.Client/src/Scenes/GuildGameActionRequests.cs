/*
 * Wraps each of eleven guild, group, player-inspect and support-log messages in its own sealed
 * record derived from GameActionRequest, so the concrete record type identifies which kind of
 * message a request carries.
 */
using PrivoRa.Client.Networking;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// Each positional record exposes its constructor argument as a read-only Message property and gets
/// value equality, which compares Message along with any members of GameActionRequest.
/// </summary>
internal sealed record TicketSupportLogDecisionGameActionRequest(TicketSupportLogDecisionMessage Message) : GameActionRequest;
internal sealed record TicketSupportLogContentRequestGameActionRequest(TicketSupportLogContentRequestMessage Message) : GameActionRequest;
internal sealed record GuildCreateGameActionRequest(GuildCreateMessage Message) : GameActionRequest;
internal sealed record GuildInviteGameActionRequest(GuildInviteMessage Message) : GameActionRequest;
internal sealed record PlayerInspectGameActionRequest(PlayerInspectRequestMessage Message) : GameActionRequest;
internal sealed record GuildLeaveGameActionRequest(GuildLeaveMessage Message) : GameActionRequest;
internal sealed record GuildKickGameActionRequest(GuildKickMessage Message) : GameActionRequest;
internal sealed record GuildMemberEditGameActionRequest(GuildMemberEditMessage Message) : GameActionRequest;
internal sealed record GuildNoticeEditGameActionRequest(GuildNoticeEditMessage Message) : GameActionRequest;
internal sealed record GuildStorageOpenGameActionRequest(GuildStorageOpenMessage Message) : GameActionRequest;
internal sealed record GroupInviteGameActionRequest(GroupInviteMessage Message) : GameActionRequest;
