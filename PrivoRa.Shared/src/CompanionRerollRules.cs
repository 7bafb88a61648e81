/*
 * Holds the state of a companion bonus reroll at a milestone level and checks it. IsValid tests a
 * progress record against the milestone levels, the CompanionBonusRules options and the
 * companion's level. HasPendingResult finds a manual roll that awaits a decision, and CanAccept
 * and ImprovesTarget compare a rolled stat with the companion's first current bonus.
 */
using System;
using System.Linq;

namespace PrivoRa.Shared;

public sealed class CompanionRerollProgress
{
    public long Revision { get; set; }
    /// <summary>
    /// Level starts at 3, the first milestone, and Minimum starts at 1, the lowest value IsValid
    /// allows.
    /// </summary>
    public int Level { get; set; } = 3;
    public int Minimum { get; set; } = 1;
    public StatType Target { get; set; }
    public bool Automatic { get; set; }
    public int Used { get; set; }
    public CompanionRerollStatus Status { get; set; }
    public StatType NewStat { get; set; }
    public int NewAmount { get; set; }
}

public static class CompanionRerollRules
{
    public static bool IsMilestone(int level) => level is 3 or 5 or 7 or 10;
    public static bool HasPendingResult(CompanionRerollProgress progress)
    {
        return !progress.Automatic
            && progress.Status == CompanionRerollStatus.Pending
            && progress.NewAmount > 0;
    }

    public static bool CanAccept(Stats current, StatType stat, int amount)
    {
        // Only the first entry is compared, and current must hold at least one. With MaxDC 5 held,
        // a MaxDC 4 roll is refused, while MaxAC 1 is accepted because the stat differs.
        StatType existing = current.Entries[0].Type;
        return amount > 0 && (existing != stat || amount > current[stat]);
    }

    /// <summary>Whether a completed roll improved the selected target.</summary>
    public static bool ImprovesTarget(Stats current, StatType target, int amount)
    {
        return current.Entries[0].Type != target || amount > current[target];
    }

    public static bool IsValid(CompanionRerollProgress progress, int companionLevel)
    {
        // Automatic mode past Ready needs a target to aim at, and Minimum is limited to 1..300.
        if (progress.Revision < 0 || !IsMilestone(progress.Level) || progress.Used < 0
            || progress.Minimum is < 1 or > 300
            || !Enum.IsDefined(progress.Status)
            || (progress.Automatic && progress.Status != CompanionRerollStatus.Ready && progress.Target == StatType.Unknown))
        {
            return false;
        }
        // A set target must appear among this level's options with a Maximum of at least Minimum,
        // so the minimum can actually be reached.
        if (progress.Target != StatType.Unknown
            && !CompanionBonusRules.Options.Any(option => option.Level == progress.Level
                && option.Stat == progress.Target
                && progress.Minimum <= option.Maximum))
        {
            return false;
        }
        if (progress.NewAmount > 0 && (progress.NewStat == StatType.Unknown || !Enum.IsDefined(progress.NewStat)))
        {
            return false;
        }
        // The rolled result must itself be a valid bonus for this milestone level.
        if (progress.NewAmount > 0 && !CompanionBonusRules.IsValid(
                progress.Level, new Stats([new ItemStat(progress.NewStat, progress.NewAmount)])))
        {
            return false;
        }
        // Zero NewAmount must go with an Unknown stat. Pending needs a manual result. Any status
        // except Ready needs the companion to have reached the milestone level.
        return progress.NewAmount >= 0
            && (progress.NewAmount != 0 || progress.NewStat == StatType.Unknown)
            && (progress.Status != CompanionRerollStatus.Pending
                || (!progress.Automatic && progress.NewAmount != 0))
            && (progress.Status == CompanionRerollStatus.Ready || companionLevel >= progress.Level);
    }
}
