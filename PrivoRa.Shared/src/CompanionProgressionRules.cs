/*
 * Per-level companion tables for the experience needed and the hunger ceiling, indexed 0 to
 * MaximumLevel, plus a one-minute tick interval.
 */
using System;

namespace PrivoRa.Shared;

public static class CompanionProgressionRules
{
    public const int MaximumLevel = 10;
    public const int MaximumNameLength = 32;

    private static readonly int[] ExperienceByLevel =
        [0, 100, 250, 400, 700, 900, 1_250, 1_750, 2_350, 4_000, 11_611];
    private static readonly int[] HungerByLevel =
        [0, 100, 100, 125, 125, 150, 150, 175, 175, 175, 200];

    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A level outside 0..10 throws IndexOutOfRangeException.
    /// </summary>
    public static int RequiredExperience(int level) => ExperienceByLevel[level];
    public static int MaximumHunger(int level) => HungerByLevel[level];
}
