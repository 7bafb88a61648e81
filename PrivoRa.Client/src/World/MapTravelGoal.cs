/*
 * Identifies a travel target cell on a map and its origin.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal readonly record struct MapTravelGoal(
    long MapId,
    Point RequestedLocation,
    bool UseApproach,
    MapTravelGoalSource Source);
