/*
 * Holds one map layer's resolved frame textures and drawing flags for the renderer. It picks an
 * animation frame by wrapping a frame counter over its frame array, and reports whether its first
 * frame has one of two fixed sizes when it is not row-sorted.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

internal sealed class MapRenderLayer
{
    private readonly MapTextureReference?[] _frames;

    public MapRenderLayer(
        MapTextureReference?[] frames,
        bool blend,
        bool rowSorted,
        bool ignoreImageOffset,
        bool drawOnFloor,
        Point? animationOffset)
    {
        _frames = frames;
        Blend = blend;
        RowSorted = rowSorted;
        IgnoreImageOffset = ignoreImageOffset;
        DrawOnFloor = drawOnFloor;
        AnimationOffset = animationOffset;
    }

    /// <summary>
    /// Built by MapTextureCatalog only when the first image loaded, so slot 0 is never null for
    /// those layers. Later slots may be null.
    /// </summary>
    public GraphicsTexture FirstFrame => _frames[0]!.Use();
    public bool Blend { get; }
    public bool RowSorted { get; }
    public bool IgnoreImageOffset { get; }
    public bool DrawOnFloor { get; }
    public Point? AnimationOffset { get; }
    public bool IsAnimated => _frames.Length > 1;

    /// <summary>
    /// Only the first frame's size is checked, so an animated layer is judged by its first frame
    /// alone.
    /// </summary>
    public bool IsFlatCellTile =>
        !RowSorted &&
        ((FirstFrame.Width == 48 && FirstFrame.Height == 32) ||
         (FirstFrame.Width == 96 && FirstFrame.Height == 64));

    public bool TryGetFrame(long animationFrame, out GraphicsTexture? texture)
    {
        // The counter wraps over the frame count: with 3 frames, frame 7 gives index 1. Returns
        // false for a slot whose image was missing. The texture is then null.
        MapTextureReference? reference = _frames[animationFrame % _frames.Length];
        texture = reference?.Use();
        return reference is not null;
    }
}
