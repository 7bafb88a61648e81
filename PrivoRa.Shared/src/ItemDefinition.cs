/*
 * Immutable value record holding one item's catalogue data: identity, classification,
 * requirements, appearance, durability, price, affinity and stats. Trailing set, fragment and
 * store fields are optional, defaulting to zero, false or "General".
 */
namespace PrivoRa.Shared;

public readonly record struct ItemDefinition(
    long Id,
    MirProfile Profile,
    string Name,
    ItemType Type,
    ItemSubType SubType,
    ItemRarity Rarity,
    ItemRestrictions Restrictions,
    CharacterClassFlags AllowedClasses,
    int RequiredLevel,
    int IconIndex,
    int Shape,
    int StackSize,
    int BaseDurability,
    bool SupportsColour,
    long Price,
    PrivoRa.Shared.World.CombatElement Affinity,
    Stats Stats,
    long ItemSetId = 0,
    bool BothProfiles = false,
    int FragmentValue = 0,
    bool GameStoreAvailable = false,
    long GameGoldPrice = 0,
    long HuntGoldPrice = 0,
    string GameStoreCategory = "General",
    int GameStoreOrder = 0);
