/*
 * Chooses destination cells for automated combat positioning on a grid, using Chebyshev distance
 * as the step metric. MeleeCombatPositionPolicy keeps an actor that is already adjacent to its
 * target where it is, or else picks the closest free neighbour of the target.
 * WizardKitingPositionPolicy scans square windows of cells and ranks them. Retreat cells are
 * ranked by distance from threats, route length and how close their target distance is to the
 * release distance. Approach cells are ranked by route length to a cell within engagement range.
 * Callers supply reachability through routeDistances and occupancy through isAvailable, and every
 * final tie goes to the lower Y, then the lower X.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

/// <summary>Returns the installed classic melee occupancy rule.</summary>
internal sealed class MeleeCombatPositionPolicy : ICombatPositionPolicy
{
    /// <summary>
    /// Cached once; the search visits the offset of each enumerated direction around the target.
    /// </summary>
    private static readonly PrivoRa.Shared.MapDirection[] Directions =
        Enum.GetValues<PrivoRa.Shared.MapDirection>();

    public bool TrySelectDesiredCell(
        Point actor,
        Point target,
        Func<Point, bool> isAvailable,
        out Point desired)
    {
        // Distance 1 means already adjacent, diagonals included, so the actor stays put; distance
        // 0 falls through to the neighbour search.
        if (GetDistance(actor, target) == 1)
        {
            desired = actor;
            return true;
        }

        desired = default;
        var bestDistance = int.MaxValue;
        var bestSquaredDistance = int.MaxValue;
        var found = false;
        foreach (var direction in Directions)
        {
            var offset = PrivoRa.Shared.World.MovementRules.GetOffset(direction);
            var cell = new Point(target.X + offset.X, target.Y + offset.Y);
            if (!isAvailable(cell)) continue;

            var distance = GetDistance(actor, cell);
            var squaredDistance = GetSquaredDistance(actor, cell);
            // Cells rank by smallest Chebyshev distance from the actor, then squared distance,
            // then lower Y and X. For actor (0,0) and target (3,0), cells (2,0) and (2,1) both
            // have distance 2, but squared 4 beats 5, so (2,0) wins.
            if (found
                && (distance > bestDistance
                    || distance == bestDistance && squaredDistance > bestSquaredDistance
                    || distance == bestDistance && squaredDistance == bestSquaredDistance
                        && (cell.Y > desired.Y || cell.Y == desired.Y && cell.X >= desired.X)))
            {
                continue;
            }

            desired = cell;
            bestDistance = distance;
            bestSquaredDistance = squaredDistance;
            found = true;
        }

        // False when no neighbour of the target is available, with desired left at default.
        return found;
    }

    /// <summary>
    /// Chebyshev distance: (0,0) to (3,2) gives 3.
    /// </summary>
    private static int GetDistance(Point left, Point right)
        => Math.Max(Math.Abs(left.X - right.X), Math.Abs(left.Y - right.Y));

    /// <summary>
    /// Squared Euclidean distance breaks Chebyshev ties; (0,0) to (3,2) gives 13.
    /// </summary>
    private static int GetSquaredDistance(Point left, Point right)
    {
        var deltaX = left.X - right.X;
        var deltaY = left.Y - right.Y;
        return deltaX * deltaX + deltaY * deltaY;
    }
}

/// <summary>Selects wizard retreat and approach cells outside movement.</summary>
internal sealed class WizardKitingPositionPolicy
{
    public const int RetreatTriggerDistance = 4;
    public const int RetreatReleaseDistance = 6;
    public const int MinimumCastDistanceWhileRetreating = 3;
    public const int MaximumEngagementDistance = 8;
    /// <summary>
    /// Retreat candidates farther than this from the retained target are rejected.
    /// </summary>
    private const int MaximumCastDistance = 10;

    public bool TrySelectRetreatCell(
        Point actor, Point retainedTarget, IReadOnlyList<Point> threats,
        IReadOnlyDictionary<Point, int> routeDistances, Func<Point, bool> isAvailable,
        out Point desired, int releaseDistance = RetreatReleaseDistance,
        bool requireImprovement = false)
    {
        desired = default;
        var found = false; var bestSafe = false; var bestSafety = int.MinValue;
        var bestTravelDistance = int.MaxValue; var bestTargetDistance = int.MaxValue;
        var bestSquaredDistance = int.MaxValue;
        // threats must be non-empty, because Enumerable.Min throws on an empty sequence; the same
        // holds for the per-candidate Min below.
        var currentSafety = requireImprovement ? threats.Min(threat => GetDistance(actor, threat)) : 0;
        // Scans a square of side 2 × releaseDistance + 1 around the actor, which is 13 × 13 with
        // the default of 6, skipping the actor's own cell.
        for (var y = actor.Y - releaseDistance; y <= actor.Y + releaseDistance; y++)
        for (var x = actor.X - releaseDistance; x <= actor.X + releaseDistance; x++)
        {
            var candidate = new Point(x, y);
            // Cells missing from routeDistances count as unreachable; the stored value is the
            // travel distance used in ranking.
            if (candidate == actor || !routeDistances.TryGetValue(candidate, out var travelDistance)
                || !isAvailable(candidate)) continue;
            var targetDistance = GetDistance(candidate, retainedTarget);
            if (targetDistance > MaximumCastDistance) continue;
            // Safety is the Chebyshev distance to the nearest threat.
            var safety = threats.Min(threat => GetDistance(candidate, threat));
            // With requireImprovement, a candidate must be strictly farther from the nearest
            // threat than the actor is now.
            if (requireImprovement && safety <= currentSafety) continue;
            // A cell is safe once every threat is at least releaseDistance away.
            var safe = safety >= releaseDistance;
            var squaredDistance = GetSquaredDistance(actor, candidate);
            if (!found || IsBetterRetreatCandidate(candidate, safe, safety, travelDistance,
                targetDistance, squaredDistance, desired, bestSafe, bestSafety,
                bestTravelDistance, bestTargetDistance, bestSquaredDistance, releaseDistance))
            {
                desired = candidate; bestSafe = safe; bestSafety = safety;
                bestTravelDistance = travelDistance; bestTargetDistance = targetDistance;
                bestSquaredDistance = squaredDistance; found = true;
            }
        }
        // False when no cell passes the filters.
        return found;
    }

    public bool TrySelectApproachCell(
        Point actor, Point target, IReadOnlyDictionary<Point, int> routeDistances,
        int maximumRouteSteps, Func<Point, bool> canEngage,
        Func<Point, bool> isAvailable, out Point desired)
    {
        desired = default; var bestRoute = int.MaxValue;
        var bestSquaredDistance = int.MaxValue; var found = false;
        // Scans a 17 × 17 window centred on the target; distance 0 excludes the target cell
        // itself.
        for (var y = target.Y - MaximumEngagementDistance;
            y <= target.Y + MaximumEngagementDistance; y++)
        for (var x = target.X - MaximumEngagementDistance;
            x <= target.X + MaximumEngagementDistance; x++)
        {
            var cell = new Point(x, y); var distance = GetDistance(cell, target);
            // A cell must be reachable within maximumRouteSteps, accepted by canEngage and free.
            if (distance <= 0 || distance > MaximumEngagementDistance
                || !routeDistances.TryGetValue(cell, out var route) || route > maximumRouteSteps
                || !canEngage(cell) || !isAvailable(cell)) continue;
            var squaredDistance = GetSquaredDistance(actor, cell);
            // Fewest route steps wins, then the cell nearest the actor by squared distance, then
            // lower Y and X.
            if (found && (route > bestRoute || route == bestRoute && (squaredDistance > bestSquaredDistance
                || squaredDistance == bestSquaredDistance && (cell.Y > desired.Y
                || cell.Y == desired.Y && cell.X >= desired.X)))) continue;
            desired = cell; bestRoute = route; bestSquaredDistance = squaredDistance; found = true;
        }
        return found;
    }

    private static bool IsBetterRetreatCandidate(
        Point candidate,
        bool safe,
        int safety,
        int travelDistance,
        int targetDistance,
        int squaredDistance,
        Point selected,
        bool selectedSafe,
        int selectedSafety,
        int selectedTravelDistance,
        int selectedTargetDistance,
        int selectedSquaredDistance,
        int releaseDistance)
    {
        // Safe cells always beat unsafe ones; among safe cells the exact safety value is ignored,
        // while among unsafe cells the one farther from threats wins.
        if (safe != selectedSafe)
            return safe;

        if (!safe && safety != selectedSafety)
            return safety > selectedSafety;

        // Next, a shorter route from routeDistances wins.
        if (travelDistance != selectedTravelDistance)
            return travelDistance < selectedTravelDistance;

        // Then the target distance nearest releaseDistance wins: with 6, distances 5 and 7 tie at
        // 1 and both beat 9.
        var targetDelta = Math.Abs(targetDistance - releaseDistance);
        var selectedTargetDelta = Math.Abs(selectedTargetDistance - releaseDistance);
        if (targetDelta != selectedTargetDelta)
            return targetDelta < selectedTargetDelta;

        // Then the cell closer to the actor wins, and last the lower Y, then the lower X.
        if (squaredDistance != selectedSquaredDistance)
            return squaredDistance < selectedSquaredDistance;

        return candidate.Y < selected.Y
            || candidate.Y == selected.Y && candidate.X < selected.X;
    }

    /// <summary>
    /// Same Chebyshev metric as the melee policy, used for safety, target range and engagement
    /// range.
    /// </summary>
    private static int GetDistance(Point left, Point right)
        => Math.Max(Math.Abs(left.X - right.X), Math.Abs(left.Y - right.Y));

    private static int GetSquaredDistance(Point left, Point right)
    {
        var deltaX = left.X - right.X;
        var deltaY = left.Y - right.Y;
        return deltaX * deltaX + deltaY * deltaY;
    }
}
