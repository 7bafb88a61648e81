/*
 * Remembers a travel attempt that could not be completed, and optionally the occupied points that
 * blocked it, so the follower hunts locally instead of retrying. MarkUnavailable stores the
 * attempt. ShouldHuntLocally answers yes only while it is asked about that same attempt and the
 * occupancy still matches; otherwise it forgets both. RequiresOccupancySnapshot tells callers when
 * a current occupancy set must be passed.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal sealed class AutoFollowTravelFallbackPolicy
{
    private AutoFollowTravelAttempt? _unavailableAttempt;
    private HashSet<Point>? _blockingOccupancy;

    public bool RequiresOccupancySnapshot => _blockingOccupancy is not null;

    /// <summary>True while a failed travel attempt is remembered, so the follower hunts where it is.</summary>
    public bool IsHuntingLocally => _unavailableAttempt is not null;

    public bool ShouldHuntLocally(
        AutoFollowTravelAttempt attempt,
        IReadOnlySet<Point>? currentOccupancy)
    {
        // A different leader, map, destination or navigation revision ends the fallback.
        if (_unavailableAttempt != attempt)
        {
            Clear();
            return false;
        }

        // A stored block with a missing or changed occupancy set means the path may be free, so
        // travel is retried.
        if (_blockingOccupancy is not null
            && (currentOccupancy is null
                || !_blockingOccupancy.SetEquals(currentOccupancy)))
        {
            Clear();
            return false;
        }

        return true;
    }

    public bool MarkUnavailable(
        AutoFollowTravelAttempt attempt,
        IReadOnlySet<Point>? blockingOccupancy)
    {
        // True for a new attempt, when exactly one of the two sets is null, or when both exist
        // with different contents.
        var changed = _unavailableAttempt != attempt
            || _blockingOccupancy is null != (blockingOccupancy is null)
            || _blockingOccupancy is not null
                && blockingOccupancy is not null
                && !_blockingOccupancy.SetEquals(blockingOccupancy);
        _unavailableAttempt = attempt;
        // Copies into a new set, so later changes to the caller's set do not alter the comparison.
        _blockingOccupancy = blockingOccupancy is null
            ? null
            : [.. blockingOccupancy];
        return changed;
    }

    public void Clear()
    {
        _unavailableAttempt = null;
        _blockingOccupancy = null;
    }
}
