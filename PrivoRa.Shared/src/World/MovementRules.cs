/*
 * Decides where a unit ends up when it moves one to three cells in one of eight directions on a
 * map. TryResolveDirection checks the first cell and then extends the jump along the same line
 * until it reaches the requested length, the cap of 3 or the first closed cell. TryResolveCore
 * tries that for the preferred direction, and otherwise falls back to a single step in nearby
 * directions in the order of a search table. A cell is open only when it lies inside the map, is
 * not blocked and is not reported occupied by the caller's callback.
 */
using System;
using System.Drawing;

namespace PrivoRa.Shared.World;

public static class MovementRules
{
    /// <summary>Turn-only action distance.</summary>
    public const byte TurnDistance = 0;
    public const byte WalkDistance = 1;
    /// <summary>Converted Mir 2 single-call jump distance.</summary>
    public const byte RunDistance = 2;
    /// <summary>Converted Mir 3 jump distance.</summary>
    public const byte SprintDistance = 3;
    /// <summary>Server-only phase-out/phase-in replacement for a surrounded state change.</summary>
    public const byte RelocationDistance = 255;
    public const int TurnMilliseconds = 300; // 0.3 s
    public const int MoveMilliseconds = 600; // 0.6 s
    public const int DashCellMilliseconds = TurnMilliseconds;
    public const int PushedMoveMilliseconds = 300;
    public const int RunChainMilliseconds = 800; // 0.8 s
    /// <summary>
    /// Unit steps indexed by MapDirection's numeric value, clockwise from (0, -1). Y grows
    /// downward, so Up is negative y, and opposite directions sit four entries apart.
    /// </summary>
    private static readonly Point[] Offsets =
    {
        new(0, -1), new(1, -1), new(1, 0), new(1, 1),
        new(0, 1), new(-1, 1), new(-1, 0), new(-1, -1)
    };
    /// <summary>
    /// Turns in 45-degree steps, tried after the preferred direction. Nearer turns come first,
    /// alternating between the two sides, and 4, straight back, comes last. Entry 0 stands for the
    /// preferred direction itself.
    /// </summary>
    private static readonly int[] DirectionSearch = { 0, -1, 1, -2, 2, -3, 3, 4 };
    /// <summary>
    /// Player input never turns more than one 45-degree step from the requested direction.
    /// </summary>
    private static readonly int[] PlayerInputDirectionSearch = { 0, -1, 1 };

    public static readonly MapDirection[] CardinalDirections =
        { MapDirection.Up, MapDirection.Right, MapDirection.Down, MapDirection.Left };

    public static Point GetOffset(MapDirection direction) => Offsets[(int)direction];
    /// <summary>
    /// Adds half the table length, so Right at index 2 maps to index 6, the step (-1, 0).
    /// </summary>
    public static MapDirection GetOppositeDirection(MapDirection direction) =>
        (MapDirection)((((int)direction) + Offsets.Length / 2) % Offsets.Length);

    /// <summary>Converts legacy 8-way screen vectors to Ametrine's rendered map axes.</summary>
    public static MapDirection GetDirection(float x, float y) =>
        x > 0 ? y > 0 ? MapDirection.DownRight :
                y < 0 ? MapDirection.UpRight : MapDirection.Right :
        x < 0 ? y > 0 ? MapDirection.DownLeft :
                y < 0 ? MapDirection.UpLeft : MapDirection.Left :
        y < 0 ? MapDirection.Up : MapDirection.Down;

    /// <summary>Identical 45-degree server-authoritative movement resolution routine.</summary>
    public static bool TryResolve(
        IMapCellSource map, Func<int, int, bool> isOccupied,
        int x, int y, MapDirection preferredDirection, byte requestedDistance,
        out MapDirection direction, out byte distance, out Point destination) =>
        TryResolveCore(map, isOccupied, x, y, preferredDirection, requestedDistance,
            DirectionSearch, out direction, out distance, out destination);

    /// <summary>Player-command variant of the authoritative routine.</summary>
    public static bool TryResolvePlayerInput(
        IMapCellSource map, Func<int, int, bool> isOccupied,
        int x, int y, MapDirection preferredDirection, byte requestedDistance,
        out MapDirection direction, out byte distance, out Point destination) =>
        TryResolveCore(map, isOccupied, x, y, preferredDirection, requestedDistance,
            PlayerInputDirectionSearch, out direction, out distance, out destination);

    private static bool TryResolveCore(
        IMapCellSource map, Func<int, int, bool> isOccupied,
        int x, int y, MapDirection preferredDirection, byte requestedDistance,
        int[] directionSearch, out MapDirection direction, out byte distance, out Point destination)
    {
        // The preferred direction keeps its full jump length; the fallbacks below only ever walk
        // one cell.
        if (TryResolveDirection(map, isOccupied, x, y, preferredDirection,
                requestedDistance, out distance, out destination))
        {
            direction = preferredDirection;
            return true;
        }

        // Skips entry 0, which the preferred attempt already covered.
        Span<int> adjacentAngles = directionSearch.AsSpan(1);
        for (int i = 0; i < adjacentAngles.Length; i++)
        {
            int angle = adjacentAngles[i];
            // The double modulo keeps negative sums in range: direction 0 turned by -1 gives (-1 %
            // 8 + 8) % 8 = 7.
            MapDirection candidate = (MapDirection)
                ((((int)preferredDirection + angle) % Offsets.Length + Offsets.Length) % Offsets.Length);
            Point offset = GetOffset(candidate);
            int nextX = x + offset.X, nextY = y + offset.Y;
            if (IsOpen(map, isOccupied, nextX, nextY))
            {
                direction = candidate; distance = WalkDistance;
                destination = new Point(nextX, nextY); return true;
            }
        }
        // On failure the unit stays in place, with distance 0 and the preferred direction.
        direction = preferredDirection; distance = 0; destination = new Point(x, y); return false;
    }

    /// <summary>Identical jump-distance validation applied directly to an authored direction.</summary>
    public static bool TryResolveDirection(
        IMapCellSource map, Func<int, int, bool> isOccupied,
        int x, int y, MapDirection direction, byte requestedDistance,
        out byte distance, out Point destination)
    {
        Point offset = GetOffset(direction);
        int nextX = x + offset.X, nextY = y + offset.Y;
        // A closed first cell fails the whole move, with no partial shift.
        if (!IsOpen(map, isOccupied, nextX, nextY))
        {
            distance = 0; destination = new Point(x, y); return false;
        }
        distance = WalkDistance;
        // Requests above 3, including RelocationDistance 255, are clamped to SprintDistance, and
        // requests of 0 or 1 still move one cell when that cell is open.
        int maximum = Math.Min(requestedDistance, SprintDistance);
        // Stops at the first closed cell along the line: a request of 3 with the third cell
        // blocked ends at distance 2.
        for (byte step = 2; step <= maximum; step++)
        {
            int cellX = x + offset.X * step, cellY = y + offset.Y * step;
            if (!IsOpen(map, isOccupied, cellX, cellY)) break;
            distance = step;
        }
        destination = new Point(
            x + offset.X * distance, y + offset.Y * distance);
        return true;
    }

    /// <summary>
    /// Short-circuit order means isOccupied is only called for cells that are inside the map and
    /// not blocked.
    /// </summary>
    private static bool IsOpen(IMapCellSource map, Func<int, int, bool> isOccupied, int x, int y) =>
        x >= 0 && y >= 0 && x < map.Width && y < map.Height &&
        !map.IsBlocked(x, y) && !isOccupied(x, y);
}
