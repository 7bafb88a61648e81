using System;
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

//A recessed Classic option box with independent checked, hover, focus, and pressed surfaces.
internal sealed class UiCheckBox<TAction> : UiFocusableNode where TAction : struct, Enum
{
	private const float BoxSize = 24;
	private const float LabelSpacing = 8;
	private RectangleF _boxBounds;
	private RectangleF _labelBounds;

	//The label starts empty, so the box alone is the hit target until a caller sets Text.
	public UiCheckBox(float width, float height, TAction action)
	{
		DesiredSize = new SizeF(width, height);
		Action = action;
		Text = string.Empty;
	}

	public override SizeF DesiredSize { get; }
	public TAction Action { get; }
	public string Text { get; set; }
	public bool IsChecked { get; set; }
	public bool IsHovered { get; set; }
	public bool IsPressed { get; set; }

	//A standalone box owns only the square, while an optional label is clickable as part of the same
	//option so the text does not become a second toggle target.
	public bool Contains(PointF point) => Text.Length == 0 ? _boxBounds.Contains(point) : Bounds.Contains(point);
	/// <summary>
	/// Lets callers hit-test the square alone even when a label makes the whole row clickable.
	/// </summary>
	public bool ContainsBox(PointF point) => _boxBounds.Contains(point);

	public void Draw(UiRasterizer renderer, UiTextStyle labelStyle, InterfacePalette palette)
	{
		UiWindowChrome.DrawInset(renderer, _boxBounds, palette, IsFocused || IsHovered, IsPressed);
		if (IsChecked)
			renderer.CheckMark(_boxBounds, palette.Text);

		if (Text.Length > 0)
			renderer.Text(Text, _labelBounds, labelStyle, palette.Text);
	}

	protected override void ArrangeChildren(UiFlowDirection flowDirection)
	{
		// In right-to-left flow the box sits at the right edge and the label fills the space to
		// its left.
		float boxLeft = flowDirection == UiFlowDirection.LeftToRight ? Bounds.Left : Bounds.Right - BoxSize;
		// The box is centred vertically; with a 40-pixel-high row it starts 8 pixels below the
		// top.
		_boxBounds = new RectangleF(boxLeft, Bounds.Top + (Bounds.Height - BoxSize) / 2, BoxSize, BoxSize);
		_labelBounds = flowDirection == UiFlowDirection.LeftToRight
			? new RectangleF(_boxBounds.Right + LabelSpacing, Bounds.Top, Bounds.Right - _boxBounds.Right - LabelSpacing, Bounds.Height)
			: new RectangleF(Bounds.Left, Bounds.Top, _boxBounds.Left - Bounds.Left - LabelSpacing, Bounds.Height);
	}
}
