using System.Drawing;

namespace PrivoRa.Client.UserInterface;

//Pass one measurement and arrangement state for stack-based immediate-mode requests.
internal abstract class UiLayoutNode
{
	public abstract SizeF DesiredSize { get; }
	public RectangleF Bounds { get; private set; }

	/// <summary>
	/// Bounds must be set before ArrangeChildren runs, because overrides derive their inner
	/// rectangles from them.
	/// </summary>
	public void Arrange(RectangleF bounds, UiFlowDirection flowDirection)
	{
		Bounds = bounds;
		ArrangeChildren(flowDirection);
	}

	protected virtual void ArrangeChildren(UiFlowDirection flowDirection) { }
}
