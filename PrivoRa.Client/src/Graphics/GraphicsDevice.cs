/*
 * Wraps a Direct3D 11 device, its immediate context and a flip-model swap chain for one window,
 * and draws textures, solid fills, cached UI bitmaps, backgrounds and world layers into the back
 * buffer. Most screen-space draws bind the back buffer, narrow viewport and scissor to a pixel
 * rectangle, hand the draw to the texture renderer, then restore the full-client raster area so
 * clipping does not carry into the next call. World drawing sits between BeginWorld and EndWorld,
 * or between BeginWorldLayer and EndWorldLayer for an offscreen cache, and the DrawWorld methods
 * express placement as fractions of the viewport bounds rather than setting a viewport themselves.
 * Resize releases and recreates the render target view around the buffer resize.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.UserInterface;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Rectangle = System.Drawing.Rectangle;
using Color = Vortice.Mathematics.Color4;

namespace PrivoRa.Client.Graphics;

/// <summary>
/// Owns the device, context, swap chain, texture renderer, rasterizer and render target view, and
/// releases them in Dispose.
/// </summary>
internal sealed class GraphicsDevice : IDisposable
{
    /// <summary>The world is laid out on a 1280x720 virtual screen of 48x32 map cells.</summary>
    public const int VirtualWidth = 1280;
    public const int VirtualHeight = 720;
    public const int CellWidth = 48;
    public const int CellHeight = 32;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGISwapChain _swapChain;
    private readonly TextureRenderer _textureRenderer;
    private readonly UiRasterizer _uiRasterizer;
    /// <summary>
    /// Created on first read of WindowSkin, with this device passed in.
    /// </summary>
    private AmetrineWindowSkin? _windowSkin;
    /// <summary>
    /// Created on first read of InterfaceArtwork and disposed in Dispose when it exists.
    /// </summary>
    private InterfaceArtwork? _interfaceArtwork;
    /// <summary>
    /// Nullable because Resize disposes it and creates a new one, and every use asserts it is
    /// present.
    /// </summary>
    private ID3D11RenderTargetView? _renderTarget;
    /// <summary>
    /// Last size given to the constructor or Resize; used to restore the full raster area and to
    /// size the bitmap in SaveFrame.
    /// </summary>
    private Size _clientSize;

    public GraphicsDevice(nint windowHandle, Size clientSize)
    {
        SwapChainDescription swapChain = CreateSwapChainDescription(windowHandle, clientSize);
        // Asks for a hardware device at feature level 11_0 with BGRA support, matching the
        // B8G8R8A8 back buffer; the achieved feature level is discarded.
        Result result = D3D11.D3D11CreateDeviceAndSwapChain(
            adapter: null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_0],
            swapChain,
            out IDXGISwapChain? createdSwapChain,
            out ID3D11Device? createdDevice,
            out _,
            out ID3D11DeviceContext? createdContext);

        if (result.Failure)
            throw new InvalidOperationException($"Direct3D 11 device creation failed: {result.Description}");

        // Only reached after a successful result, so the out values are taken as non-null.
        _device = createdDevice!;
        _context = createdContext!;
        _swapChain = createdSwapChain!;
        _textureRenderer = new TextureRenderer(_device, _context);
        _uiRasterizer = new UiRasterizer(_device);
        _clientSize = clientSize;

        // Walks from the device to its DXGI factory to stop DXGI's own Alt+Enter fullscreen toggle
        // for this window; each intermediate interface is released by its using block.
        using (IDXGIDevice dxgiDevice = _device.QueryInterface<IDXGIDevice>())
        using (IDXGIAdapter adapter = dxgiDevice.GetParent<IDXGIAdapter>())
        using (IDXGIFactory factory = adapter.GetParent<IDXGIFactory>())
            factory.MakeWindowAssociation(windowHandle, WindowAssociationFlags.IgnoreAltEnter);

        // The view must exist before BindRenderTarget, which binds it and sets viewport and
        // scissor to the whole client area.
        _renderTarget = CreateRenderTarget();
        BindRenderTarget(clientSize);
    }

    public void Clear(Color colour)
    {
        // Rebinds the back buffer first because EndWorldLayer leaves no render target bound.
        _context.OMSetRenderTargets(_renderTarget!);
        _context.ClearRenderTargetView(_renderTarget!, colour);
    }

    public void Present(bool synchronize)
    {
        // A sync interval of 1 waits for the vertical blank; 0 presents at once.
        Result result = _swapChain.Present(synchronize ? 1u : 0u);
        if (result.Failure)
            throw new InvalidOperationException($"Direct3D 11 presentation failed: {result.Description}");
    }

    public void SaveFrame(string path)
    {
        using ID3D11Texture2D backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        // Clones the back buffer description so CopyResource gets a texture of identical size and
        // format, then turns it into a CPU-readable staging texture, the only kind Map can read.
        Texture2DDescription description = backBuffer.Description;
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        description.MiscFlags = ResourceOptionFlags.None;

        using ID3D11Texture2D staging = _device.CreateTexture2D(description);
        _context.CopyResource(staging, backBuffer);
        // Mapping for read waits until the GPU copy has finished.
        MappedSubresource mapped = _context.Map(staging, 0, MapMode.Read);
        try
        {
            using Bitmap bitmap = new(_clientSize.Width, _clientSize.Height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Four bytes per pixel; a 1280-pixel row is 5120 bytes.
                byte[] scanline = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // The mapped row pitch can be wider than width times four, so the source steps
                    // by RowPitch and the destination by the bitmap's Stride, one row at a time.
                    System.Runtime.InteropServices.Marshal.Copy(
                        mapped.DataPointer + (y * (int)mapped.RowPitch), scanline, 0, scanline.Length);
                    System.Runtime.InteropServices.Marshal.Copy(scanline, 0, data.Scan0 + (y * data.Stride), scanline.Length);
                }
            }
            finally { bitmap.UnlockBits(data); }

            bitmap.Save(path, ImageFormat.Png);
        }
        finally
        {
            // Unmapped in finally so the staging texture is released from the CPU even if building
            // or saving the bitmap throws.
            _context.Unmap(staging, 0);
        }
    }

    public GraphicsTexture CreateTexture(RuntimeImage image, bool hitTestable = false, bool createCreatureOuterOutline = false) =>
        new(_device, image, hitTestable, createCreatureOuterOutline);

    internal GraphicsTexture CreateTexture(PreparedGraphicsTexture prepared) =>
        new(_device, prepared);

    internal GraphicsMaskTexture CreateMaskTexture(byte[] data, int width, int height) =>
        new(_device, data, width, height);

    public UiRasterizer Ui => _uiRasterizer;

    public AmetrineWindowSkin WindowSkin => _windowSkin ??= new AmetrineWindowSkin(this);

    public InterfaceArtwork InterfaceArtwork => _interfaceArtwork ??= new InterfaceArtwork(this);

    /// <summary>
    /// Converts logical bounds to whole pixels by scaling and rounding outward before using the
    /// pixel overload.
    /// </summary>
    public void DrawUiCache(UiTextureCache cache, RectangleF logicalBounds, float scale, Action<UiRasterizer> rebuild,
        float opacity = 1)
    {
        DrawUiCache(cache, ToPixelBounds(logicalBounds, scale), scale, rebuild, opacity);
    }

    public void DrawUiCache(UiTextureCache cache, Rectangle pixelBounds, float scale, Action<UiRasterizer> rebuild,
        float opacity = 1)
    {
        // Lets the cache create or resize its bitmap and view for these pixel bounds; a fresh or
        // resized cache reports itself invalid.
        cache.EnsureResources(_device, _uiRasterizer, pixelBounds);
        if (cache.IsInvalid)
        {
            // Clears pixel shader slot 0 so the cache's texture is not still bound as shader input
            // while the rasterizer rewrites it.
            _context.PSSetShaderResource(0, null);
            _uiRasterizer.Begin(cache.Bitmap, scale, pixelBounds);
            rebuild(_uiRasterizer);
            _uiRasterizer.End();
            // Later calls reuse the cached bitmap until the cache is invalidated again.
            cache.MarkRebuilt();
        }

        BindRenderTarget(_clientSize);
        _context.RSSetViewport(new Viewport(pixelBounds.Left, pixelBounds.Top, pixelBounds.Width, pixelBounds.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(pixelBounds.Left, pixelBounds.Top, pixelBounds.Right, pixelBounds.Bottom));
        // Unit scale and zero offset fill the whole viewport, which equals pixelBounds; with
        // premultiplied alpha an opacity of 0.5 becomes the tint (0.5, 0.5, 0.5, 0.5).
        _textureRenderer.Draw(cache.View, System.Numerics.Vector2.One, System.Numerics.Vector2.Zero,
            CreateOpacityColour(TextureBlend.PremultipliedAlpha, opacity), TextureBlend.PremultipliedAlpha);
        ResetRasterArea(_clientSize);
    }

    public void DrawSolid(RectangleF logicalBounds, float scale, Color colour)
    {
        DrawSolid(ToPixelBounds(logicalBounds, scale), colour);
    }

    /// <summary>
    /// Viewport and scissor both equal the rectangle, so the renderer's full-viewport fill covers
    /// exactly these pixels.
    /// </summary>
    public void DrawSolid(Rectangle pixelBounds, Color colour)
    {
        BindRenderTarget(_clientSize);
        _context.RSSetViewport(new Viewport(pixelBounds.Left, pixelBounds.Top, pixelBounds.Width, pixelBounds.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(pixelBounds.Left, pixelBounds.Top, pixelBounds.Right, pixelBounds.Bottom));
        _textureRenderer.DrawSolid(colour);
        ResetRasterArea(_clientSize);
    }

    public void DrawVitalityFill(RectangleF logicalBounds, float scale, Color colour, float progress)
    {
        Rectangle pixelBounds = ToPixelBounds(logicalBounds, scale);
        BindRenderTarget(_clientSize);
        _context.RSSetViewport(new Viewport(pixelBounds.Left, pixelBounds.Top, pixelBounds.Width, pixelBounds.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(pixelBounds.Left, pixelBounds.Top,
            pixelBounds.Right, pixelBounds.Bottom));
        // The progress value is passed through unchanged; how it divides the fill is decided by
        // the renderer.
        _textureRenderer.DrawVitalityFill(colour, progress);
        ResetRasterArea(_clientSize);
    }

    public void DrawTexture(GraphicsTexture texture, RectangleF logicalBounds, UiViewport viewport,
        TextureBlend blend = TextureBlend.Alpha, float opacity = 1, TextureLight light = default,
        TextureEffect effect = TextureEffect.None)
    {
        // Opacity goes into alpha only, with a white tint, and clipping comes from the UI
        // viewport's bounds.
        DrawTextureCore(texture, logicalBounds, viewport, null, blend, new Color(1, 1, 1, opacity), light,
            effect);
    }

    public void DrawTintedTexture(GraphicsTexture texture, RectangleF logicalBounds, UiViewport viewport,
        TextureBlend blend, Color colour, TextureEffect effect = TextureEffect.None)
    {
        DrawTextureCore(texture, logicalBounds, viewport, null, blend, colour, default, effect);
    }

    /// <summary>
    /// The viewport uses the unrounded scaled bounds while the scissor is rounded outward; for
    /// bounds starting at x 10.5 with scale 2 the viewport starts at 21.0 and the scissor at 21.
    /// The clear is a solid draw rather than ClearRenderTargetView so only the world area is
    /// filled, and viewport and scissor stay set for the DrawWorld calls until EndWorld.
    /// </summary>
    public void BeginWorld(UiViewport viewport, Color clearColour)
    {
        RectangleF bounds = viewport.Bounds;
        float scale = viewport.Scale.Factor;
        Rectangle clip = ToPixelBounds(bounds, scale);
        BindRenderTarget(_clientSize);
        _context.RSSetViewport(new Viewport(bounds.Left * scale, bounds.Top * scale, bounds.Width * scale,
            bounds.Height * scale));
        _context.RSSetScissorRect(new Vortice.RawRect(clip.Left, clip.Top, clip.Right, clip.Bottom));
        _textureRenderer.DrawSolid(clearColour);
    }

    /// <summary>
    /// Redirects output to the cache's own render target, clears all of it and sets viewport and
    /// scissor to its full resolution.
    /// </summary>
    public void BeginWorldLayer(WorldLayerCache cache, Color clearColour)
    {
        cache.EnsureResources(_device);
        // Unbinds slot 0 because the cache's texture may still be bound as input from an earlier
        // DrawWorldLayer.
        _context.PSSetShaderResource(0, null);
        _context.OMSetRenderTargets(cache.RenderTarget!);
        _context.ClearRenderTargetView(cache.RenderTarget!, clearColour);
        _context.RSSetViewport(new Viewport(0, 0, cache.Resolution.Width, cache.Resolution.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(0, 0, cache.Resolution.Width, cache.Resolution.Height));
    }

    public void DrawWorldTexture(GraphicsTexture texture, RectangleF logicalBounds, UiViewport viewport,
        TextureBlend blend, float opacity = 1, TextureLight light = default, TextureEffect effect = TextureEffect.None,
        TextureSampling sampling = TextureSampling.Linear, float sourcePadding = 0, Color? colour = null,
        bool flipHorizontal = false, System.Numerics.Vector2 effectOffset = default)
    {
        RectangleF bounds = viewport.Bounds;
        // Size and position become fractions of the viewport bounds: with bounds 0,0,1280,720 a
        // 48x32 rectangle at 640,360 gives scale (0.0375, 0.0444) and offset (0.5, 0.5).
        System.Numerics.Vector2 scale = new(
            logicalBounds.Width / bounds.Width, logicalBounds.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalBounds.Left - bounds.Left) / bounds.Width, (logicalBounds.Top - bounds.Top) / bounds.Height);
        // An explicit colour replaces the opacity-derived tint entirely.
        _textureRenderer.DrawInViewport(texture, scale, offset, colour ?? CreateOpacityColour(blend, opacity),
            blend, light, effect, sampling, sourcePadding, flipHorizontal, effectOffset);
    }

    public void DrawWorldSolid(RectangleF logicalBounds, UiViewport viewport, Color colour)
    {
        RectangleF bounds = viewport.Bounds;
        System.Numerics.Vector2 scale = new(
            logicalBounds.Width / bounds.Width, logicalBounds.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalBounds.Left - bounds.Left) / bounds.Width, (logicalBounds.Top - bounds.Top) / bounds.Height);
        // Same fractional mapping as DrawWorldTexture, drawn as a flat colour.
        _textureRenderer.DrawSolidInViewport(scale, offset, colour);
    }

    public void DrawWorldCreatureOuterOutline(
        GraphicsTexture texture, RectangleF logicalBounds, UiViewport viewport)
    {
        // Draws the outline view built for the texture rather than its main image.
        DrawWorldCreatureOuterOutline(texture.CreatureOuterOutlineView, logicalBounds, viewport);
    }

    internal void DrawWorldCreatureOuterOutline(
        GraphicsMaskTexture texture, RectangleF logicalBounds, UiViewport viewport)
    {
        DrawWorldCreatureOuterOutline(texture.View, logicalBounds, viewport);
    }

    private void DrawWorldCreatureOuterOutline(
        ID3D11ShaderResourceView texture, RectangleF logicalBounds, UiViewport viewport)
    {
        RectangleF bounds = viewport.Bounds;
        System.Numerics.Vector2 scale = new(
            logicalBounds.Width / bounds.Width, logicalBounds.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalBounds.Left - bounds.Left) / bounds.Width,
            (logicalBounds.Top - bounds.Top) / bounds.Height);
        // The public overloads both resolve to a shader resource view and share this fractional
        // mapping.
        _textureRenderer.DrawCreatureOuterOutlineInViewport(texture, scale, offset);
    }

    public void DrawWorldLight(RectangleF logicalBounds, UiViewport viewport, Color colour)
    {
        RectangleF bounds = viewport.Bounds;
        System.Numerics.Vector2 scale = new(
            logicalBounds.Width / bounds.Width, logicalBounds.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalBounds.Left - bounds.Left) / bounds.Width, (logicalBounds.Top - bounds.Top) / bounds.Height);
        // Uses the same fractional mapping, with the renderer drawing a radial light in that
        // rectangle.
        _textureRenderer.DrawRadialLightInViewport(scale, offset, colour);
    }

    public void DrawWorldFlatShadow(
        GraphicsTexture texture, PointF logicalLocation, UiViewport viewport, float opacity)
    {
        RectangleF bounds = viewport.Bounds;
        // Size comes from the texture's own pixel size, so only the top-left location is given in
        // logical units.
        System.Numerics.Vector2 scale = new(
            (float)texture.Width / bounds.Width, (float)texture.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalLocation.X - bounds.Left) / bounds.Width,
            (logicalLocation.Y - bounds.Top) / bounds.Height);
        // A black tint with opacity as alpha, drawn with ordinary alpha blending.
        _textureRenderer.DrawInViewport(texture, scale, offset, new Color(0, 0, 0, opacity), TextureBlend.Alpha);
    }

    public void DrawWorldProjectedShadow(
        GraphicsTexture texture, PointF logicalLocation, UiViewport viewport, float opacity)
    {
        RectangleF bounds = viewport.Bounds;
        // Height is halved and the shadow is skewed by half the texture height over the viewport
        // width; a 48x64 texture in 1280x720 bounds gives height scale 32/720 and skew 32/1280 =
        // 0.025.
        System.Numerics.Vector2 scale = new(
            texture.Width / bounds.Width, (texture.Height * 0.5f) / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalLocation.X - bounds.Left) / bounds.Width, (logicalLocation.Y - bounds.Top) / bounds.Height);
        float skew = texture.Height * 0.5f / bounds.Width;
        _textureRenderer.DrawProjectedShadowInViewport(texture, scale, offset, skew, opacity);
    }

    public void DrawWorldProjectedShadow(
        WorldLayerCache texture, PointF logicalLocation, UiViewport viewport, float opacity)
    {
        RectangleF bounds = viewport.Bounds;
        // Same squash and skew as the texture overload, using the cache resolution as the size.
        System.Numerics.Vector2 scale = new(
            (float)texture.Resolution.Width / bounds.Width,
            (texture.Resolution.Height * 0.5f) / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalLocation.X - bounds.Left) / bounds.Width,
            (logicalLocation.Y - bounds.Top) / bounds.Height);
        float skew = texture.Resolution.Height * 0.5f / bounds.Width;
        _textureRenderer.DrawProjectedShadowInViewport(
            texture.View, scale, offset, skew, opacity);
    }

    public void DrawWorldTexture(WorldLayerCache texture, RectangleF logicalBounds, UiViewport viewport,
        TextureBlend blend, float opacity = 1, TextureSampling sampling = TextureSampling.Linear,
        TextureEffect effect = TextureEffect.None, float sourcePadding = 0, Color? colour = null)
    {
        RectangleF viewportBounds = viewport.Bounds;
        System.Numerics.Vector2 scale = new(
            logicalBounds.Width / viewportBounds.Width,
            logicalBounds.Height / viewportBounds.Height);
        System.Numerics.Vector2 offset = new(
            (logicalBounds.Left - viewportBounds.Left) / viewportBounds.Width,
            (logicalBounds.Top - viewportBounds.Top) / viewportBounds.Height);
        // Without an effect or source padding the simpler renderer call is used; otherwise the
        // resolution is passed as well.
        if (effect == TextureEffect.None && sourcePadding == 0)
        {
            _textureRenderer.DrawInViewport(texture.View, scale, offset,
                colour ?? CreateOpacityColour(blend, opacity), blend, sampling);
            return;
        }

        _textureRenderer.DrawInViewport(texture.View, texture.Resolution.Width,
            texture.Resolution.Height, scale, offset, colour ?? CreateOpacityColour(blend, opacity),
            blend, effect, sampling, sourcePadding);
    }

    /// <summary>
    /// Premultiplied and scaled additive colours are already multiplied by alpha, so opacity scales
    /// every channel; other modes scale alpha alone. Opacity 0.25 gives (0.25, 0.25, 0.25, 0.25) or
    /// (1, 1, 1, 0.25).
    /// </summary>
    private static Color CreateOpacityColour(TextureBlend blend, float opacity)
    {
        return blend is TextureBlend.PremultipliedAlpha or TextureBlend.ScaledAdditive
            ? new Color(opacity, opacity, opacity, opacity)
            : new Color(1, 1, 1, opacity);
    }

    /// <summary>
    /// The cache can be larger than the view, and the extra margin is split evenly on both sides; a
    /// 1376x784 cache over 1280x720 bounds gives extraX 48 and extraY 32, so the layer starts 48
    /// and 32 units before the view, shifted by layerOffset.
    /// </summary>
    public void DrawWorldLayer(WorldLayerCache cache, UiViewport viewport, PointF layerOffset, TextureBlend blend)
    {
        RectangleF bounds = viewport.Bounds;
        float extraX = (cache.Resolution.Width - bounds.Width) / 2F;
        float extraY = (cache.Resolution.Height - bounds.Height) / 2F;
        System.Numerics.Vector2 scale = new(
            cache.Resolution.Width / bounds.Width, cache.Resolution.Height / bounds.Height);
        System.Numerics.Vector2 offset = new(
            (-extraX + layerOffset.X) / bounds.Width, (-extraY + layerOffset.Y) / bounds.Height);
        // Drawn with a plain white tint, so no opacity is applied here.
        _textureRenderer.DrawInViewport(cache.View, scale, offset, Colors.White, blend);
    }

    public void EndWorldLayer()
    {
        // Leaves no render target bound so the cache texture can be sampled; Clear and methods
        // that call BindRenderTarget bind the back buffer again.
        _context.OMSetRenderTargets(default(ReadOnlySpan<ID3D11RenderTargetView>), null);
        ResetRasterArea(_clientSize);
    }

    public void EndWorld()
    {
        // Restores the full-client viewport and scissor set aside by BeginWorld.
        ResetRasterArea(_clientSize);
    }

    public void DrawTextureRegion(GraphicsTexture texture, RectangleF sourceBounds, RectangleF logicalBounds,
        UiViewport viewport, TextureBlend blend, float opacity = 1)
    {
        // Logical bounds are converted with the viewport's scale; the pixel overloads below take
        // the rectangle as given.
        DrawTextureCore(texture, logicalBounds, viewport, sourceBounds, blend, new Color(1, 1, 1, opacity),
            default);
    }

    public void DrawTextureRegion(GraphicsTexture texture, RectangleF sourceBounds, Rectangle pixelBounds,
        UiViewport viewport, TextureBlend blend, float opacity = 1)
    {
        DrawTextureCore(texture, pixelBounds, viewport, sourceBounds, blend, new Color(1, 1, 1, opacity),
            default);
    }

    public void DrawTintedTextureRegion(GraphicsTexture texture, RectangleF sourceBounds, RectangleF logicalBounds,
        UiViewport viewport, TextureBlend blend, Color colour)
    {
        DrawTextureCore(texture, logicalBounds, viewport, sourceBounds, blend, colour, default);
    }

    public void DrawTintedTextureRegion(GraphicsTexture texture, RectangleF sourceBounds, Rectangle pixelBounds,
        UiViewport viewport, TextureBlend blend, Color colour)
    {
        DrawTextureCore(texture, pixelBounds, viewport, sourceBounds, blend, colour, default);
    }

    /// <summary>
    /// Layout values are pixel positions; this path does not bind the back buffer and restores the
    /// raster area from the clientSize argument.
    /// </summary>
    public void DrawBackground(GraphicsTexture texture, BackgroundLayout layout, Size clientSize)
    {
        SetSceneClip(layout);
        _context.RSSetViewport(new Viewport(layout.X, layout.Y, layout.Width, layout.Height));
        _textureRenderer.Draw(texture, TextureBlend.Opaque);
        ResetRasterArea(clientSize);
    }

    public void DrawBackgroundLayer(GraphicsTexture texture, BackgroundLayout layout, bool useOffset,
        TextureBlend blend, Size clientSize, int offsetX = 0, int offsetY = 0)
    {
        // With useOffset the texture's own X and Y are added to the extra offset and scaled;
        // layout X 100, ScaleX 2, texture X 10 and offsetX 5 give 100 + 15 * 2 = 130.
        float x = layout.X + ((useOffset ? texture.X : 0) + offsetX) * layout.ScaleX;
        float y = layout.Y + ((useOffset ? texture.Y : 0) + offsetY) * layout.ScaleY;
        SetSceneClip(layout);
        _context.RSSetViewport(new Viewport(x, y, texture.Width * layout.ScaleX, texture.Height * layout.ScaleY));
        _textureRenderer.Draw(texture, blend);
        ResetRasterArea(clientSize);
    }

    public void Resize(Size clientSize)
    {
        _clientSize = clientSize;
        // The back buffer must be unbound and the view disposed before ResizeBuffers, which fails
        // while references to the old buffers remain.
        _context.OMSetRenderTargets(default(ReadOnlySpan<ID3D11RenderTargetView>), null);
        _renderTarget!.Dispose();

        // Keeps two buffers and the same format as at creation.
        Result result = _swapChain.ResizeBuffers(2, (uint)clientSize.Width, (uint)clientSize.Height, Format.B8G8R8A8_UNorm);
        if (result.Failure)
            throw new InvalidOperationException($"Direct3D 11 resize failed: {result.Description}");

        _renderTarget = CreateRenderTarget();
        BindRenderTarget(clientSize);
    }

    public void Dispose()
    {
        // Clears pipeline state and flushes so bound objects are released before dependents, then
        // the swap chain, context and device are disposed in that order.
        _context.ClearState();
        _context.Flush();
        _interfaceArtwork?.Dispose();
        _uiRasterizer.Dispose();
        _textureRenderer.Dispose();
        _renderTarget?.Dispose();
        _swapChain.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Flip-discard needs at least two buffers and a single-sample description; a 0/0 refresh rate
    /// leaves it unspecified.
    /// </summary>
    private static SwapChainDescription CreateSwapChainDescription(nint windowHandle, Size clientSize) => new()
    {
        BufferCount = 2,
        BufferDescription = new ModeDescription((uint)clientSize.Width, (uint)clientSize.Height,
            new Rational(0, 0), Format.B8G8R8A8_UNorm),
        BufferUsage = Usage.RenderTargetOutput,
        OutputWindow = windowHandle,
        SampleDescription = new SampleDescription(1, 0),
        Windowed = true,
        SwapEffect = SwapEffect.FlipDiscard,
        Flags = SwapChainFlags.None
    };

    private ID3D11RenderTargetView CreateRenderTarget()
    {
        using ID3D11Texture2D backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        // The back buffer reference is released when this method returns; the view keeps its own.
        return _device.CreateRenderTargetView(backBuffer);
    }

    private void BindRenderTarget(Size clientSize)
    {
        _context.OMSetRenderTargets(_renderTarget!);
        ResetRasterArea(clientSize);
    }

    /// <summary>
    /// Rounds outward so fractional layout edges stay inside the scissor; X 10.4 with width 100.2
    /// gives left 10 and right ceil(110.6) = 111.
    /// </summary>
    private void SetSceneClip(BackgroundLayout layout)
    {
        _context.RSSetScissorRect(new Vortice.RawRect((int)Math.Floor(layout.X), (int)Math.Floor(layout.Y),
            (int)Math.Ceiling(layout.X + layout.Width), (int)Math.Ceiling(layout.Y + layout.Height)));
    }

    private void DrawTextureCore(GraphicsTexture texture, RectangleF logicalBounds, UiViewport viewport,
        RectangleF? sourceBounds, TextureBlend blend, Color colour, TextureLight light,
        TextureEffect effect = TextureEffect.None)
    {
        DrawTextureCore(texture, ToPixelBounds(logicalBounds, viewport.Scale.Factor), viewport, sourceBounds,
            blend, colour, light, effect);
    }

    /// <summary>
    /// The viewport places the image at pixelBounds while the scissor is the UI viewport's bounds,
    /// so parts beyond the viewport are cut off.
    /// </summary>
    private void DrawTextureCore(GraphicsTexture texture, Rectangle pixelBounds, UiViewport viewport,
        RectangleF? sourceBounds, TextureBlend blend, Color colour, TextureLight light,
        TextureEffect effect = TextureEffect.None)
    {
        Rectangle clip = ToPixelBounds(viewport.Bounds, viewport.Scale.Factor);
        BindRenderTarget(_clientSize);
        _context.RSSetViewport(new Viewport(pixelBounds.Left, pixelBounds.Top, pixelBounds.Width, pixelBounds.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(clip.Left, clip.Top, clip.Right, clip.Bottom));
        // The region path takes the source rectangle but not light or effect; those reach only the
        // whole-texture path.
        if (sourceBounds is { } source)
            _textureRenderer.DrawRegion(texture, source, colour, blend);
        else
            _textureRenderer.Draw(texture, colour, blend, light, effect);
        ResetRasterArea(_clientSize);
    }

    private void ResetRasterArea(Size clientSize)
    {
        _context.RSSetViewport(new Viewport(0, 0, clientSize.Width, clientSize.Height));
        _context.RSSetScissorRect(new Vortice.RawRect(0, 0, clientSize.Width, clientSize.Height));
    }

    /// <summary>
    /// Rounds left and top down and right and bottom up so the result covers the scaled rectangle:
    /// left 10.3, width 20 at scale 1.5 gives 15.45 to 45.45, which becomes 15 to 46.
    /// </summary>
    private static Rectangle ToPixelBounds(RectangleF bounds, float scale)
    {
        int left = (int)Math.Floor(bounds.Left * scale);
        int top = (int)Math.Floor(bounds.Top * scale);
        int right = (int)Math.Ceiling(bounds.Right * scale);
        int bottom = (int)Math.Ceiling(bounds.Bottom * scale);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }
}
