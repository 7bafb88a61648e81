/*
 * Mutable state of a hermit reroll session: a record that pairs a target stat with its minimum,
 * and a progress class holding the mode, allocation plan, targets, current candidate, potion
 * choice, next roll time, status and the message shown in the session.
 */
using System.Collections.Generic;

namespace PrivoRa.Shared;

public readonly record struct HermitTarget(StatType Stat, int Minimum);

public sealed class HermitRerollProgress
{
    public long Revision { get; set; }
    public int Used { get; set; }
    public bool Automatic { get; set; }
    public List<HermitAllocationType> Plan { get; set; } = [];
    public List<HermitTarget> Targets { get; set; } = [];
    public bool StopAtTargets { get; set; }
    public string Candidate { get; set; }
    public int CandidatePoints { get; set; }
    public int BaseSpent { get; set; }
    public ItemSubType Potion { get; set; } = ItemSubType.OblivionPotion;
    /// <summary>
    /// The next roll time is stored as UTC ticks.
    /// </summary>
    public long NextRollUtcTicks { get; set; }
    public string BaseStats { get; set; } = string.Empty;
    public HermitRerollStatus Status { get; set; }
    public string Message { get; set; } =
        "Enter the bonuses you want, then choose Roll or Start auto.";
}
