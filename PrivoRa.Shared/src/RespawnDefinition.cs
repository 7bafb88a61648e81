/*
 * Two immutable value records hold respawn settings and exclusion areas; an exclusion refers to
 * its respawn by RespawnId.
 */
namespace PrivoRa.Shared;

public readonly record struct RespawnDefinition(
    long Id,
    bool Enabled,
    long MonsterId,
    long MapId,
    int X,
    int Y,
    int Range,
    int Count,
    int IntervalMinutes,
    int TargetX,
    int TargetY,
    MapDirection? Direction = null,
    RespawnActivationMode ActivationMode = RespawnActivationMode.Automatic);

public readonly record struct RespawnExclusionDefinition(
    long Id,
    long RespawnId,
    int X,
    int Y,
    int Range);
