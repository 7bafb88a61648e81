namespace PrivoRa.Shared;

/// <summary>
/// Item, character and monster stats. Sent as one byte and parsed from stored text by name, so new
/// members go at the end. The elemental attacks stay contiguous from FireAttack to
/// PhantomAttack (WeaponRefineRules.IsElement).
/// </summary>
public enum StatType : byte
{
    None,
    /// <summary>
    /// No stat chosen; the same value as None.
    /// </summary>
    Unknown = None,
    Health,
    Mana,
    MinAC,
    MaxAC,
    MinAMC,
    MaxAMC,
    MinDC,
    MaxDC,
    MinMC,
    MaxMC,
    MinSC,
    MaxSC,
    Accuracy,
    Agility,
    AttackSpeed,
    SlowAttack,
    Luck,
    CriticalChance,
    PoisonAttack,
    PoisonResistance,
    MagicResistance,
    FireAttack,
    IceAttack,
    LightningAttack,
    WindAttack,
    HolyAttack,
    DarkAttack,
    PhantomAttack,
    FireResistance,
    IceResistance,
    LightningResistance,
    WindResistance,
    HolyResistance,
    DarkResistance,
    PhantomResistance,
    Comfort,
    PickupRadius,
    CoolEye,
    ExperienceRate,
    SkillExperienceRate,
    DropRate,
    GoldRate,
    CompanionExperienceRate,
    CompanionInventorySize,
    BestiaryKnowledgeRate,
    KnowledgeRate,
    MiningSpeed,
    GemDurability,
    RefineDurability,
    RefineAffinity,
    DurationMilliseconds
}
