using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

// Hover tooltips for named positions on the large map (waypoints, exits, town hubs and regional labels).
// Registration order follows draw order, so when two areas overlap the one drawn later - the topmost - wins.
internal sealed class MapIndicatorOverlay : IDisposable
{
	private const float TooltipHeight = 24f;
	private const float TooltipMaximumWidth = 240f;
	private const float TooltipPadding = 6f;
	private const float TooltipOffset = 10f;

	private readonly record struct HitArea(Rectangle PixelBounds, string Name, Color4 Colour);

	private readonly List<HitArea> _areas = [];
	private readonly UiTextureCache _cache = new();
	private UiTextStyle _style;

	private PointF _pointer = new(-1, -1);
	private HitArea? _hovered;
	private string _cachedName;   // The exact UTF-16 label currently rasterised in the texture cache.
	private float _cachedWidth;
	private float _cachedHeight;
	private SizeF _cachedLayoutSize;
	private bool _cachedWrapText;

	public MapIndicatorOverlay(UiRasterizer ui, InterfaceLanguage language) => _style = CreateStyle(ui, language);

	public void SetLanguage(UiRasterizer ui, InterfaceLanguage language)
	{
		var previous = _style;
		_style = CreateStyle(ui, language);
		// The old style is disposed only after its replacement exists, so _style never points at a
		// disposed style.
		previous.Dispose();
		_cachedName = null;
		_cache.Invalidate();
	}

	public void Clear() => _areas.Clear();

	// Physical pixels, matching GraphicsDevice.DrawSolid.
	public void Add(Rectangle pixelBounds, Rectangle clip, string name, Color4 colour)
	{
		var visible = Rectangle.Intersect(pixelBounds, clip);
		// A zero-sized intersection means the area is clipped away entirely and can never be
		// hovered.
		if (visible.Width == 0 || visible.Height == 0) return;
		// The stored bounds are already clipped, so hit testing never matches a clipped-off part.
		_areas.Add(new(visible, name, colour));
	}

	public void SetPointer(PointF point) => _pointer = point;

	public void ClearPointer()
	{
		_pointer = new(-1, -1);
		Resolve(null);
	}

	public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette,
		RectangleF bounds, bool pointerWithinWindow, bool wrapText = false)
	{
		// Hovering is re-evaluated every frame, because areas are re-registered as the map is
		// drawn.
		Resolve(pointerWithinWindow ? Find(viewport.Scale) : null);
		if (_hovered is not { } indicator) return;
		UpdateTooltipLayout(graphicsDevice.Ui, indicator.Name, bounds.Size, wrapText);

		var width = Math.Min(_cachedWidth, bounds.Width);
		var height = Math.Min(_cachedHeight, bounds.Height);

		// Anchored to the cursor rather than to the indicator's centre.
		var x = _pointer.X + TooltipOffset;
		// Flips to the left of the cursor when the tooltip would run past the right edge.
		if (x + width > bounds.Right) x = _pointer.X - width - TooltipOffset;
		// The clamp keeps it inside bounds even when neither side fits.
		x = Math.Clamp(x, bounds.Left, bounds.Right - width);

		var y = _pointer.Y - height - TooltipOffset;
		// Placed above the cursor by default and moved below when that would cross the top edge.
		if (y < bounds.Top) y = _pointer.Y + TooltipOffset;
		y = Math.Clamp(y, bounds.Top, bounds.Bottom - height);

		var tooltip = new RectangleF(x, y, width, height);
		graphicsDevice.DrawUiCache(_cache, tooltip, viewport.Scale.Factor, renderer =>
		{
			renderer.FillRounded(tooltip, 5, new(0, 0, 0, 0.86f));
			renderer.OutlineRounded(tooltip, 5, palette.FieldBorder);

			var label = tooltip;
			if (wrapText) label.Inflate(-TooltipPadding, -TooltipPadding);
			renderer.Text(indicator.Name, label, _style, indicator.Colour);
		});
	}

	private void UpdateTooltipLayout(UiRasterizer renderer, string name, SizeF available, bool wrapText)
	{
		var textSize = new SizeF(
			wrapText ? Math.Max(1, Math.Min(TooltipMaximumWidth, available.Width) - TooltipPadding * 2) : TooltipMaximumWidth,
			wrapText ? Math.Max(1, available.Height - TooltipPadding * 2) : TooltipHeight);
		// The layout is measured only when the label, the available size or the wrap mode changes.
		if (_cachedName == name && _cachedLayoutSize == textSize && _cachedWrapText == wrapText) return;
		_cachedName = name;
		_cachedLayoutSize = textSize;
		_cachedWrapText = wrapText;
		using var layout = renderer.CreateTextLayout(name, _style, textSize);
		// Padding is included before the 240 cap, so a long unwrapped label is cut to the maximum
		// width.
		_cachedWidth = Math.Min(TooltipMaximumWidth, MathF.Ceiling(
			layout.Layout.Metrics.WidthIncludingTrailingWhitespace) + TooltipPadding * 2);
		_cachedHeight = wrapText ? Math.Max(TooltipHeight, MathF.Ceiling(layout.Layout.Metrics.Height)
			+ TooltipPadding * 2) : TooltipHeight;
		// The cached texture was drawn at the old size, so it must be re-rendered.
		_cache.Invalidate();
	}

	public void Dispose()
	{
		_style.Dispose();
		_cache.Dispose();
	}

	private HitArea? Find(UiScale scale)
	{
		var physical = scale.ToPhysical(_pointer);
		// Searched from newest to oldest, so the area registered last wins where areas overlap.
		for (var index = _areas.Count - 1; index >= 0; index--)
			if (_areas[index].PixelBounds.Contains(physical))
				return _areas[index];
		return null;
	}

	private void Resolve(HitArea? hovered)
	{
		// Unchanged hover keeps the cached tooltip texture; any change discards it.
		if (_hovered == hovered) return;
		_hovered = hovered;
		// Record the identity of the label that was actually rasterised, not whichever area won the hit test.
		// A new hover can otherwise show the previous cached text for a frame before the layout refreshes.
		_cachedName = null;
		_cache.Invalidate();
	}

	private static UiTextStyle CreateStyle(UiRasterizer ui, InterfaceLanguage language) => ui.CreateTextStyle(
		language.Locale, 12, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection,
		Vortice.DirectWrite.ParagraphAlignment.Center);
}
