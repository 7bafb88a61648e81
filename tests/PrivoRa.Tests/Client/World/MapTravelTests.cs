/*
 * Exercises the grid path planner and the cross-map travel planner on small text grids built by
 * the shared Grid helper, where '#' marks a blocked cell. The path tests call MapPathPlanner's
 * static searches directly, passing an occupancy predicate, an exclusion predicate and the origin
 * and goal cells. They check step counts, tie-breaking and what a failed search returns. The
 * travel tests write three map files into a fresh temporary data folder and load them through a
 * collision cache. They then ask MapTravelPlanner for plans that walk to portals, and check the
 * walked route and the legs projected beyond each portal.
 */
using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Xunit;
using static PrivoRa.Tests.Client.World.World;

namespace PrivoRa.Tests.Client.World;

public sealed class MapPathPlannerTests
{
    /// <summary>
    /// Five columns by three rows with row 1 blocked from x 1 to 3, so any way from the top row to
    /// the bottom row passes one of the two gaps, (0,1) or (4,1).
    /// </summary>
    private static readonly MapData Walled = Grid(
        ".....",
        ".###.",
        ".....");

    /// <summary>
    /// Checks every step after the first: the cell is not blocked and lies exactly one cell from
    /// the one before, counting a diagonal as one step (Chebyshev distance 1). The start cell is
    /// not checked, since the origin is the walker's own position.
    /// </summary>
    private static void AssertWalkable(IMapCellSource map, IReadOnlyList<Point> path)
    {
        for (var index = 1; index < path.Count; index++)
        {
            Assert.False(map.IsBlocked(path[index].X, path[index].Y));
            Assert.Equal(1, Math.Max(Math.Abs(path[index].X - path[index - 1].X), Math.Abs(path[index].Y - path[index - 1].Y)));
        }
    }

    [Fact]
    public void FindPath_GoesAroundBlockedAndOccupiedCells_FromAnOccupiedOrigin()
    {
        var origin = new Point(2, 0);
        var goal = new Point(2, 2);
        // The walker's own cell is reported as occupied, yet the search must still start from it.
        Func<int, int, bool> self = (x, y) => x == 2 && y == 0;

        // From (2,0) the shortest way is four steps through a gap, for example (2,0), (1,0),
        // (0,1), (1,2), (2,2), so the path holds five points with the origin first and the goal
        // last.
        Assert.True(MapPathPlanner.TryFindPath(Walled, self, Nobody, origin, goal, CancellationToken.None, out var path, out _));
        Assert.Equal(5, path.Count);
        Assert.Equal(origin, path[0]);
        Assert.Equal(goal, path.Last());
        AssertWalkable(Walled, path);

        // With one gap held by someone, the route takes the other gap.
        var blockedGap = path[2];
        Assert.True(MapPathPlanner.TryFindPath(Walled, (x, y) => x == blockedGap.X && y == blockedGap.Y, Nobody,
            origin, goal, CancellationToken.None, out var detour, out _));
        Assert.DoesNotContain(blockedGap, detour);
        Assert.Equal(5, detour.Count);

        // Both gaps shut: no route, and an excluded cell shuts a gap just as an occupant does.
        Assert.False(MapPathPlanner.TryFindPath(Walled, (x, y) => x == 0 && y == 1, (x, y) => x == 4 && y == 1,
            origin, goal, CancellationToken.None, out var none, out _));
        // A failed search leaves an empty path, not null, so its count can be read without a null
        // check.
        Assert.Empty(none);
    }

    [Fact]
    public void FindPathToAny_TakesTheNearestGoal_AndTheLowestOfEqualOnes()
    {
        var open = Grid(".......", ".......", ".......");
        var origin = new Point(3, 1);

        // From (3,1) the goals (0,1) and (6,1) are both three steps away; the tie goes to the one
        // with the lower x, and the path holds four points.
        Assert.True(MapPathPlanner.TryFindPathToAny(open, Nobody, Nobody, origin, new HashSet<Point> { new(0, 1), new(6, 1) },
            CancellationToken.None, out var path, out var reached, out _));
        Assert.Equal(new Point(0, 1), reached);
        Assert.Equal(4, path.Count);

        // Moving the second goal to (5,1) makes it two steps away, so distance wins over the
        // lower-x rule.
        Assert.True(MapPathPlanner.TryFindPathToAny(open, Nobody, Nobody, origin, new HashSet<Point> { new(0, 1), new(5, 1) },
            CancellationToken.None, out _, out reached, out _));
        Assert.Equal(new Point(5, 1), reached);
    }

    [Fact]
    public void WeightedCosts_PreferStraightStepsOverAZigzagOfDiagonals()
    {
        var open = Grid("....", "....", "....");

        // Without weighting, (0,1) to (2,1) could also go up and down through (1,0) or (1,2) in
        // the same two steps; with weighted costs only the straight row comes out cheapest.
        Assert.True(MapPathPlanner.TryFindPath(open, Nobody, Nobody, new Point(0, 1), new Point(2, 1), CancellationToken.None,
            out var path, out _, useWeightedMovementCosts: true));

        Assert.Equal([new Point(0, 1), new Point(1, 1), new Point(2, 1)], path);
    }

    [Fact]
    public void ResolveDestination_KeepsAnOpenRequest_ElseTakesTheNearestOpenCell_LowestRowFirst()
    {
        // A ring of open cells around a blocked three-by-three centre.
        var boxed = Grid(
            ".....",
            ".###.",
            ".###.",
            ".###.",
            ".....");

        // An open requested cell is returned unchanged.
        Assert.True(MapPathPlanner.TryResolveDestination(boxed, Nobody, new Point(0, 0), out var destination));
        Assert.Equal(new Point(0, 0), destination);

        // (2,0), (0,2), (4,2) and (2,4) are equally near the blocked centre.
        Assert.True(MapPathPlanner.TryResolveDestination(boxed, Nobody, new Point(2, 2), out destination));
        // Among the four tied cells, (2,0) wins because its row is lowest. Nearness here cannot
        // count a diagonal as one step, since (1,0) would then tie too and win on x.
        Assert.Equal(new Point(2, 0), destination);
        // Excluding the whole top row leaves (0,2) and (4,2) tied in row 2, and the lower x wins.
        Assert.True(MapPathPlanner.TryResolveDestination(boxed, (x, y) => y == 0, new Point(2, 2), out destination));
        Assert.Equal(new Point(0, 2), destination);

        // With every cell blocked there is nothing to resolve to, so the method returns false.
        Assert.False(MapPathPlanner.TryResolveDestination(Grid("###", "###"), Nobody, new Point(1, 1), out _));
    }

    [Fact]
    public void StepDistances_CountTheDetour_AndStopAtTheLimit()
    {
        // From (2,0) the cell (2,2) sits straight below but takes four steps through a gap, and
        // the blocked (2,1) gets no entry at all.
        var distances = MapPathPlanner.FindReachableStepDistances(Walled, Nobody, new Point(2, 0));

        Assert.Equal(4, distances[new Point(2, 2)]);
        Assert.False(distances.ContainsKey(new Point(2, 1)));

        // The limit is inclusive: (0,1), two steps away, is kept, while (1,2), three steps away by
        // (1,0) and (0,1), is left out.
        var bounded = MapPathPlanner.FindReachableStepDistances(Walled, Nobody, new Point(2, 0), 2);
        Assert.Equal(2, bounded[new Point(0, 1)]);
        Assert.False(bounded.ContainsKey(new Point(1, 2)));
    }

    [Fact]
    public void PathsToTargets_ReportAnExcludedTarget_ButNeverSearchThroughIt()
    {
        var corridor = Grid(".....");
        var targets = new HashSet<Point> { new(2, 0), new(4, 0) };

        // Cells with x equal to 2 are excluded. The excluded target (2,0) still gets its path,
        // listed from the target back to the origin. (4,0) lies beyond it in a one-row corridor
        // and is never reached.
        var paths = MapPathPlanner.FindPathsToTargets(corridor, (x, y) => x == 2, new Point(0, 0), targets, CancellationToken.None, out _);

        Assert.Equal([new Point(2, 0), new Point(1, 0), new Point(0, 0)], paths[new Point(2, 0)]);
        Assert.False(paths.ContainsKey(new Point(4, 0)));
    }
}

public sealed class MapTravelPlannerTests : IDisposable
{
    /// <summary>
    /// Map ids for the three test maps. Field and Town are open five-by-five grids; Cave has a wall
    /// in column 2 over rows 0 to 3, so row 4 is its only way across.
    /// </summary>
    private const long Field = 1;
    private const long Town = 2;
    private const long Cave = 3;
    /// <summary>
    /// A unique folder for each test instance, so instances do not share map files.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "privora-travel-" + Guid.NewGuid().ToString("N"));
    private readonly MapCollisionCache _maps;
    private readonly MapTravelDiagnostics _diagnostics = new();
    private readonly AccountMapHistory[] _histories;

    public MapTravelPlannerTests()
    {
        // The map files go into the Mir2 map folder under the data root, and all three are written
        // before the collision cache is created over that root.
        Directory.CreateDirectory(Path.Combine(_data, nameof(MirProfile.Mir2), MapAssetPaths.MapDirectoryName));
        _histories = [History(Field, "field"), History(Town, "town"), History(Cave, "cave", "..#..", "..#..", "..#..", "..#..", ".....")];
        _maps = new MapCollisionCache(_data);
    }

    /// <summary>
    /// Writes the grid as a map file named after the map and returns a history entry for it; with
    /// no rows given, the map is an open five-by-five grid.
    /// </summary>
    private AccountMapHistory History(long mapId, string fileName, params string[] rows)
    {
        File.WriteAllBytes(MapAssetPaths.GetMapPath(_data, MirProfile.Mir2, fileName),
            MapFile.Write(Grid(rows.Length == 0 ? [".....", ".....", ".....", ".....", "....."] : rows)));
        return new AccountMapHistory(mapId, mapId, MirProfile.Mir2, fileName, fileName, 0, TimeSpan.Zero, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// A portal with one entry cell on its source map and one arrival cell on its destination.
    /// </summary>
    private static MovementPortal Portal(long id, long source, Point from, long destination, Point to, int requiredLevel = 0) =>
        new(new MovementPortalKey(id, MovementSide.Map1), source, destination, default, requiredLevel,
            [new MovementPoint(from.X, from.Y)], [new MovementPoint(to.X, to.Y)]);

    /// <summary>
    /// Runs one plan with a new planner over the shared cache and diagnostics, the three histories
    /// and the given portals; the goal source defaults to a manual request.
    /// </summary>
    private bool Plan(long sourceMap, Point origin, long goalMap, Point goal, int level, MovementPortal[] portals,
        out MapTravelPlan? plan, MapTravelGoalSource source = MapTravelGoalSource.Manual, bool approach = false) =>
        new MapTravelPlanner(_maps, _diagnostics).TryPlan(
            new MapTravelPlanRequest(1, sourceMap, origin, new MapTravelGoal(goalMap, goal, approach, source), level, _histories, portals, []),
            CancellationToken.None, 1, "test", out plan);

    [Fact]
    public void Plan_WalksToThePortal_AndProjectsTheLegFromItsExitToTheGoal()
    {
        var gate = Portal(1, Field, new Point(4, 2), Town, new Point(0, 2));

        // The route runs straight along row 2 from (0,2) to the portal cell (4,2), five points.
        // The Town leg is projected from the portal's exit (0,2) to the goal.
        Assert.True(Plan(Field, new Point(0, 2), Town, new Point(4, 2), 1, [gate], out var plan));

        Assert.Equal(gate.Key, plan!.CurrentPortal);
        Assert.Equal(new Point(4, 2), plan.ResolvedDestination);
        Assert.Equal(new Point(0, 2), plan.CurrentRoute[0]);
        Assert.Equal(new Point(4, 2), plan.CurrentRoute.Last());
        Assert.Equal(5, plan.CurrentRoute.Count);
        Assert.Equal([(Field, false), (Town, true)], plan.Segments.Select(segment => (segment.MapId, segment.Projected)));
        Assert.Equal(new Point(0, 2), plan.Segments[1].Points[0]);
        Assert.Equal(new Point(4, 2), plan.Segments[1].Points.Last());
    }

    [Fact]
    public void Plan_UsesALockedPortalOnlyFromItsLevel_AndOtherwiseWalksAroundItsCell()
    {
        var locked = Portal(1, Field, new Point(2, 2), Town, new Point(0, 2), requiredLevel: 20);
        var open = Portal(2, Field, new Point(4, 2), Town, new Point(0, 2));

        // With only a level-20 portal and a level-10 walker there is no way to Town, so planning
        // fails.
        Assert.False(Plan(Field, new Point(0, 2), Town, new Point(4, 2), 10, [locked], out _));

        Assert.True(Plan(Field, new Point(0, 2), Town, new Point(4, 2), 10, [locked, open], out var plan));
        Assert.Equal(open.Key, plan!.CurrentPortal);
        // The locked portal's cell (2,2) lies on the straight row, so the route bends round it,
        // for example through (2,1), and still takes four steps.
        Assert.DoesNotContain(new Point(2, 2), plan.CurrentRoute);
        Assert.Equal(5, plan.CurrentRoute.Count);

        // At level 20 the locked portal, two steps away, is taken over the open one four steps
        // away.
        Assert.True(Plan(Field, new Point(0, 2), Town, new Point(4, 2), 20, [locked, open], out plan));
        Assert.Equal(locked.Key, plan!.CurrentPortal);
    }

    [Fact]
    public void Plan_CrossesAMapBetween_ThroughTheWalkableWayFromItsArrivalToItsExitPortal()
    {
        var down = Portal(1, Field, new Point(4, 2), Cave, new Point(0, 0));
        var up = Portal(2, Cave, new Point(4, 0), Town, new Point(0, 2));
        // This third portal leaves Cave from (1,3), beside the way down to the gap.
        var back = Portal(3, Cave, new Point(1, 3), Field, new Point(0, 0));

        Assert.True(Plan(Field, new Point(0, 2), Town, new Point(4, 2), 1, [down, up, back], out var plan));

        Assert.Equal(down.Key, plan!.CurrentPortal);
        Assert.Equal([Field, Cave, Town], plan.Segments.Select(segment => segment.MapId));
        var cave = plan.Segments[1].Points;
        Assert.Equal((new Point(0, 0), new Point(4, 0)), (cave[0], cave.Last()));
        Assert.Contains(new Point(2, 4), cave);
        // The other portal's cell beside the gap is never walked through.
        Assert.DoesNotContain(new Point(1, 3), cave);
        // Cutting through (1,3) would give nine points. Stepping round that portal cell gives ten:
        // (0,0), (0,1), (0,2), (0,3), (1,4), (2,4), (3,3), (3,2), (3,1), (4,0).
        Assert.Equal(10, cave.Count);
    }

    [Fact]
    public void Plan_OnOneMap_StopsBesideAPortalCellOrAnApproachedCell_UnlessFollowingIntoThePortal()
    {
        var gate = Portal(1, Field, new Point(4, 2), Town, new Point(0, 2));

        // A goal on a portal cell of the current map is a place to stand beside, not a trip
        // through the portal. The plan has no current portal, and it ends one cell from (4,2).
        Assert.True(Plan(Field, new Point(0, 2), Field, new Point(4, 2), 1, [gate], out var plan));

        Assert.Null(plan!.CurrentPortal);
        Assert.NotEqual(new Point(4, 2), plan.ResolvedDestination);
        Assert.Equal(1, Math.Max(Math.Abs(plan.ResolvedDestination.X - 4), Math.Abs(plan.ResolvedDestination.Y - 2)));
        Assert.Equal(plan.ResolvedDestination, plan.CurrentRoute.Last());
        Assert.DoesNotContain(new Point(4, 2), plan.CurrentRoute);

        // With approach set, the route stops on a neighbour of the requested cell, here (2,1),
        // even though (2,2) itself is open.
        Assert.True(Plan(Field, new Point(0, 2), Field, new Point(2, 2), 1, [gate], out plan, approach: true));
        Assert.Equal((new Point(2, 1), new Point(2, 1)), (plan!.ResolvedDestination, plan.CurrentRoute.Last()));

        // When the goal comes from following into a portal, the route ends on the portal cell
        // itself.
        Assert.True(Plan(Field, new Point(0, 2), Field, new Point(4, 2), 1, [gate], out plan, MapTravelGoalSource.AutoFollowPortal));
        Assert.Equal(new Point(4, 2), plan!.CurrentRoute.Last());
    }

    [Fact]
    public void Plan_AutoReturnEndsOnArrival_AndRecoveryNeverCrossesAPortal()
    {
        var gate = Portal(1, Field, new Point(4, 2), Town, new Point(0, 2));

        // AutoReturn still uses the portal but yields only the Field segment, with no projected
        // Town leg.
        Assert.True(Plan(Field, new Point(0, 2), Town, new Point(3, 3), 1, [gate], out var plan, MapTravelGoalSource.AutoReturn));
        Assert.Equal(gate.Key, plan!.CurrentPortal);
        Assert.Single(plan.Segments);

        // A Recovery goal on another map fails, because recovery may not use the portal to reach
        // it.
        Assert.False(Plan(Field, new Point(0, 2), Town, new Point(3, 3), 1, [gate], out _, MapTravelGoalSource.Recovery));
    }

    public void Dispose()
    {
        // The cache and diagnostics are disposed before their file and folder are deleted. The
        // diagnostics file is deleted only when a path was reported for it.
        _maps.Dispose();
        _diagnostics.Dispose();
        if (_diagnostics.FilePath.Length != 0)
            File.Delete(_diagnostics.FilePath);
        Directory.Delete(_data, true);
    }
}
