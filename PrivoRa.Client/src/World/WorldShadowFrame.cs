/*
 * Pairs a shadow texture with its X and Y position and its projection.
 */
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

internal readonly record struct WorldShadowFrame(
    GraphicsTexture Texture,
    int X,
    int Y,
    WorldShadowProjection Projection);
