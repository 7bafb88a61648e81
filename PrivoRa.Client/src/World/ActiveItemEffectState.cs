using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// One item effect still running on the user: the item that gave it, the stat it changes, by how
/// much, and the time left when it was read.
/// </summary>
internal readonly record struct ActiveItemEffectState(
    long ItemDefinitionId,
    StatType Stat,
    int Amount,
    long RemainingMilliseconds);
