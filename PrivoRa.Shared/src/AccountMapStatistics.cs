/*
 * Immutable value records holding one account's play counters for one map. The definition is keyed
 * by its own id, account and map, while the history pairs a statistics id with the map's display
 * fields and the same counters.
 */
using System;

namespace PrivoRa.Shared
{
    public readonly record struct AccountMapStatisticsDefinition(
        long Id,
        long AccountId,
        long MapId,
        TimeSpan TimeSpent,
        long DistanceTravelled,
        long MonstersKilled,
        long ExperienceGained,
        long Deaths,
        long DamageDealt,
        long DamageTaken);

    /// <summary>
    /// Carries no AccountId field, so this record alone does not identify the owning account.
    /// </summary>
    public readonly record struct AccountMapHistory(
        long StatisticsId,
        long MapId,
        // Define information
        MirProfile Profile,
        string Name,
        string FileName,
        byte AmbientLight,
        // Time spent on the map
        TimeSpan TimeSpent,
        // Stat counters
        long DistanceTravelled,
        long MonstersKilled,
        long ExperienceGained,
        long Deaths,
        long DamageDealt,
        long DamageTaken);
}
