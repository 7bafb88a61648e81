namespace PrivoRa.Shared;

/// <summary>The identity and selection presentation fields for one roster character.</summary>
public readonly record struct CharacterSummary(long Id, string Name, MirProfile Profile,
    CharacterClass Class, CharacterGender Gender, int Level, string Location);
