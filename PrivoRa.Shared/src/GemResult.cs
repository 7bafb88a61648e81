/*
 * Byte-backed outcome codes for a gem attempt; zero means Success.
 */
namespace PrivoRa.Shared;

public enum GemResult : byte
{
    Success,
    Failed,
    CriticalFailure,
    Unavailable,
    Incompatible,
    MaximumUpgrades,
    SafeZoneRequired,
    GemmingBlocked
}
