namespace PrivoRa.Client.Audio;

/// <summary>
/// Entry names in a profile's Player.maau library. Footstep1 to Footstep4 stay consecutive, since
/// the Mir3 step picks one by offset.
/// </summary>
internal enum PlayerAudioName
{
    WalkLeft, WalkRight, RunLeft, RunRight,
    DaggerSwing, WoodenSwordSwing, IronSwordSwing, ShortSwordSwing, AxeSwing, MaceSwing, WandSwing, PunchSwing,
    AssassinDaggerSwing, MaleStruck, FemaleStruck, MaleDie, FemaleDie, HorseWalk1, HorseWalk2, HorseRun,
    Footstep1, Footstep2, Footstep3, Footstep4,
    WoodSwing, FistSwing, GlaiveAttack, ClawAttack, GenericStruckPlayer
}
