/*
 * Immutable spawn point on a map with a range, an optional count and interval, and a read-only
 * list of exclusions.
 */
using System.Collections.Generic;

namespace PrivoRa.Shared;

public readonly record struct MonsterRespawnLocation(long RespawnId, long MapId, int X, int Y,
	int Range, int? Count, int? IntervalMinutes, IReadOnlyList<RespawnExclusionDefinition> Exclusions);
