/*
 * Wraps shared networking messages for mail, store, gem, hermit reroll, mining and upgrade actions
 * in sealed records that derive from GameActionRequest, so each action is one request object
 * carrying its message payload.
 */
using PrivoRa.Shared.Networking;
namespace PrivoRa.Client.Scenes;

internal sealed record MailReadGameActionRequest(MailIdentityMessage Message) : GameActionRequest;
internal sealed record MailCollectGameActionRequest(MailCollectMessage Message) : GameActionRequest;
internal sealed record MailCollectAllGameActionRequest(MailCollectAllMessage Message) : GameActionRequest;
/// <summary>
/// Delete and read both carry MailIdentityMessage, so only the record type tells these two actions
/// apart.
/// </summary>
internal sealed record MailDeleteGameActionRequest(MailIdentityMessage Message) : GameActionRequest;
internal sealed record MailDeleteAllGameActionRequest(MailEmptyRequestMessage Message) : GameActionRequest;
internal sealed record GameStoreGameActionRequest(GameStoreRequestMessage Message) : GameActionRequest;
internal sealed record GemUseGameActionRequest(GemUseRequestMessage Message) : GameActionRequest;
internal sealed record HermitRerollGameActionRequest(HermitRerollRequestMessage Message) : GameActionRequest;
internal sealed record MiningGameActionRequest(MiningRequestMessage Message) : GameActionRequest;
internal sealed record UpgradeGameActionRequest(UpgradeRequestMessage Message) : GameActionRequest;
