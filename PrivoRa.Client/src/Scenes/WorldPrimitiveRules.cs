using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// Cell arithmetic on the map grid, using the movement offsets that the server resolves moves
/// with.
/// </summary>
internal static class WorldPrimitiveRules
{
    /// <summary>
    /// The neighbouring cell one step away in the given direction, e.g. (10,10) Up gives (10,9).
    /// </summary>
    public static Point AddStep(Point cell, MapDirection direction)
    {
        var offset = MovementRules.GetOffset(direction);
        return new Point(cell.X + offset.X, cell.Y + offset.Y);
    }
}
