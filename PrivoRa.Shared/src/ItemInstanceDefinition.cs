/*
 * Immutable value records describe one item instance: a full form tied to an owner and a buy-back
 * price, and two lighter snapshots without those fields, one placed by a numeric slot and one by
 * an equipment slot.
 */
namespace PrivoRa.Shared;

/// <summary>
/// Progress may be omitted, and then takes default(ItemProgress); record structs compare field by
/// field.
/// </summary>
public readonly record struct ItemInstanceDefinition(
    long Id,
    long ItemDefinitionId,
    ItemOwnerType OwnerType,
    long OwnerId,
    int Slot,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    bool IsLocked,
    long BuyBackUnitPrice,
    ItemProgress Progress = default);

public readonly record struct InventoryItemSnapshot(
    long Id,
    long ItemDefinitionId,
    int Slot,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    bool IsLocked,
    ItemProgress Progress = default);

public readonly record struct EquipmentItemSnapshot(
    long Id,
    long ItemDefinitionId,
    EquipmentSlot Slot,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    bool IsLocked,
    ItemProgress Progress = default);
