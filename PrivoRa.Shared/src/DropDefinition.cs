/*
 * Immutable record linking a monster to an item it can drop, with its chance and amount.
 */
namespace PrivoRa.Shared;

public readonly record struct DropDefinition(long Id, long MonsterId, long ItemId, int Chance, int Amount);
