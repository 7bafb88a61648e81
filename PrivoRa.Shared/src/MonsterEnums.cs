namespace PrivoRa.Shared;

/// <summary>
/// Monster traits, one bit each so the set fits one byte; All lists every defined bit.
/// </summary>
[Flags]
public enum MonsterFlags : byte
{
    None = 0,
    Undead = 1 << 0,
    Boss = 1 << 1,
    CannotPush = 1 << 2,
    CanTame = 1 << 3,
    CannotStun = 1 << 4,
    CannotMove = 1 << 5,
    SpecialAffix = 1 << 6,
    All = Undead | Boss | CannotPush | CanTame | CannotStun | CannotMove | SpecialAffix
}

/// <summary>
/// The defence schemes a monster's attack is checked against: AC for physical hits, AMC for magic
/// and evasion. MagicAndEvasion holds every defined bit.
/// </summary>
[Flags]
public enum MonsterAttackDefences : byte
{
    None = 0,
    AC = 1 << 0,
    AMC = 1 << 1,
    MagicAndEvasion = AC | AMC
}

/// <summary>
/// Normal is zero; ShinsuAttack is valid only for image 3 (MonsterPresentationRules).
/// </summary>
public enum MonsterForm : byte
{
    Normal,
    ShinsuAttack
}

/// <summary>
/// Normal is zero and is not persisted; Avoid targets only an engaged threat and Ignore never
/// targets the monster automatically.
/// </summary>
public enum MonsterAutoTargetMode : byte
{
    Normal,
    Avoid,
    Ignore
}

/// <summary>
/// What a monster event does when its progress reaches an action's threshold.
/// </summary>
public enum MonsterEventActionType : byte
{
    Announce,
    SpawnMonster,
    ActivateRespawn
}
