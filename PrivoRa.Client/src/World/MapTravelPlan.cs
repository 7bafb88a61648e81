/*
 * Records that hold a planned trip across maps: point segments per map, plus the current route and
 * an optional portal.
 */
using System.Collections.Generic;
using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct MapTravelSegment(long MapId, IReadOnlyList<Point> Points, bool Projected);

/// <summary>
/// Record equality compares the CurrentRoute list by reference, and its contents can still change
/// after construction.
/// </summary>
internal sealed record MapTravelPlan(
    Point ResolvedDestination,
    List<Point> CurrentRoute,
    MovementPortalKey? CurrentPortal,
    IReadOnlyList<MapTravelSegment> Segments);
