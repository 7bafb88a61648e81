/*
 * Only character inventory and companion bag owners count as carrying an item.
 */
namespace PrivoRa.Shared;

public static class ItemOwnerRules {
    public static bool IsCarried(ItemOwnerType ownerType) => ownerType is ItemOwnerType.CharacterInventory or ItemOwnerType.CompanionBag;
}
