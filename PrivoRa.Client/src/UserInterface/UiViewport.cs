/*
 * Maps a scene rectangle into a 1280×720 reference space using one uniform scale, the smaller of
 * the two axis ratios. For example, a 2560×1080 scene gives scale 1.5 and bounds of about
 * 1706.7×720.
 */
using PrivoRa.Client.Graphics;
using System;
using System.Drawing;

namespace PrivoRa.Client.UserInterface;

internal readonly record struct UiViewport(UiScale Scale, RectangleF Bounds)
{
    private const float ReferenceWidth = 1280;
    private const float ReferenceHeight = 720;

    public static UiViewport FromScene(BackgroundLayout scene)
    {
        float uniformScale = Math.Min(scene.Width / ReferenceWidth,
            scene.Height / ReferenceHeight);
        return new UiViewport(new UiScale(uniformScale),
            new RectangleF(scene.X / uniformScale, scene.Y / uniformScale,
                scene.Width / uniformScale, scene.Height / uniformScale));
    }
}
