namespace PrivoRa.Client.Graphics;

/// <summary>
/// Selects TextureRenderer's vertex shader: a plain quad, or a quad sheared sideways by the
/// destination skew for a projected shadow.
/// </summary>
internal enum TextureProjection
{
    None,
    ProjectedShadow
}
