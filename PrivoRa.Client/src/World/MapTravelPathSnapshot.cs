/*
 * Captures a travel route on one map, the current point index and an optional final destination.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal readonly record struct MapTravelPathSnapshot(
    long MapId,
    IReadOnlyList<Point> Points,
    int CurrentIndex,
    MapTravelDestinationSnapshot? FinalDestination);
