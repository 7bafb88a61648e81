/*
 * Scales a potion's health or mana stat by a mastery percentage.
 */
namespace PrivoRa.Shared;

public static class PotionRecoveryRules {
    public static int GetEffectiveRecovery(ItemDefinition definition, int masteryPercent) {
        var type = definition.SubType switch {
            ItemSubType.HealthPotion => StatType.Health,
            ItemSubType.ManaPotion => StatType.Mana,
            _ => throw new ArgumentOutOfRangeException(nameof(definition))
        };
        if (masteryPercent < 0) throw new ArgumentOutOfRangeException(nameof(masteryPercent));
        // Computed in long, so 500 at 20% mastery gives 500*120/100 = 600; results above
        // int.MaxValue are clamped.
        return checked((int)Math.Min(int.MaxValue, (long)definition.Stats[type] * (100 + masteryPercent) / 100));
    }
}
