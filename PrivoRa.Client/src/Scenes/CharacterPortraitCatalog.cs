/*
 * Loads the sixteen character portraits from a shared image library once, turns each into a
 * texture and hands them out by profile, class and gender. The constructor reads every
 * definition's image by its index, then builds a lookup that pairs each texture with a light
 * colour chosen by profile. Get only reads that prebuilt dictionary, and Dispose releases every
 * portrait, so portraits should not be used after the catalog is disposed.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System.IO;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal sealed class CharacterPortraitCatalog : IDisposable
{
    private readonly IReadOnlyDictionary<CharacterPortraitKey, CharacterPortrait> _portraits;

    public CharacterPortraitCatalog(
        GraphicsDevice graphicsDevice,
        string dataDirectory)
    {
        string libraryPath = MapAssetPaths.GetSharedLibraryPath(
            dataDirectory,
            "Selection.Portraits.maim");
        // The array is indexed by each definition's Index, so every index must lie between 0 and
        // Definitions.Length - 1; with the 16 entries below that is 0 to 15, and an index of 16
        // would throw IndexOutOfRangeException.
        var images = new AssetLibrary.Runtime.RuntimeImage[
            Definitions.Length];

        using (var library =
            AssetLibrary.Runtime.RuntimeImageLibrary.Open(libraryPath))
        {
            foreach (PortraitDefinition definition in Definitions)
            {
                // A missing image stops construction outright, so the catalog is never built with
                // a gap in its table.
                if (!library.TryRead(definition.Index, out var image))
                {
                    throw new InvalidDataException(
                        $"Required {definition.Profile} {definition.Class} {definition.Gender} " +
                        $"portrait {definition.Index} is missing from {libraryPath}.");
                }

                images[definition.Index] = image;
            }
        }

        // Textures are made after the library is closed, from the images already read.
        // ToDictionary throws if two definitions share a profile, class and gender, and
        // GetLightColour throws for any profile other than Mir2 or Mir3.
        _portraits = Definitions.ToDictionary(
            static definition => new CharacterPortraitKey(
                definition.Profile,
                definition.Class,
                definition.Gender),
            definition => new CharacterPortrait(
                graphicsDevice.CreateTexture(images[definition.Index]),
                GetLightColour(definition.Profile)));
    }

    public CharacterPortrait Get(
        MirProfile profile,
        CharacterClass characterClass,
        CharacterGender gender)
    {
        // Throws KeyNotFoundException for any combination not listed in Definitions.
        return _portraits[new CharacterPortraitKey(
            profile,
            characterClass,
            gender)];
    }

    public void Dispose()
    {
        foreach (CharacterPortrait portrait in _portraits.Values)
            portrait.Dispose();
    }

    /// <summary>
    /// Gives Mir2 portraits a blue light (0.12, 0.62, 1.0) and Mir3 portraits an orange one (1.0,
    /// 0.38, 0.08), both fully opaque.
    /// </summary>
    private static Color4 GetLightColour(MirProfile profile)
    {
        return profile switch
        {
            MirProfile.Mir2 => new Color4(0.12f, 0.62f, 1.0f, 1.0f),
            MirProfile.Mir3 => new Color4(1.0f, 0.38f, 0.08f, 1.0f),
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };
    }

    private readonly record struct CharacterPortraitKey(
        MirProfile Profile,
        CharacterClass Class,
        CharacterGender Gender);

    private readonly record struct PortraitDefinition(
        MirProfile Profile,
        CharacterClass Class,
        CharacterGender Gender,
        int Index);

    /// <summary>
    /// Index is both the image's position in the library and its slot in the images array; it
    /// counts up from 0 to 15, Mir2 before Mir3 and male before female within each class.
    /// </summary>
    private static readonly PortraitDefinition[] Definitions =
    [
        new(MirProfile.Mir2, CharacterClass.Warrior,
            CharacterGender.Male, 0),
        new(MirProfile.Mir2, CharacterClass.Warrior,
            CharacterGender.Female, 1),
        new(MirProfile.Mir2, CharacterClass.Wizard,
            CharacterGender.Male, 2),
        new(MirProfile.Mir2, CharacterClass.Wizard,
            CharacterGender.Female, 3),
        new(MirProfile.Mir2, CharacterClass.Taoist,
            CharacterGender.Male, 4),
        new(MirProfile.Mir2, CharacterClass.Taoist,
            CharacterGender.Female, 5),
        new(MirProfile.Mir2, CharacterClass.Assassin,
            CharacterGender.Male, 6),
        new(MirProfile.Mir2, CharacterClass.Assassin,
            CharacterGender.Female, 7),
        new(MirProfile.Mir3, CharacterClass.Warrior,
            CharacterGender.Male, 8),
        new(MirProfile.Mir3, CharacterClass.Warrior,
            CharacterGender.Female, 9),
        new(MirProfile.Mir3, CharacterClass.Wizard,
            CharacterGender.Male, 10),
        new(MirProfile.Mir3, CharacterClass.Wizard,
            CharacterGender.Female, 11),
        new(MirProfile.Mir3, CharacterClass.Taoist,
            CharacterGender.Male, 12),
        new(MirProfile.Mir3, CharacterClass.Taoist,
            CharacterGender.Female, 13),
        new(MirProfile.Mir3, CharacterClass.Assassin,
            CharacterGender.Male, 14),
        new(MirProfile.Mir3, CharacterClass.Assassin,
            CharacterGender.Female, 15)
    ];
}
