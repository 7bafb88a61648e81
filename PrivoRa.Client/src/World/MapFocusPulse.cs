using System.Diagnostics;
using System.Drawing;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

// Draws a shrinking, fading ring around the player marker for a short while after it is started.
// It's a pure function of wall-clock time: no timers or state to tear down, and a no-op once it has expired.
internal static class MapFocusPulse
{
	private const double DurationMilliseconds = 700;
	private const float StartRadius = 72f;
	private const float EndRadius = 8f;
	private const float Thickness = 2f;

	public static long Start() => Stopwatch.GetTimestamp();

	public static bool Draw(GraphicsDevice graphicsDevice, float scale, Rectangle clip,
		float markerX, float markerY, long startedAt)
	{
		// A zero timestamp means the pulse was never started, so nothing is drawn.
		if (startedAt == 0) return false;
		var elapsed = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
		// A negative elapsed time is treated as expired; the pulse stops drawing at 700 ms.
		if (elapsed < 0 || elapsed >= DurationMilliseconds) return false;

		var progress = (float)(elapsed / DurationMilliseconds);
		// At progress 0.5 the eased value is 0.875, so the ring has covered most of its shrink by
		// mid-way.
		var eased = 1f - MathF.Pow(1f - progress, 3); // Fast start, gentle finish
		// With scale 1 the radius runs from 72 down to 8; at progress 0.5 it is 72 - 64 * 0.875 =
		// 16.
		var radius = (StartRadius + (EndRadius - StartRadius) * eased) * scale;
		// Kept at least one pixel thick so the ring doesn't vanish at small scales.
		var thickness = Math.Max(1, (int)MathF.Round(Thickness * scale));

		// Physical pixels, positioned from the already calculated marker position
		var left = (int)MathF.Round(markerX - radius);
		var top = (int)MathF.Round(markerY - radius);
		var right = (int)MathF.Round(markerX + radius);
		var bottom = (int)MathF.Round(markerY + radius);

		// Alpha falls linearly from 0.9 to 0 over the duration, independent of the eased radius.
		var colour = new Color4(1f, 0.85f, 0.15f, (1f - progress) * 0.9f);

		// Four sides rather than one filled shape, so the minimap's own contents stay visible through it
		DrawClippedSolid(graphicsDevice, clip, Rectangle.FromLTRB(left, top, right, top + thickness), colour);
		DrawClippedSolid(graphicsDevice, clip, Rectangle.FromLTRB(left, bottom - thickness, right, bottom), colour);
		DrawClippedSolid(graphicsDevice, clip, Rectangle.FromLTRB(left, top, left + thickness, bottom), colour);
		DrawClippedSolid(graphicsDevice, clip, Rectangle.FromLTRB(right - thickness, top, right, bottom), colour);
		return true;
	}

	private static void DrawClippedSolid(GraphicsDevice graphicsDevice, Rectangle clip, Rectangle bounds, Color4 colour)
	{
		var visible = Rectangle.Intersect(bounds, clip);
		if (visible.Width > 0 && visible.Height > 0)
			graphicsDevice.DrawSolid(visible, colour);
	}
}
