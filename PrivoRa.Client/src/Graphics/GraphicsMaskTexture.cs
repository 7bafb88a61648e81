/*
 * Uploads a one-byte-per-pixel mask into an immutable Direct3D 11 texture and exposes a shader
 * resource view over it, and Dispose releases both together.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace PrivoRa.Client.Graphics;

internal sealed class GraphicsMaskTexture : IDisposable
{
    private readonly ID3D11Texture2D _texture;

    public GraphicsMaskTexture(
        ID3D11Device device,
        byte[] data,
        int width,
        int height)
    {
        var description = new Texture2DDescription(
            Format.R8_UNorm,
            (uint)width,
            (uint)height,
            1,
            1,
            BindFlags.ShaderResource,
            ResourceUsage.Immutable);

        // Pinning stops the array from moving while its address is passed to CreateTexture2D, and
        // the finally block unpins it whether creation succeeds or throws.
        var pinnedData = System.Runtime.InteropServices.GCHandle.Alloc(
            data,
            System.Runtime.InteropServices.GCHandleType.Pinned);

        try
        {
            var subresource = new SubresourceData(
                pinnedData.AddrOfPinnedObject(),
                (uint)width,
                (uint)data.Length);

            _texture = device.CreateTexture2D(description, subresource);
            try
            {
                View = device.CreateShaderResourceView(_texture);
            }
            catch
            {
                // If creating the view fails, the constructor throws and Dispose can never run, so
                // the texture is released here.
                _texture.Dispose();
                throw;
            }
        }
        finally
        {
            pinnedData.Free();
        }
    }

    public ID3D11ShaderResourceView View { get; }

    public void Dispose()
    {
        View.Dispose();
        _texture.Dispose();
    }
}
