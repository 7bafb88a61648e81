/*
 * Owns one B8G8R8A8 texture that serves as a Direct3D render target, a shader input and a Direct2D
 * target bitmap, plus the state that tells whether its contents must be redrawn. A cache counts as
 * invalid when its own flag is set or when the shared static generation has moved past the one it
 * last built at. InvalidateAll therefore marks every instance at once. RenderTarget, View and
 * Bitmap stay null until EnsureResources runs, and MarkRebuilt clears both kinds of invalidity.
 */
using System.Drawing;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using Format = Vortice.DXGI.Format;

namespace PrivoRa.Client.Graphics;

internal sealed class UiTextureCache : IDisposable
{
    /// <summary>
    /// Shared by all instances; each InvalidateAll call raises it by one.
    /// </summary>
    private static long _paletteGeneration;

    private ID3D11Texture2D? _texture;
    private ID3D11RenderTargetView? _renderTarget;
    private ID3D11ShaderResourceView? _view;
    private ID2D1Bitmap1? _bitmap;
    /// <summary>
    /// Starts at -1 so a new cache never matches generation 0.
    /// </summary>
    private long _builtPaletteGeneration = -1;
    private bool _isInvalid = true;

    public bool IsInvalid => _isInvalid || _builtPaletteGeneration != _paletteGeneration;
    public long RebuildCount { get; private set; }
    internal Rectangle PixelBounds { get; private set; }
    internal ID3D11RenderTargetView? RenderTarget => _renderTarget;
    internal ID3D11ShaderResourceView? View => _view;
    internal ID2D1Bitmap1? Bitmap => _bitmap;

    public static void InvalidateAll() => _paletteGeneration++;
    public void Invalidate() => _isInvalid = true;

    internal void EnsureResources(
        ID3D11Device device, UiRasterizer rasterizer, Rectangle pixelBounds)
    {
        // A same-size change only moves the bounds and keeps the contents. For example, going from
        // (0,0,100,20) to (50,50,100,20) neither recreates nor invalidates the texture.
        if (_texture is not null && PixelBounds.Size == pixelBounds.Size)
        {
            PixelBounds = pixelBounds;
            return;
        }

        ReleaseResources();
        PixelBounds = pixelBounds;
        var description = new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)pixelBounds.Width, (uint)pixelBounds.Height,
            1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None);
        _texture = device.CreateTexture2D(description);
        _renderTarget = device.CreateRenderTargetView(_texture);
        _view = device.CreateShaderResourceView(_texture);
        using var surface = _texture.QueryInterface<Vortice.DXGI.IDXGISurface>();
        // The Direct2D bitmap wraps the same surface, so Direct2D drawing lands in the texture
        // that View samples.
        _bitmap = rasterizer.CreateTarget(surface);
        // A new texture's contents are undefined, so it must be redrawn.
        _isInvalid = true;
    }

    internal void MarkRebuilt()
    {
        _isInvalid = false;
        _builtPaletteGeneration = _paletteGeneration;
        RebuildCount++;
    }

    public void Dispose() => ReleaseResources();

    private void ReleaseResources()
    {
        // The bitmap wrapping the surface is released before the texture it refers to.
        _bitmap?.Dispose();
        _view?.Dispose();
        _renderTarget?.Dispose();
        _texture?.Dispose();
        _bitmap = null;
        _view = null;
        _renderTarget = null;
        _texture = null;
        PixelBounds = Rectangle.Empty;
        _isInvalid = true;
    }
}
