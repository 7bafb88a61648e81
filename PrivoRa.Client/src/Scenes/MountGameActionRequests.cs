/*
 * Gives each mount message (open, purchase, upgrade) its own GameActionRequest record holding it
 * in Message.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed record MountOpenGameActionRequest(MountOpenMessage Message) : GameActionRequest;

internal sealed record MountPurchaseGameActionRequest(MountPurchaseMessage Message) : GameActionRequest;

internal sealed record MountUpgradeGameActionRequest(MountUpgradeMessage Message) : GameActionRequest;
