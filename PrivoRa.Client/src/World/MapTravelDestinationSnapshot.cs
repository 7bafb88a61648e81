/*
 * Travel destination whose location serves as a marker only while its own map is displayed.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal readonly record struct MapTravelDestinationSnapshot(long MapId, Point? Location, string? Label)
{
    public Point? GetMarker(long displayedMapId)
    {
        return MapId == displayedMapId ? Location : null;
    }
}
