/*
 * Fits a portrait texture into a fixed slot and draws it either animated, with a slight periodic
 * scale change and a moving light, or as a static square crop for icon use.
 * CharacterPortraitPlacement.Fit turns the slot and a scale multiplier into a
 * CharacterPortraitTransform. Draw turns that transform into a target rectangle for the graphics
 * device. The portrait keeps the texture it is given and disposes it with itself.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal readonly record struct CharacterPortraitPlacement(
    RectangleF Bounds, float Fill = 1f)
{
    public CharacterPortraitTransform Fit(GraphicsTexture texture, float scaleMultiplier)
    {
        // Uses the smaller of the two axis ratios so the whole texture fits inside the slot. For
        // example, a 200x300 slot and a 100x200 texture give min(2, 1.5) = 1.5.
        var scale = Math.Min(Bounds.Width / texture.Width,
                             Bounds.Height / texture.Height) * Fill * scaleMultiplier;
        // The result is centred horizontally and rests on the slot's bottom edge. In the 1.5
        // example the image is 150 wide and starts 25 in from the left.
        return new(Bounds.Left + (Bounds.Width - texture.Width * scale) / 2f,
                   Bounds.Bottom - texture.Height * scale, scale);
    }
}

internal readonly record struct CharacterPortraitTransform(
    float OriginX, float OriginY, float Scale);

internal sealed class CharacterPortrait : IDisposable
{
    private GraphicsTexture texture;
    private Color4 lightColour;   // the light sweep's colour

    private const float BreathPeriodSeconds = 4f, BreathScale = .004f,
                        LightSweepSeconds = 6f;

    public CharacterPortrait(GraphicsTexture texture, Color4 lightColour)
    {
        this.texture = texture;
        this.lightColour = lightColour;
    }

    /// <param name="placement">the stable portrait slot the texture is fitted into</param>
    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport,
                        CharacterPortraitPlacement placement, TimeSpan elapsed)
    {
        // a slow breath and a periodic light sweep, drawn in place
        var breath = (float)(elapsed.TotalSeconds * Math.PI * 2 / BreathPeriodSeconds);
        // Stays within 1 ± 0.004, so the fitted size changes by at most 0.4 percent either way
        // over each four-second cycle.
        var size = 1f + MathF.Sin(breath) * BreathScale;
        var sweep = (float)(elapsed.TotalSeconds % LightSweepSeconds) / LightSweepSeconds;
        // The sweep fraction runs from 0 to 1 every six seconds, moving the light's first position
        // argument from -0.25 to 1.25.
        var light = new TextureLight(lightColour, -.25f + sweep * 1.5f, .30f, .40f);

        var fit = placement.Fit(texture, size);
        var scale = fit.Scale;
        // The texture's X and Y offsets are scaled with it, so the target rectangle keeps them
        // relative to the fitted origin.
        var target = new RectangleF(
            fit.OriginX + texture.X * scale, fit.OriginY + texture.Y * scale,
            texture.Width * scale, texture.Height * scale);
        graphicsDevice.DrawTexture(texture, target, viewport,
                                      TextureBlend.Alpha, 1f, light, TextureEffect.None);
    }

    /// <summary>Draws a square, horizontally centred crop of the portrait without animation or light.</summary>
    public void DrawIcon(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF bounds)
    {
        // The crop always starts at the top edge. A 200x120 texture gives side 120 and a source
        // starting 40 in from the left.
        var side = Math.Min(texture.Width, texture.Height);
        var source = new RectangleF((texture.Width - side) / 2f, 0f, side, side);
        graphicsDevice.DrawTextureRegion(texture, source, bounds, viewport,
                                            TextureBlend.Alpha, 1f);
    }

    public void Dispose() => texture.Dispose();
}
