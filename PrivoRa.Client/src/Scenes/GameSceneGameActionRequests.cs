/*
 * Wraps each kind of networking message in its own sealed record deriving from GameActionRequest,
 * so any of them can travel as a game action request and be told apart by record type.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// As records, two requests compare equal when their Message values are equal under the message
/// type's own equality.
/// </summary>
internal sealed record AutoPotionSettingsChangeGameActionRequest(AutoPotionSettingsChangeMessage Message) : GameActionRequest;

internal sealed record AutoReturnSettingsChangeGameActionRequest(AutoReturnSettingsChangeMessage Message) : GameActionRequest;

internal sealed record AutoTownSettingsChangeGameActionRequest(AutoTownSettingsChangeMessage Message) : GameActionRequest;

internal sealed record MonsterTargetPreferenceChangeGameActionRequest(MonsterTargetPreferenceChangeMessage Message) : GameActionRequest;

internal sealed record TicketsOpenGameActionRequest(TicketsOpenMessage Message) : GameActionRequest;

internal sealed record TicketDetailRequestGameActionRequest(TicketDetailRequestMessage Message) : GameActionRequest;

internal sealed record TicketSubmitGameActionRequest(TicketSubmitMessage Message) : GameActionRequest;

internal sealed record TicketReplyGameActionRequest(TicketReplyMessage Message) : GameActionRequest;

internal sealed record TicketStatusChangeGameActionRequest(TicketStatusChangeMessage Message) : GameActionRequest;

internal sealed record TicketDeleteGameActionRequest(TicketDeleteMessage Message) : GameActionRequest;

/// <summary>
/// Like each record here, it adds nothing beyond the positional Message property and generated
/// record members.
/// </summary>
internal sealed record TicketSupportLogRequestGameActionRequest(TicketSupportLogRequestMessage Message) : GameActionRequest;
