/*
 * Immutable result records for the assassin auto-play selector: a supplemental area or poison
 * skill with its damage and kill estimates, a trap or crowd-control target with incoming damage
 * rates, and a placed cast with its target, cell, direction, scores and reason label.
 */
using System.Drawing;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal readonly record struct AssassinSupplementalDecision(
    MagicWindowEntry Entry,
    double UsefulDamage,
    double ExpectedKills,
    int AffectedTargets,
    bool CanTrain);

internal readonly record struct AssassinTrapDecision(MonsterObject Target, double ExpectedDamagePerHit, double ExpectedDamagePerSecond);

internal readonly record struct AssassinControlDecision(MagicWindowEntry Entry, MonsterObject Target, double ExpectedDamagePerSecond);

internal readonly record struct AssassinCastDecision(MagicWindowEntry Entry, long TargetObjectId, Point Centre, MapDirection Direction,
    double UsefulDamage, double ExpectedKills, int AffectedTargets, double PreventedDamage, double OutcomeMilliseconds, string Reason, bool CanTrain);
