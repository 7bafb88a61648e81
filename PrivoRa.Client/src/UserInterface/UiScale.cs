using System;
using System.Drawing;

namespace PrivoRa.Client.UserInterface;

//A uniform bridge between window-client pixels and the request renderer's logical coordinates.
internal readonly record struct UiScale(float Factor)
{
	/// <summary>
	/// With a factor of 2, client pixel (100, 50) becomes logical (50, 25). A zero factor gives
	/// infinite coordinates.
	/// </summary>
	public PointF ToLogical(Point point) => new(point.X / Factor, point.Y / Factor);
	public Point ToPhysical(PointF point) => new(
		(int)MathF.Round(point.X * Factor),
		(int)MathF.Round(point.Y * Factor));
}
