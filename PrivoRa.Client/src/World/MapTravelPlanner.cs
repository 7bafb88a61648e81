/*
 * Plans a player's travel, possibly across several maps linked by portals, and returns the first
 * leg to walk plus the ordered segments on each map. A direct path is tried first when the goal is
 * on the current map. Otherwise a best-first search runs over portals, ordered by accumulated
 * steps plus a per-portal lower bound that a reverse Dijkstra computes from Chebyshev distances.
 * Routes across intermediate maps come from a breadth-first flood from an arrival portal's exits.
 * Those floods are cached per map identity and arrival portal, and an entry is served only while
 * its world revision matches the one set by SynchronizePortalRouteCache; one lock guards the cache
 * and that revision.
 */
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class MapTravelPlanner
{
    /// <summary>
    /// Enumerated once. The flood in BuildPortalRoutes tries every MapDirection value from each
    /// cell, using the offset MovementRules.GetOffset gives for it.
    /// </summary>
    private static readonly MapDirection[] Directions = Enum.GetValues<MapDirection>();
    private readonly MapCollisionCache _maps;
    private readonly MapTravelDiagnostics _diagnostics;
    /// <summary>
    /// Guards both the route cache and its revision. Floods run outside this lock, so a slow build
    /// does not block lookups by other threads.
    /// </summary>
    private readonly object _portalRouteCacheSync = new();
    private readonly Dictionary<PortalRouteCacheKey, PortalRouteCacheEntry> _portalRouteCache = [];
    /// <summary>
    /// World revision the cached entries belong to. Lookups and stores compare against it, so a
    /// caller planning for any other revision never reads or fills the cache.
    /// </summary>
    private long _portalRouteCacheRevision;

    public MapTravelPlanner(MapCollisionCache maps, MapTravelDiagnostics diagnostics)
    {
        _maps = maps;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Removes only entries for maps in changedMapIds. Entries for other maps stay and become valid
    /// under the new revision. ToArray takes a copy of the keys first, because removing from a
    /// Dictionary while enumerating its Keys would throw.
    /// </summary>
    public void SynchronizePortalRouteCache(long worldRevision, IReadOnlySet<long> changedMapIds)
    {
        lock (_portalRouteCacheSync)
        {
            _portalRouteCacheRevision = worldRevision;
            foreach (var key in _portalRouteCache.Keys.Where(key => changedMapIds.Contains(key.MapId)).ToArray())
                _portalRouteCache.Remove(key);
        }
    }

    /// <summary>
    /// Prebuilds portal routes for every changed map that has a history, one entry per arrival
    /// portal. Maps are taken in ascending id and arrivals by movement id then side, so warming
    /// always follows the same order. Warming stops as soon as it is cancelled or the revision has
    /// moved on.
    /// </summary>
    public void WarmPortalRouteCache(
        long operationId,
        long worldRevision,
        IReadOnlyList<AccountMapHistory> histories,
        IReadOnlyList<MovementPortal> portals,
        IReadOnlySet<long> changedMapIds,
        CancellationToken cancellationToken)
    {
        var historiesById = histories.ToDictionary(value => value.MapId);
        // Same filter as routingPortals in TryPlanCore: the portal needs source cells and a source
        // map with history. Level and destination are not checked here, so warmed entries hold
        // every portal a planner flood would target.
        var availablePortals = portals.Where(value => value.SourcePoints.Length > 0 && historiesById.ContainsKey(value.SourceMapId)).ToArray();
        foreach (var mapId in changedMapIds.Order())
        {
            if (cancellationToken.IsCancellationRequested || !IsCurrentCacheRevision(worldRevision))
                return;
            if (!historiesById.TryGetValue(mapId, out var history))
                continue;
            var arrivalPortals = availablePortals.Where(value => value.DestinationMapId == mapId && value.ExitPoints.Length > 0)
                .OrderBy(value => value.Key.MovementId).ThenBy(value => value.Key.Side).ToArray();
            if (arrivalPortals.Length == 0)
                continue;
            IMapCellSource map;
            // An IOException while loading a map skips only that map. If the file is named as
            // missing, that name is passed to PatchClient.Demand first.
            try { map = _maps.Get(history); }
            catch (IOException ex)
            {
                if (ex is FileNotFoundException { FileName: { } fileName })
                    PatchClient.Demand(fileName);
                continue;
            }
            foreach (var arrival in arrivalPortals)
            {
                // Checked again for each arrival, because a single build can flood a whole map.
                if (cancellationToken.IsCancellationRequested || !IsCurrentCacheRevision(worldRevision)) return;
                GetPortalRoutes(operationId, "warm", worldRevision, history, map, availablePortals, arrival, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Wraps TryPlanCore with start and finish diagnostics. routeSteps is logged as -1 when no plan
    /// was produced.
    /// </summary>
    public bool TryPlan(MapTravelPlanRequest request, CancellationToken cancellationToken, long operationId, string attempt, out MapTravelPlan? plan)
    {
        var total = Stopwatch.GetTimestamp();
        _diagnostics.Record(operationId, "plan.start",
            $"attempt={attempt} sourceMap={request.SourceMapId} origin={Format(request.Origin)} destinationMap={request.Goal.MapId} requested={Format(request.Goal.RequestedLocation)} source={request.Goal.Source} portals={request.Portals.Length} occupied={request.OccupiedCells.Count}");
        var found = TryPlanCore(request, cancellationToken, operationId, attempt, out plan);
        _diagnostics.Record(operationId, "plan.finish", $"attempt={attempt} elapsedMs={ElapsedMilliseconds(total):F3} found={found} cancelled={cancellationToken.IsCancellationRequested} routeSteps={(plan is null ? -1 : GetStepCount(plan.CurrentRoute))} segments={plan?.Segments.Count ?? 0}");
        return found;
    }

    private bool TryPlanCore(MapTravelPlanRequest request, CancellationToken cancellationToken, long operationId, string attempt, out MapTravelPlan? plan)
    {
        plan = null;
        // ToDictionary throws if two histories share a MapId. Every map the search touches must be
        // in this dictionary.
        var histories = request.Histories.ToDictionary(value => value.MapId);
        if (!histories.TryGetValue(request.SourceMapId, out var sourceHistory) || !histories.TryGetValue(request.Goal.MapId, out var destinationHistory))
            return false;
        // routingPortals covers every portal on a known map; it is used for exclusions and as
        // flood targets. portals keeps only those the player can take: a nonzero destination, a
        // level within reach, exit cells, and both maps known. It is sorted by movement id and
        // side so that ties are broken the same way on every run.
        var routingPortals = request.Portals.Where(value => value.SourcePoints.Length > 0 && histories.ContainsKey(value.SourceMapId)).ToArray();
        var portals = routingPortals
            .Where(value => value.DestinationMapId != 0
                && value.RequiredLevel <= request.PlayerLevel
                && value.SourcePoints.Length > 0 && value.ExitPoints.Length > 0
                && histories.ContainsKey(value.SourceMapId) && histories.ContainsKey(value.DestinationMapId))
            .OrderBy(value => value.Key.MovementId).ThenBy(value => value.Key.Side)
            .ToArray();
        var sourceMap = _maps.Get(sourceHistory);
        IMapCellSource? destinationMap = null;
        var destinationExclusions = new HashSet<Point>();
        // For AutoReturn the destination stays the origin, and no destination map is loaded.
        var destination = request.Origin;
        if (request.Goal.Source is not MapTravelGoalSource.AutoReturn)
        {
            var resolution = Stopwatch.GetTimestamp();
            destinationMap = _maps.Get(destinationHistory);
            // Clamps the request into the map. For example, (500,-3) on a 300×200 map becomes
            // (299,0).
            var requested = new Point(
                Math.Clamp(request.Goal.RequestedLocation.X, 0, destinationMap.Width - 1),
                Math.Clamp(request.Goal.RequestedLocation.Y, 0, destinationMap.Height - 1));
            // Portal trigger cells on the destination map may not be chosen as the resolved
            // destination.
            destinationExclusions = GetPortalCells(routingPortals, request.Goal.MapId);
            // A fast sprite that traverses a forced portal sequence must still be able to stop before that
            // exact portal. Any lower trigger/transition cell makes its far side unreachable in one movement.
            if (request.Goal.Source is MapTravelGoalSource.AutoFollowPortal)
                destinationExclusions.Remove(request.Goal.RequestedLocation);
            // With UseApproach the clamped requested cell itself is excluded, so the resolved
            // destination must be another cell.
            if (request.Goal.UseApproach) destinationExclusions.Add(requested);
            // If no destination cell passes the exclusions, planning fails after one diagnostic
            // record.
            if (!MapPathPlanner.TryResolveDestination(destinationMap,
                (x, y) => destinationExclusions.Contains(new Point(x, y)), requested, out destination))
            {
                _diagnostics.Record(operationId, "destination.resolve",
                    $"attempt={attempt} elapsedMs={ElapsedMilliseconds(resolution):F3} found=False requested={Format(requested)}");
                return false;
            }
            _diagnostics.Record(operationId, "destination.resolve",
                $"attempt={attempt} elapsedMs={ElapsedMilliseconds(resolution):F3} found=True requested={Format(requested)} resolved={Format(destination)}");
        }
        var bestCompleteCost = int.MaxValue;
        MapTravelPlan? best = null;

        // Returning on the same map yields a zero-cost plan at the origin. Its single-point route
        // gives a step count of 0.
        if (request.SourceMapId == request.Goal.MapId && request.Goal.Source is MapTravelGoalSource.AutoReturn)
        {
            bestCompleteCost = 0;
            best = new(request.Origin, [request.Origin], null, [new(request.SourceMapId, [request.Origin], false)]);
        }
        else if (request.SourceMapId == request.Goal.MapId)
        {
            var directTimestamp = Stopwatch.GetTimestamp();
            // Occupied cells act as dynamic blockers for the direct path. The final flag is true
            // only for the listed goal sources.
            var direct = MapPathPlanner.TryFindPath(sourceMap,
                (x, y) => request.OccupiedCells.Contains(new Point(x, y)),
                (x, y) => destinationExclusions.Contains(new Point(x, y)),
                request.Origin, destination, cancellationToken, out var directRoute, out var directMetrics,
                request.Goal.Source is MapTravelGoalSource.Recovery or MapTravelGoalSource.AutoFollow or MapTravelGoalSource.AutoFollowPortal or MapTravelGoalSource.AutoDestination or MapTravelGoalSource.AutoReturn);
            _diagnostics.Record(operationId, "astar.direct", $"attempt={attempt} elapsedMs={ElapsedMilliseconds(directTimestamp):F3} found={direct} steps={(direct ? GetStepCount(directRoute) : -1)} expanded={directMetrics.ExpandedNodes} enqueued={directMetrics.EnqueuedNodes}");
            if (direct)
            {
                // Cost counts steps, not cells, so a route of 6 points costs 5. This becomes the
                // bound that every portal route must beat.
                bestCompleteCost = GetStepCount(directRoute);
                best = new(destination, directRoute, null, [new(request.SourceMapId, directRoute, false)]);
            }
        }

        // These goal sources never use portals (AutoFollow only when it is already on the goal
        // map). They return the direct result, or no plan.
        if (request.Goal.Source is MapTravelGoalSource.Recovery or MapTravelGoalSource.AutoDestination or MapTravelGoalSource.AutoFollowPortal
            || (request.Goal.Source is MapTravelGoalSource.AutoFollow && request.SourceMapId == request.Goal.MapId))
        {
            plan = best;
            return plan is not null;
        }

        var portalsBySource = portals.GroupBy(value => value.SourceMapId).ToDictionary(group => group.Key, group => group.ToArray());
        // With no usable portal leaving the source map, only the direct plan can exist.
        if (!portalsBySource.TryGetValue(request.SourceMapId, out var startPortals))
        {
            plan = best;
            return plan is not null;
        }

        // Ties on estimated cost fall back to movement id and then side, so nodes leave the queue
        // in a fixed order.
        var queue = new PriorityQueue<SearchNode, (int Cost, long MovementId, int Side)>();
        // Holds the lowest accumulated cost found for each portal. A queued node whose cost no
        // longer matches is stale and is skipped when it is dequeued.
        var bestByPortal = new Dictionary<MovementPortalKey, int>();
        // Only portals that can still reach the goal map get an estimate. Any portal missing from
        // this dictionary is pruned everywhere below.
        var goalEstimates = GetPortalGoalEstimates(portals, request.Goal.MapId, destination, request.Goal.Source is MapTravelGoalSource.AutoReturn);
        // Lower bound for a candidate: Chebyshev distance to its nearest source cell plus its goal
        // estimate. Example: origin (10,10) with source cells (13,12) and (20,10) gives
        // min(3,10)=3; with a goal estimate of 7 the bound is 10.
        var candidates = startPortals.Where(portal => goalEstimates.ContainsKey(portal.Key)).Select(portal =>
        {
            var entryMinimumCost = GetMinimumStepEstimate(request.Origin, portal.SourcePoints);
            return new PortalCandidate(portal, entryMinimumCost, entryMinimumCost + goalEstimates[portal.Key]);
        }).ToArray();
        // Candidates are sorted by bound, so each costly A* search below starts from the most
        // promising start portal.
        var searches = candidates.Where(candidate => candidate.CompleteMinimumCost < bestCompleteCost)
            .OrderBy(candidate => candidate.CompleteMinimumCost).ThenBy(candidate => candidate.Portal.Key.MovementId).ThenBy(candidate => candidate.Portal.Key.Side)
            .ToArray();
        _diagnostics.Record(operationId, "portal.candidates", $"attempt={attempt} starts={startPortals.Length} goalViable={candidates.Length} completeBoundViable={searches.Length} directBest={(bestCompleteCost == int.MaxValue ? -1 : bestCompleteCost)}");
        var initialSearches = 0;
        var dequeued = 0;
        var enqueued = 0;
        foreach (var candidate in searches)
        {
            if (candidate.CompleteMinimumCost >= bestCompleteCost)
                break;
            var searchTimestamp = Stopwatch.GetTimestamp();
            // A real path from the origin to this portal's source cells. It avoids occupied cells
            // and the trigger cells of other portals.
            var route = FindCurrentPath(sourceMap, request, routingPortals, candidate.Portal, cancellationToken, out var metrics);
            initialSearches++;
            _diagnostics.Record(operationId, "astar.portal",
                $"attempt={attempt} portal={Format(candidate.Portal.Key)} destinationMap={candidate.Portal.DestinationMapId} entryBound={candidate.EntryMinimumCost} completeBound={candidate.CompleteMinimumCost} elapsedMs={ElapsedMilliseconds(searchTimestamp):F3} found={route is not null} steps={(route is null ? -1 : GetStepCount(route))} expanded={metrics.ExpandedNodes} enqueued={metrics.EnqueuedNodes}");
            if (route is null)
                continue;
            var totalCost = GetStepCount(route);
            // The actual first-leg steps replace the entry bound. The candidate is dropped if even
            // this total cannot beat the best plan so far.
            var estimatedCompleteCost = totalCost + goalEstimates[candidate.Portal.Key];
            if (estimatedCompleteCost >= bestCompleteCost)
                continue;
            if (bestByPortal.TryGetValue(candidate.Portal.Key, out var existingCost) && existingCost <= totalCost)
                continue;
            bestByPortal[candidate.Portal.Key] = totalCost;
            // CurrentPortal and CurrentRoute hold the first leg on the source map. Later nodes
            // copy them unchanged, so any plan reports the first portal and the walk to it.
            var start = new SearchNode(candidate.Portal, candidate.Portal.Key, route, [new(request.SourceMapId, route, false)], totalCost, estimatedCompleteCost);
            queue.Enqueue(start, Priority(start));
            enqueued++;
        }
        // Built once, on the first dequeued node whose portal lands on the goal map.
        Dictionary<MovementPortalKey, List<Point>>? destinationRoutes = null;

        while (queue.TryDequeue(out var node, out _))
        {
            // Cancellation returns false and discards any plan found so far.
            if (cancellationToken.IsCancellationRequested) return false;
            if (bestByPortal[node.Portal.Key] != node.TotalCost) continue;
            dequeued++;
            // Nodes leave the queue by smallest estimate, so once that estimate reaches the best
            // complete cost, the search ends.
            if (node.EstimatedCompleteCost >= bestCompleteCost) break;

            if (node.Portal.DestinationMapId == request.Goal.MapId)
            {
                // For AutoReturn, arriving on the goal map finishes the trip. These portals were
                // seeded with an estimate of 0.
                if (request.Goal.Source is MapTravelGoalSource.AutoReturn)
                {
                    bestCompleteCost = node.TotalCost;
                    best = new MapTravelPlan(destination, node.CurrentRoute, node.CurrentPortal, node.Segments);
                }
                else
                {
                    // destinationMap was loaded for every goal source except AutoReturn, so it is
                    // set on this branch.
                    destinationRoutes ??= BuildDestinationRoutes(destinationMap!, request.Goal.MapId, routingPortals, portals, destination, cancellationToken, operationId, attempt);
                    if (destinationRoutes.TryGetValue(node.Portal.Key, out var destinationRoute))
                    {
                        // Complete cost is the steps to reach the portal plus the steps of the
                        // final walk from its exit to the destination.
                        var completeCost = node.TotalCost + GetStepCount(destinationRoute);
                        if (completeCost < bestCompleteCost)
                        {
                            bestCompleteCost = completeCost;
                            best = new MapTravelPlan(destination, node.CurrentRoute, node.CurrentPortal,
                                [.. node.Segments, new MapTravelSegment(request.Goal.MapId, destinationRoute, true)]);
                        }
                    }
                }
            }

            // The node is still expanded after reaching the goal map, so portals that leave the
            // goal map are also considered.
            if (!portalsBySource.TryGetValue(node.Portal.DestinationMapId, out var additionalPortals)) continue;
            var history = histories[node.Portal.DestinationMapId];
            var map = _maps.Get(history);
            // Walks on the arrival map, from this portal's exits to each portal there. They come
            // from the cache when the revision matches and ignore occupied cells; only the first
            // leg avoids those.
            var portalRoutes = GetPortalRoutes(operationId, attempt,
                request.WorldRevision, history, map, routingPortals, node.Portal, cancellationToken);

            // Only portals that the flood reached and that still have a goal estimate are taken,
            // shortest route first.
            foreach (var portal in additionalPortals
                .Where(value => portalRoutes.Routes[value.Key] is not null && goalEstimates.ContainsKey(value.Key))
                .OrderBy(value => portalRoutes.Routes[value.Key]!.Length).ThenBy(value => value.Key.MovementId).ThenBy(value => value.Key.Side))
            {
                var route = portalRoutes.Routes[portal.Key]!;
                // Example: a node cost of 12 plus a 9-point route gives 20 steps; with a goal
                // estimate of 5 the priority is 25.
                var totalCost = node.TotalCost + GetStepCount(route);
                var estimatedCompleteCost = totalCost + goalEstimates[portal.Key];
                if (estimatedCompleteCost >= bestCompleteCost)
                    continue;
                if (bestByPortal.TryGetValue(portal.Key, out var existingCost) && existingCost <= totalCost)
                    continue;
                bestByPortal[portal.Key] = totalCost;
                // The new segment records the walk across the intermediate map from the previous
                // portal's exit to this portal.
                var next = new SearchNode(portal, node.CurrentPortal, node.CurrentRoute, [.. node.Segments, new MapTravelSegment(node.Portal.DestinationMapId, route, true)], totalCost, estimatedCompleteCost);
                queue.Enqueue(next, Priority(next));
                enqueued++;
            }
        }
        _diagnostics.Record(operationId, "portal.graph", $"attempt={attempt} astarSearches={initialSearches} dequeued={dequeued} enqueued={enqueued} bestCost={(bestCompleteCost == int.MaxValue ? -1 : bestCompleteCost)}");
        plan = best;
        return plan is not null;
    }

    private static List<Point>? FindCurrentPath(IMapCellSource map, MapTravelPlanRequest request, IReadOnlyList<MovementPortal> portals, MovementPortal portal, CancellationToken cancellationToken, out MapPathSearchMetrics metrics)
    {
        // The only search that treats occupied cells as blocked, because only the first leg starts
        // from the player's current position.
        return TryFindPortalPath(map, portals, portal.SourceMapId, request.Origin, portal, (x, y) => request.OccupiedCells.Contains(new Point(x, y)), cancellationToken, out var route, out metrics) ? route : null;
    }

    private static bool TryFindPortalPath(IMapCellSource map, IReadOnlyList<MovementPortal> portals, long mapId, Point origin, MovementPortal target, Func<int, int, bool> isOccupied, CancellationToken cancellationToken, out List<Point> route, out MapPathSearchMetrics metrics)
    {
        // The target portal's own cells are removed from the exclusions. A cell it shares with
        // another portal therefore stays reachable, while every other trigger cell on the map is
        // avoided.
        var targets = target.SourcePoints.Select(value => new Point(value.X, value.Y)).ToHashSet();
        var excluded = GetPortalCells(portals, mapId);
        excluded.ExceptWith(targets);
        return MapPathPlanner.TryFindPathToAny(
            map,
            isOccupied,
            (x, y) => excluded.Contains(new Point(x, y)),
            origin,
            targets,
            cancellationToken,
            out route,
            out _,
            out metrics,
            false);
    }

    /// <summary>
    /// One FindPathsToTargets call from the destination covers every arrival exit on the goal map,
    /// instead of one search per portal. For each portal the shortest exit route wins; LINQ OrderBy
    /// is stable, so ties keep the landing order from OrderLandings.
    /// </summary>
    private Dictionary<MovementPortalKey, List<Point>> BuildDestinationRoutes(IMapCellSource map, long mapId, IReadOnlyList<MovementPortal> knownPortals, IReadOnlyList<MovementPortal> availablePortals, Point destination, CancellationToken cancellationToken, long operationId, string attempt)
    {
        var arrivals = availablePortals.Where(portal => portal.DestinationMapId == mapId).ToArray();
        var targets = arrivals.SelectMany(portal => portal.ExitPoints).Select(point => new Point(point.X, point.Y)).ToHashSet();
        // Trigger cells of every known portal on the goal map are excluded, so the final walk
        // never steps onto a portal.
        var excluded = GetPortalCells(knownPortals, mapId);
        var total = Stopwatch.GetTimestamp();
        var routesByExit = MapPathPlanner.FindPathsToTargets(map, (x, y) => excluded.Contains(new Point(x, y)), destination, targets, cancellationToken, out var metrics);
        var result = new Dictionary<MovementPortalKey, List<Point>>();
        foreach (var portal in arrivals)
        {
            var selected = OrderLandings(portal.ExitPoints)
                .Select(exit => routesByExit.GetValueOrDefault(exit))
                .Where(route => route is not null)
                .OrderBy(route => route!.Count)
                .FirstOrDefault();
            if (selected is not null) result.Add(portal.Key, selected);
        }
        _diagnostics.Record(operationId, "path.final-batch", $"attempt={attempt} arrivals={arrivals.Length} targets={targets.Count} resolved={result.Count} elapsedMs={ElapsedMilliseconds(total):F3} expanded={metrics.ExpandedNodes} enqueued={metrics.EnqueuedNodes} cancelled={cancellationToken.IsCancellationRequested}");
        return result;
    }

    /// <summary>
    /// Reverse Dijkstra over portals. Portals into the goal map are seeded with 0, or with the
    /// Chebyshev distance from the destination to their nearest exit. A portal that lands on
    /// another portal's source map then costs that portal's estimate plus the shortest hop from its
    /// exits to that portal's source cells. Example: exit (50,50) and destination (55,52) give 5;
    /// an earlier portal exiting at (10,10), where the source cell is (14,11), gets 5+4=9.
    /// </summary>
    private static Dictionary<MovementPortalKey, int> GetPortalGoalEstimates(IReadOnlyList<MovementPortal> portals, long goalMapId, Point destination, bool finishOnArrival)
    {
        var portalsByDestination = portals.GroupBy(portal => portal.DestinationMapId).ToDictionary(group => group.Key, group => group.ToArray());
        var estimates = new Dictionary<MovementPortalKey, int>();
        var queue = new PriorityQueue<MovementPortal, (int Cost, long MovementId, int Side)>();
        foreach (var portal in portals.Where(portal => portal.DestinationMapId == goalMapId))
        {
            var cost = finishOnArrival ? 0 : GetMinimumStepEstimate(destination, portal.ExitPoints);
            estimates.Add(portal.Key, cost);
            queue.Enqueue(portal, (cost, portal.Key.MovementId, (int)portal.Key.Side));
        }
        while (queue.TryDequeue(out var portal, out var priority))
        {
            var cost = estimates[portal.Key];
            // A popped entry whose priority cost differs from the recorded estimate is stale and
            // is skipped.
            if (priority.Cost != cost || !portalsByDestination.TryGetValue(portal.SourceMapId, out var predecessors)) continue;
            foreach (var previous in predecessors)
            {
                var nextCost = cost + GetMinimumStepEstimate(previous.ExitPoints, portal.SourcePoints);
                if (!estimates.TryGetValue(previous.Key, out var existing) || existing > nextCost)
                {
                    estimates[previous.Key] = nextCost;
                    queue.Enqueue(previous, (nextCost, previous.Key.MovementId, (int)previous.Key.Side));
                }
            }
        }
        return estimates;
    }

    /// <summary>
    /// Every caller passes portals already filtered to non-empty point lists. Enumerable.Min throws
    /// on an empty sequence.
    /// </summary>
    private static int GetMinimumStepEstimate(Point origin, IReadOnlyList<MovementPoint> destinations)
    {
        return destinations.Min(destination => GetStepEstimate(origin, new Point(destination.X, destination.Y)));
    }

    private static int GetMinimumStepEstimate(IReadOnlyList<MovementPoint> origins, IReadOnlyList<MovementPoint> destinations)
    {
        return origins.Min(origin => GetMinimumStepEstimate(new Point(origin.X, origin.Y), destinations));
    }

    /// <summary>
    /// Chebyshev distance, where a diagonal move counts as one step. For example, (2,3) to (7,5)
    /// gives max(5,2)=5.
    /// </summary>
    private static int GetStepEstimate(Point origin, Point destination)
    {
        return Math.Max(Math.Abs(destination.X - origin.X), Math.Abs(destination.Y - origin.Y));
    }

    /// <summary>
    /// A route includes its start cell, so a one-point route costs 0 steps.
    /// </summary>
    private static int GetStepCount(IReadOnlyCollection<Point> route)
    {
        return route.Count - 1;
    }

    private static (int Cost, long MovementId, int Side) Priority(SearchNode node)
    {
        return (node.EstimatedCompleteCost, node.Portal.Key.MovementId, (int)node.Portal.Key.Side);
    }
    /// <summary>
    /// Looks up the cache under the lock, then builds without holding it. A build is stored only if
    /// it was not cancelled and the revision is unchanged, so partial floods are never cached. If
    /// another thread stored the same key in the meantime, its entry is returned, so all callers
    /// share one instance.
    /// </summary>
    private PortalRouteCacheEntry GetPortalRoutes(long operationId, string phase, long worldRevision, AccountMapHistory history, IMapCellSource map, IReadOnlyList<MovementPortal> portals, MovementPortal arrival, CancellationToken cancellationToken)
    {
        var key = new PortalRouteCacheKey(history.MapId, history.Profile, history.FileName, arrival.Key);
        lock (_portalRouteCacheSync)
        {
            if (worldRevision == _portalRouteCacheRevision
                && _portalRouteCache.TryGetValue(key, out var cached))
            {
                _diagnostics.Record(operationId, "portal.cache",
                    $"phase={phase} result=hit map={history.MapId} arrival={Format(arrival.Key)} visited={cached.VisitedCells} reachable={cached.Routes.Count(value => value.Value is not null)} total={cached.Routes.Count}");
                return cached;
            }
        }
        var build = Stopwatch.GetTimestamp();
        var built = BuildPortalRoutes(map, history.MapId, portals, arrival, cancellationToken);
        _diagnostics.Record(operationId, "portal.cache",
            $"phase={phase} result=build map={history.MapId} arrival={Format(arrival.Key)} elapsedMs={ElapsedMilliseconds(build):F3} visited={built.VisitedCells} reachable={built.Routes.Count(value => value.Value is not null)} total={built.Routes.Count} cancelled={cancellationToken.IsCancellationRequested}");
        if (cancellationToken.IsCancellationRequested)
            return built;
        lock (_portalRouteCacheSync)
        {
            if (worldRevision != _portalRouteCacheRevision)
                return built;
            if (_portalRouteCache.TryGetValue(key, out var cached))
                return cached;
            _portalRouteCache.Add(key, built);
            return built;
        }
    }

    /// <summary>
    /// Breadth-first flood from the arrival portal's exits over cells that are in bounds and not
    /// blocked. Portal source cells are reached and resolved but never expanded, so no route passes
    /// through another trigger. The flood stops once every portal on the map has a route, or when
    /// the queue empties.
    /// </summary>
    private static PortalRouteCacheEntry BuildPortalRoutes(IMapCellSource map, long mapId, IReadOnlyList<MovementPortal> portals, MovementPortal arrival, CancellationToken cancellationToken)
    {
        var available = portals.Where(value => value.SourceMapId == mapId && value.SourcePoints.Length > 0).ToArray();
        // Every portal starts as null, which means unreachable unless the flood resolves it.
        var routes = available.ToDictionary(value => value.Key, _ => (Point[]?)null);
        if (available.Length == 0)
            return new(routes, 0);
        // One cell can belong to several portals, so resolving that cell fills all of their keys
        // with one shared route.
        var portalCells = new Dictionary<Point, List<MovementPortalKey>>();
        foreach (var portal in available)
            foreach (var point in portal.SourcePoints)
            {
                var cell = new Point(point.X, point.Y);
                if (!portalCells.TryGetValue(cell, out var keys))
                {
                    keys = [];
                    portalCells.Add(cell, keys);
                }
                keys.Add(portal.Key);
            }

        var width = map.Width;
        // checked makes an overflowing width×height throw instead of wrapping.
        var area = checked(width * map.Height);
        // Rented arrays may be longer than area and hold old data. Only the first area entries are
        // used, and Fill resets them. Each cell is queued at most once, so area slots are enough.
        var previous = ArrayPool<int>.Shared.Rent(area);
        var queue = ArrayPool<int>.Shared.Rent(area);
        try
        {
            // -1 marks an unvisited cell. A cell whose entry is its own index is a start cell, and
            // BuildPath stops there.
            Array.Fill(previous, -1, 0, area);
            var head = 0;
            var tail = 0;
            var visited = 0;
            var unresolved = available.Length;
            void Resolve(Point point)
            {
                if (!portalCells.TryGetValue(point, out var keys)) return;
                var route = BuildPath(previous, width, point.Y * width + point.X);
                foreach (var key in keys)
                {
                    if (routes[key] is not null) continue;
                    routes[key] = route;
                    unresolved--;
                }
            }
            // Exits are seeded in landing order; blocked or repeated exits are skipped. An exit
            // that is itself a portal cell resolves at once with a one-point route, yet it is
            // still queued and expanded.
            foreach (var exit in OrderLandings(arrival.ExitPoints))
            {
                if (!IsStaticOpen(map, exit)) continue;
                var index = exit.Y * width + exit.X;
                if (previous[index] != -1) continue;
                previous[index] = index;
                visited++;
                queue[tail++] = index;
                Resolve(exit);
            }
            while (unresolved > 0 && head < tail)
            {
                if (cancellationToken.IsCancellationRequested)
                    return new(routes, visited);
                var index = queue[head++];
                // Converts an index back to a cell. For example, with width 300, index 1205 is
                // (5,4).
                var point = new Point(index % width, index / width);
                foreach (var direction in Directions)
                {
                    var offset = MovementRules.GetOffset(direction);
                    var neighbour = new Point(point.X + offset.X, point.Y + offset.Y);
                    if (!IsStaticOpen(map, neighbour)) continue;
                    var nextIndex = neighbour.Y * width + neighbour.X;
                    if (previous[nextIndex] != -1) continue;
                    previous[nextIndex] = index;
                    visited++;
                    // Portal cells are resolved and not queued, which keeps routes from crossing
                    // them.
                    if (portalCells.ContainsKey(neighbour)) Resolve(neighbour);
                    else queue[tail++] = nextIndex;
                }
            }
            return new(routes, visited);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(previous);
            ArrayPool<int>.Shared.Return(queue);
        }
    }

    private bool IsCurrentCacheRevision(long worldRevision)
    {
        // The revision is read under the same lock that writes it.
        lock (_portalRouteCacheSync)
            return worldRevision == _portalRouteCacheRevision;
    }

    /// <summary>
    /// Considers only bounds and static blocking; occupied cells play no part.
    /// </summary>
    private static bool IsStaticOpen(IMapCellSource map, Point point) =>
        point.X >= 0 && point.Y >= 0 && point.X < map.Width && point.Y < map.Height
        && !map.IsBlocked(point.X, point.Y);

    /// <summary>
    /// Follows parent links from the target back to a self-parented start cell, then reverses them
    /// so the route runs from the exit to the target.
    /// </summary>
    private static Point[] BuildPath(int[] previous, int width, int destinationIndex)
    {
        var reversed = new List<Point>();
        var index = destinationIndex;
        while (true)
        {
            reversed.Add(new(index % width, index / width));
            var parent = previous[index];
            if (parent == index) break;
            index = parent;
        }
        reversed.Reverse();
        return reversed.ToArray();
    }

    /// <summary>
    /// Collects the source cells of every portal on the given map. These cells are used as
    /// exclusions, or as targets after subtraction.
    /// </summary>
    private static HashSet<Point> GetPortalCells(IEnumerable<MovementPortal> portals, long mapId)
    {
        return portals
            .Where(value => value.SourceMapId == mapId)
            .SelectMany(value => value.SourcePoints)
            .Select(value => new Point(value.X, value.Y))
            .ToHashSet();
    }

    /// <summary>
    /// Orders exits by squared distance from their mean, then by Y and X. Example: for (0,0), (2,0)
    /// and (1,0) the mean is (1,0), giving (1,0), then (0,0), then (2,0). Callers pass only portals
    /// that have exit points, because Average throws on an empty list.
    /// </summary>
    private static IEnumerable<Point> OrderLandings(IReadOnlyList<MovementPoint> exits)
    {
        var centreX = exits.Average(value => value.X);
        var centreY = exits.Average(value => value.Y);
        return exits.OrderBy(value => ((value.X - centreX) * (value.X - centreX)) + ((value.Y - centreY) * (value.Y - centreY)))
            .ThenBy(value => value.Y).ThenBy(value => value.X).Select(value => new Point(value.X, value.Y));
    }
    private static double ElapsedMilliseconds(long startedAt) =>
        Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;

    private static string Format(Point point) => $"{point.X},{point.Y}";
    private static string Format(MovementPortalKey key) => $"{key.MovementId}:{key.Side}";
    /// <summary>
    /// Profile and file name are part of the key, so the same map id loaded from another file gets
    /// its own entry.
    /// </summary>
    private readonly record struct PortalRouteCacheKey(long MapId, MirProfile Profile, string FileName, MovementPortalKey ArrivalPortal);
    /// <summary>
    /// VisitedCells counts the cells the flood reached and is reported in diagnostics.
    /// </summary>
    private sealed record PortalRouteCacheEntry(IReadOnlyDictionary<MovementPortalKey, Point[]?> Routes, int VisitedCells);

    /// <summary>
    /// Portal is the last portal reached. TotalCost counts the actual steps up to its source cell,
    /// and EstimatedCompleteCost adds its goal estimate.
    /// </summary>
    private sealed record SearchNode(MovementPortal Portal, MovementPortalKey CurrentPortal, List<Point> CurrentRoute, IReadOnlyList<MapTravelSegment> Segments, int TotalCost, int EstimatedCompleteCost);
    /// <summary>
    /// EntryMinimumCost is the Chebyshev bound to the portal. CompleteMinimumCost adds the portal's
    /// goal estimate and is used to order and prune first-leg searches.
    /// </summary>
    private readonly record struct PortalCandidate(MovementPortal Portal, int EntryMinimumCost, int CompleteMinimumCost);
}
