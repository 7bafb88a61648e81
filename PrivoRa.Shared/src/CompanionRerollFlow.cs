/*
 * Byte-backed enums naming companion equipment slots, plus the actions and statuses of a companion
 * reroll exchange.
 */
namespace PrivoRa.Shared;

public enum CompanionEquipmentSlot : byte
{
    Bag,
    Head,
    Back,
    Food
}

public enum CompanionRerollAction : byte
{
    Query,
    Roll,
    Start,
    Stop,
    Resume,
    Accept,
    Decline
}

public enum CompanionRerollStatus : byte
{
    Ready,
    Paused,
    Stopped,
    Pending,
    Complete
}
