/*
 * Declares byte codes for the kinds of objects, ticket actions and marketplace views in
 * administrative messages, plus a protocol version number and a cap of 100 operations per ticket
 * batch.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Values run from 0 to 33 without gaps and are set explicitly, so a kind added at the end leaves
/// every existing code unchanged.
/// </summary>
public enum AdministrativeObjectKind : byte
{
    Map = 0, SafeZone = 1, Account = 2, Character = 3, Item = 4, Monster = 5,
    Movement = 6, MapStatistics = 7, BestiaryStatistics = 8, Respawn = 9,
    RespawnExclusion = 10, LevelExperience = 11, LevelReward = 12, Drop = 13,
    Npc = 14, NpcPlacement = 15, Shop = 16, ShopStock = 17, Magic = 18,
    Mount = 19, LearnedMagic = 20, ItemInstance = 21, QuickBuyTarget = 22,
    LootPreference = 23, BeltShortcut = 24, Pet = 25, OwnedMount = 26,
    MonsterEvent = 27, MonsterEventMap = 28, MonsterEventContribution = 29,
    MonsterEventAction = 30, Companion = 31, CompanionUnlock = 32, ItemSet = 33
}

public static class AdministrativeProtocol { public const int Version = 35; }
/// <summary>
/// Members take implicit values: Reply is 0, SetStatus is 1 and RequestSupportLogs is 2. Inserting
/// a member shifts the values of all members after it.
/// </summary>
public enum AdministrativeTicketMutationKind : byte
{
    Reply,
    SetStatus,
    RequestSupportLogs
}

public static class AdministrativeTicketRules
{
    public const int MaximumBatchOperations = 100;
}
public enum AdministrativeMarketplaceView : byte
{
    ActiveListings,
    Activity
}
