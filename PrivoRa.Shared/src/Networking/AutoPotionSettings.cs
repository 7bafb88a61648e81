/*
 * Holds the Auto Potion switch, the HP and MP trigger percentages and the potion style. The
 * default is enabled, 50% for both thresholds and BestFit.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Auto Potion policy. Thresholds are whole-number percentages
/// of HP or MP.
/// </summary>
public readonly record struct AutoPotionSettings(
    bool Enabled,
    byte HealthThresholdPercent,
    byte ManaThresholdPercent,
    AutoPotionStyle Style)
{
    public const byte MinimumThresholdPercent = 1;
    public const byte MaximumThresholdPercent = 100;

    public static readonly AutoPotionSettings Default = new(
        Enabled: true,
        HealthThresholdPercent: 50,
        ManaThresholdPercent: 50,
        Style: AutoPotionStyle.BestFit);

    public bool IsValid
    {
        get
        {
            // Both thresholds must lie in 1..100, so 0 and any byte from 101 to 255 fail.
            // Enum.IsDefined rejects a Style cast from a number that has no named member.
            return HealthThresholdPercent is >= MinimumThresholdPercent and <= MaximumThresholdPercent
                && ManaThresholdPercent is >= MinimumThresholdPercent and <= MaximumThresholdPercent
                && Enum.IsDefined(Style);
        }
    }
}
