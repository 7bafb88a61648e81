namespace PrivoRa.Client.Audio;

/// <summary>
/// The monster actions that can sound. An action set names its cues after these members.
/// </summary>
internal enum MonsterAudioAction
{
    Appear, Attack, SpecialAttack, RangeAttack, RangeTravel, RangeImpact, PrimaryMagic, SecondaryMagic,
    Swing, Summon, Struck, Die, Disappear, RightGuardFireBall, LeftGuardFireBall
}
