using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// Mode, game-master, group, town-work and trade requests wrap one shared message each, like the
/// other player actions; MainForm.SendGameAction frames each under its own message id.
/// </summary>
internal sealed record AttackModeChangeGameActionRequest(AttackModeChangeMessage Message) : GameActionRequest;
internal sealed record PetModeChangeGameActionRequest(PetModeChangeMessage Message) : GameActionRequest;
internal sealed record GameMasterControlChangeGameActionRequest(GameMasterControlChangeMessage Message) : GameActionRequest;
internal sealed record GameMasterTeleportGameActionRequest(GameMasterTeleportRequestMessage Message) : GameActionRequest;
internal sealed record GroupAllowChangeGameActionRequest(GroupAllowChangeMessage Message) : GameActionRequest;
internal sealed record GroupKickGameActionRequest(GroupKickMessage Message) : GameActionRequest;
internal sealed record GroupLeaveGameActionRequest(GroupLeaveMessage Message) : GameActionRequest;
internal sealed record NpcTownWorkActionGameActionRequest(NpcTownWorkActionMessage Message) : GameActionRequest;
internal sealed record TradeAllowChangeGameActionRequest(TradeAllowChangeMessage Message) : GameActionRequest;
internal sealed record TradeOfferItemGameActionRequest(TradeOfferItemMessage Message) : GameActionRequest;
internal sealed record TradeRequestGameActionRequest(TradeRequestMessage Message) : GameActionRequest;
