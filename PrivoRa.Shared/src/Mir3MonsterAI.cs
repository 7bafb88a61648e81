namespace PrivoRa.Shared;

/// <summary>
/// Mir3 monster behaviours. Values are stored in monster definitions; Guard is 4 and Tree 5
/// (MonsterAIRules).
/// </summary>
public enum Mir3MonsterAI : ushort
{
    None = 0,
    ApparitionSoldier,
    ArcherGuard,
    BanyaLeftGuard,
    Guard = 4,
    Tree = 5,
    BanyoCaptain,
    CastGuard,
    CityGate,
    Couch,
    Destructible,
    EnragedArchLichTaedu,
    EscortCommander,
    FixedRange,
    GreenGoddess,
    Haunted,
    IcySpiritGeneral,
    IcySpiritWarrior,
    JinamStoneGate,
    JinchonDevil,
    Larva,
    LordNiJae,
    MalgaSniperLeader,
    NetherworldGate,
    OxFeralGeneral,
    PinkGoddess,
    QueenOfDawn,
    RedMoonTheFallen,
    SpittingSpider,
    Standing,
    Statue,
    Stone,
    Stoning,
    Totem,
    Turret,
    Werewolf
}
