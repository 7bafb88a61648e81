/*
 * Collects an item's timed boost effects and duration, and reports whether they form a valid
 * boost.
 */
namespace PrivoRa.Shared;

public static class TemporaryStatBoostRules {
    /// <summary>
    /// Only these stat kinds count as effects.
    /// </summary>
    private static readonly StatType[] EffectTypes = [StatType.Health, StatType.Mana, StatType.MaxDC, StatType.MaxMC, StatType.MaxSC,
        StatType.AttackSpeed, StatType.MinAC, StatType.MaxAC, StatType.MinAMC, StatType.MaxAMC, StatType.MinDC, StatType.MinMC, StatType.MinSC,
        StatType.Accuracy, StatType.Agility, StatType.Comfort, StatType.PickupRadius,
        StatType.ExperienceRate, StatType.DropRate, StatType.GoldRate,
        StatType.SkillExperienceRate, StatType.CompanionExperienceRate, StatType.BestiaryKnowledgeRate];

    public static bool TryGetEffects(ItemDefinition definition, out ItemStat[] effects, out int durationMilliseconds) {
        effects = definition.Stats.Entries.Where(entry => EffectTypes.Contains(entry.Type)).ToArray();
        durationMilliseconds = definition.Stats[StatType.DurationMilliseconds];
        // Valid only for boost subtypes with positive effect amounts, a positive duration and
        // exactly one non-effect entry; for example, three effects need four entries. The outputs
        // are set even when false is returned.
        return definition.SubType is ItemSubType.TemporaryStatBoost or ItemSubType.CalendarStatBoost
            && effects.Length > 0 && effects.All(effect => effect.Amount > 0) && durationMilliseconds > 0
            && definition.Stats.Entries.Count == effects.Length + 1;
    }
}
