namespace PrivoRa.Shared;

/// <summary>One selectable additional bonus and its inclusive maximum.</summary>
public readonly record struct CompanionBonusOption(int Level, StatType Stat, int Maximum, int Weight);
