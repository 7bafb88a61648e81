/*
 * Maps a profile and image offset to a companion's artwork and animation layout. Select picks an
 * image index, a quadrant of a 2×2 sheet and a fractional portrait box, and Source turns these
 * into pixel rectangles for a given image size. CompanionSpriteLayout keys its standing and
 * walking layouts on the same exact offsets.
 */
using System.Collections.Generic;
using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// Tile ranges over 0–3 for the quadrant, and Portrait holds fractions of one quadrant, not pixels.
/// </summary>
internal sealed record CompanionArtwork(int ImageIndex, int Tile, RectangleF Portrait)
{
    /// <summary>
    /// Returns null for any offset not listed under the profile, and for profiles other than Mir3
    /// and Mir2; offsets must match exactly, so 995 finds nothing.
    /// </summary>
    public static CompanionArtwork? Select(MirProfile profile, int offset)
    {
        return profile == MirProfile.Mir3
            ? offset switch
            {
                0 => new(8, 0, new(0.44f, 0.1f, 0.35f, 0.525f)),
                1000 => new(8, 2, new(0.39f, 0.14f, 0.35f, 0.525f)),
                2000 => new(8, 3, new(0.36f, 0.15f, 0.34f, 0.51f)),
                3000 => new(9, 0, new(0.6f, 0.08f, 0.28f, 0.42f)),
                4000 => new(9, 1, new(0.57f, 0.1f, 0.32f, 0.48f)),
                5000 => new(9, 2, new(0.58f, 0.1f, 0.28f, 0.42f)),
                6000 => new(9, 3, new(0.6f, 0.3f, 0.28f, 0.42f)),
                7000 => new(10, 0, new(0.4f, 0.1f, 0.35f, 0.525f)),
                8000 => new(10, 1, new(0.47f, 0.12f, 0.32f, 0.48f)),
                9000 => new(10, 2, new(0.44f, 0.22f, 0.25f, 0.375f)),
                _ => null
            }
            : profile == MirProfile.Mir2
                ? offset switch
                {
                    0 => new(8, 1, new(0.44f, 0.1f, 0.35f, 0.525f)),
                    490 => new(11, 0, new(0.4f, 0.29f, 0.28f, 0.42f)),
                    1060 => new(11, 1, new(0.49f, 0.15f, 0.29f, 0.435f)),
                    1550 => new(11, 2, new(0.4f, 0.12f, 0.29f, 0.435f)),
                    2120 => new(11, 3, new(0.47f, 0.3f, 0.3f, 0.45f)),
                    2610 => new(12, 0, new(0.44f, 0.13f, 0.25f, 0.375f)),
                    3100 => new(12, 1, new(0.47f, 0.17f, 0.28f, 0.42f)),
                    3590 => new(12, 2, new(0.47f, 0.2f, 0.3f, 0.45f)),
                    4000 => new(12, 3, new(0.32f, 0.15f, 0.4f, 0.6f)),
                    4730 => new(13, 0, new(0.4f, 0.2f, 0.29f, 0.435f)),
                    5090 => new(13, 1, new(0.43f, 0.29f, 0.28f, 0.42f)),
                    5580 => new(13, 2, new(0.44f, 0.17f, 0.29f, 0.435f)),
                    6070 => new(13, 3, new(0.38f, 0.16f, 0.31f, 0.465f)),
                    6560 => new(14, 0, new(0.48f, 0.16f, 0.29f, 0.435f)),
                    7050 => new(14, 1, new(0.42f, 0.13f, 0.3f, 0.45f)),
                    _ => null
                }
                : null;
    }

    public RectangleF Source(int width, int height, bool portrait)
    {
        // The sheet is split into two columns and two rows, so odd sizes give fractional cells.
        var cellWidth = width / 2f;
        var cellHeight = height / 2f;
        // Tile % 2 picks the column and Tile / 2 the row: with a 512×512 image, Tile 3 gives the
        // cell (256, 256, 256, 256).
        var tile = new RectangleF(
            Tile % 2 * cellWidth,
            Tile / 2 * cellHeight,
            cellWidth,
            cellHeight);
        // The portrait box is scaled into the chosen cell: Portrait (0.44, 0.1, 0.35, 0.525) in
        // that cell gives about (368.6, 281.6, 89.6, 134.4).
        return portrait
            ? new(
                tile.Left + Portrait.X * cellWidth,
                tile.Top + Portrait.Y * cellHeight,
                Portrait.Width * cellWidth,
                Portrait.Height * cellHeight)
            : tile;
    }
}

internal static class CompanionSpriteLayout
{
    /// <summary>
    /// Creates the core-owned source layout for one companion album.
    /// </summary>
    public static Dictionary<MonsterSpriteAction, MonsterAnimationLayout> Create(MirProfile profile, int imageOffset)
    {
        // Item1 feeds the Standing layout and Item2 the Walking layout; unknown Mir2 offsets and
        // every other profile fall back to (4, 6).
        var stand = profile switch
        {
            MirProfile.Mir2 => imageOffset switch
            {
                0 => (6, 6),
                490 => (4, 6),
                1060 => (6, 6),
                1550 => (4, 6),
                2120 => (6, 6),
                2610 => (4, 8),
                3100 => (6, 6),
                3590 => (6, 6),
                4000 => (6, 6),
                4730 => (6, 7),
                5090 => (6, 6),
                5580 => (6, 6),
                6070 => (6, 6),
                6560 => (8, 6),
                7050 => (8, 6),
                _ => (4, 6)
            },
            _ => (4, 6)
        };
        // Only these two actions get entries, so lookups for any other action find nothing here.
        return new()
        {
            [MonsterSpriteAction.Standing] = new(0, stand.Item1, 10, 500, true, 8),
            [MonsterSpriteAction.Walking] = new(80, stand.Item2, 10, 100, true, 8)
        };
    }
}
