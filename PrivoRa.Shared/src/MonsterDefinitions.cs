/*
 * Defines immutable records for subscribed monsters and monster events (event maps, progress
 * contributions and threshold actions), linked by ids, plus static rules for checking reward
 * settings and deciding automatic targeting by mode.
 */
using System;
using System.Collections.Generic;

namespace PrivoRa.Shared;

public readonly record struct SubscribedMonsterDefinition(
    long Id,
    MirProfile Profile,
    ushort Image,
    ushort AI,
    bool KnowledgeExempt,
    MonsterBasicDefinition? Basic,
    IReadOnlyList<MonsterRespawnLocation> RespawnLocations,
    IReadOnlyList<MonsterDropKnowledge> Drops)
{
    /// <summary>
    /// The AI code is stored untyped and read as a Mir2 value only for the Mir2 profile; any other
    /// profile yields None.
    /// </summary>
    public Mir2MonsterAI Mir2AI => Profile == MirProfile.Mir2 ? (Mir2MonsterAI)AI : Mir2MonsterAI.None;
    public Mir3MonsterAI Mir3AI => Profile == MirProfile.Mir3 ? (Mir3MonsterAI)AI : Mir3MonsterAI.None;
}

public readonly record struct MonsterEventDefinition(
    long Id,
    MirProfile Profile,
    string Name,
    bool Enabled,
    int MaximumProgress);

public readonly record struct MonsterEventMapDefinition(
    long Id,
    long EventId,
    long MapId);

public readonly record struct MonsterEventContributionDefinition(
    long Id,
    long EventId,
    long MonsterId,
    int Progress);

public readonly record struct MonsterEventActionDefinition(
    long Id,
    long EventId,
    int Threshold,
    int Sequence,
    MonsterEventActionType Type,
    long MapId,
    long MonsterId,
    long RespawnId,
    string Message);

public static class MonsterRewardSettingLimits
{
    public const int MaximumMultiplier = 100;
    public const int MaximumCombinedBonusPercent = 10000;

    /// <summary>
    /// Multipliers must be 1 to 100 inclusive, so 0 is rejected.
    /// </summary>
    public static bool IsValidMultiplier(int value) => value is >= 1 and <= MaximumMultiplier;
    public static bool IsValidBonus(int value) => value is >= 0 and <= MaximumCombinedBonusPercent;
    /// <summary>
    /// The subtraction keeps the sum within 10000 without adding the two values: 6000 with 4000
    /// passes, but 6000 with 4001 fails.
    /// </summary>
    public static bool IsValidCombinedBonus(int first, int second)
        => IsValidBonus(first) && IsValidBonus(second) && first <= MaximumCombinedBonusPercent - second;
}

public static class MonsterAutoTargetRules
{
    /// <summary>
    /// Normal is the only mode that is not persisted.
    /// </summary>
    public static bool IsPersisted(MonsterAutoTargetMode mode)
        => mode is MonsterAutoTargetMode.Avoid or MonsterAutoTargetMode.Ignore;

    /// <summary>
    /// Avoid permits targeting only an engaged threat, and an undefined mode value throws.
    /// </summary>
    public static bool AllowsAutomaticTarget(MonsterAutoTargetMode mode, bool isEngagedThreat) => mode switch
    {
        MonsterAutoTargetMode.Normal => true,
        MonsterAutoTargetMode.Avoid => isEngagedThreat,
        MonsterAutoTargetMode.Ignore => false,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };
}
