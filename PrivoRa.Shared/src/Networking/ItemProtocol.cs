/*
 * Defines byte-backed result codes for moving, using and dropping items and for picking items up
 * from the floor. Each enum starts with Success at 0 and numbers its own failures.
 */
namespace PrivoRa.Shared.Networking;

public enum ItemMoveResult : byte
{
    Success = 0,
    ItemUnavailable = 1,
    InvalidDestination = 2,
    Incompatible = 3,
    RequirementNotMet = 4,
    CannotRemove = 5,
    InventoryFull = 6,
    StorageUnavailable = 7
}

/// <summary>
/// RequirementNotMet is 7 here but 4 in ItemMoveResult, so a code cannot be carried across these
/// enums by value.
/// </summary>
public enum ItemUseResult : byte
{
    Success = 0,
    ItemUnavailable = 1,
    Unsupported = 2,
    IncompatibleProfile = 3,
    Dead = 4,
    OnCooldown = 5,
    IncompatibleClass = 6,
    RequirementNotMet = 7,
    AlreadyLearned = 8
}

public enum ItemDropResult : byte
{
    Success = 0,
    ItemUnavailable = 1,
    InvalidAmount = 2,
    CannotDrop = 3,
    InvalidState = 4
}

public enum FloorItemPickupResult : byte
{
    Success = 0,
    ItemUnavailable = 1,
    OutOfRange = 2,
    InventoryFull = 3
}
