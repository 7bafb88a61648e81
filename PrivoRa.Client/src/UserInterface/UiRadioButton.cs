/*
 * Lays out and paints an option marker with an optional label for a single enum value.
 * ArrangeChildren computes the round marker, the centred selection dot and the label rectangle,
 * mirrored for right-to-left flow. Draw paints them from the selection, press, hover and focus
 * flags, which the caller sets.
 */
using System;
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

//A bevelled radio marker whose selected state remains distinct from hover and focus.
internal sealed class UiRadioButton<TValue> : UiFocusableNode where TValue : struct, Enum
{
	private const float MarkerSize = 24;
	private const float SelectedMarkerSize = 10;
	private const float LabelSpacing = 8;
	private RectangleF _markerBounds;
	private RectangleF _selectedMarkerBounds;
	private RectangleF _labelBounds;

	//The label starts empty, so the marker alone is the hit target until a caller sets Text.
	public UiRadioButton(float width, float height, TValue value)
	{
		DesiredSize = new SizeF(width, height);
		Value = value;
		Text = string.Empty;
	}

	public override SizeF DesiredSize { get; }
	public TValue Value { get; }
	public string Text { get; set; }
	public bool IsSelected { get; set; }
	public bool IsHovered { get; set; }
	public bool IsPressed { get; set; }

	public bool Contains(PointF point) => Text.Length == 0 ? _markerBounds.Contains(point) : Bounds.Contains(point);

	public void Draw(UiRasterizer renderer, UiTextStyle labelStyle, InterfacePalette palette)
	{
		// Pressing changes the fill colour, and focus or hover thickens the outer ring to 2. A
		// thin inner ring, inset 3 on each side so 18 wide, is always drawn.
		renderer.FillRounded(_markerBounds, MarkerSize / 2, IsPressed ? palette.FieldBorder : palette.Field);
		renderer.OutlineRounded(_markerBounds, MarkerSize / 2, IsFocused || IsHovered ? palette.Border : palette.FieldBorder,
			IsFocused || IsHovered ? 2 : 1);
		RectangleF markerHighlight = _markerBounds;
		markerHighlight.Inflate(-3, -3);
		renderer.OutlineRounded(markerHighlight, markerHighlight.Width / 2, palette.ButtonBorder, 1);
		if (IsSelected)
			renderer.FillRounded(_selectedMarkerBounds, SelectedMarkerSize / 2, palette.Border);

		if (Text.Length > 0)
			renderer.Text(Text, _labelBounds, labelStyle, palette.Text);
	}

	protected override void ArrangeChildren(UiFlowDirection flowDirection)
	{
		float markerLeft = flowDirection == UiFlowDirection.LeftToRight ? Bounds.Left : Bounds.Right - MarkerSize;
		_markerBounds = new RectangleF(markerLeft, Bounds.Top + (Bounds.Height - MarkerSize) / 2, MarkerSize, MarkerSize);
		// Example: left-to-right Bounds (0, 0, 200, 30) give marker (0, 3, 24, 24), dot (7, 10,
		// 10, 10) centred by (24 - 10) / 2 = 7, and label (32, 0, 168, 30) after the spacing of 8.
		_selectedMarkerBounds = new RectangleF(_markerBounds.Left + (MarkerSize - SelectedMarkerSize) / 2,
			_markerBounds.Top + (MarkerSize - SelectedMarkerSize) / 2, SelectedMarkerSize, SelectedMarkerSize);
		_labelBounds = flowDirection == UiFlowDirection.LeftToRight
			? new RectangleF(_markerBounds.Right + LabelSpacing, Bounds.Top, Bounds.Right - _markerBounds.Right - LabelSpacing, Bounds.Height)
			: new RectangleF(Bounds.Left, Bounds.Top, _markerBounds.Left - Bounds.Left - LabelSpacing, Bounds.Height);
	}
}
