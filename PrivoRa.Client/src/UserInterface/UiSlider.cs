/*
 * Holds an integer value clamped to a minimum and maximum, and maps it to and from a horizontal
 * position inside Bounds. Pointer input runs BeginDrag, then PointerMove while the button is held,
 * then EndDrag or CancelDrag. Each of these handlers that can change the value or hover state
 * returns true when it did so. Painting is DrawBackground for the inset frame, then DrawForeground
 * for the fill, outline and caller-supplied text.
 */
using System;
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

//A compact horizontal normalized-value control.
internal sealed class UiSlider : UiFocusableNode
{
	private static readonly Color4 BarHighlightColour = new(1, 1, 1, 72f / 255);
	private static readonly Color4 GlossLightColour = new(1, 1, 1, 0.07f);
	private static readonly Color4 GlossShadeColour = new(0, 0, 0, 0.09f);

	public UiSlider(float width, float height, int minimum, int maximum, int value)
	{
		DesiredSize = new SizeF(width, height);
		Minimum = minimum;
		Maximum = maximum;
		Value = Math.Clamp(value, minimum, maximum);
	}

	public override SizeF DesiredSize { get; }
	public int Minimum { get; private set; }
	public int Maximum { get; private set; }
	public int Value { get; private set; }
	public bool IsHovered { get; private set; }
	public bool IsDragging { get; private set; }

	public bool Contains(PointF point) => Bounds.Contains(point);

	public void SetValue(int value) => Value = Math.Clamp(value, Minimum, Maximum);

	//The range can change at runtime; the current value is clamped into it.
	public void SetRange(int minimumValue, int maximumValue)
	{
		if (minimumValue >= maximumValue)
			throw new ArgumentOutOfRangeException(nameof(minimumValue));

		Minimum = minimumValue;
		Maximum = maximumValue;
		Value = Math.Clamp(Value, Minimum, Maximum);
	}

	public bool BeginDrag(PointF point)
	{
		if (!Contains(point))
			return false;

		IsDragging = true;
		return SetFromPoint(point);
	}

	public bool PointerMove(PointF point)
	{
		bool hovered = Contains(point);
		bool changed = hovered != IsHovered;
		IsHovered = hovered;
		// A hover change alone also asks for a repaint. The value is recomputed only while
		// dragging, and a pointer outside Bounds during a drag clamps to the nearest end.
		return (IsDragging && SetFromPoint(point)) || changed;
	}

	public void EndDrag() => IsDragging = false;

	public void CancelDrag() => IsDragging = false;

	public RectangleF FillBounds
	{
		get
		{
			// Fill width is the value's fraction of the range across the inner width, 1 pixel in
			// from each edge. Example: range 0 to 100, value 25 and width 200 give 198 × 0.25 =
			// 49.5.
			float progress = (Value - Minimum) / (float)(Maximum - Minimum);
			float width = Math.Max(0, (Bounds.Width - 2) * progress);
			return new RectangleF(Bounds.Left + 1, Bounds.Top + 1, width, Bounds.Height - 2);
		}
	}

	public void DrawBackground(UiRasterizer renderer, InterfacePalette palette) =>
		UiWindowChrome.DrawInset(renderer, Bounds, palette, false, false);

	public void DrawForeground(UiRasterizer renderer, UiTextStyle textStyle, InterfacePalette palette, string text)
	{
		RectangleF fill = FillBounds;
		if (fill.Width > 0)
		{
			//Paint the Classic slider surface inside the active inset frame's one-pixel boundary.
			renderer.Fill(fill, palette.ButtonBorder);
			renderer.Fill(new RectangleF(fill.Left, fill.Top, fill.Width, fill.Height / 2), GlossLightColour);
			renderer.Fill(new RectangleF(fill.Left, fill.Top + fill.Height / 2, fill.Width, fill.Height / 2), GlossShadeColour);
			renderer.Fill(new RectangleF(fill.Left, fill.Top, fill.Width, 1), BarHighlightColour);
			// Two-pixel leading-edge line; Math.Max keeps it from starting left of a fill narrower
			// than 2.
			renderer.Fill(new RectangleF(Math.Max(fill.Left, fill.Right - 2), fill.Top, 2, fill.Height), palette.Border);
		}
		renderer.OutlineRounded(Bounds, 2, IsFocused || IsHovered || IsDragging ? palette.Border : palette.FieldBorder,
			IsFocused || IsHovered || IsDragging ? 2 : 1);
		renderer.Text(text, Bounds, textStyle, palette.Text);
	}

	private bool SetFromPoint(PointF point)
	{
		float progress = Math.Clamp((point.X - Bounds.Left) / Bounds.Width, 0, 1);
		// Example: range 0 to 100, Bounds left 10 and width 200, and pointer X 111 give progress
		// 0.505 and 50.5, which rounds away from zero to 51.
		int value = (int)Math.Round(Minimum + progress * (Maximum - Minimum), MidpointRounding.AwayFromZero);
		if (value == Value)
			return false;

		Value = value;
		return true;
	}
}
