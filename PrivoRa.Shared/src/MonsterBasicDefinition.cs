/*
 * Immutable record of a monster's name, flags, attack element, level, experience, move and attack
 * delays in milliseconds, and stats.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

public readonly record struct MonsterBasicDefinition(string Name, MonsterFlags Flags, CombatElement AttackElement, int Level, long Experience,
	int MoveDelayMilliseconds, int AttackDelayMilliseconds, Stats Stats);
