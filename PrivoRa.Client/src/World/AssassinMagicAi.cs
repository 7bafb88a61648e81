/*
 * Immutable value records, each holding one candidate choice: a supplemental magic entry with its
 * scored damage, kills, targets and training flag; a trap target with per-hit and per-second
 * damage; or a control spell paired with a target.
 */
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal readonly record struct AssassinSupplementalDecision(
    MagicWindowEntry Entry,
    double UsefulDamage,
    double ExpectedKills,
    int UsefulTargets,
    bool CanTrain);

internal readonly record struct AssassinTrapDecision(
    MonsterObject Target,
    double ExpectedDamagePerHit,
    double ExpectedDamagePerSecond);

internal readonly record struct AssassinControlDecision(
    MagicWindowEntry Entry,
    MonsterObject Target,
    double ExpectedDamagePerSecond);
