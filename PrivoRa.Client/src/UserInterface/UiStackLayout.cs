/*
 * Lays out child nodes in one row or column at their own desired sizes, with a fixed spacing
 * between them. The constructor computes the stack's size once from the children. ArrangeChildren
 * then places each child inside Bounds, centred across the stacking axis. Horizontal stacks fill
 * from the left or right edge depending on the flow direction.
 */
using System.Drawing;
using System.Linq;

namespace PrivoRa.Client.UserInterface;

internal sealed class UiStackLayout : UiLayoutNode
{
    private readonly UiStackOrientation _orientation;
    private readonly float _spacing;
    private readonly UiLayoutNode[] _children;

    public UiStackLayout(
        UiStackOrientation orientation,
        float spacing,
        params UiLayoutNode[] children)
    {
        _orientation = orientation;
        _spacing = spacing;
        _children = children;
        // Spacing sits only between neighbours, so three children with spacing 8 add 16. The child
        // list must not be empty, because Enumerable.Max throws on an empty sequence.
        float gaps = (children.Length - 1) * spacing;

        // Horizontal example: widths 40 and 60 with spacing 8 give width 108, and the height is
        // the tallest child's height. The vertical case swaps the axes.
        DesiredSize = orientation == UiStackOrientation.Horizontal
            ? new SizeF(children.Sum(child => child.DesiredSize.Width) + gaps,
                children.Max(child => child.DesiredSize.Height))
            : new SizeF(children.Max(child => child.DesiredSize.Width),
                children.Sum(child => child.DesiredSize.Height) + gaps);
    }

    public override SizeF DesiredSize { get; }

    protected override void ArrangeChildren(UiFlowDirection flowDirection)
    {
        if (_orientation == UiStackOrientation.Vertical)
        {
            float y = Bounds.Top;
            foreach (UiLayoutNode child in _children)
            {
                // Children keep their desired width, so a 60-wide child in a 200-wide Bounds
                // starts 70 in from the left. A child wider than Bounds gets a negative offset and
                // overhangs both edges.
                float x = Bounds.Left + (Bounds.Width - child.DesiredSize.Width) / 2;
                child.Arrange(new RectangleF(x, y,
                    child.DesiredSize.Width, child.DesiredSize.Height), flowDirection);
                y += child.DesiredSize.Height + _spacing;
            }
        }
        else if (flowDirection == UiFlowDirection.LeftToRight)
        {
            float x = Bounds.Left;
            foreach (UiLayoutNode child in _children)
            {
                float y = Bounds.Top +
                    (Bounds.Height - child.DesiredSize.Height) / 2;
                child.Arrange(new RectangleF(x, y,
                    child.DesiredSize.Width, child.DesiredSize.Height), flowDirection);
                x += child.DesiredSize.Width + _spacing;
            }
        }
        else
        {
            float right = Bounds.Right;
            foreach (UiLayoutNode child in _children)
            {
                // Each child's right edge sits at the running cursor, so the first child ends at
                // Bounds.Right and later children move leftward.
                float x = right - child.DesiredSize.Width;
                float y = Bounds.Top +
                    (Bounds.Height - child.DesiredSize.Height) / 2;
                child.Arrange(new RectangleF(x, y,
                    child.DesiredSize.Width, child.DesiredSize.Height), flowDirection);
                right = x - _spacing;
            }
        }
    }
}
