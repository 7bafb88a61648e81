/*
 * Immutable record of one carried item's identifiers, slot and amount.
 */
namespace PrivoRa.Client.World;

internal readonly record struct CarriedItemSnapshot(long Id, long ItemDefinitionId, int Slot, int Amount);
