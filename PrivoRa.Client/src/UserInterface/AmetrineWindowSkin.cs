/*
 * Draws window backgrounds as a nine-slice of one artwork texture, with an optional offset black
 * shadow, and falls back to a solid panel fill when that texture is missing.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

internal sealed class AmetrineWindowSkin(GraphicsDevice graphics)
{
    /// <summary>
    /// Without a corner size the corners keep the artwork's own border width.
    /// </summary>
    public void Draw(UiViewport viewport, RectangleF bounds)
    {
        GraphicsTexture? texture = graphics.InterfaceArtwork.Get(5);
        // Corners default to 20% of the texture's smaller side, so a 100x80 texture gives 16 and
        // no texture gives 0.
        Draw(viewport, bounds, texture is null ? 0 : Math.Min(texture.Width, texture.Height) * 0.2F);
    }

    public void Draw(UiViewport viewport, RectangleF bounds, float cornerSize, bool drawShadow = true)
    {
        // The shadow is offset 5 right and 7 down at 35% opacity, under the panel.
        if (drawShadow)
            graphics.DrawSolid(new RectangleF(bounds.Left + 5, bounds.Top + 7, bounds.Width, bounds.Height),
                viewport.Scale.Factor, new Color4(0, 0, 0, 0.35F));

        GraphicsTexture? texture = graphics.InterfaceArtwork.Get(5);
        if (texture is null)
        {
            graphics.DrawSolid(bounds, viewport.Scale.Factor, InterfacePalette.Ametrine.Panel);
            return;
        }

        float sourceInset = Math.Min(texture.Width, texture.Height) * 0.2F;
        // Clamped to half the smaller side so opposite corners never overlap; 30-wide bounds with
        // a corner size of 50 give 15.
        float drawInset = Math.Min(cornerSize, Math.Min(bounds.Width, bounds.Height) / 2);
        Span<float> sourceX = [0, sourceInset, texture.Width - sourceInset, texture.Width];
        Span<float> sourceY = [0, sourceInset, texture.Height - sourceInset, texture.Height];
        Span<float> targetX = [bounds.Left, bounds.Left + drawInset, bounds.Right - drawInset, bounds.Right];
        Span<float> targetY = [bounds.Top, bounds.Top + drawInset, bounds.Bottom - drawInset, bounds.Bottom];
        // Nine cells: corners keep their size, edge pieces stretch along one axis and the centre
        // stretches along both.
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                graphics.DrawTextureRegion(texture,
                    RectangleF.FromLTRB(sourceX[column], sourceY[row], sourceX[column + 1], sourceY[row + 1]),
                    RectangleF.FromLTRB(targetX[column], targetY[row], targetX[column + 1], targetY[row + 1]), viewport, TextureBlend.Alpha);
    }
}
