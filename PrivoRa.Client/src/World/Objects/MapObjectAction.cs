namespace PrivoRa.Client.World.Objects;

/// <summary>
/// The presentation a map object is playing. Standing is the idle state every finished action
/// returns to, so None names the same value.
/// </summary>
internal enum MapObjectAction
{
    Standing,
    None = Standing,
    Walking,
    Running,
    Dashing,
    Pushed,
    Harvesting,
    Attacking,
    HeavyAttacking,
    RangedAttacking,
    Casting,
    Appearing,
    Disappearing,
    Sitting,
    Struck,
    Dying,
    Dead,
    Reviving
}
