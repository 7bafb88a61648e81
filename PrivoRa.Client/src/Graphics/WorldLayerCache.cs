/*
 * Holds a fixed-resolution texture that is both a render target and a shader input, created
 * lazily, with a dirty flag. Unlike UiTextureCache, it never resizes, has no Direct2D bitmap and
 * no global invalidation. Dispose frees the texture and marks the cache invalid, so a later
 * EnsureResources recreates it and it must be redrawn.
 */
using System.Drawing;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using Format = Vortice.DXGI.Format;

namespace PrivoRa.Client.Graphics;

internal sealed class WorldLayerCache : IDisposable
{
    private ID3D11Texture2D? _texture;
    private ID3D11RenderTargetView? _renderTarget;
    private ID3D11ShaderResourceView? _view;

    public WorldLayerCache(Size resolution)
    {
        IsInvalid = true;
        Resolution = resolution;
    }

    public bool IsInvalid { get; private set; }
    internal Size Resolution { get; }

    internal ID3D11RenderTargetView? RenderTarget => _renderTarget;
    internal ID3D11ShaderResourceView? View => _view;

    public void Invalidate() => IsInvalid = true;

    internal void EnsureResources(ID3D11Device device)
    {
        // Resolution can't change, so once the texture exists it is kept until Dispose.
        if (_texture is not null) return;
        var description = new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)Resolution.Width, (uint)Resolution.Height,
            1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None);
        _texture = device.CreateTexture2D(description);
        _renderTarget = device.CreateRenderTargetView(_texture);
        _view = device.CreateShaderResourceView(_texture);
    }

    internal void MarkRebuilt() => IsInvalid = false;

    public void Dispose()
    {
        _view?.Dispose();
        _renderTarget?.Dispose();
        _texture?.Dispose();
        _view = null;
        _renderTarget = null;
        _texture = null;
        IsInvalid = true;
    }
}
