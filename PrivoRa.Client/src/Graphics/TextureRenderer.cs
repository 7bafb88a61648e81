/*
 * Draws one textured quad per call into the current Direct3D 11 viewport. The constructor compiles
 * one HLSL source into two vertex shaders and nine pixel shaders, and creates the samplers,
 * rasterizer, blend states, constant buffer and a 1x1 white texture once; Dispose releases them.
 * Each public drawing method turns its arguments into a texture-coordinate scale and offset plus a
 * destination scale and offset, then passes them to DrawCore. DrawCore writes these values into
 * the single shared constant buffer, binds every piece of state and issues a six-vertex draw with
 * no vertex buffer. Render target, viewport and scissor rectangle are never set here, so the
 * caller's values apply.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using BoxColor4 = Vortice.Mathematics.Color4;
using Colors = Vortice.Mathematics.Colors;

namespace PrivoRa.Client.Graphics;

/// <summary>
/// Holds the device context without owning it: Dispose leaves the context alone and releases only
/// the objects created here.
/// </summary>
internal sealed class TextureRenderer : IDisposable
{
    /// <summary>
    /// One HLSL source holds every entry point, and the constructor compiles each one by name, so
    /// renaming a function here needs the matching string below. Both vertex shaders build the quad
    /// from SV_VertexID alone. Six corners in 0..1 form two triangles, each placed at
    /// DestinationOffset + corner * DestinationScale in viewport units and mapped to clip space
    /// with x*2-1 and 1-y*2, so y grows downward. Example: offset (0.25,0.25) and scale (0.5,0.5)
    /// send corner (1,1) to (0.75,0.75), clip (0.5,-0.5).
    /// </summary>
    private const string ShaderSource = """
Texture2D Texture : register(t0);
SamplerState TextureSampler : register(s0);

cbuffer TextureSettings : register(b0)
{
    float2 TextureCoordinateScale;
    float2 TextureCoordinateOffset;
    float4 TextureColour;
    float4 LightColour;
    float4 LightSettings;
    float2 DestinationScale;
    float2 DestinationOffset;
    float2 DestinationSkew;
    float2 EffectOffset;
};

struct VertexOutput
{
    float4 Position : SV_POSITION;
    float2 TextureCoordinate : TEXCOORD0;
};

VertexOutput VertexMain(uint vertexId : SV_VertexID)
{
    static const float2 Corners[6] =
    {
        float2(0.0f, 0.0f),
        float2(1.0f, 0.0f),
        float2(0.0f, 1.0f),
        float2(0.0f, 1.0f),
        float2(1.0f, 0.0f),
        float2(1.0f, 1.0f)
    };

    VertexOutput output;
    output.TextureCoordinate = Corners[vertexId];
    float2 destination =
        DestinationOffset + output.TextureCoordinate * DestinationScale;
    output.Position = float4(
        destination.x * 2.0f - 1.0f,
        1.0f - destination.y * 2.0f,
        0.0f,
        1.0f);
    return output;
}

VertexOutput ProjectedShadowVertexMain(uint vertexId : SV_VertexID)
{
    static const float2 Corners[6] =
    {
        float2(0.0f, 0.0f),
        float2(1.0f, 0.0f),
        float2(0.0f, 1.0f),
        float2(0.0f, 1.0f),
        float2(1.0f, 0.0f),
        float2(1.0f, 1.0f)
    };

    VertexOutput output;
    output.TextureCoordinate = Corners[vertexId];
    float2 destination =
        DestinationOffset + output.TextureCoordinate * DestinationScale;
    destination.x += (1.0f - output.TextureCoordinate.y) * DestinationSkew.x;
    output.Position = float4(
        destination.x * 2.0f - 1.0f,
        1.0f - destination.y * 2.0f,
        0.0f,
        1.0f);
    return output;
}

float4 PixelMain(VertexOutput input) : SV_TARGET
{
    float4 sampled = Texture.Sample(
        TextureSampler,
        input.TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset);
    return sampled * TextureColour;
}

float4 RadialLightPixelMain(VertexOutput input) : SV_TARGET
{
    float2 offset = input.TextureCoordinate * 2.0f - 1.0f;
    float falloff = saturate(1.0f - length(offset));
    falloff = falloff * falloff * (3.0f - 2.0f * falloff);
    return float4(TextureColour.rgb * TextureColour.a * falloff, 0.0f);
}

float4 LitPixelMain(VertexOutput input) : SV_TARGET
{
    float4 sampled = Texture.Sample(
        TextureSampler,
        input.TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset);
    float sweep = 1.0f - smoothstep(
        0.0f,
        max(LightSettings.y, 0.0001f),
        abs(input.TextureCoordinate.x - LightSettings.x));
    sampled.rgb += LightColour.rgb * sweep * LightSettings.z *
        (0.18f + sampled.rgb * 0.35f) * sampled.a;
    return sampled * TextureColour;
}

float IsDitherShadow(float4 sampled)
{
    float maximum = max(sampled.r, max(sampled.g, sampled.b));
    float minimum = min(sampled.r, min(sampled.g, sampled.b));
    return sampled.a > 0.4f && maximum < 0.16f && maximum - minimum < 0.08f
        ? 1.0f
        : 0.0f;
}

float IsTransparent(float4 sampled)
{
    return sampled.a < 0.05f ? 1.0f : 0.0f;
}

float IsCreatureColour(float4 sampled)
{
    return sampled.a > 0.05f && IsDitherShadow(sampled) < 0.5f
        ? 1.0f
        : 0.0f;
}

float IsHoverCreatureColour(float4 sampled)
{
    float maximum = max(sampled.r, max(sampled.g, sampled.b));
    float minimum = min(sampled.r, min(sampled.g, sampled.b));
    bool neutralDark = maximum < 0.16f && maximum - minimum < 0.08f;
    return sampled.a > 0.05f && !neutralDark ? 1.0f : 0.0f;
}

float4 LoadTexturePixel(int2 coordinate, int2 textureSize)
{
    coordinate = min(max(coordinate, int2(0, 0)), textureSize - int2(1, 1));
    return Texture.Load(int3(coordinate, 0));
}

float4 LoadTexturePixelOrTransparent(int2 coordinate, int2 textureSize)
{
    if (any(coordinate < int2(0, 0)) || any(coordinate >= textureSize))
        return float4(0.0f, 0.0f, 0.0f, 0.0f);

    return Texture.Load(int3(coordinate, 0));
}

float IsCreatureSilhouettePixel(int2 coordinate, int2 textureSize)
{
    float4 sampled = LoadTexturePixelOrTransparent(coordinate, textureSize);
    if (IsCreatureColour(sampled) > 0.5f)
        return 1.0f;
    if (IsDitherShadow(sampled) < 0.5f)
        return 0.0f;

    float colouredNeighbours =
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(-1, 0), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(1, 0), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(0, -1), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(0, 1), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(-1, -1), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(1, -1), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(-1, 1), textureSize)) +
        IsCreatureColour(LoadTexturePixelOrTransparent(coordinate + int2(1, 1), textureSize));
    return colouredNeighbours >= 1.0f ? 1.0f : 0.0f;
}

float4 DitheredShadowFillPixelMain(VertexOutput input) : SV_TARGET
{
    float2 textureCoordinate =
        input.TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset;
    float4 centre = Texture.Sample(TextureSampler, textureCoordinate);
    float4 normal = centre * TextureColour;

    uint textureWidth;
    uint textureHeight;
    Texture.GetDimensions(textureWidth, textureHeight);
    int2 textureSize = int2(textureWidth, textureHeight);
    int2 centreCoordinate = int2(textureCoordinate * float2(textureWidth, textureHeight));

    float4 classifiedCentre = LoadTexturePixel(centreCoordinate, textureSize);
    float4 left = LoadTexturePixel(centreCoordinate + int2(-1, 0), textureSize);
    float4 right = LoadTexturePixel(centreCoordinate + int2(1, 0), textureSize);
    float4 up = LoadTexturePixel(centreCoordinate + int2(0, -1), textureSize);
    float4 down = LoadTexturePixel(centreCoordinate + int2(0, 1), textureSize);
    float4 upLeft = LoadTexturePixel(centreCoordinate + int2(-1, -1), textureSize);
    float4 upRight = LoadTexturePixel(centreCoordinate + int2(1, -1), textureSize);
    float4 downLeft = LoadTexturePixel(centreCoordinate + int2(-1, 1), textureSize);
    float4 downRight = LoadTexturePixel(centreCoordinate + int2(1, 1), textureSize);

    float shadowNeighbours =
        IsDitherShadow(left) +
        IsDitherShadow(right) +
        IsDitherShadow(up) +
        IsDitherShadow(down) +
        IsDitherShadow(upLeft) +
        IsDitherShadow(upRight) +
        IsDitherShadow(downLeft) +
        IsDitherShadow(downRight);

    float transparentNeighbours =
        IsTransparent(left) +
        IsTransparent(right) +
        IsTransparent(up) +
        IsTransparent(down) +
        IsTransparent(upLeft) +
        IsTransparent(upRight) +
        IsTransparent(downLeft) +
        IsTransparent(downRight);

    if (IsDitherShadow(classifiedCentre) > 0.5f)
    {
        if (shadowNeighbours >= 2.0f && transparentNeighbours >= 3.0f)
            return float4(0.0f, 0.0f, 0.0f, 0.42f * TextureColour.a);

        return normal;
    }

    if (classifiedCentre.a > 0.05f)
        return normal;

    float fill = smoothstep(1.5f, 4.0f, shadowNeighbours);
    return float4(0.0f, 0.0f, 0.0f, 0.42f * fill * TextureColour.a);
}

float StableNoise(float2 value)
{
    return frac(sin(dot(value, float2(12.9898f, 78.233f))) * 43758.5453f);
}

float CloudNoise(float2 value)
{
    float2 cell = floor(value);
    float2 offset = frac(value);
    offset = offset * offset * (3.0f - 2.0f * offset);

    float top = lerp(
        StableNoise(cell),
        StableNoise(cell + float2(1.0f, 0.0f)),
        offset.x);
    float bottom = lerp(
        StableNoise(cell + float2(0.0f, 1.0f)),
        StableNoise(cell + float2(1.0f, 1.0f)),
        offset.x);
    return lerp(top, bottom, offset.y);
}

float4 UnknownMonsterPixel(
    VertexOutput input,
    bool fillDitheredShadow)
{
    float2 textureCoordinate =
        input.TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset;
    float4 centre = Texture.Sample(TextureSampler, textureCoordinate);
    float4 normal = centre * TextureColour;

    uint textureWidth;
    uint textureHeight;
    Texture.GetDimensions(textureWidth, textureHeight);
    int2 textureSize = int2(textureWidth, textureHeight);
    int2 centreCoordinate = int2(floor(
        textureCoordinate * float2(textureWidth, textureHeight)));

    float4 classifiedCentre = LoadTexturePixelOrTransparent(centreCoordinate, textureSize);
    float4 left = LoadTexturePixelOrTransparent(centreCoordinate + int2(-1, 0), textureSize);
    float4 right = LoadTexturePixelOrTransparent(centreCoordinate + int2(1, 0), textureSize);
    float4 up = LoadTexturePixelOrTransparent(centreCoordinate + int2(0, -1), textureSize);
    float4 down = LoadTexturePixelOrTransparent(centreCoordinate + int2(0, 1), textureSize);
    float4 upLeft = LoadTexturePixelOrTransparent(centreCoordinate + int2(-1, -1), textureSize);
    float4 upRight = LoadTexturePixelOrTransparent(centreCoordinate + int2(1, -1), textureSize);
    float4 downLeft = LoadTexturePixelOrTransparent(centreCoordinate + int2(-1, 1), textureSize);
    float4 downRight = LoadTexturePixelOrTransparent(centreCoordinate + int2(1, 1), textureSize);

    float shadowNeighbours =
        IsDitherShadow(left) +
        IsDitherShadow(right) +
        IsDitherShadow(up) +
        IsDitherShadow(down) +
        IsDitherShadow(upLeft) +
        IsDitherShadow(upRight) +
        IsDitherShadow(downLeft) +
        IsDitherShadow(downRight);

    float transparentNeighbours =
        IsTransparent(left) +
        IsTransparent(right) +
        IsTransparent(up) +
        IsTransparent(down) +
        IsTransparent(upLeft) +
        IsTransparent(upRight) +
        IsTransparent(downLeft) +
        IsTransparent(downRight);

    float creatureNeighbours =
        IsCreatureColour(left) +
        IsCreatureColour(right) +
        IsCreatureColour(up) +
        IsCreatureColour(down) +
        IsCreatureColour(upLeft) +
        IsCreatureColour(upRight) +
        IsCreatureColour(downLeft) +
        IsCreatureColour(downRight);

    float4 outline = float4(
        0.01f,
        0.015f,
        0.02f,
        0.96f * TextureColour.a);

    if (classifiedCentre.a <= 0.05f)
    {
        float silhouetteNeighbours =
            IsCreatureSilhouettePixel(centreCoordinate + int2(-1, 0), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(1, 0), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(0, -1), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(0, 1), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(-1, -1), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(1, -1), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(-1, 1), textureSize) +
            IsCreatureSilhouettePixel(centreCoordinate + int2(1, 1), textureSize);
        if (silhouetteNeighbours >= 1.0f)
        {
            float exteriorEdge = 1.0f - smoothstep(3.0f, 6.0f, silhouetteNeighbours);
            return outline * exteriorEdge;
        }

        if (!fillDitheredShadow)
            return float4(0.0f, 0.0f, 0.0f, 0.0f);

        float fill = smoothstep(1.5f, 4.0f, shadowNeighbours);
        return float4(0.0f, 0.0f, 0.0f, 0.42f * fill * TextureColour.a);
    }

    if (IsDitherShadow(classifiedCentre) > 0.5f && creatureNeighbours < 1.0f)
    {
        if (fillDitheredShadow &&
            shadowNeighbours >= 2.0f && transparentNeighbours >= 3.0f)
        {
            return float4(0.0f, 0.0f, 0.0f, 0.42f * TextureColour.a);
        }

        return normal;
    }

    float2 cloudCoordinate = float2(centreCoordinate);
    cloudCoordinate += EffectOffset;
    float cloud =
        CloudNoise(cloudCoordinate * 0.09f) * 0.78f +
        CloudNoise(cloudCoordinate * 0.21f + float2(17.0f, 31.0f)) * 0.22f;
    cloud = 0.2f + smoothstep(0.18f, 0.82f, cloud) * 0.65f;
    float edge = saturate(transparentNeighbours / 6.0f);
    float3 steel = float3(0.16f, 0.30f, 0.43f);
    float3 cloudWhite = float3(0.56f, 0.70f, 0.79f);
    float3 rim = float3(0.72f, 0.84f, 0.90f);
    float3 colour = lerp(steel, cloudWhite, cloud);
    colour = lerp(colour, rim, edge * 0.18f) * TextureColour.rgb;
    return float4(colour, classifiedCentre.a * TextureColour.a);
}

float4 UnknownMonsterPixelMain(VertexOutput input) : SV_TARGET
{
    return UnknownMonsterPixel(input, false);
}

float4 UnknownMonsterDitheredShadowFillPixelMain(VertexOutput input) : SV_TARGET
{
    return UnknownMonsterPixel(input, true);
}

float4 HoverOutlinePixelMain(VertexOutput input) : SV_TARGET
{
    float2 textureCoordinate =
        input.TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset;

    uint textureWidth;
    uint textureHeight;
    Texture.GetDimensions(textureWidth, textureHeight);
    int2 textureSize = int2(textureWidth, textureHeight);
    int2 centreCoordinate = int2(floor(
        textureCoordinate * float2(textureWidth, textureHeight)));

    if (IsHoverCreatureColour(
            LoadTexturePixelOrTransparent(centreCoordinate, textureSize)) > 0.5f)
    {
        return float4(0.0f, 0.0f, 0.0f, 0.0f);
    }

    float neighbours =
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(-1, 0), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(1, 0), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(0, -1), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(0, 1), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(-1, -1), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(1, -1), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(-1, 1), textureSize)) +
        IsHoverCreatureColour(LoadTexturePixelOrTransparent(
            centreCoordinate + int2(1, 1), textureSize));

    return neighbours >= 1.0f
        ? float4(0.92f, 0.12f, 0.08f, 0.95f * TextureColour.a)
        : float4(0.0f, 0.0f, 0.0f, 0.0f);
}

float4 CreatureOuterOutlinePixelMain(VertexOutput input) : SV_TARGET
{
    float coverage = Texture.Sample(TextureSampler, input.TextureCoordinate).r;
    float alpha = 0.95f * coverage * TextureColour.a;
    return float4(float3(0.92f, 0.12f, 0.08f) * alpha, alpha);
}

float4 VitalityFlowPixelMain(VertexOutput input) : SV_TARGET
{
    float2 coordinate = input.TextureCoordinate;
    float flowX = coordinate.x - TextureCoordinateOffset.x;

    float upperCentre = 0.30f + sin(flowX * 12.566371f + 0.45f) * 0.11f;
    float lowerCentre = 0.70f + sin(flowX * 18.849556f - 1.15f) * 0.09f;
    float shadeCentre = 0.50f + sin(flowX * 6.283185f + 2.10f) * 0.16f;

    float upperFlow = 1.0f - smoothstep(
        0.025f,
        0.17f,
        abs(coordinate.y - upperCentre));
    float lowerFlow = 1.0f - smoothstep(
        0.025f,
        0.15f,
        abs(coordinate.y - lowerCentre));
    float flowingShade = 1.0f - smoothstep(
        0.035f,
        0.20f,
        abs(coordinate.y - shadeCentre));
    float fineFlow = sin(
        (flowX * 4.0f + coordinate.y * 0.65f) * 6.283185f) * 0.5f + 0.5f;
    fineFlow = smoothstep(0.42f, 0.88f, fineFlow);

    float intensity =
        0.95f +
        upperFlow * 0.13f +
        lowerFlow * 0.09f +
        fineFlow * 0.045f -
        flowingShade * 0.07f;

    return float4(
        saturate(TextureColour.rgb * intensity),
        TextureColour.a);
}
""";

    /// <summary>
    /// Device context that every draw is recorded on.
    /// </summary>
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _vertexShader;
    /// <summary>
    /// Same quad, but each corner's x moves by (1 - v) * DestinationSkew.x. The top edge (v = 0)
    /// shifts by the full skew and the bottom edge (v = 1) stays put. With skew 0.1 the top corners
    /// land 0.1 viewport widths to the right, which shears the sprite into a slanted shadow.
    /// </summary>
    private readonly ID3D11VertexShader _projectedShadowVertexShader;
    /// <summary>
    /// Samples at TextureCoordinate * TextureCoordinateScale + TextureCoordinateOffset and
    /// multiplies by TextureColour; DrawCore uses it when no effect and no light are requested.
    /// </summary>
    private readonly ID3D11PixelShader _pixelShader;
    /// <summary>
    /// Adds a vertical highlight band. Sweep falls from 1 at quad u = LightSettings.x to 0 at
    /// distance LightSettings.y. The added light is LightColour * sweep * LightSettings.z * (0.18 +
    /// rgb * 0.35) * alpha, so dark texels still brighten a little and transparent texels not at
    /// all. The max with 0.0001 keeps the smoothstep edges apart when the width is zero. The band
    /// follows the quad's own 0..1 u, not the scaled texture coordinate.
    /// </summary>
    private readonly ID3D11PixelShader _litPixelShader;
    /// <summary>
    /// Ignores the texture and draws a soft disc. Distance from the quad centre, in -1..1 units,
    /// becomes a falloff of 1 at the centre and 0 at radius 1 and beyond, then smoothed; radius 0.5
    /// gives 0.5. Output is TextureColour.rgb * a * falloff with alpha 0, which suits the
    /// LightContribution blend: it adds colour and keeps the destination alpha.
    /// </summary>
    private readonly ID3D11PixelShader _radialLightPixelShader;
    /// <summary>
    /// Classifies texels with Load, clamping coordinates to the edge. A texel is dither shadow when
    /// alpha &gt; 0.4, its brightest channel &lt; 0.16 and the channel spread &lt; 0.08; (0.10,
    /// 0.08, 0.05, 1) qualifies. A shadow texel with at least two shadow and three transparent
    /// neighbours becomes flat black at 0.42 alpha, and other visible texels draw normally. A
    /// transparent texel gets black at 0.42 * smoothstep(1.5, 4, shadow neighbours): one neighbour
    /// gives 0, two about 0.044, four or more 0.42.
    /// </summary>
    private readonly ID3D11PixelShader _ditheredShadowFillPixelShader;
    /// <summary>
    /// Replaces the sprite's colours with a cloud pattern and outlines it; loads outside the
    /// texture read as transparent. A silhouette texel is creature-coloured (alpha &gt; 0.05, not
    /// dither shadow) or is dither shadow touching one. A transparent texel beside any silhouette
    /// texel gets the near-black outline scaled by 1 - smoothstep(3, 6, count): one to three
    /// neighbours give the full outline, six or more none, so enclosed holes stay empty. Dither
    /// shadow with no creature neighbour keeps its normal colour.
    /// </summary>
    private readonly ID3D11PixelShader _unknownMonsterPixelShader;
    /// <summary>
    /// Same shader with the shadow fill on. Transparent texels away from the silhouette get the
    /// 0.42 black fill, and isolated shadow texels with at least two shadow and three transparent
    /// neighbours turn flat black.
    /// </summary>
    private readonly ID3D11PixelShader _unknownMonsterDitheredShadowFillPixelShader;
    /// <summary>
    /// Draws only a one-texel red ring just outside the creature. A texel counts as creature when
    /// alpha &gt; 0.05 and it is not neutral dark: the same brightness and spread limits as dither
    /// shadow, but with no alpha test. Creature texels return transparent, and any other texel with
    /// at least one of its eight neighbours being creature returns red at 0.95 * colour alpha.
    /// </summary>
    private readonly ID3D11PixelShader _hoverOutlinePixelShader;
    /// <summary>
    /// Reads coverage from the red channel at the raw 0..1 quad coordinate, ignoring
    /// TextureCoordinateScale and Offset. It outputs red whose rgb is already multiplied by its
    /// alpha of 0.95 * coverage * colour alpha.
    /// </summary>
    private readonly ID3D11PixelShader _creatureOuterOutlinePixelShader;
    /// <summary>
    /// Ignores the texture and scales TextureColour by a brightness built from three sine-wave
    /// bands and fine diagonal stripes along u - TextureCoordinateOffset.x, so changing that offset
    /// slides the pattern sideways. Brightness runs from 0.88 (only the shade band) to 1.215 (every
    /// bright term at full). The result is clamped to 0..1 and alpha is left unchanged.
    /// </summary>
    private readonly ID3D11PixelShader _vitalityFlowPixelShader;
    /// <summary>
    /// Linear filtering with clamped addressing: coordinates past 0..1, as padded or flipped draws
    /// produce, repeat the edge texel.
    /// </summary>
    private readonly ID3D11SamplerState _linearSampler;
    /// <summary>
    /// Nearest-texel filtering with clamped addressing, selected by TextureSampling.Point.
    /// </summary>
    private readonly ID3D11SamplerState _pointSampler;
    private readonly ID3D11RasterizerState _rasterizer;
    private readonly ID3D11BlendState _alphaBlend;
    private readonly ID3D11BlendState _premultipliedAlphaBlend;
    private readonly ID3D11BlendState _additiveBlend;
    private readonly ID3D11BlendState _scaledAdditiveBlend;
    private readonly ID3D11BlendState _subtractiveBlend;
    private readonly ID3D11BlendState _lightContributionBlend;
    private readonly ID3D11BlendState _lightMapBlend;
    /// <summary>
    /// Single constant buffer shared by the vertex and pixel stages and rewritten before every
    /// draw.
    /// </summary>
    private readonly ID3D11Buffer _textureSettings;
    /// <summary>
    /// 1x1 opaque white texture. Multiplying it by TextureColour gives a flat colour, and it fills
    /// the texture slot for shaders that never sample.
    /// </summary>
    private readonly ID3D11Texture2D _whiteTexture;
    private readonly ID3D11ShaderResourceView _whiteTextureView;

    /// <summary>
    /// Creates every shader, sampler, rasterizer, blend state, the constant buffer and the white
    /// texture up front, so drawing only binds existing objects.
    /// </summary>
    public TextureRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _context = context;

        // Each call compiles the whole ShaderSource for one named entry point, using vs_5_0 for
        // vertex shaders and ps_5_0 for pixel shaders, at full optimisation.
        ReadOnlyMemory<byte> vertexBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "VertexMain",
            "TextureRenderer",
            "vs_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> projectedShadowVertexBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "ProjectedShadowVertexMain",
            "TextureRenderer",
            "vs_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> pixelBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "PixelMain",
            "TextureRenderer",
            "ps_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> litBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "LitPixelMain",
            "TextureRenderer",
            "ps_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> radialLightBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "RadialLightPixelMain",
            "TextureRenderer",
            "ps_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> ditheredShadowFillBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "DitheredShadowFillPixelMain",
            "TextureRenderer",
            "ps_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> unknownMonsterBytecode = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource,
            "UnknownMonsterPixelMain",
            "TextureRenderer",
            "ps_5_0",
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> unknownMonsterDitheredShadowFillBytecode =
            Vortice.D3DCompiler.Compiler.Compile(
                ShaderSource,
                "UnknownMonsterDitheredShadowFillPixelMain",
                "TextureRenderer",
                "ps_5_0",
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> hoverOutlineBytecode =
            Vortice.D3DCompiler.Compiler.Compile(
                ShaderSource,
                "HoverOutlinePixelMain",
                "TextureRenderer",
                "ps_5_0",
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> creatureOuterOutlineBytecode =
            Vortice.D3DCompiler.Compiler.Compile(
                ShaderSource,
                "CreatureOuterOutlinePixelMain",
                "TextureRenderer",
                "ps_5_0",
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);
        ReadOnlyMemory<byte> vitalityFlowBytecode =
            Vortice.D3DCompiler.Compiler.Compile(
                ShaderSource,
                "VitalityFlowPixelMain",
                "TextureRenderer",
                "ps_5_0",
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3);

        // The bytecode locals become device shader objects here and are not kept after
        // construction.
        _vertexShader = device.CreateVertexShader(vertexBytecode.Span);
        _projectedShadowVertexShader = device.CreateVertexShader(
            projectedShadowVertexBytecode.Span);
        _pixelShader = device.CreatePixelShader(pixelBytecode.Span);
        _litPixelShader = device.CreatePixelShader(litBytecode.Span);
        _radialLightPixelShader = device.CreatePixelShader(radialLightBytecode.Span);
        _ditheredShadowFillPixelShader = device.CreatePixelShader(ditheredShadowFillBytecode.Span);
        _unknownMonsterPixelShader = device.CreatePixelShader(unknownMonsterBytecode.Span);
        _unknownMonsterDitheredShadowFillPixelShader = device.CreatePixelShader(
            unknownMonsterDitheredShadowFillBytecode.Span);
        _hoverOutlinePixelShader = device.CreatePixelShader(hoverOutlineBytecode.Span);
        _creatureOuterOutlinePixelShader = device.CreatePixelShader(
            creatureOuterOutlineBytecode.Span);
        _vitalityFlowPixelShader = device.CreatePixelShader(vitalityFlowBytecode.Span);
        _linearSampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
        _pointSampler = device.CreateSamplerState(SamplerDescription.PointClamp);

        // CullMode.None keeps the quad visible whatever its winding, for example when a
        // destination scale is negative. With ScissorEnable, pixels outside the scissor rectangle
        // set on the context are discarded, so callers clip drawing through RSSetScissorRect.
        _rasterizer = device.CreateRasterizerState(
            new RasterizerDescription(CullMode.None, FillMode.Solid)
            {
                ScissorEnable = true
            });

        // DrawCore picks these states by TextureBlend; the description constructor takes source
        // and destination factors for colour, then for alpha.
        _alphaBlend = device.CreateBlendState(BlendDescription.AlphaBlend);
        // Result = src + dst * (1 - src alpha), for colours already multiplied by their alpha.
        _premultipliedAlphaBlend = device.CreateBlendState(
            new BlendDescription(Blend.One, Blend.InverseSourceAlpha, Blend.One, Blend.InverseSourceAlpha));
        _additiveBlend = device.CreateBlendState(BlendDescription.Additive);
        // Colour and alpha are both summed: result = src + dst.
        _scaledAdditiveBlend = device.CreateBlendState(
            new BlendDescription(Blend.One, Blend.One, Blend.One, Blend.One));
        // Uses the same factors as the summed state, but ReverseSubtract on the colour operation
        // gives dst - src. Only the colour operation of render target 0 changes, so alpha still
        // adds.
        BlendDescription subtractiveBlend =
            new BlendDescription(Blend.One, Blend.One, Blend.One, Blend.One);
        subtractiveBlend.RenderTarget[0].BlendOperation = BlendOperation.ReverseSubtract;
        _subtractiveBlend = device.CreateBlendState(subtractiveBlend);
        // Colour adds (src + dst) while alpha keeps the destination value (src * 0 + dst), so
        // light contributions pile up without touching alpha.
        _lightContributionBlend = device.CreateBlendState(
            new BlendDescription(Blend.One, Blend.One, Blend.Zero, Blend.One));
        // Colour multiplies: src * dst colour + dst * 0, so a white source leaves the target
        // unchanged and a black one turns it black. Alpha becomes the source alpha.
        _lightMapBlend = device.CreateBlendState(
            new BlendDescription(Blend.DestinationColor, Blend.Zero, Blend.One, Blend.Zero));

        // Sized from TextureSettings: two Vector2, two four-float colours, one Vector4 and four
        // Vector2 make 96 bytes. That is a multiple of 16, as constant buffers require, and fills
        // the cbuffer's six 16-byte registers exactly.
        _textureSettings = device.CreateBuffer(
            (uint)Marshal.SizeOf<TextureSettings>(),
            BindFlags.ConstantBuffer);

        (_whiteTexture, _whiteTextureView) = CreateWhiteTexture(device);
    }

    /// <summary>
    /// Fills the whole viewport with the texture's used area in white. Scale Width / ResourceWidth
    /// picks the top-left part of a larger resource: a 100-pixel-wide image in a 128-wide resource
    /// samples u from 0 to 0.78125.
    /// </summary>
    public void Draw(
        GraphicsTexture texture,
        TextureBlend blend)
    {
        Draw(
            texture.View,
            new Vector2(
                (float)texture.Width / texture.ResourceWidth,
                (float)texture.Height / texture.ResourceHeight),
            Vector2.Zero,
            Colors.White,
            blend,
            default,
            TextureEffect.None);
    }

    /// <summary>
    /// Tinted full-viewport draw with no light and no effect.
    /// </summary>
    public void Draw(
        GraphicsTexture texture,
        BoxColor4 colour,
        TextureBlend blend)
    {
        Draw(texture, colour, blend, default, TextureEffect.None);
    }

    /// <summary>
    /// Full-viewport draw of the used area with a tint and an optional light and effect; the light
    /// shader applies only when the effect is None.
    /// </summary>
    public void Draw(
        GraphicsTexture texture,
        BoxColor4 colour,
        TextureBlend blend,
        TextureLight light,
        TextureEffect effect = TextureEffect.None)
    {
        Draw(
            texture.View,
            new Vector2(
                (float)texture.Width / texture.ResourceWidth,
                (float)texture.Height / texture.ResourceHeight),
            Vector2.Zero,
            colour,
            blend,
            light,
            effect);
    }

    /// <summary>
    /// Places the texture in a sub-rectangle of the viewport given in 0..1 units, optionally
    /// padding the source and mirroring it.
    /// </summary>
    public void DrawInViewport(
        GraphicsTexture texture,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour,
        TextureBlend blend,
        TextureLight light = default,
        TextureEffect effect = TextureEffect.None,
        TextureSampling sampling = TextureSampling.Linear,
        float sourcePadding = 0,
        bool flipHorizontal = false,
        Vector2 effectOffset = default)
    {
        // Padding widens the sampled area by sourcePadding texels on each side, giving effects
        // room to draw around the sprite. With Width 32, ResourceWidth 64 and padding 1, the scale
        // is 34 / 64 = 0.53125; flipping negates it so u runs backwards.
        Vector2 sourceScale = new(
            (texture.Width + sourcePadding * 2) / texture.ResourceWidth *
                (flipHorizontal ? -1 : 1),
            (texture.Height + sourcePadding * 2) / texture.ResourceHeight);
        // The offset starts sampling one padding width before the image: -1 / 64 in the example,
        // so u runs from -0.015625 to 0.515625, texel -1 to 33. When flipped, u starts at (32 + 1)
        // / 64 and the negative scale ends it at -1 / 64, the same span mirrored.
        Vector2 sourceOffset = new(
            (flipHorizontal ? texture.Width + sourcePadding : -sourcePadding) /
                texture.ResourceWidth,
            -sourcePadding / texture.ResourceHeight);

        DrawCore(
            texture.View,
            sourceScale,
            sourceOffset,
            destinationScale,
            destinationOffset,
            colour,
            blend,
            light,
            effect,
            sampling,
            effectOffset: effectOffset);
    }

    /// <summary>
    /// Adds a soft coloured light disc into the destination rectangle. The white texture is bound
    /// only to fill the slot, because the radial shader does not sample.
    /// </summary>
    public void DrawRadialLightInViewport(
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour)
    {
        DrawCore(
            _whiteTextureView,
            Vector2.One,
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            colour,
            TextureBlend.LightContribution,
            default,
            TextureEffect.RadialLight);
    }

    /// <summary>
    /// Draws a red outline from a mask whose red channel holds coverage, covering the full texture
    /// with point sampling and alpha blending.
    /// </summary>
    public void DrawCreatureOuterOutlineInViewport(
        ID3D11ShaderResourceView texture,
        Vector2 destinationScale,
        Vector2 destinationOffset)
    {
        DrawCore(
            texture,
            Vector2.One,
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            Colors.White,
            TextureBlend.Alpha,
            default,
            TextureEffect.CreatureOuterOutline,
            TextureSampling.Point);
    }

    /// <summary>
    /// Draws the texture's used area as a black silhouette at the given opacity, sheared by
    /// horizontalSkew viewport widths at its top edge. Sampled colour times (0, 0, 0, opacity)
    /// keeps only alpha * opacity.
    /// </summary>
    public void DrawProjectedShadowInViewport(
        GraphicsTexture texture,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        float horizontalSkew,
        float opacity)
    {
        DrawCore(
            texture.View,
            new Vector2(
                (float)texture.Width / texture.ResourceWidth,
                (float)texture.Height / texture.ResourceHeight),
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            new BoxColor4(0, 0, 0, opacity),
            TextureBlend.Alpha,
            default,
            TextureEffect.None,
            projection: TextureProjection.ProjectedShadow,
            destinationSkew: new Vector2(horizontalSkew, 0));
    }

    /// <summary>
    /// Same projected shadow for a bare view, sampling the whole texture.
    /// </summary>
    public void DrawProjectedShadowInViewport(
        ID3D11ShaderResourceView texture,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        float horizontalSkew,
        float opacity)
    {
        DrawCore(
            texture,
            Vector2.One,
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            new BoxColor4(0, 0, 0, opacity),
            TextureBlend.Alpha,
            default,
            TextureEffect.None,
            projection: TextureProjection.ProjectedShadow,
            destinationSkew: new Vector2(horizontalSkew, 0));
    }

    /// <summary>
    /// Draws a whole view (scale one, offset zero) into a viewport sub-rectangle with no light or
    /// effect.
    /// </summary>
    public void DrawInViewport(
        ID3D11ShaderResourceView texture,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour,
        TextureBlend blend,
        TextureSampling sampling = TextureSampling.Linear)
    {
        DrawCore(
            texture,
            Vector2.One,
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            colour,
            blend,
            default,
            TextureEffect.None,
            sampling);
    }

    /// <summary>
    /// Fills the destination rectangle with a flat colour by tinting the white texture.
    /// </summary>
    public void DrawSolidInViewport(
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour)
    {
        DrawCore(
            _whiteTextureView,
            Vector2.One,
            Vector2.Zero,
            destinationScale,
            destinationOffset,
            colour,
            TextureBlend.Alpha,
            default,
            TextureEffect.None);
    }

    /// <summary>
    /// Padded draw for a bare view whose passed size is treated as the full resource.
    /// </summary>
    public void DrawInViewport(
        ID3D11ShaderResourceView texture,
        int textureWidth,
        int textureHeight,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour,
        TextureBlend blend,
        TextureEffect effect,
        TextureSampling sampling,
        float sourcePadding)
    {
        // With textureWidth 32 and padding 1, the scale is 34 / 32 = 1.0625. A zero width or
        // height gives float division by zero, so the coordinates become infinite or NaN.
        Vector2 sourceScale = new(
            (textureWidth + sourcePadding * 2) / textureWidth,
            (textureHeight + sourcePadding * 2) / textureHeight);
        // -1 / 32 = -0.03125 starts sampling one texel before the left edge, so u runs from
        // -0.03125 to 1.03125.
        Vector2 sourceOffset = new(
            -sourcePadding / textureWidth,
            -sourcePadding / textureHeight);

        DrawCore(
            texture,
            sourceScale,
            sourceOffset,
            destinationScale,
            destinationOffset,
            colour,
            blend,
            default,
            effect,
            sampling);
    }

    /// <summary>
    /// Draws a source rectangle given in texels over the full viewport: a 16x16 region at (32, 0)
    /// in a 128x64 resource gives scale (0.125, 0.25) and offset (0.25, 0).
    /// </summary>
    public void DrawRegion(
        GraphicsTexture texture,
        System.Drawing.RectangleF source,
        BoxColor4 colour,
        TextureBlend blend)
    {
        Draw(
            texture.View,
            new(source.Width / texture.ResourceWidth, source.Height / texture.ResourceHeight),
            new(source.Left / texture.ResourceWidth, source.Top / texture.ResourceHeight),
            colour,
            blend,
            default,
            TextureEffect.None);
    }

    /// <summary>
    /// Full-viewport draw with an explicit normalised texture-coordinate scale and offset; the
    /// destination is fixed at scale one, offset zero.
    /// </summary>
    public void Draw(
        ID3D11ShaderResourceView texture,
        Vector2 textureCoordinateScale,
        Vector2 textureCoordinateOffset,
        BoxColor4 colour,
        TextureBlend blend,
        TextureLight light = default,
        TextureEffect effect = TextureEffect.None)
    {
        DrawCore(
            texture,
            textureCoordinateScale,
            textureCoordinateOffset,
            Vector2.One,
            Vector2.Zero,
            colour,
            blend,
            light,
            effect);
    }

    /// <summary>
    /// Every draw ends here. It binds all pipeline state on each call, so it does not rely on what
    /// other code left on the context. An unknown blend value throws ArgumentOutOfRangeException
    /// before anything is bound. An unknown projection, effect or sampling value throws only after
    /// part of the state is already set.
    /// </summary>
    private unsafe void DrawCore(
        ID3D11ShaderResourceView texture,
        Vector2 textureCoordinateScale,
        Vector2 textureCoordinateOffset,
        Vector2 destinationScale,
        Vector2 destinationOffset,
        BoxColor4 colour,
        TextureBlend blend,
        TextureLight light,
        TextureEffect effect,
        TextureSampling sampling = TextureSampling.Linear,
        TextureProjection projection = TextureProjection.None,
        Vector2 destinationSkew = default,
        Vector2 effectOffset = default)
    {
        // Opaque maps to null, which D3D11 treats as the default state with blending off, so
        // source pixels overwrite the target.
        ID3D11BlendState blendState = blend switch
        {
            TextureBlend.Opaque => null!,
            TextureBlend.Alpha => _alphaBlend,
            TextureBlend.PremultipliedAlpha => _premultipliedAlphaBlend,
            TextureBlend.Additive => _additiveBlend,
            TextureBlend.ScaledAdditive => _scaledAdditiveBlend,
            TextureBlend.Subtractive => _subtractiveBlend,
            TextureBlend.LightContribution => _lightContributionBlend,
            TextureBlend.LightMap => _lightMapBlend,
            _ => throw new ArgumentOutOfRangeException(nameof(blend))
        };

        // LightSettings packs position, width and strength into x, y and z for the lit shader; w
        // is zero.
        var settings = new TextureSettings(
            textureCoordinateScale,
            textureCoordinateOffset,
            colour,
            light.Colour,
            new Vector4(light.Position, light.Width, light.Strength, 0),
            destinationScale,
            destinationOffset,
            destinationSkew,
            effectOffset);

        // No input layout and no vertex buffer are bound, because the vertex shaders derive each
        // corner from SV_VertexID.
        _context.IASetInputLayout(null!);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.RSSetState(_rasterizer);
        // A null blend factor and an all-ones sample mask mean every sample is written.
        _context.OMSetBlendState(blendState, null, 0xffffffff);
        // Only the projected-shadow vertex shader reads DestinationSkew.
        _context.VSSetShader(projection switch
        {
            TextureProjection.None => _vertexShader,
            TextureProjection.ProjectedShadow => _projectedShadowVertexShader,
            _ => throw new ArgumentOutOfRangeException(nameof(projection))
        });
        // The lit shader replaces the plain one only when the effect is None and light.Enabled is
        // true. No other pixel shader reads the light fields, so a light passed with another
        // effect changes nothing.
        _context.PSSetShader(effect switch
        {
            TextureEffect.None => light.Enabled ? _litPixelShader : _pixelShader,
            TextureEffect.RadialLight => _radialLightPixelShader,
            TextureEffect.DitheredShadowFill => _ditheredShadowFillPixelShader,
            TextureEffect.UnknownMonster => _unknownMonsterPixelShader,
            TextureEffect.UnknownMonsterDitheredShadowFill =>
                _unknownMonsterDitheredShadowFillPixelShader,
            TextureEffect.HoverOutline => _hoverOutlinePixelShader,
            TextureEffect.CreatureOuterOutline => _creatureOuterOutlinePixelShader,
            TextureEffect.VitalityFlow => _vitalityFlowPixelShader,
            _ => throw new ArgumentOutOfRangeException(nameof(effect))
        });

        // Overwrites the one shared constant buffer, so this must come before the Draw below.
        _context.UpdateSubresource(settings, _textureSettings);
        // Bound at b0 in both stages: the vertex shaders read the destination fields, and the
        // pixel shaders read the texture, colour, light and effect fields.
        _context.VSSetConstantBuffers(0, [_textureSettings]);
        _context.PSSetConstantBuffers(0, [_textureSettings]);
        // Sampler s0 is used by Sample calls; the neighbour tests in the outline and shadow
        // shaders use Load, which bypasses it.
        _context.PSSetSamplers(0, [sampling switch
        {
            TextureSampling.Linear => _linearSampler,
            TextureSampling.Point => _pointSampler,
            _ => throw new ArgumentOutOfRangeException(nameof(sampling))
        }]);
        // Binds the texture at t0, where it stays bound after the call.
        _context.PSSetShaderResources(0, [texture]);
        // Six vertices with no vertex buffer form the two triangles of the quad.
        _context.Draw(6, 0);
    }

    /// <summary>
    /// Fills the whole viewport with a flat colour.
    /// </summary>
    public void DrawSolid(BoxColor4 colour)
    {
        Draw(
            _whiteTextureView,
            Vector2.One,
            Vector2.Zero,
            colour,
            TextureBlend.Alpha,
            default,
            TextureEffect.None);
    }

    /// <summary>
    /// Paints the full viewport with the vitality pattern. Progress travels as
    /// TextureCoordinateOffset.x, so changing progress shifts the bands sideways by that many quad
    /// widths.
    /// </summary>
    public void DrawVitalityFill(
        BoxColor4 colour,
        float progress)
    {
        Draw(
            _whiteTextureView,
            Vector2.One,
            new Vector2(progress, 0),
            colour,
            TextureBlend.Alpha,
            default,
            TextureEffect.VitalityFlow);
    }

    /// <summary>
    /// Releases everything the constructor created, each view before its texture; the context came
    /// from the caller and is not released.
    /// </summary>
    public void Dispose()
    {
        _whiteTextureView.Dispose();
        _whiteTexture.Dispose();
        _textureSettings.Dispose();
        _lightMapBlend.Dispose();
        _lightContributionBlend.Dispose();
        _subtractiveBlend.Dispose();
        _scaledAdditiveBlend.Dispose();
        _additiveBlend.Dispose();
        _premultipliedAlphaBlend.Dispose();
        _alphaBlend.Dispose();
        _rasterizer.Dispose();
        _pointSampler.Dispose();
        _linearSampler.Dispose();
        _ditheredShadowFillPixelShader.Dispose();
        _unknownMonsterPixelShader.Dispose();
        _unknownMonsterDitheredShadowFillPixelShader.Dispose();
        _hoverOutlinePixelShader.Dispose();
        _creatureOuterOutlinePixelShader.Dispose();
        _vitalityFlowPixelShader.Dispose();
        _radialLightPixelShader.Dispose();
        _litPixelShader.Dispose();
        _pixelShader.Dispose();
        _projectedShadowVertexShader.Dispose();
        _vertexShader.Dispose();
    }

    /// <summary>
    /// Builds the 1x1 white texture used for solid fills and for effects that do not sample.
    /// </summary>
    private static unsafe (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)
        CreateWhiteTexture(ID3D11Device device)
    {
        // With all 32 bits set, each of the four 8-bit RGBA channels is 255, which UNorm reads as
        // 1.0.
        uint colour = uint.MaxValue;
        var description = new Texture2DDescription(
            Format.R8G8B8A8_UNorm,
            1,
            1,
            1,
            1,
            BindFlags.ShaderResource,
            ResourceUsage.Immutable);
        // Row and slice pitch are both 4 bytes, one pixel. The pointer targets this method's local
        // and is used only during CreateTexture2D. An immutable texture cannot be written later,
        // so its data must be supplied here.
        var initialData = new SubresourceData((nint)(&colour), 4, 4);
        ID3D11Texture2D texture = device.CreateTexture2D(description, initialData);

        return (texture, device.CreateShaderResourceView(texture));
    }

    /// <summary>
    /// Mirrors the HLSL cbuffer field for field. Reordering or retyping a field here without the
    /// same change in ShaderSource shifts every later value the shaders read.
    /// </summary>
    private readonly record struct TextureSettings(
        Vector2 TextureCoordinateScale,
        Vector2 TextureCoordinateOffset,
        BoxColor4 TextureColour,
        BoxColor4 LightColour,
        Vector4 LightSettings,
        Vector2 DestinationScale,
        Vector2 DestinationOffset,
        Vector2 DestinationSkew,
        Vector2 EffectOffset);
}
