/*
 * Immutable records describe a chosen wizard cast, with its spell, target, facing and estimates of
 * return, kills and timing, and an owned fire wall's location with its remaining time.
 */
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal readonly record struct WizardCastDecision(
    MagicWindowEntry Entry,
    long TargetObjectId,
    Point Target,
    MapDirection Direction,
    double ExpectedReturn,
    double PrimaryExpectedCasts,
    int PrimaryMinimumDamage,
    double CollateralExpectedReturn,
    double PrimaryOneCastKillChance,
    double ExpectedKills,
    int AffectedTargetCount,
    int FirstImpactMilliseconds,
    bool IncludesRetainedTarget,
    double PrimaryTimeToKillMilliseconds,
    bool CanTrain,
    int RequestedHazardCells = 0,
    int UsableHazardCells = 0,
    double PrimaryExpectedDamage = 0d,
    bool PrimaryHealthKnown = false,
    bool PrimaryIsTrainer = false);

/// <summary>
/// Remaining time is given in milliseconds, the same unit as the cast decision's timings.
/// </summary>
internal readonly record struct ActiveOwnedFireWall(Point Location, int RemainingMilliseconds);
