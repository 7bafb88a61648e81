/*
 * Byte-backed list of the places an item can be held; None is zero.
 */
namespace PrivoRa.Shared;

public enum ItemOwnerType : byte
{
    None,
    CharacterInventory,
    CharacterEquipment,
    AccountStorage,
    GuildStorage,
    MarketplaceEscrow,
    MailAttachment,
    CompanionBag,
    AccountBuyBack,
    CompanionEquipment
}
