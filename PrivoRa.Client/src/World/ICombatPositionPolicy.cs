using System.Drawing;

namespace PrivoRa.Client.World;

/// <summary>
/// Chooses the cell an actor should stand on to fight a target.
/// </summary>
internal interface ICombatPositionPolicy
{
    /// <summary>
    /// Returns false when no available cell suits the target.
    /// </summary>
    bool TrySelectDesiredCell(
        Point actor,
        Point target,
        Func<Point, bool> isAvailable,
        out Point desired);
}
