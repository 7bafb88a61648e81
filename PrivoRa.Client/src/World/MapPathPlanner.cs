/*
 * Plans movement over a cell grid read through IMapCellSource. A cell counts as statically open
 * when it lies inside the map, the map does not block it and the caller's exclusion callback
 * rejects it; the two path searches also skip cells the caller's occupancy callback reports.
 * TryResolveDestination moves an unusable goal to a nearby open cell by scanning square rings, and
 * FindReachableStepDistances floods step counts breadth-first. TryFindPath and TryFindPathToAny
 * run a best-first search ordered by cost plus a distance estimate to the goals' bounding box,
 * while FindPathsToTargets grows one breadth-first tree outward from a destination and reads each
 * target's path back along it. The searches check the cancellation token once per dequeued cell
 * and report expanded and enqueued counts.
 */
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Resolves map paths and movement goals from cell topology while callers retain gameplay occupancy policy.
/// </summary>
internal static class MapPathPlanner
{
    private const int CardinalMovementCost = 10;
    private const int DiagonalMovementCost = 14;

    private static readonly MapDirection[] Directions = Enum.GetValues<MapDirection>();

    /// <summary>
    /// The cost stored at enqueue time lets a dequeued entry be compared with the best known cost,
    /// so superseded entries can be skipped.
    /// </summary>
    private readonly record struct PathNode(Point Location, int Cost);

    /// <summary>
    /// Finds the nearest normally walkable cell while preserving the requested cell when no closer option exists.
    /// </summary>
    /// <param name="map">The map whose cells are inspected.</param>
    /// <param name="isExcluded">Caller-owned non-static exclusions inside the map boundary.</param>
    /// <param name="requested">The originally requested movement goal.</param>
    /// <param name="destination">Receives the resolved goal.</param>
    /// <returns><see langword="true" /> when a walkable goal exists.</returns>
    public static bool TryResolveDestination(
        IMapCellSource map,
        Func<int, int, bool> isExcluded,
        Point requested,
        out Point destination)
    {
        if (IsStaticOpen(map, isExcluded, requested.X, requested.Y))
        {
            destination = requested;
            return true;
        }

        // Each ring is the square border at Chebyshev distance radius, clipped to the map; the
        // first ring holding any open cell decides the result.
        var maximumRadius = Math.Max(map.Width, map.Height);
        for (var radius = 1; radius < maximumRadius; radius++)
        {
            var minimumX = Math.Max(0, requested.X - radius);
            var maximumX = Math.Min(map.Width - 1, requested.X + radius);
            var minimumY = Math.Max(0, requested.Y - radius);
            var maximumY = Math.Min(map.Height - 1, requested.Y + radius);
            var nearest = default(Point?);
            var nearestSquaredDistance = int.MaxValue;

            void Consider(int x, int y)
            {
                if (!IsStaticOpen(map, isExcluded, x, y))
                {
                    return;
                }

                var offsetX = x - requested.X;
                var offsetY = y - requested.Y;
                var squaredDistance = offsetX * offsetX + offsetY * offsetY;
                // Within one ring the smallest squared distance wins, and ties go to the lower Y,
                // then the lower X. For example, with request (5,5) at radius 1, both (5,4) and
                // (4,5) are at squared distance 1, and (5,4) is kept.
                if (squaredDistance < nearestSquaredDistance ||
                    squaredDistance == nearestSquaredDistance &&
                    (nearest is null || y < nearest.Value.Y || y == nearest.Value.Y && x < nearest.Value.X))
                {
                    nearest = new Point(x, y);
                    nearestSquaredDistance = squaredDistance;
                }
            }

            // Top and bottom edges of the ring, corners included; when clipping collapses the ring
            // to one row, that row is visited once.
            for (var x = minimumX; x <= maximumX; x++)
            {
                Consider(x, minimumY);
                if (maximumY != minimumY)
                {
                    Consider(x, maximumY);
                }
            }

            // Left and right edges without the corners, which the row pass already covered.
            for (var y = minimumY + 1; y < maximumY; y++)
            {
                Consider(minimumX, y);
                if (maximumX != minimumX)
                {
                    Consider(maximumX, y);
                }
            }

            if (nearest is { } resolved)
            {
                destination = resolved;
                return true;
            }
        }

        // No ring contained an open cell, so the map offers no usable goal.
        destination = default;
        return false;
    }

    /// <summary>
    /// Finds the shortest open-cell path to an exact goal using caller-owned occupancy policy.
    /// </summary>
    public static bool TryFindPath(
        IMapCellSource map,
        Func<int, int, bool> isOccupied,
        Func<int, int, bool> isExcluded,
        Point origin,
        Point destination,
        CancellationToken cancellationToken,
        out List<Point> path,
        out MapPathSearchMetrics metrics,
        bool useWeightedMovementCosts = false)
    {
        // Single-goal form of the multi-goal search; the resolved goal is discarded because it can
        // only be this one point.
        var destinations = new HashSet<Point> { destination };
        return TryFindPathToAny(
            map,
            isOccupied,
            isExcluded,
            origin,
            destinations,
            cancellationToken,
            out path,
            out _,
            out metrics,
            useWeightedMovementCosts);
    }

    /// <summary>
    /// Computes static step distances from one origin without client occupancy policy.
    /// </summary>
    public static Dictionary<Point, int> FindReachableStepDistances(
        IMapCellSource map,
        Func<int, int, bool> isExcluded,
        Point origin) =>
        FindReachableStepDistances(map, isExcluded, origin, int.MaxValue);

    /// <summary>
    /// Computes bounded static step distances from one origin without client occupancy policy.
    /// </summary>
    public static Dictionary<Point, int> FindReachableStepDistances(
        IMapCellSource map,
        Func<int, int, bool> isExcluded,
        Point origin,
        int maximumDistance)
    {
        // Plain breadth-first search in which every step counts 1 whatever its direction, so the
        // first distance recorded for a cell is its smallest and TryAdd never has to overwrite it.
        // The origin is recorded at 0 without an openness check.
        var distances = new Dictionary<Point, int>
        {
            [origin] = 0
        };
        var queue = new Queue<Point>();
        queue.Enqueue(origin);

        while (queue.TryDequeue(out var point))
        {
            var distance = distances[point];
            // Cells at the bound are recorded but not expanded, so a bound of 2 yields only cells
            // at distances 0, 1 and 2.
            if (distance >= maximumDistance)
            {
                continue;
            }

            foreach (var direction in Directions)
            {
                var offset = MovementRules.GetOffset(direction);
                var next = new Point(point.X + offset.X, point.Y + offset.Y);
                if (!IsStaticOpen(map, isExcluded, next.X, next.Y) ||
                    !distances.TryAdd(next, distance + 1))
                {
                    continue;
                }

                queue.Enqueue(next);
            }
        }

        return distances;
    }

    /// <summary>
    /// Finds the shortest path to any supplied open exact goal, preferring the lowest equal-cost goal.
    /// Intermediate cells may be occupied by allies; the resolved goal must be open.
    /// </summary>
    public static bool TryFindPathToAny(
        IMapCellSource map,
        Func<int, int, bool> isOccupied,
        Func<int, int, bool> isExcluded,
        Point origin,
        IReadOnlySet<Point> destinations,
        CancellationToken cancellationToken,
        out List<Point> path,
        out Point destination,
        out MapPathSearchMetrics metrics,
        bool useWeightedMovementCosts = false)
    {
        if (destinations.Count == 0)
        {
            path = [];
            destination = default;
            metrics = default;
            return false;
        }

        // The goals' bounding box feeds the heuristic in GetPriority, so one estimate serves a
        // whole set of goals.
        var minimumX = destinations.Min(value => value.X);
        var maximumX = destinations.Max(value => value.X);
        var minimumY = destinations.Min(value => value.Y);
        var maximumY = destinations.Max(value => value.Y);
        // The priority orders by estimated total cost, then by squared distance to the goal box,
        // then by Y and X. The tie-break keeps the search order and the chosen goal deterministic.
        var frontier = new PriorityQueue<PathNode, (int Cost, long Overflow, int Y, int X)>();
        var distances = new Dictionary<Point, int>();
        var previous = new Dictionary<Point, Point>();
        var expandedNodes = 0;
        var enqueuedNodes = 1;

        distances[origin] = 0;
        frontier.Enqueue(
            new PathNode(origin, 0),
            GetPriority(origin, 0, minimumX, maximumX, minimumY, maximumY, useWeightedMovementCosts));

        while (frontier.TryDequeue(out var node, out _))
        {
            // A cancelled search returns an empty path but still reports the work done so far.
            if (cancellationToken.IsCancellationRequested)
            {
                path = [];
                destination = default;
                metrics = new MapPathSearchMetrics(expandedNodes, enqueuedNodes);
                return false;
            }

            // PriorityQueue has no decrease-key, so a cell can sit in the queue more than once;
            // only the entry matching the current best cost is expanded.
            if (distances[node.Location] != node.Cost)
            {
                continue;
            }

            expandedNodes++;
            // The goal test happens on dequeue, not on enqueue, so the goal returned is the first
            // one reached in priority order. If the origin is itself a goal, the path holds only
            // the origin.
            if (destinations.Contains(node.Location))
            {
                destination = node.Location;
                path = BuildPath(previous, destination);
                metrics = new MapPathSearchMetrics(expandedNodes, enqueuedNodes);
                return true;
            }

            foreach (var direction in Directions)
            {
                var offset = MovementRules.GetOffset(direction);
                var next = new Point(node.Location.X + offset.X, node.Location.Y + offset.Y);
                if (!IsOpen(map, isOccupied, isExcluded, next.X, next.Y))
                {
                    continue;
                }

                var nextCost = node.Cost + GetMovementCost(offset, useWeightedMovementCosts);
                // Only a strictly cheaper cost replaces a recorded one, which keeps the first
                // parent found among equal-cost routes.
                if (distances.TryGetValue(next, out var currentDistance) &&
                    currentDistance <= nextCost)
                {
                    continue;
                }

                distances[next] = nextCost;
                previous[next] = node.Location;
                frontier.Enqueue(
                    new PathNode(next, nextCost),
                    GetPriority(next, nextCost, minimumX, maximumX, minimumY, maximumY, useWeightedMovementCosts));
                enqueuedNodes++;
            }
        }

        // The frontier emptied without reaching a goal, so every goal is unreachable under the
        // current open and occupancy rules.
        path = [];
        destination = default;
        metrics = new MapPathSearchMetrics(expandedNodes, enqueuedNodes);
        return false;
    }

    /// <summary>
    /// Follows one static search tree until every open target has received its lowest-distance path.
    /// This bounds target selection by the remaining frontier instead of the number of visible monsters.
    /// </summary>
    public static Dictionary<Point, List<Point>> FindPathsToTargets(
        IMapCellSource map,
        Func<int, int, bool> isExcluded,
        Point destination,
        IReadOnlySet<Point> targets,
        CancellationToken cancellationToken,
        out MapPathSearchMetrics metrics)
    {
        var paths = new Dictionary<Point, List<Point>>();
        if (targets.Count == 0)
        {
            metrics = default;
            return paths;
        }

        // Parent links point toward the search's start at destination, so reading them from a
        // target yields a list that begins at the target and ends at destination.
        var frontier = new Queue<Point>();
        var enqueued = new HashSet<Point> { destination };
        var nextTowardsDestination = new Dictionary<Point, Point>();
        var expandedNodes = 0;
        var enqueuedNodes = 1;

        void Resolve(Point point)
        {
            if (!targets.Contains(point))
            {
                return;
            }

            var reversePath = new List<Point> { point };
            while (nextTowardsDestination.TryGetValue(reversePath[^1], out var next))
            {
                reversePath.Add(next);
            }

            paths.Add(point, reversePath);
        }

        frontier.Enqueue(destination);
        Resolve(destination);
        // The search stops once each target has a path, when the frontier empties or on
        // cancellation. Occupancy is not consulted here, and destination itself is expanded
        // without an exclusion check.
        while (paths.Count < targets.Count && frontier.TryDequeue(out var point))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            expandedNodes++;
            foreach (var direction in Directions)
            {
                var offset = MovementRules.GetOffset(direction);
                var next = new Point(point.X + offset.X, point.Y + offset.Y);
                // Only bounds and map blocking are tested before a cell is claimed; exclusion is
                // checked below, after the cell has been resolved as a possible target.
                if (next.X < 0 || next.Y < 0 ||
                    next.X >= map.Width || next.Y >= map.Height ||
                    map.IsBlocked(next.X, next.Y) ||
                    !enqueued.Add(next))
                {
                    continue;
                }

                nextTowardsDestination.Add(next, point);
                Resolve(next);

                // An excluded cell can still be reported as a target,
                // but the search does not expand through it.
                if (!isExcluded(next.X, next.Y))
                {
                    frontier.Enqueue(next);
                    enqueuedNodes++;
                }
            }
        }

        metrics = new MapPathSearchMetrics(expandedNodes, enqueuedNodes);
        return paths;
    }

    /// <summary>
    /// Follows parent links from the goal until reaching the origin, the one cell without an entry,
    /// then reverses the list so the path runs from origin to goal.
    /// </summary>
    private static List<Point> BuildPath(Dictionary<Point, Point> previous, Point destination)
    {
        var path = new List<Point> { destination };
        while (previous.TryGetValue(path[^1], out var parent))
        {
            path.Add(parent);
        }

        path.Reverse();
        return path;
    }

    private static (int Cost, long Overflow, int Y, int X) GetPriority(
        Point point,
        int cost,
        int minimumX,
        int maximumX,
        int minimumY,
        int maximumY,
        bool useWeightedMovementCosts)
    {
        // This is the distance outside the goal box on each axis, zero when inside it. For point
        // (2,3) and a box spanning x 5..6, y 10..12, the values are 3 and 7. The weighted estimate
        // is then 10*7 + 4*3 = 82, the unweighted one 7, and the squared distance 58.
        var rowDistance = point.X < minimumX
            ? minimumX - point.X
            : point.X > maximumX
                ? point.X - maximumX
                : 0;
        var columnDistance = point.Y < minimumY
            ? minimumY - point.Y
            : point.Y > maximumY
                ? point.Y - maximumY
                : 0;
        var longestDistance = Math.Max(rowDistance, columnDistance);
        var shortestDistance = Math.Min(rowDistance, columnDistance);
        var heuristic = useWeightedMovementCosts
            ? CardinalMovementCost * longestDistance +
              (DiagonalMovementCost - CardinalMovementCost) * shortestDistance
            : longestDistance;
        var squaredDistance = (long)rowDistance * rowDistance +
                              (long)columnDistance * columnDistance;
        return (cost + heuristic, squaredDistance, point.Y, point.X);
    }

    /// <summary>
    /// Unweighted searches count every step as 1, which matches the Chebyshev estimate used in that
    /// mode.
    /// </summary>
    private static int GetMovementCost(Point offset, bool useWeightedMovementCosts)
    {
        if (!useWeightedMovementCosts)
            return 1;

        return offset.X == 0 || offset.Y == 0
            ? CardinalMovementCost
            : DiagonalMovementCost;
    }

    private static bool IsOpen(
        IMapCellSource map,
        Func<int, int, bool> isOccupied,
        Func<int, int, bool> isExcluded,
        int x,
        int y) =>
        IsStaticOpen(map, isExcluded, x, y) && !isOccupied(x, y);

    /// <summary>
    /// The bounds tests run first and short-circuit, so IsBlocked and the exclusion callback only
    /// ever see in-map coordinates.
    /// </summary>
    private static bool IsStaticOpen(
        IMapCellSource map,
        Func<int, int, bool> isExcluded,
        int x,
        int y) =>
        x >= 0 && y >= 0 && x < map.Width && y < map.Height &&
        !map.IsBlocked(x, y) && !isExcluded(x, y);
}
