/*
 * Bundles a travel-planning input: origin, goal, player level, map histories, portals and occupied
 * cells.
 */
using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct MapTravelPlanRequest(
    long WorldRevision,
    long SourceMapId,
    Point Origin,
    MapTravelGoal Goal,
    int PlayerLevel,
    AccountMapHistory[] Histories,
    MovementPortal[] Portals,
    HashSet<Point> OccupiedCells);
