/*
 * Picks a cell near the group leader for a follower to walk to. Each online non-leader gets a slot
 * from its position in the character-id order, which maps to a preferred direction on the ring 3
 * tiles from the leader. Candidates are the cells 2 to 4 tiles out that no other member on the
 * leader's map occupies and that isAvailable accepts. The candidate nearest the follower wins,
 * with closeness to the preferred cell breaking ties.
 */
using System.Drawing;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal static class GroupFollowPositionPolicy
{
    public const int PreferredDistance = 3;
    public const int MinimumFormationDistance = 2;
    public const int MaximumFormationDistance = 4;
    public const int CatchUpDistance = 6;
    public const int HardLeashDistance = 10;
    public const int CombatLeaderDistance = 8;
    public const int HarvestLeaderDistance = 6;

    /// <summary>
    /// The radius-3 ring has 24 cells, sorted by angle so consecutive indexes go around the leader.
    /// </summary>
    private static readonly Point[] PreferredOffsets = GetOffsets(PreferredDistance)
        .OrderBy(offset => Math.Atan2(offset.Y, offset.X))
        .ToArray();

    /// <summary>
    /// Rings 2, 3 and 4 give 16 + 24 + 32 = 72 offsets.
    /// </summary>
    private static readonly Point[] FormationOffsets = Enumerable
        .Range(MinimumFormationDistance, MaximumFormationDistance - MinimumFormationDistance + 1)
        .SelectMany(GetOffsets)
        .ToArray();

    public static bool TrySelectDestination(
        Point current,
        Point leader,
        long selfCharacterId,
        IReadOnlyList<GroupMemberRow> members,
        Func<Point, bool> isAvailable,
        out Point destination)
    {
        var online = members
            .Where(member => member.IsOnline && !member.IsLeader)
            .Select(member => member.CharacterId)
            .Order()
            .ToArray();
        // The follower must itself be an online non-leader in members, or this throws.
        var slot = Array.IndexOf(online, selfCharacterId);
        if (slot < 0)
            throw new InvalidOperationException("The group follower is absent from its own roster.");

        // Spreads slots evenly around the ring: with 3 followers, slots 0, 1 and 2 map to indexes
        // 0, 8 and 16.
        var preferred = PreferredOffsets[slot * PreferredOffsets.Length / online.Length];
        // Single throws unless exactly one member is marked leader.
        var leaderMapId = members.Single(member => member.IsLeader).MapId;
        // Counts every other member on the leader's map, online or not, as occupying its cell.
        var reserved = members
            .Where(member => member.CharacterId != selfCharacterId && member.MapId == leaderMapId)
            .Select(member => new Point(member.X, member.Y))
            .ToHashSet();
        var available = FormationOffsets
            .Select(offset => new Point(leader.X + offset.X, leader.Y + offset.Y))
            .Where(cell => !reserved.Contains(cell) && isAvailable(cell))
            .ToArray();
        // Ties are broken in order by squared distance to the preferred cell, then by X, then by
        // Y, so the result is deterministic.
        var selected = available
            .OrderBy(cell => GetDistance(current, cell))
            .ThenBy(cell => DistanceSquared(cell, new Point(leader.X + preferred.X, leader.Y + preferred.Y)))
            .ThenBy(cell => cell.X)
            .ThenBy(cell => cell.Y)
            .Cast<Point?>()
            .FirstOrDefault();
        destination = selected.GetValueOrDefault();
        return selected is not null;
    }

    /// <summary>
    /// Chebyshev distance, where a diagonal step counts as one; (0,0) to (3,1) is 3.
    /// </summary>
    public static int GetDistance(Point left, Point right)
        => Math.Max(Math.Abs(left.X - right.X), Math.Abs(left.Y - right.Y));

    private static IEnumerable<Point> GetOffsets(int radius)
    {
        // Yields, row by row, the cells of the square ring where max(|x|,|y|) equals radius.
        for (var y = -radius; y <= radius; y++)
            for (var x = -radius; x <= radius; x++)
                if (Math.Max(Math.Abs(x), Math.Abs(y)) == radius)
                    yield return new Point(x, y);
    }

    private static long DistanceSquared(Point left, Point right)
    {
        // Widening to long keeps the squares from overflowing int for large coordinate
        // differences.
        var dx = (long)left.X - right.X;
        var dy = (long)left.Y - right.Y;
        return dx * dx + dy * dy;
    }
}
