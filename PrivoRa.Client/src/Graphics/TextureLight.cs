/*
 * A colour band with position, width and strength; zero strength disables it.
 */
using Vortice.Mathematics;
namespace PrivoRa.Client.Graphics;

internal readonly record struct TextureLight(Color4 Colour, float Position, float Width, float Strength)
{
    public static TextureLight None => default;

    public bool Enabled => Strength is not 0F;
}
