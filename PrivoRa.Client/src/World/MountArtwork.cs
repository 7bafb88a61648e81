/*
 * Maps a mount shape to a source rectangle on a two-by-two tile sheet; the profile picks the image
 * index, the shape-to-tile order and a portrait area measured in tile fractions.
 */
using System;
using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed class MountArtwork
{
    private readonly int[] _tiles;
    private readonly RectangleF _portrait;

    public int ImageIndex { get; }

    public MountArtwork(MirProfile profile)
    {
        (ImageIndex, _tiles, _portrait) = profile switch
        {
            MirProfile.Mir2 => (6, new[] { 0, 3, 2, 1 }, new RectangleF(.65F, .25F, .26F, .39F)),
            MirProfile.Mir3 => (7, new[] { 0, 1, 2, 3 }, new RectangleF(.65F, .015F, .26F, .39F)),
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };
    }

    public RectangleF? Source(int shape, int width, int height, bool portrait)
    {
        // The uint cast sends negative shapes down the same null path as shapes past the table.
        if ((uint)shape >= _tiles.Length) return null;
        int tile = _tiles[shape];
        float tileWidth = width / 2F;
        float tileHeight = height / 2F;
        // Tiles run row by row: under Mir2, shape 1 is tile 3, so a 200x200 sheet gives (100, 100,
        // 100, 100).
        RectangleF body = new(tile % 2 * tileWidth, tile / 2 * tileHeight, tileWidth, tileHeight);
        return portrait ? new RectangleF(
            body.X + _portrait.X * tileWidth, body.Y + _portrait.Y * tileHeight,
            _portrait.Width * tileWidth, _portrait.Height * tileHeight) : body;
    }
}
