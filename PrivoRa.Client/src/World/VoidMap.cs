/*
 * Builds a fixed 100 by 100 map whose floor cells draw image index 0 from the Mir2 asset profile.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal static class VoidMap
{
    public const int FloorImageIndex = 0;
    public const MirProfile AssetProfile = MirProfile.Mir2;
    public static readonly MapLayer FloorLayer = new(0, FloorImageIndex);

    public static MapData Create()
    {
        const int width = 100;
        const int height = 100;
        var cells = new MapCell[width * height];
        // Only cells where both coordinates are even get a floor cell; the rest keep their default
        // value. For example, cell (2,4) sits at index 2 + 4 * 100 = 402.
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
                cells[x + y * width] = new MapCell(false, 0, FloorLayer, null, null);
        }

        return new MapData(width, height, cells);
    }
}
