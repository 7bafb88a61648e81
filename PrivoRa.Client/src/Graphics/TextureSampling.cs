namespace PrivoRa.Client.Graphics;

/// <summary>The sampler TextureRenderer binds for a draw: linear or point filtering, clamped.</summary>
internal enum TextureSampling
{
    Linear,
    Point
}
