/*
 * Immutable value record for one possible Taoist action: its spell entry, target and direction,
 * with scores for death prevention, healing, upkeep, collateral, cost, outcome and training.
 */
using Vortice.Mathematics;

using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal readonly record struct TaoistActionCandidate(
    MagicWindowEntry Entry,
    long TargetObjectId,
    System.Drawing.Point Target,
    MapDirection Direction,
    int PreventPlayerDeath,
    int PreventPetDeath,
    double ExpectedHealthPreserved,
    int ThresholdHealing,
    int RestoreOrUpkeep,
    double RetainedTargetProgress,
    double UsefulCollateral,
    int ResourceCost,
    string Outcome,
    bool CanTrain);
