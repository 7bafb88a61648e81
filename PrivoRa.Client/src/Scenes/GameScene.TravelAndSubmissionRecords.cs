/*
 * Groups, as immutable value records nested in the game scene, the state for a hunting route,
 * combat during travel, following a group leader, portal breadcrumbs, and submitted attack and
 * magic-cast requests.
 */
using System.Numerics;
using System.Text.Json;
using Vortice.Mathematics;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Point = System.Drawing.Point;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Any change, such as a new Index, needs a new value, for example through a with expression;
    /// equality compares Points by reference, not by its contents.
    /// </summary>
    private readonly record struct HuntingJourneyRoute(
        MapTravelGoal Goal,
        long MapId,
        long WorldRevision,
        IReadOnlyList<Point> Points,
        int Index);

    /// <summary>
    /// PlayerAttacker defaults to false, so callers can leave it out.
    /// </summary>
    private readonly record struct TravelCombatContext(
        MapTravelGoal TravelGoal,
        long TravelDiagnosticId,
        long SourceMapId,
        Point Entrance,
        long BlockerObjectId,
        bool PlayerAttacker = false);

    private readonly record struct AutoFollowContext(
        GroupMemberRow Leader,
        Point Location,
        bool LeaderIsDead,
        int Distance);

    private readonly record struct AutoFollowPortalBreadcrumb(
        long LeaderCharacterId,
        long SourceMapId,
        Point SourceLocation,
        bool TraversalFailed);

    private readonly record struct SubmittedAttackPresentation(
        AttackRequestMessage Request,
        long StartedAt);

    private readonly record struct SubmittedMagicCast(
        MagicCastRequestMessage Request,
        long StartedAt,
        bool Automatic);
}
