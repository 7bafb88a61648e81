/*
 * Wraps trade, marketplace and mail messages from the shared networking layer each in its own
 * sealed GameActionRequest record, so every message type has a matching request type.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// Being a positional record, equality and hashing go through the wrapped Message's own equality,
/// so two requests with equal messages compare equal.
/// </summary>
internal sealed record TradeOfferGoldGameActionRequest(TradeOfferGoldMessage Message) : GameActionRequest;

internal sealed record TradeConfirmGameActionRequest(TradeConfirmMessage Message) : GameActionRequest;

internal sealed record TradeCloseGameActionRequest(TradeCloseMessage Message) : GameActionRequest;

internal sealed record MarketplaceOpenGameActionRequest(MarketplaceOpenMessage Message) : GameActionRequest;

internal sealed record MarketplaceSearchGameActionRequest(MarketplaceSearchRequestMessage Message) : GameActionRequest;

internal sealed record MarketplaceCreateGameActionRequest(MarketplaceCreateListingMessage Message) : GameActionRequest;

internal sealed record MarketplaceBuyGameActionRequest(MarketplaceBuyMessage Message) : GameActionRequest;

internal sealed record MarketplaceCancelGameActionRequest(MarketplaceCancelListingMessage Message) : GameActionRequest;

internal sealed record MarketplaceHistoryGameActionRequest(MarketplaceHistoryRequestMessage Message) : GameActionRequest;

internal sealed record MailboxPageGameActionRequest(MailboxPageRequestMessage Message) : GameActionRequest;

/// <summary>
/// Holds the MailSendMessage as is; no field or check is added beyond it.
/// </summary>
internal sealed record MailSendGameActionRequest(MailSendMessage Message) : GameActionRequest;
