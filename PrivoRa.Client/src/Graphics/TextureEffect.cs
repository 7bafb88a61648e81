namespace PrivoRa.Client.Graphics;

/// <summary>
/// Selects TextureRenderer's pixel shader. None uses the plain (or lit) shader; every other member
/// names the shader of the same name.
/// </summary>
internal enum TextureEffect
{
    None,
    RadialLight,
    DitheredShadowFill,
    UnknownMonster,
    UnknownMonsterDitheredShadowFill,
    HoverOutline,
    CreatureOuterOutline,
    VitalityFlow
}
