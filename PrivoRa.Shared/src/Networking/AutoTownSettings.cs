namespace PrivoRa.Shared.Networking;

/// <summary>
/// Auto Town policy: which town services auto-play may use, and which shortages send it back to
/// town.
/// </summary>
public readonly record struct AutoTownSettings(
    bool CanAutoSell,
    bool CanAutoRepair,
    bool CanAutoBuy,
    bool ReturnWhenNoHealthPotions,
    bool ReturnWhenNoManaPotions,
    bool ReturnWhenZeroDurability,
    bool ReturnWhenNoPoison,
    bool ReturnWhenNoAmulets,
    bool ReturnWhenNoFreeSlots)
{
    public static readonly AutoTownSettings Default = new(
        true, true, true, true, true, true, true, true, true);
}
