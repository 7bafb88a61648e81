/*
 * Maps a numeric shadow type to a generated shadow projection: some types get none (null), others
 * flat or projected, and any unlisted type throws InvalidDataException.
 */
using PrivoRa.AssetLibrary;

namespace PrivoRa.Client.World;

internal static class WorldShadowRules
{
    public static WorldShadowProjection? GetGeneratedProjection(int shadowType)
    {
        return shadowType switch
        {
            0 or 48 or 51 => null,
            50 => WorldShadowProjection.Flat,
            49 or 176 or 177 => WorldShadowProjection.Projected,
            _ => throw new InvalidDataException(
                $"Unsupported world shadow type {shadowType}.")
        };
    }
}
