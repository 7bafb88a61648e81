/*
 * Loads the landmark textures from a shared image library, reading each MapIcon except None at its
 * integer value, and draws them to a logical rectangle or a clipped physical one. Every draw first
 * calls Refresh, which reloads only while some icon is still missing and only after PatchClient
 * reports a different installed revision. Each failure is reported to PresentationAssetRecovery
 * instead of being thrown, and an icon without a texture is simply not drawn.
 */
using System.Drawing;
using System.Linq;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

// The named landmark symbols from Map.Icons.maim, loaded once and shared by every caller.
// Missing entries are allowed by the format; a missing file or a glyph that isn't 32x32 is a packaging defect.
internal sealed class MapIconCatalog : IDisposable
{
	public const float IconSize = 32f;

	private readonly GraphicsDevice _graphicsDevice;
	private readonly string _path;
	private readonly Dictionary<MapIcon, GraphicsTexture> _textures = [];
	private long _revision = -1;
	private bool _complete;

	public MapIconCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
	{
		_graphicsDevice = graphicsDevice;
		_path = MapAssetPaths.GetSharedLibraryPath(dataDirectory, "Map.Icons.maim");
		Load();
	}

	// Logical (scaled) destination, for call sites already working in scaled space.
	public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, MapIcon icon, RectangleF logicalBounds)
	{
		Refresh();
		if (!_textures.TryGetValue(icon, out var texture)) return;
		graphicsDevice.DrawTexture(texture, logicalBounds, viewport);
	}

	// Physical destination rectangle with an explicit clip, so a fractional map origin can't blur the glyph.
	public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, MapIcon icon, Rectangle pixelBounds, Rectangle clip)
	{
		Refresh();
		if (!_textures.TryGetValue(icon, out var texture)) return;

		var visible = Rectangle.Intersect(pixelBounds, clip);
		if (visible.Width <= 0 || visible.Height <= 0) return;

		// Maps the visible part back to texture pixels: a 32-wide texture in a 64-wide rectangle
		// gives scaleX 0.5, so clipping 10 pixels off the left gives source X 5 and width (64 -
		// 10) * 0.5 = 27.
		var scaleX = (float)texture.Width / pixelBounds.Width;
		var scaleY = (float)texture.Height / pixelBounds.Height;
		var source = new RectangleF((visible.Left - pixelBounds.Left) * scaleX,
			(visible.Top - pixelBounds.Top) * scaleY, visible.Width * scaleX, visible.Height * scaleY);
		graphicsDevice.DrawTintedTextureRegion(texture, source, visible, viewport, TextureBlend.Alpha,
			Vortice.Mathematics.Colors.White);
	}

	private void Refresh()
	{
		if (_complete || _revision == PatchClient.InstalledRevision) return;
		Load();
	}

	private void Load()
	{
		// Recorded before the library is opened, so a failed load is not retried until a different
		// revision is installed.
		_revision = PatchClient.InstalledRevision;
		try
		{
			using var library = RuntimeImageLibrary.Open(_path);
			var complete = true;
			foreach (var icon in Enum.GetValues<MapIcon>().Where(icon => icon != MapIcon.None))
			{
				// Textures from an earlier pass are kept, so a reload only fills the gaps.
				if (_textures.ContainsKey(icon)) continue;
				var index = (int)icon;
				if (!library.TryRead(index, out var image))
				{
					PresentationAssetRecovery.DemandMissing($"Map.Icons/{index:D5} ({icon})");
					complete = false;
					continue;
				}
				if (image.Width != IconSize || image.Height != IconSize)
				{
					complete = false;
					PresentationAssetRecovery.Demand(new InvalidDataException(
						$"Map icon Map.Icons/{index:D5} ({icon}) must be {IconSize} by {IconSize} pixels."),
						$"Map.Icons/{index:D5} ({icon})");
					continue;
				}
				_textures[icon] = _graphicsDevice.CreateTexture(image, false);
			}
			// Not reached when the library fails to open, so _complete stays false and a later
			// revision can still trigger a reload.
			_complete = complete;
		}
		catch (Exception ex) when (PresentationAssetRecovery.IsRecoverable(ex))
		{
			PresentationAssetRecovery.Demand(ex, _path);
		}
	}

	public void Dispose()
	{
		foreach (var texture in _textures.Values) texture.Dispose();
		_textures.Clear();
	}
}
