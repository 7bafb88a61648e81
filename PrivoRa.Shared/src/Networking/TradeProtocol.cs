/*
 * Sets trade limits of 15 offered items and a 30-second invitation lifetime, and gives codes for
 * why a trade closed, with Completed last at 8.
 */
namespace PrivoRa.Shared.Networking;

public static class TradeRules
{
    public const int MaximumOfferItems = 15;
    public const int InvitationLifetimeSeconds = 30;
}

public enum TradeCloseReason : byte
{
    Cancelled = 0,
    Declined = 1,
    Expired = 2,
    PartnerUnavailable = 3,
    OutOfRange = 4,
    InventoryFull = 5,
    GoldUnavailable = 6,
    OfferInvalid = 7,
    Completed = 8
}
