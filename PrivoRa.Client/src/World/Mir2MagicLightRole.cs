namespace PrivoRa.Client.World;

/// <summary>
/// The part a Mir 2 magic animation plays, which picks the size and hold time of its light in
/// Mir2MagicLightRules. Unlit gives no light.
/// </summary>
internal enum Mir2MagicLightRole
{
    Unlit,
    Cast,
    Projectile,
    Impact,
    AreaImpact,
    GreaterAreaImpact,
    Buff,
    LesserBuff,
    Sustained,
    MeleeArt,
    LesserMeleeArt
}
