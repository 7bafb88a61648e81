/*
 * Collects byte-backed codes used across gameplay messages: reroll, adoption, unlock and selection
 * outcomes for companions and mounts, movement and combat acknowledgements, damage and effect
 * kinds, chat channels, magic results, town work, game master toggles, mining, client incident
 * reports, observation and marketplace actions. Every member carries an explicit value, so the
 * numbers stay fixed if members are reordered.
 */
using System.Buffers.Binary;
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Shares its members and values with HermitRerollOutcome. None is at 0, so a default value reads
/// as None.
/// </summary>
public enum CompanionRerollOutcome : byte
{
    None = 0,
    Accepted = 1,
    Discarded = 2
}

public enum HermitRerollOutcome : byte
{
    None = 0,
    Accepted = 1,
    Discarded = 2
}

/// <summary>
/// Success is 0 and each failure has its own code, with Busy at 8 as the highest.
/// </summary>
public enum CompanionRerollResult : byte
{
    Success = 0,
    Unavailable = 1,
    Stale = 2,
    Locked = 3,
    PendingChoice = 4,
    NoElixir = 5,
    InvalidTarget = 6,
    CurrentBonusBetter = 7,
    Busy = 8
}

public enum CompanionAdoptResult : byte
{
    Success = 0,
    Unavailable = 1,
    InsufficientGold = 2,
    CollectionFull = 3
}

public enum CompanionAppearanceResult : byte
{
    Success = 0,
    Unavailable = 1,
    Locked = 2
}

public enum UpgradeOperation : byte
{
    Refresh = 0,
    Refine = 1,
    Fragment = 2,
    Convert = 3,
    ItemRefine = 4
}

public enum MountUpgradeResult : byte
{
    Success = 0,
    NotOwned = 1,
    AlreadyInUse = 2,
    Mounted = 3,
    MaximumGrade = 4,
    InsufficientGold = 5,
    Stale = 6,
    InventoryNotEmpty = 7
}

public enum CompanionUnlockResult : byte
{
    Success = 0,
    Unavailable = 1,
    AlreadyUnlocked = 2,
    PreviousCompanionRequired = 3,
    InsufficientGold = 4
}

public enum CompanionSelectResult : byte
{
    Success = 0,
    Unavailable = 1,
    AlreadyInUse = 2,
    BagNotEmpty = 3
}

/// <summary>
/// MovementResult, AttackResult and HarvestResult use the same two values: Accepted is 0 and
/// Corrected is 1.
/// </summary>
public enum MovementResult : byte
{
    Accepted = 0,
    Corrected = 1
}

public enum AttackResult : byte
{
    Accepted = 0,
    Corrected = 1
}

public enum HarvestResult : byte
{
    Accepted = 0,
    Corrected = 1
}

public enum DamageEventKind : byte
{
    Damage = 0,
    Miss = 1,
    Block = 2,
    KnockBack = 3,
    ForcedMovement = 4
}

public enum ObjectCombatAction : byte
{
    Attack = 0,
    Cast = 1,
    Struck = 2,
    Die = 3,
    Revive = 4,
    RangeAttack = 5,
    Sit = 6,
    Stand = 7,
    Disappear = 8,
    Show = 9,
    TargetEffect = 10,
    Harvest = 11
}

/// <summary>
/// Numbering differs from ChatMessageType. Guild is 3 here but 6 there, and Global is 5 here but 8
/// there, so a channel cannot be cast directly into a message type.
/// </summary>
public enum ChatChannel : byte
{
    Local = 0,
    Map = 1,
    Whisper = 2,
    Guild = 3,
    Group = 4,
    Global = 5,
    Shout = 6,
    Announcement = 7
}

/// <summary>
/// System and TimeSync have no counterpart in ChatChannel, and Announcement is 5 here but 7 there.
/// Whisper is split into incoming (2) and outgoing (3).
/// </summary>
public enum ChatMessageType : byte
{
    Local = 0,
    Map = 1,
    WhisperIncoming = 2,
    WhisperOutgoing = 3,
    System = 4,
    Announcement = 5,
    Guild = 6,
    Group = 7,
    Global = 8,
    TimeSync = 9
}

public enum BeltShortcutConfigureResult : byte
{
    Success = 0,
    InvalidDefinition = 1,
    IncompatibleProfile = 2,
    Unsupported = 3
}

/// <summary>
/// InsufficientMana is 4 here but 2 in MagicChargeResult, and OnCooldown is 6 here but 3 there.
/// </summary>
public enum MagicCastResult : byte
{
    Accepted = 0,
    Corrected = 1,
    Unavailable = 2,
    InvalidTarget = 3,
    InsufficientMana = 4,
    InsufficientHealth = 5,
    OnCooldown = 6,
    MissingMaterial = 7
}

public enum MagicChargeResult : byte
{
    Accepted = 0,
    Unavailable = 1,
    InsufficientMana = 2,
    OnCooldown = 3
}

public enum MagicEffectEventKind : byte
{
    OneShot = 0,
    Loop = 1,
    Stop = 2
}

public enum MagicEffectPresentation : byte
{
    EffectOnly = 0,
    CastAndEffect = 1,
    Impact = 2
}

public enum MountEquipResult : byte
{
    Success = 0,
    Unavailable = 1,
    NotOwned = 2,
    AlreadyInUse = 3,
    Mounted = 4,
    InventoryNotEmpty = 5
}

public enum MountPurchaseResult : byte
{
    Success = 0,
    Unavailable = 1,
    InsufficientGold = 2,
    Stale = 3,
    CollectionFull = 4
}

public enum MountToggleResult : byte
{
    Success = 0,
    Unavailable = 1,
    NoMountEquipped = 2,
    MapRestricted = 3,
    Busy = 4,
    Dead = 5
}

public enum NpcTownWorkAction : byte
{
    Sell = 0,
    Repair = 1,
    Buy = 2
}

public enum GameMasterControl : byte
{
    Invisible = 0,
    Immortal = 1,
    Targetable = 2,
    MapMonsters = 3,
    MapPlayers = 4
}

public enum MiningResult : byte
{
    Accepted = 0,
    Busy = 1,
    Unavailable = 2,
    BagFull = 3
}

public enum HermitAllocationResult : byte
{
    Success = 0,
    NoPoints = 1,
    Busy = 2
}

public enum ClientIncidentKind : byte
{
    Error = 0,
    Crash = 1,
    Disconnect = 2
}

/// <summary>
/// Stored is 0, so a default receipt reads as Stored. RetryLater and Rejected are the only other
/// answers.
/// </summary>
public enum ClientIncidentReceipt : byte
{
    Stored = 0,
    RetryLater = 1,
    Rejected = 2
}

public enum ObservationStartResult : byte
{
    Success = 0,
    Disabled = 1,
    Offline = 2,
    NotObservable = 3
}

/// <summary>
/// Has no neutral zero member, so a default value is TargetOffline.
/// </summary>
public enum ObservationEndReason : byte
{
    TargetOffline = 0,
    PermissionRevoked = 1,
    FeatureDisabled = 2,
    ServerShutdown = 3,
    ObserverBackpressure = 4
}

public enum MarketplaceMutationKind : byte
{
    CreateListing = 0,
    Buy = 1,
    CancelListing = 2
}

/// <summary>
/// Newest is 0, so a default value selects Newest.
/// </summary>
public enum MarketplaceSortOrder : byte
{
    Newest = 0,
    EndingSoon = 1,
    PriceLowToHigh = 2,
    PriceHighToLow = 3
}
