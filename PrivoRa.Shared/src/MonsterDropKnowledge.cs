/*
 * Immutable drop entry for an item, where chance and amount are nullable and may be absent.
 */
namespace PrivoRa.Shared;

public readonly record struct MonsterDropKnowledge(long DropId, long ItemId, int? Chance, int? Amount);
