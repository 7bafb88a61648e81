/*
 * Bundles a character's look into one value and picks its sprite group from three flags: Mir3
 * profile, assassin class, female gender.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared;

namespace PrivoRa.Client.World.Objects;

internal record struct CharacterAppearance(
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender,
    int Hair,
    int HairColour,
    int WeaponShape,
    int WeaponColour,
    int ArmourShape,
    int ArmourColour,
    int ArmourImage,
    int Light,
    int MountShape = -1)
{
    /// <summary>
    /// Set once at construction, so a with-expression copies the old group rather than recomputing
    /// it.
    /// </summary>
    public CharacterSpriteGroup SpriteGroup { get; } = CharacterSpriteLayout.SelectGroup(
        Profile == MirProfile.Mir3,
        Class == CharacterClass.Assassin,
        Gender == CharacterGender.Female);
}
