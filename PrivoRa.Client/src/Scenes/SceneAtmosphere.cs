/*
 * Defines fixed sets of animated glow and drifting sprites for the login and selection screens of
 * two scene styles, and draws any such set each frame from a texture atlas. The scene methods
 * build AtmosphereElement arrays through GlowAt, DriftFrom and Drift, which fill in the timing
 * fields. Draw then takes the elapsed time and, for each element, derives a drift position, a
 * pulsing and fading alpha and an atlas cell, and issues one additive tinted draw. No state is
 * kept between frames, so the animation depends only on the elapsed time passed in.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;


namespace PrivoRa.Client.Scenes;

internal static class SceneAtmosphere
{
    /// <summary>
    /// The atlas is treated as a 4 by 4 grid, so cells run 0 to 15 and the cell size is the texture
    /// size divided by these counts.
    /// </summary>
    private const int AtlasColumns = 4;
    private const int AtlasRows = 4;
    /// <summary>
    /// Multiplies each element's computed alpha in Draw before that alpha is clamped to 1.
    /// </summary>
    private const float ReviewIntensity = 3F;

    /// <summary>
    /// Glows stay in place and pulse, while drifts move across the screen and fade in and out over
    /// each cycle.
    /// </summary>
    public static AtmosphereElement[] Mir2Login()
    {
        return
        [
            GlowAt(8, new AtmospherePoint(83, 196), 150, 150, .18F, .92F, 1, .32F, 2.7F, .36F, .1F),
            GlowAt(9, new AtmospherePoint(1197, 196), 150, 150, .18F, .92F, 1, .32F, 3.1F, .34F, .55F),
            GlowAt(10, new AtmospherePoint(641, 284), 100, 100, .16F, .86F, 1, .26F, 3.7F, .31F, .32F),
            Drift(0, 000, 470, 430, 165, 240, -8, 10, .12F, .80F, .96F, 1, .36F),
            Drift(1, 850, 490, 430, 155, -240, -7, 12, .58F, .80F, .96F, 1, .32F),
            Drift(12, 425, 356, 230, 230, 35, -90, 11, .64F, .18F, .55F, .86F, .13F)
        ];
    }

    public static AtmosphereElement[] Mir3Login()
    {
        // Shared anchor points keep each glow aligned with the drifts that DriftFrom places around
        // it, so moving one point moves every element built from it.
        var leftSource = new AtmospherePoint(140, 466);
        var rightSource = new AtmospherePoint(1190, 469);

        return
        [
            GlowAt(8, leftSource, 170, 170, 1, .34F, .07F, .32F, 2.3F, .18F, .08F),
            GlowAt(9, rightSource, 170, 170, 1, .34F, .07F, .32F, 2.8F, .17F, .62F),
            GlowAt(10, new AtmospherePoint(127, 284), 110, 110, 1, .42F, .10F, .18F, 3.4F, .10F, .31F),
            GlowAt(11, new AtmospherePoint(1185, 284), 110, 110, 1, .42F, .10F, .18F, 3.8F, .10F, .78F),
            DriftFrom(4, leftSource, -58, -160, 116, 190, 16, -82, 9, .08F, 1, .43F, .12F, .18F),
            DriftFrom(5, rightSource, -58, -160, 116, 190, -14, -86, 10, .52F, 1, .43F, .12F, .18F),
            DriftFrom(12, leftSource, -85, -124, 170, 170, 24, -120, 8, .31F, 1, .30F, .05F, .20F),
            DriftFrom(15, rightSource, -85, -124, 170, 170, -20, -118, 8.5F, .73F, 1, .30F, .05F, .20F)
        ];
    }

    public static AtmosphereElement[] Mir2Selection()
    {
        return
        [
            GlowAt(8, new AtmospherePoint(194, 571), 180, 180, .18F, .94F, 1, .35F, 2.5F, .36F, .08F),
            GlowAt(9, new AtmospherePoint(602, 398), 115, 115, .18F, .94F, 1, .35F, 3, .34F, .47F),
            GlowAt(10, new AtmospherePoint(883, 414), 145, 145, .16F, .86F, 1, .30F, 3.8F, .31F, .24F),
            Drift(1, 000, 500, 600, 170, 280, -6, 11, .12F, .75F, .94F, 1, .36F),
            Drift(3, 600, 555, 620, 150, -260, -5, 13, .61F, .75F, .94F, 1, .32F),
            Drift(14, 336, 382, 250, 250, 28, -94, 12, .69F, .16F, .62F, .92F, .14F)
        ];
    }

    public static AtmosphereElement[] Mir3Selection()
    {
        var leftSource = new AtmospherePoint(192, 353);
        var centerSource = new AtmospherePoint(552, 354);
        var rightSource = new AtmospherePoint(735, 357);

        return
        [
            GlowAt(8, leftSource, 155, 155, 1, .36F, .07F, .34F, 2.2F, .18F, .06F),
            GlowAt(9, centerSource, 155, 155, 1, .36F, .07F, .34F, 2.7F, .16F, .39F),
            GlowAt(10, rightSource, 145, 145, 1, .36F, .07F, .26F, 3.2F, .14F, .74F),
            DriftFrom(4, leftSource, -52, -143, 105, 180, 12, -80, 8.5F, .10F, 1, .40F, .10F, .18F),
            DriftFrom(6, centerSource, -52, -170, 105, 180, -10, -84, 9.5F, .49F, 1, .40F, .10F, .18F),
            DriftFrom(12, leftSource, -90, -91, 180, 180, 22, -128, 7.5F, .28F, 1, .28F, .05F, .23F),
            DriftFrom(15, centerSource, -90, -118, 180, 180, -16, -124, 8.2F, .70F, 1, .28F, .05F, .23F)
        ];
    }

    public static void Draw(
        GraphicsDevice graphicsDevice,
        GraphicsTexture atlas,
        IReadOnlyList<AtmosphereElement> elements,
        UiViewport viewport,
        TimeSpan elapsed)
    {
        var animationSeconds = (float)elapsed.TotalSeconds;
        var cellWidth = atlas.Width / (float)AtlasColumns;
        var cellHeight = atlas.Height / (float)AtlasRows;

        foreach (var element in elements)
        {
            // A zero Duration, as every GlowAt element has, pins progress at 0 so the element
            // never drifts. Otherwise Duration 10, Phase .12 and 5 seconds elapsed give cycle .62
            // and progress .62, and progress wraps back to 0 every Duration seconds.
            var cycle = element.Duration == 0 ? 0F : animationSeconds / element.Duration + element.Phase;
            var progress = cycle % 1F;
            // Scales brightness by 1 ± Pulse on a sine with period PulseDuration, and the Phase
            // offset keeps elements with equal periods from pulsing in step.
            var pulse = 1F + MathF.Sin((animationSeconds / element.PulseDuration + element.Phase) * (2F * MathF.PI)) * element.Pulse;
            // For drifting elements sin(progress·π) is 0 at progress 0 and 1 and peaks at .5, so
            // the sprite is invisible at the moment it jumps back to its start.
            var fade = element.FadeEnds ? MathF.Sin(progress * MathF.PI) : 1F;
            // With opacity .36, pulse 1.3 and fade 1, the product .36·1.3·3 ≈ 1.40 is clamped to
            // 1.
            var alpha = Math.Min(1F, element.Opacity * pulse * fade * ReviewIntensity);

            // Cells are numbered row by row, so cell 9 is column 9 % 4 = 1 and row 9 / 4 = 2.
            var source = new System.Drawing.RectangleF(
                element.Cell % AtlasColumns * cellWidth,
                element.Cell / AtlasColumns * cellHeight,
                cellWidth,
                cellHeight);
            // Positions are relative to the viewport's top-left corner, and the element moves
            // linearly from (X, Y) by up to (DriftX, DriftY) across one cycle.
            var destination = new System.Drawing.RectangleF(
                viewport.Bounds.Left + element.X + element.DriftX * progress,
                viewport.Bounds.Top + element.Y + element.DriftY * progress,
                element.Width,
                element.Height);

            graphicsDevice.DrawTintedTextureRegion(
                atlas,
                source,
                destination,
                viewport,
                TextureBlend.Additive,
                new Vortice.Mathematics.Color4(element.Red, element.Green, element.Blue, alpha));
        }
    }

    /// <summary>
    /// Turns a center point into a top-left corner, so source (83, 196) with size 150 gives X = 8
    /// and Y = 121. It sets zero drift and duration and leaves fading off, so only the pulse
    /// animates.
    /// </summary>
    private static AtmosphereElement GlowAt(
        int cell,
        AtmospherePoint source,
        float width,
        float height,
        float red,
        float green,
        float blue,
        float opacity,
        float pulseDuration,
        float pulse,
        float phase)
    {
        return new AtmosphereElement(
            cell,
            source.X - width / 2F,
            source.Y - height / 2F,
            width,
            height,
            0,
            0,
            0,
            phase,
            red,
            green,
            blue,
            opacity,
            pulseDuration,
            pulse,
            false);
    }

    /// <summary>
    /// Places a drift relative to a shared anchor, so left source (140, 466) with offset (-58,
    /// -160) starts at (82, 306).
    /// </summary>
    private static AtmosphereElement DriftFrom(
        int cell,
        AtmospherePoint source,
        float offsetX,
        float offsetY,
        float width,
        float height,
        float driftX,
        float driftY,
        float duration,
        float phase,
        float red,
        float green,
        float blue,
        float opacity)
    {
        return Drift(
            cell,
            source.X + offsetX,
            source.Y + offsetY,
            width,
            height,
            driftX,
            driftY,
            duration,
            phase,
            red,
            green,
            blue,
            opacity);
    }

    /// <summary>
    /// Drifts get a fixed pulse amplitude of .1 with a period of 0.73 times the drift duration, and
    /// fading is turned on.
    /// </summary>
    private static AtmosphereElement Drift(
        int cell,
        float x,
        float y,
        float width,
        float height,
        float driftX,
        float driftY,
        float duration,
        float phase,
        float red,
        float green,
        float blue,
        float opacity)
    {
        return new AtmosphereElement(
            cell,
            x,
            y,
            width,
            height,
            driftX,
            driftY,
            duration,
            phase,
            red,
            green,
            blue,
            opacity,
            duration * .73F,
            .1F,
            true);
    }
}

/// <summary>
/// Screen coordinate in the same space as an element's X and Y, before the viewport offset is
/// added.
/// </summary>
internal readonly record struct AtmospherePoint(float X, float Y);

/// <summary>
/// FadeEnds turns on the sine fade over each drift cycle. A zero Duration disables drift entirely.
/// </summary>
internal readonly record struct AtmosphereElement(
    int Cell,
    float X,
    float Y,
    float Width,
    float Height,
    float DriftX,
    float DriftY,
    float Duration,
    float Phase,
    float Red,
    float Green,
    float Blue,
    float Opacity,
    float PulseDuration,
    float Pulse,
    bool FadeEnds);
