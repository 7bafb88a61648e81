/*
 * Helps something that follows a list of route points judge its progress along that route.
 * FindClosestForwardIndex picks the upcoming point nearest the current position. IsAheadOnRoute
 * checks whether a target lies near a later route point that is closer to the target than the
 * origin is. Both methods look at most eight points past the given index and compare squared
 * straight-line distances. The nearness check uses the larger of the two axis gaps.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal static class HuntingTravelPolicy
{
    private const int LookAheadSteps = 8;
    private const int RouteRadius = 2;

    public static int FindClosestForwardIndex(Point origin, IReadOnlyList<Point> route, int start)
    {
        var best = start;
        // The window stops at start + 8 or at the last point, whichever comes first; for example,
        // start 5 on a 10-point route gives end 9. With an empty route, or with start already at
        // the end, the loop does not run and start is returned unchanged.
        var end = Math.Min(route.Count - 1, start + LookAheadSteps);
        for (var index = start + 1; index <= end; index++)
        {
            // The comparison is strict, so on a tie the earlier index wins.
            if (SquaredDistance(origin, route[index]) < SquaredDistance(origin, route[best]))
            {
                best = index;
            }
        }

        return best;
    }

    public static bool IsAheadOnRoute(Point origin, Point target, IReadOnlyList<Point> route, int routeIndex)
    {
        var selectedDistance = SquaredDistance(origin, target);
        var end = Math.Min(route.Count - 1, routeIndex + LookAheadSteps);
        for (var index = routeIndex + 1; index <= end; index++)
        {
            // A route point qualifies if it is within two tiles of the target on both axes and
            // closer to the target than the origin is. For example, with the target at (10,10),
            // the point (12,11) passes the first test.
            if (Distance(route[index], target) <= RouteRadius &&
                SquaredDistance(route[index], target) < selectedDistance)
            {
                return true;
            }
        }

        return false;
    }

    private static int Distance(Point first, Point second)
        => Math.Max(Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y));

    /// <summary>
    /// The differences are widened to long so that squaring large coordinate gaps cannot overflow
    /// int.
    /// </summary>
    private static long SquaredDistance(Point first, Point second)
    {
        long dx = first.X - second.X;
        long dy = first.Y - second.Y;
        return dx * dx + dy * dy;
    }
}
