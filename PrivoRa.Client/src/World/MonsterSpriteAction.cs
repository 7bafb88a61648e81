namespace PrivoRa.Client.World;

/// <summary>
/// The monster sprite animations a presentation lays out. The authored catalogues also name
/// Attack as Attack1, RangeAttack as Attack2, Cast as Attack3 or Spell, and Sitting as Attack4.
/// </summary>
internal enum MonsterSpriteAction
{
    Standing,
    Walking,
    Attack,
    Attack1 = Attack,
    RangeAttack,
    Attack2 = RangeAttack,
    Cast,
    Attack3 = Cast,
    Spell = Cast,
    Sitting,
    Attack4 = Sitting,
    Struck,
    Die,
    Dead,
    Appear,
    Disappear,
    Dormant
}
