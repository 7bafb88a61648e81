/*
 * Turns a runtime image into an immutable BC1-compressed Direct3D 11 texture with a shader
 * resource view. It can also keep a hit mask for pixel tests and upload a creature outline mask.
 * Prepare does the CPU work: it pads the dimensions to 4-pixel blocks, builds the mask and the
 * outline bytes, and returns a PreparedGraphicsTexture. The device constructor then uploads that
 * result. The hit-test members and CreatureOuterOutlineView throw InvalidOperationException when
 * the texture was built without them.
 */
using System.Buffers;
using System.IO;
using PrivoRa.AssetLibrary.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace PrivoRa.Client.Graphics;

internal sealed class GraphicsTexture : IDisposable
{
    private readonly ID3D11Texture2D _texture;
    private readonly TextureHitMask? _hitMask;
    private readonly GraphicsMaskTexture? _creatureOuterOutline;

    public GraphicsTexture(
        ID3D11Device device,
        RuntimeImage image,
        bool hitTestable = false,
        bool createCreatureOuterOutline = false)
        : this(device, Prepare(image, hitTestable, createCreatureOuterOutline))
    {
    }

    internal unsafe GraphicsTexture(ID3D11Device device, PreparedGraphicsTexture prepared)
    {
        X                   = prepared.X;
        Y                   = prepared.Y;
        ShadowX             = prepared.ShadowX;
        ShadowY             = prepared.ShadowY;
        Width               = prepared.Width;
        Height              = prepared.Height;
        ResourceWidth       = prepared.ResourceWidth;
        ResourceHeight      = prepared.ResourceHeight;

        var description = new Texture2DDescription(
            Format.BC1_UNorm,
            (uint)ResourceWidth,
            (uint)ResourceHeight,
            1,
            1,
            BindFlags.ShaderResource,
            ResourceUsage.Immutable);

        ReadOnlyMemory<byte> data = prepared.Data;
        _hitMask = prepared.HitMask;
        // The memory stays pinned only while CreateTexture2D runs, because an immutable texture
        // receives all of its data at creation.
        using (MemoryHandle pinnedData = data.Pin())
        {
            // BC1 stores each 4x4 block in 8 bytes, so one row of blocks takes width/4*8 bytes: a
            // 36-pixel-wide resource has 9 blocks and a pitch of 72.
            uint pitch = (uint)(ResourceWidth / 4 * 8);
            var subresource = new SubresourceData(
                (nint)pinnedData.Pointer,
                pitch,
                (uint)data.Length);

            _texture = device.CreateTexture2D(description, subresource);
        }

        View = device.CreateShaderResourceView(_texture);
        if (prepared.CreatureOuterOutline is null)
        {
            return;
        }

        try
        {
            // The outline mask covers the image plus two pixels in each dimension, so its bytes
            // must number (Width+2)*(Height+2).
            _creatureOuterOutline = new GraphicsMaskTexture(
                device,
                prepared.CreatureOuterOutline,
                Width + 2,
                Height + 2);
        }
        catch
        {
            // If the outline upload fails, the caller never gets an object to dispose, so the view
            // and texture already created are released before rethrowing.
            View.Dispose();
            _texture.Dispose();
            throw;
        }
    }

    public int Width { get; }
    public int Height { get; }
    public int X { get; }
    public int Y { get; }
    public int ShadowX { get; }
    public int ShadowY { get; }
    public int ResourceWidth { get; }
    public int ResourceHeight { get; }

    public ID3D11ShaderResourceView View { get; }

    internal static PreparedGraphicsTexture Prepare(
        RuntimeImage image,
        bool hitTestable = false,
        bool createCreatureOuterOutline = false)
    {
        int resourceWidth = AlignToBc1Block(image.Width);
        int resourceHeight = AlignToBc1Block(image.Height);
        TextureHitMask? hitMask = null;
        byte[]? creatureOuterOutline = null;
        // The mask is built whenever an outline is requested, because Create produces the outline
        // alongside it. It is only kept when hitTestable is set, as the hitTestable check in the
        // return below shows.
        if (hitTestable || createCreatureOuterOutline)
        {
            hitMask = TextureHitMask.Create(
                image.MainData.Span,
                image.Width,
                image.Height,
                resourceWidth,
                createCreatureOuterOutline,
                out creatureOuterOutline);
        }

        return new PreparedGraphicsTexture(
            image.X,
            image.Y,
            image.ShadowX,
            image.ShadowY,
            image.Width,
            image.Height,
            resourceWidth,
            resourceHeight,
            image.MainData,
            hitTestable ? hitMask : null,
            creatureOuterOutline);
    }

    internal ID3D11ShaderResourceView CreatureOuterOutlineView =>
        _creatureOuterOutline?.View
        ?? throw new InvalidOperationException(
            "The texture was not loaded with a creature outer outline.");

    public bool ContainsVisiblePixel(int x, int y) =>
        (_hitMask
            ?? throw new InvalidOperationException("The texture was not loaded for hit testing.")).ContainsVisiblePixel(x, y);

    public bool ContainsCreaturePixel(int x, int y) =>
        (_hitMask
            ?? throw new InvalidOperationException("The texture was not loaded for hit testing.")).ContainsCreaturePixel(x, y);

    internal void AddVisiblePixels(byte[] destination, int destinationWidth, int x, int y)
    {
        TextureHitMask hitMask = _hitMask
            ?? throw new InvalidOperationException("The texture was not loaded for hit testing.");
        hitMask.AddVisiblePixels(destination, destinationWidth, x, y);
    }

    internal void AddCreaturePixels(byte[] destination, int destinationWidth, int x, int y)
    {
        TextureHitMask hitMask = _hitMask
            ?? throw new InvalidOperationException("The texture was not loaded for hit testing.");
        hitMask.AddCreaturePixels(destination, destinationWidth, x, y);
    }

    public void Dispose()
    {
        // The outline is released first, then the view, then the texture the view refers to.
        _creatureOuterOutline?.Dispose();
        View.Dispose();
        _texture.Dispose();
    }

    /// <summary>
    /// Rounds up to a multiple of 4: adding 3 and clearing the low two bits turns 37 into 40 and
    /// leaves 36 as 36.
    /// </summary>
    private static int AlignToBc1Block(int value) => (value + 3) & ~3;
}

/// <summary>
/// Carries Prepare's output to the device constructor. Data is uploaded unchanged as BC1 blocks
/// covering ResourceWidth by ResourceHeight pixels.
/// </summary>
internal sealed record PreparedGraphicsTexture(
    int X,
    int Y,
    int ShadowX,
    int ShadowY,
    int Width,
    int Height,
    int ResourceWidth,
    int ResourceHeight,
    ReadOnlyMemory<byte> Data,
    TextureHitMask? HitMask,
    byte[]? CreatureOuterOutline);
