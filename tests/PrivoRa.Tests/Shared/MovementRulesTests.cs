/*
 * Pins down movement on small text maps: how far a move goes, which single step it falls back to,
 * and how directions map to screen offsets. TryResolve and TryResolvePlayerInput take a map, an
 * occupancy predicate, a start cell, a direction and a distance, and report the outcome through
 * out parameters.
 */
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class MovementRulesTests
{
    /// <summary>'#' is a blocked cell, anything else open.</summary>
    private static MapData Map(params string[] rows) =>
        new(rows[0].Length, rows.Length, rows.SelectMany(row => row.Select(cell => new MapCell(cell == '#', 0, null, null, null))).ToArray());

    /// <summary>
    /// Occupancy predicate that reports every cell as free.
    /// </summary>
    private static readonly Func<int, int, bool> Nobody = (_, _) => false;

    [Fact]
    public void Resolve_KeepsTheRequestedRunUntilTheFirstClosedCell()
    {
        var map = Map(".....", "...#.", ".....");

        // From (0,1) the sprint covers (1,1) and (2,1) and stops before the wall at (3,1), giving
        // distance 2.
        Assert.True(MovementRules.TryResolve(map, Nobody, 0, 1, MapDirection.Right, MovementRules.SprintDistance,
            out var direction, out var distance, out var destination));
        Assert.Equal((MapDirection.Right, (byte)2, new Point(2, 1)), (direction, distance, destination));

        // A teleport distance is never travelled on foot: it is capped at a sprint.
        Assert.True(MovementRules.TryResolveDirection(map, Nobody, 0, 0, MapDirection.Right, MovementRules.RelocationDistance,
            out distance, out destination));
        // Row 0 is open, so the cap, not a wall, ends the move at x 3, which makes SprintDistance
        // 3 here.
        Assert.Equal((MovementRules.SprintDistance, new Point(3, 0)), (distance, destination));
    }

    [Fact]
    public void Resolve_FallsBackToASingleStepAtTheNearestAngle_LeftFirst_SkippingOccupiedCells()
    {
        var map = Map(".....", "...#.", ".....");

        // From (2,1) the first cell to the right is the wall, so one walk step is taken 45 degrees
        // left of Right, to (3,0).
        Assert.True(MovementRules.TryResolve(map, Nobody, 2, 1, MapDirection.Right, MovementRules.RunDistance,
            out var direction, out var distance, out var destination));
        Assert.Equal((MapDirection.UpRight, MovementRules.WalkDistance, new Point(3, 0)), (direction, distance, destination));

        // With (3,0) occupied, the search tries the other side and steps to (3,2).
        Assert.True(MovementRules.TryResolve(map, (x, y) => x == 3 && y == 0, 2, 1, MapDirection.Right, 1,
            out direction, out _, out destination));
        Assert.Equal((MapDirection.DownRight, new Point(3, 2)), (direction, destination));
    }

    [Fact]
    public void PlayerInput_TurnsAtMostFortyFiveDegrees_WhileTheServerSearchGoesFurther()
    {
        var map = Map(".#.", ".#.", "...");

        // Right, UpRight and DownRight are all blocked or off the map; on failure the outs hold
        // the requested direction, zero distance and the start cell.
        Assert.False(MovementRules.TryResolvePlayerInput(map, Nobody, 0, 0, MapDirection.Right, 1,
            out var direction, out var distance, out var destination));
        Assert.Equal((MapDirection.Right, (byte)0, new Point(0, 0)), (direction, distance, destination));

        // The server search turns further: Up leaves the map, so it takes Down.
        Assert.True(MovementRules.TryResolve(map, Nobody, 0, 0, MapDirection.Right, 1, out direction, out _, out destination));
        Assert.Equal((MapDirection.Down, new Point(0, 1)), (direction, destination));
    }

    [Fact]
    public void Directions_ReverseAndFollowScreenVectors()
    {
        Assert.Equal(MapDirection.Down, MovementRules.GetOppositeDirection(MapDirection.Up));
        Assert.Equal(MapDirection.Right, MovementRules.GetOppositeDirection(MapDirection.Left));
        // Negative y is up, as on screen.
        Assert.Equal(MapDirection.UpRight, MovementRules.GetDirection(1, -1));
        Assert.Equal(new Point(-1, 1), MovementRules.GetOffset(MapDirection.DownLeft));
    }

    [Fact]
    public void ObjectMovement_AcceptsStepsAndTeleports_AndRejectsOtherDistances()
    {
        static byte[] Payload(byte distance) => Wire.Bytes(new ObjectMovementMessage(3, 4, 5, MapDirection.Left, distance, true).Write);

        Assert.Equal(MovementRules.RelocationDistance, ObjectMovementMessage.Read(Payload(MovementRules.RelocationDistance)).Distance);
        Assert.True(ObjectMovementMessage.Read(Payload(MovementRules.SprintDistance)).Pushed);
        // Distance 4 lies between the accepted distances and is rejected by the round trip.
        Assert.Throws<InvalidDataException>(() => ObjectMovementMessage.Read(Payload(4)));
        Assert.Throws<InvalidDataException>(() => ObjectMovementMessage.Read(Wire.Bytes(new ObjectMovementMessage(3, 4, 5, (MapDirection)8, 1, false).Write)));
    }
}
