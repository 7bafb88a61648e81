/*
 * Wraps eleven network request messages (revive, item, belt, floor pickup, hermit allocation and
 * NPC messages) each in its own sealed GameActionRequest record, so they can travel as one base
 * type while the concrete record type tells which message is inside.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// As a positional record, two instances compare equal when their Message values are equal, through
/// the record's generated value equality.
/// </summary>
internal sealed record ReviveGameActionRequest(ReviveRequestMessage Message) : GameActionRequest;

internal sealed record ItemMoveGameActionRequest(ItemMoveRequestMessage Message) : GameActionRequest;

internal sealed record ItemLockChangeGameActionRequest(ItemLockChangeMessage Message) : GameActionRequest;

internal sealed record ItemDropGameActionRequest(ItemDropRequestMessage Message) : GameActionRequest;

internal sealed record ItemUseGameActionRequest(ItemUseRequestMessage Message) : GameActionRequest;

internal sealed record HermitAllocationGameActionRequest(HermitAllocationRequestMessage Message) : GameActionRequest;

internal sealed record BeltShortcutConfigureGameActionRequest(BeltShortcutConfigureMessage Message) : GameActionRequest;

internal sealed record BeltUseGameActionRequest(BeltUseRequestMessage Message) : GameActionRequest;

internal sealed record FloorItemPickupGameActionRequest(FloorItemPickupRequestMessage Message) : GameActionRequest;

internal sealed record NpcInteractGameActionRequest(NpcInteractMessage Message) : GameActionRequest;

internal sealed record NpcButtonGameActionRequest(NpcButtonMessage Message) : GameActionRequest;
