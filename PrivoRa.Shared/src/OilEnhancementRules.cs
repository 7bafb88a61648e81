/*
 * Random oil enhancement rolls: luck or conservation strength below seven moves at most one step
 * per roll, and strength then gives chances to spare durability.
 */
namespace PrivoRa.Shared;

public static class OilEnhancementRules {
    public const int MaximumEnhancement = 7;
    public const int MinimumLuck = -10;
    public const int LossRate = 20;
    public const int IncreaseRateMultiplier = 10;

    public static int RollBenediction(int luck, Random random) {
        if (luck >= MaximumEnhancement) throw new ArgumentOutOfRangeException(nameof(luck));
        // A 1-in-20 loss is checked first; at -10 luck it is skipped, so luck stops falling there.
        if (luck > MinimumLuck && random.Next(LossRate) == 0) return luck - 1;
        // Luck 3 rises with a chance of 1 in 30; zero or negative luck always rises.
        if (luck <= 0 || random.Next(luck * IncreaseRateMultiplier) == 0) return luck + 1;
        return luck;
    }

    public static int RollConservation(int strength, Random random) {
        if (strength is < 0 or >= MaximumEnhancement) throw new ArgumentOutOfRangeException(nameof(strength));
        if (strength > 0 && random.Next(LossRate) == 0) return strength - 1;
        if (strength == 0 || random.Next(strength * IncreaseRateMultiplier) == 0) return strength + 1;
        return strength;
    }

    public static bool PreventsWeaponDurabilityLoss(int strength, Random random) => strength > 0 && random.Next(strength) > 0;
    public static bool PreventsEquipmentDurabilityLoss(int strength, Random random) => strength > 0 && random.Next(3) == 0 && random.Next(strength) > 0;
}
