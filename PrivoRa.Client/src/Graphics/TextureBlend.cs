namespace PrivoRa.Client.Graphics;

/// <summary>
/// How a drawn quad combines with the target; TextureRenderer keeps one blend state per member.
/// Opaque draws with blending off.
/// </summary>
internal enum TextureBlend
{
    Opaque,
    Alpha,
    PremultipliedAlpha,
    Additive,
    ScaledAdditive,
    Subtractive,
    LightContribution,
    LightMap
}
