/*
 * Classifies MagicType values. The attack checks are plain pattern matches. Passive status, game
 * profile and character class are derived after Validate rejects None and undefined values.
 * Profile and class come from the numeric value: at least 400 means Mir3, and the hundreds digit
 * within each 400 block picks the class. GetTypes enumerates every defined value and filters by
 * profile and class, and GetDefault takes the first match.
 */
using System.Diagnostics;

namespace PrivoRa.Shared;

public static class MagicTypeRules
{
    public static bool IsRetainedAttackMagic(MagicType type) => type is
        MagicType.Mir2Thrusting or
        MagicType.Mir2HalfMoon or
        MagicType.Mir2CrossHalfMoon or
        MagicType.Mir2DoubleSlash or
        MagicType.Mir3Thrusting or
        MagicType.Mir3HalfMoon or
        MagicType.Mir3DestructiveSurge;

    /// <summary>
    /// No validation here, so None or an undefined value simply returns false.
    /// </summary>
    public static bool IsAttackMagic(MagicType type) =>
        IsRetainedAttackMagic(type) ||
        type is MagicType.Mir2Slaying or MagicType.Mir3Slaying or MagicType.Mir3FullBloom or
            MagicType.Mir3WhiteLotus or MagicType.Mir3RedLotus or MagicType.Mir3SweetBrier or
            MagicType.Mir3Karma or MagicType.Mir3FlameSplash;

    /// <summary>
    /// A magic that is cast rather than always in effect.
    /// </summary>
    public static bool IsActiveMagic(MagicType type) => !IsPassive(type);

    /// <summary>
    /// Unlike the attack checks, this throws ArgumentOutOfRangeException for None or undefined
    /// values. IsActiveMagic inherits that behaviour.
    /// </summary>
    public static bool IsPassive(MagicType type)
    {
        Validate(type);
        return type switch
        {
            MagicType.Mir2Fencing or
            MagicType.Mir2Slaying or
            MagicType.Mir2SlashingBurst or
            MagicType.Mir2SpiritSword or
            MagicType.Mir2PetEnhancer or
            MagicType.Mir2FatalSword or
            MagicType.Mir2MPEater or
            MagicType.Mir2DarkBody or
            MagicType.Mir2Hemorrhage or
            MagicType.Mir3Swordsmanship or
            MagicType.Mir3PotionMastery or
            MagicType.Mir3Slaying or
            MagicType.Mir3Assault or
            MagicType.Mir3SpiritSword or
            MagicType.Mir3EmpoweredHealing or
            MagicType.Mir3GreaterPoisonDust or
            MagicType.Mir3AugmentExplosiveTalisman or
            MagicType.Mir3AugmentEvilSlayer or
            MagicType.Mir3AugmentPurification or
            MagicType.Mir3OathOfThePerished or
            MagicType.Mir3WillowDance or
            MagicType.Mir3VineTreeDance or
            MagicType.Mir3Discipline or
            MagicType.Mir3CalamityOfFullMoon or
            MagicType.Mir3PledgeOfBlood or
            MagicType.Mir3TouchOfTheDeparted or
            MagicType.Mir3WaningMoon or
            MagicType.Mir3GhostWalk or
            MagicType.Mir3ElementalPuppet or
            MagicType.Mir3Rejuvenation or
            MagicType.Mir3BloodyFlower or
            MagicType.Mir3AdventOfDemon or
            MagicType.Mir3AdventOfDevil => true,
            _ => false
        };
    }

    public static MirProfile GetProfile(MagicType type)
    {
        Validate(type);
        // For example, 412 gives Mir3 and 399 gives Mir2.
        return (int)type >= 400 ? MirProfile.Mir3 : MirProfile.Mir2;
    }

    public static CharacterClass GetClass(MagicType type)
    {
        Validate(type);
        // Example: 412 % 400 = 12, and 12 / 100 = 0, which is Warrior. 250 gives 2, Taoist. 712
        // gives 312 / 100 = 3, Assassin.
        return ((int)type % 400 / 100) switch
        {
            0 => CharacterClass.Warrior,
            1 => CharacterClass.Wizard,
            2 => CharacterClass.Taoist,
            3 => CharacterClass.Assassin,
            _ => throw new UnreachableException()
        };
    }

    public static IReadOnlyList<MagicType> GetTypes(
        MirProfile profile,
        CharacterClass characterClass)
    {
        // None is excluded first, because GetProfile would throw on it. Enum.GetValues returns
        // values sorted by their numeric value, so the array is in that order.
        return Enum.GetValues<MagicType>()
            .Where(type => type != MagicType.None &&
                GetProfile(type) == profile &&
                GetClass(type) == characterClass)
            .ToArray();
    }

    public static MagicType GetDefault(
        MirProfile profile,
        CharacterClass characterClass)
    {
        // The lowest-valued matching type. First throws InvalidOperationException when no type
        // matches the pair.
        return GetTypes(profile, characterClass).First();
    }

    private static void Validate(MagicType type)
    {
        // Enum.IsDefined catches integers cast to MagicType that name no member.
        if (type == MagicType.None || !Enum.IsDefined(type))
            throw new ArgumentOutOfRangeException(nameof(type), type,
                "Select a magic type.");
    }
}
