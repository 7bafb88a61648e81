/*
 * Describes a monster's fixed data, keeping base combat values as separate fields and any further
 * stats in Stats; CreateCombinedStats merges both into one Stats value.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

public readonly record struct MonsterDefinition(long Id, MirProfile Profile, string Name, ushort Image, ushort AI, int Level, long Experience, int GoldAmount, int Health, int MinAC, int MaxAC, int MinAMC, int MaxAMC, int MinDC, int MaxDC, int Accuracy, int Agility, int ViewRange, MonsterAttackDefences AttackDefences, CombatElement AttackElement, int CoolEyePercent, int MoveDelayMilliseconds, int AttackDelayMilliseconds, int KnowledgeRate, MonsterFlags Flags, Stats Stats)
{
    /// <summary>
    /// The raw AI number is cast to the Mir2 enum only under the Mir2 profile; any other profile
    /// gives None.
    /// </summary>
    public Mir2MonsterAI Mir2AI => Profile is MirProfile.Mir2 ? (Mir2MonsterAI)AI : Mir2MonsterAI.None;

    public Mir3MonsterAI Mir3AI => Profile is MirProfile.Mir3 ? (Mir3MonsterAI)AI : Mir3MonsterAI.None;

    public bool IsKnowledgeExempt => KnowledgeRate == 0;

    /// <summary>
    /// Matches exactly the nine stat types that CreateCombinedStats builds from fields.
    /// </summary>
    public static bool IsCommonStat(StatType type) => type
        is StatType.Health
        or StatType.MinAC
        or StatType.MaxAC
        or StatType.MinAMC
        or StatType.MaxAMC
        or StatType.MinDC
        or StatType.MaxDC
        or StatType.Accuracy
        or StatType.Agility;

    public Stats CreateCombinedStats()
    {
        var builder = new List<ItemStat>
        {
            new(StatType.Health, Health),
            new(StatType.MinAC, MinAC),
            new(StatType.MaxAC, MaxAC),
            new(StatType.MinAMC, MinAMC),
            new(StatType.MaxAMC, MaxAMC),
            new(StatType.MinDC, MinDC),
            new(StatType.MaxDC, MaxDC),
            new(StatType.Accuracy, Accuracy),
            new(StatType.Agility, Agility),
        };

        // Extra entries are appended after the base nine without deduplication, so a type present
        // in both reaches the Stats constructor twice.
        builder.AddRange(Stats.Entries);

        return new Stats(builder);
    }
}
