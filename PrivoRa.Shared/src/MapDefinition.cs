/*
 * Immutable description of a map with its assets, lighting, mount rule and optional fight and
 * mining settings.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

public readonly record struct MapDefinition(
    long Id,
    MirProfile Profile,
    string Name,
    string FileName,
    string MusicFileName,
    MapLightSetting Light,
    bool MountsAllowed)
{
    public bool Fight { get; init; }

    /// <summary>
    /// The primary constructor runs this initializer, but default(MapDefinition) does not.
    /// </summary>
    public MiningTable Mining { get; init; } = new();
}
