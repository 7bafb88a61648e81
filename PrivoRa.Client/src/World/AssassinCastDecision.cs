/*
 * Holds one spell-cast choice: the spell entry, the target's object id, map point and facing, plus
 * damage, kill and timing figures, a reason and a training flag.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Point = System.Drawing.Point;

namespace PrivoRa.Client.World;

/// <summary>
/// Being a readonly record struct, a decision is an immutable value, and two decisions are equal
/// only when every field matches.
/// </summary>
internal readonly record struct AssassinCastDecision(
    MagicWindowEntry Entry,
    long TargetObjectId,
    Point Target,
    MapDirection Direction,
    double UsefulDamage,
    double ExpectedKills,
    int UsefulTargets,
    double PreventedDamage,
    double OutcomeMilliseconds,
    string Reason,
    bool CanTrain);
