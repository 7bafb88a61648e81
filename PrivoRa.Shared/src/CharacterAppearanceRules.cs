namespace PrivoRa.Shared;

/// <summary>
/// Inclusive hair index bounds per profile, class and gender. A server must
/// never accept an index above the bound for the character.
/// </summary>
public static class CharacterAppearanceRules
{
    /// <summary>
    /// Bounds are inclusive, so Mir2 allows 10 styles (0 to 9). In Mir3 the Assassin check comes
    /// before gender, so a female Assassin is capped at 5, not 11.
    /// </summary>
    public static int GetMaximumHair(MirProfile profile, CharacterClass characterClass, CharacterGender gender) => profile switch
    {
        MirProfile.Mir2 => 9,
        MirProfile.Mir3 when characterClass == CharacterClass.Assassin => 5,
        MirProfile.Mir3 when gender == CharacterGender.Female => 11,
        MirProfile.Mir3 => 10,
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    public static bool IsValidHair(MirProfile profile, CharacterClass characterClass, CharacterGender gender, int hair) =>
        hair >= 0 && hair <= GetMaximumHair(profile, characterClass, gender);
}
