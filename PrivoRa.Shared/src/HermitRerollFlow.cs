/*
 * Byte-backed enums for hermit reroll: the stat categories an allocation targets, the request
 * actions including allocation variants, and run statuses.
 */
namespace PrivoRa.Shared;

public enum HermitAllocationType : byte
{
    AC,
    AMC,
    Health,
    Mana,
    DC,
    MC,
    SC,
    Element
}

public enum HermitRerollAction : byte
{
    Query,
    SaveTargets,
    Roll,
    Start,
    Stop,
    Resume,
    Reset,
    SaveAllocation,
    RollAllocation,
    StartAllocation
}

public enum HermitRerollStatus : byte
{
    Ready,
    Paused,
    Stopped,
    Complete
}
