namespace PrivoRa.Shared;

/// <summary>
/// Which end of a movement a portal stands on.
/// </summary>
public enum MovementSide : byte
{
    Map1,
    Map2
}

/// <summary>
/// Perimeter places the traveller on a free cell around the exit points; Exact uses the points
/// themselves.
/// </summary>
public enum MovementDestinationMode : byte
{
    Perimeter,
    Exact
}

public enum MovementArrivalEffect : byte
{
    None,
    Teleport
}

/// <summary>
/// None is zero and draws no icon; the others are image indices in Map.Icons.
/// </summary>
public enum MapIcon : byte
{
    None,
    Cave,
    Exit,
    Down,
    Up,
    Province,
    Building
}

/// <summary>
/// None follows the time of day; the others fix the ambient light.
/// </summary>
public enum MapLightSetting : byte
{
    None,
    AlwaysLight,
    AlwaysDark
}

public enum SafeZoneType : byte
{
    Town,
    StartPoint
}

/// <summary>
/// Automatic respawns run on their interval; EventOnly ones wait for a monster event to activate
/// them.
/// </summary>
public enum RespawnActivationMode : byte
{
    Automatic,
    EventOnly
}

/// <summary>
/// The service an NPC offers; only Buy NPCs list Quick Buy items.
/// </summary>
public enum NpcService : byte
{
    None,
    Buy,
    Sell,
    Repair
}

public enum MailOperationResult : byte
{
    Success,
    /// <summary>
    /// The mailbox changed by the retention rule rather than the request itself.
    /// </summary>
    RetentionApplied,
    InvalidRequest,
    MailNotFound,
    RecipientNotFound,
    RecipientMailboxFull,
    InsufficientGold,
    NoSpace,
    Busy
}

public enum MarketplaceOperationResult : byte
{
    Success,
    InvalidRequest,
    ListingNotFound,
    ListingLimit,
    InsufficientGold,
    NoSpace,
    Busy
}
