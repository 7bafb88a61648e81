/*
 * Computes the rectangle for drawing a texture centred in a client area, stretching each axis to
 * fill it or, when the aspect ratio is preserved, using one shared scale.
 */
namespace PrivoRa.Client.Graphics;

internal readonly record struct BackgroundLayout(
    float X,
    float Y,
    float Width,
    float Height,
    float ScaleX,
    float ScaleY)
{
    public static BackgroundLayout Calculate(
        int textureWidth,
        int textureHeight,
        System.Drawing.Size clientSize,
        bool preserveAspectRatio)
    {
        float sourceScaleX = (float)clientSize.Width / textureWidth;
        float sourceScaleY = (float)clientSize.Height / textureHeight;

        if (preserveAspectRatio)
        {
            // The smaller scale keeps the whole texture inside: a 400x200 texture in an 800x600
            // client gets 2 and 3, both become 2, giving 800x400 at (0, 100).
            sourceScaleX = sourceScaleY = Math.Min(sourceScaleX, sourceScaleY);
        }

        float width = textureWidth * sourceScaleX;
        float height = textureHeight * sourceScaleY;

        return new BackgroundLayout(
            (clientSize.Width - width) / 2,
            (clientSize.Height - height) / 2,
            width,
            height,
            sourceScaleX,
            sourceScaleY);
    }
}
