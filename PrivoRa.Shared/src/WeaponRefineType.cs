namespace PrivoRa.Shared;

/// <summary>
/// The elemental members come last, in CombatElement order, because WeaponRefineRules stores the
/// affinity as the distance from Fire plus one.
/// </summary>
public enum WeaponRefineType : byte
{
    DC,
    /// <summary>
    /// Raises MaxDC, the same refine as DC.
    /// </summary>
    Attack = DC,
    SpellPower,
    Fire,
    Ice,
    Lightning,
    Wind,
    Holy,
    Dark,
    Phantom
}
