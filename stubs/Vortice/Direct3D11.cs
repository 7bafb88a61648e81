// Stand-in for Vortice.Direct3D11: the device, context, resources and descriptions that the client
// calls. There is no GPU here: creation returns objects that keep their descriptions, state and
// draw calls do nothing, and mapping a texture gives a zeroed buffer sized from its description.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

/// <summary>
/// The BC1 branch of Map below gives a tight row pitch with no padding, while a Direct3D 11 driver
/// may report a larger RowPitch than the row's own size.
/// </summary>
[Flags]
public enum BindFlags
{
    None = 0,
    ConstantBuffer = 1 << 2,
    ShaderResource = 1 << 3,
    RenderTarget = 1 << 5
}

public enum Blend
{
    Zero = 1,
    One = 2,
    SourceAlpha = 5,
    InverseSourceAlpha = 6,
    DestinationColor = 9
}

public enum BlendOperation
{
    ReverseSubtract = 3
}

[Flags]
public enum CpuAccessFlags
{
    None = 0,
    Read = 1 << 17
}

public enum CullMode
{
    None = 1
}

public enum FillMode
{
    Solid = 3
}

[Flags]
public enum DeviceCreationFlags
{
    BgraSupport = 1 << 5
}

public enum MapMode
{
    Read = 1
}

[Flags]
public enum ResourceOptionFlags
{
    None = 0
}

public enum ResourceUsage
{
    Default = 0,
    Immutable = 1,
    Staging = 3
}

public struct Texture2DDescription
{
    internal uint Width;
    internal uint Height;
    internal uint MipLevels;
    internal uint ArraySize;
    internal Format Format;
    internal SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;

    public Texture2DDescription(
        Format format, uint width, uint height, uint arraySize, uint mipLevels, BindFlags bindFlags,
        ResourceUsage usage, CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, uint sampleCount = 1,
        uint sampleQuality = 0, ResourceOptionFlags miscFlags = ResourceOptionFlags.None)
    {
        Width = width;
        Height = height;
        MipLevels = mipLevels;
        ArraySize = arraySize;
        Format = format;
        SampleDescription = new SampleDescription(sampleCount, sampleQuality);
        Usage = usage;
        BindFlags = bindFlags;
        CPUAccessFlags = cpuAccessFlags;
        MiscFlags = miscFlags;
    }
}

public readonly record struct SubresourceData(nint DataPointer, uint RowPitch, uint SlicePitch);

public readonly record struct MappedSubresource(nint DataPointer, uint RowPitch);

public readonly struct SamplerDescription
{
    private SamplerDescription(bool point) => Point = point;

    public static SamplerDescription LinearClamp => new(false);
    public static SamplerDescription PointClamp => new(true);

    internal bool Point { get; }
}

public struct RasterizerDescription
{
    internal CullMode CullMode;
    internal FillMode FillMode;
    public bool ScissorEnable;

    public RasterizerDescription(CullMode cullMode, FillMode fillMode)
    {
        CullMode = cullMode;
        FillMode = fillMode;
        ScissorEnable = false;
    }
}

public struct RenderTargetBlendDescription
{
    internal Blend SourceBlend;
    internal Blend DestinationBlend;
    internal Blend SourceBlendAlpha;
    internal Blend DestinationBlendAlpha;
    public BlendOperation BlendOperation;
}

/// <summary>Blending for each of the eight render targets; the array is new for every description.</summary>
public struct BlendDescription
{
    public RenderTargetBlendDescription[] RenderTarget;

    public BlendDescription(Blend sourceBlend, Blend destinationBlend, Blend sourceBlendAlpha, Blend destinationBlendAlpha)
    {
        RenderTarget = new RenderTargetBlendDescription[8];
        for (int index = 0; index < RenderTarget.Length; index++)
        {
            RenderTarget[index].SourceBlend = sourceBlend;
            RenderTarget[index].DestinationBlend = destinationBlend;
            RenderTarget[index].SourceBlendAlpha = sourceBlendAlpha;
            RenderTarget[index].DestinationBlendAlpha = destinationBlendAlpha;
        }
    }

    public static BlendDescription AlphaBlend =>
        new(Blend.SourceAlpha, Blend.InverseSourceAlpha, Blend.One, Blend.InverseSourceAlpha);

    public static BlendDescription Additive =>
        new(Blend.SourceAlpha, Blend.One, Blend.One, Blend.One);
}

public static class D3D11
{
    /// <summary>Always succeeds, with the first feature level asked for.</summary>
    public static Result D3D11CreateDeviceAndSwapChain(
        IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[] featureLevels,
        SwapChainDescription swapChainDescription, out IDXGISwapChain? swapChain, out ID3D11Device? device,
        out FeatureLevel featureLevel, out ID3D11DeviceContext? immediateContext)
    {
        swapChain = new IDXGISwapChain(swapChainDescription.BufferDescription);
        device = new ID3D11Device();
        featureLevel = featureLevels[0];
        immediateContext = new ID3D11DeviceContext();
        return Result.Ok;
    }
}

public class ID3D11Device : StandInObject
{
    /// <summary>Initial data is not copied: nothing ever reads a texture's pixels back.</summary>
    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description, SubresourceData? initialData = null) =>
        new() { Description = description };

    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new();

    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource) => new();

    public ID3D11VertexShader CreateVertexShader(ReadOnlySpan<byte> shaderBytecode) => new();

    public ID3D11PixelShader CreatePixelShader(ReadOnlySpan<byte> shaderBytecode) => new();

    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new();

    public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new();

    public ID3D11BlendState CreateBlendState(BlendDescription description) => new();

    public ID3D11Buffer CreateBuffer(uint sizeInBytes, BindFlags bindFlags) => new();
}

public class ID3D11DeviceContext : StandInObject
{
    public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView)
    {
    }

    public void OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView> renderTargetViews, ID3D11DepthStencilView? depthStencilView)
    {
    }

    public unsafe void OMSetBlendState(ID3D11BlendState? blendState, float* blendFactor, uint sampleMask)
    {
    }

    public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 colour)
    {
    }

    public void RSSetViewport(Viewport viewport)
    {
    }

    public void RSSetScissorRect(RawRect rectangle)
    {
    }

    public void RSSetState(ID3D11RasterizerState state)
    {
    }

    public void IASetInputLayout(ID3D11InputLayout? inputLayout)
    {
    }

    public void IASetPrimitiveTopology(PrimitiveTopology topology)
    {
    }

    public void VSSetShader(ID3D11VertexShader shader)
    {
    }

    public void PSSetShader(ID3D11PixelShader shader)
    {
    }

    public void UpdateSubresource<T>(in T value, ID3D11Resource resource) where T : unmanaged
    {
    }

    public void VSSetConstantBuffers(uint slot, ID3D11Buffer[] constantBuffers)
    {
    }

    public void PSSetConstantBuffers(uint slot, ID3D11Buffer[] constantBuffers)
    {
    }

    public void PSSetSamplers(uint slot, ID3D11SamplerState[] samplers)
    {
    }

    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? shaderResourceView)
    {
    }

    public void PSSetShaderResources(uint slot, ID3D11ShaderResourceView[] shaderResourceViews)
    {
    }

    public void Draw(uint vertexCount, uint startVertexLocation)
    {
    }

    /// <summary>
    /// No data moves, so a texture mapped after this copy still reads as zeros, whereas Direct3D 11
    /// copies the source's contents into the destination.
    /// </summary>
    public void CopyResource(ID3D11Resource destination, ID3D11Resource source)
    {
    }

    /// <summary>
    /// Any texture maps here, whatever its usage, CPU access flags, subresource or map mode,
    /// whereas Direct3D 11 fails to map a texture without CPU access for that mode, such as a
    /// Default render target.
    /// </summary>
    public MappedSubresource Map(ID3D11Texture2D resource, uint subresource, MapMode mode) => resource.Map();

    public void Unmap(ID3D11Texture2D resource, uint subresource) => resource.Unmap();

    public void ClearState()
    {
    }

    public void Flush()
    {
    }
}

public class ID3D11Resource : StandInObject
{
}

public class ID3D11Texture2D : ID3D11Resource
{
    private GCHandle _mapped;

    public Texture2DDescription Description { get; internal set; }

    /// <summary>
    /// Pins a zeroed buffer of one row pitch per row (per row of 4x4 blocks for BC1) until Unmap.
    /// </summary>
    internal MappedSubresource Map()
    {
        Unmap();
        Texture2DDescription description = Description;
        (uint rowPitch, uint rows) = description.Format switch
        {
            Format.R8_UNorm => (description.Width, description.Height),
            Format.BC1_UNorm => (Math.Max(1, (description.Width + 3) / 4) * 8, (description.Height + 3) / 4),
            _ => (description.Width * 4, description.Height)
        };
        _mapped = GCHandle.Alloc(new byte[checked((int)(rowPitch * rows))], GCHandleType.Pinned);
        return new MappedSubresource(_mapped.AddrOfPinnedObject(), rowPitch);
    }

    internal void Unmap()
    {
        if (_mapped.IsAllocated)
            _mapped.Free();
    }

    public override void Dispose() => Unmap();
}

public class ID3D11Buffer : ID3D11Resource
{
}

public class ID3D11RenderTargetView : StandInObject
{
}

public class ID3D11ShaderResourceView : StandInObject
{
}

public class ID3D11DepthStencilView : StandInObject
{
}

public class ID3D11InputLayout : StandInObject
{
}

public class ID3D11VertexShader : StandInObject
{
}

public class ID3D11PixelShader : StandInObject
{
}

public class ID3D11SamplerState : StandInObject
{
}

public class ID3D11RasterizerState : StandInObject
{
}

public class ID3D11BlendState : StandInObject
{
}
