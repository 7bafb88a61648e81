using System.Drawing;

namespace PrivoRa.Client.UserInterface;

//A caller-owned rectangle that can participate in horizontal or vertical stack layout.
internal sealed class UiLayoutItem(float width, float height) : UiLayoutNode
{
	/// <summary>
	/// Has no drawing or input state; it only reserves space in a stack.
	/// </summary>
	public override SizeF DesiredSize { get; } = new(width, height);
}
