using System.Text.Json;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// The Mir 3 magic presentation table (frames, timing, light, blend and playback flags of each
/// effect), read once from MagicInfo.json in the Mir 3 data folder. The file holds one array of
/// rows per section, each row named by its EffectId.
/// </summary>
internal static class Mir3MagicPresentationData
{
    public const string FileName = "MagicInfo.json";

    private static readonly Lazy<IReadOnlyDictionary<Mir3MagicPresentationKey, Mir3MagicPresentationDefinition>> Definitions =
        new(() => Load(Path.Combine(
            MapAssetPaths.GetLibraryDirectory(ClientAssetPaths.DataDirectory, MirProfile.Mir3),
            FileName)));

    /// <summary>
    /// A row the table does not hold is bad data, not a default.
    /// </summary>
    public static Mir3MagicPresentationDefinition Get(Mir3MagicPresentationSection section, int effectId)
        => Definitions.Value.TryGetValue(new Mir3MagicPresentationKey(section, effectId), out Mir3MagicPresentationDefinition definition)
            ? definition
            : throw new InvalidDataException($"The Mir 3 magic presentation table has no {section} effect {effectId}.");

    private static IReadOnlyDictionary<Mir3MagicPresentationKey, Mir3MagicPresentationDefinition> Load(string path)
    {
        Dictionary<Mir3MagicPresentationSection, Mir3MagicPresentationDefinition[]> sections;
        using (FileStream stream = File.OpenRead(path))
        {
            sections = JsonSerializer.Deserialize<Dictionary<Mir3MagicPresentationSection, Mir3MagicPresentationDefinition[]>>(stream)
                ?? throw new InvalidDataException($"{path} holds no magic presentation table.");
        }

        Dictionary<Mir3MagicPresentationKey, Mir3MagicPresentationDefinition> definitions = [];
        foreach ((Mir3MagicPresentationSection section, Mir3MagicPresentationDefinition[] rows) in sections)
        {
            foreach (Mir3MagicPresentationDefinition row in rows)
            {
                if (!definitions.TryAdd(new Mir3MagicPresentationKey(section, row.EffectId), row))
                    throw new InvalidDataException($"{path} repeats {section} effect {row.EffectId}.");
            }
        }

        return definitions;
    }
}
