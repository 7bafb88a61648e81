namespace PrivoRa.Client.World;

/// <summary>
/// What a monster's triggered effect shows: which part of its attack, magic or movement.
/// </summary>
internal enum MonsterTriggeredEffectRole
{
    Attack,
    Projectile,
    PrimaryMagic,
    SecondaryMagic,
    PrimaryImpact,
    SecondaryImpact,
    TeleportOut,
    TeleportIn,
    Appear,
    BallLightning
}
