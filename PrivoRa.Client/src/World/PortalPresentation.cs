using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>Calculates deterministic portal activation geometry.</summary>
internal static class PortalPresentation
{
    /// <summary>Gets the arithmetic centre of the portal's source trigger points.</summary>
    public static PointF GetCentre(MovementPortal portal)
    {
        // The sums are long, so adding many int coordinates cannot overflow before the division.
        long sumX = 0, sumY = 0;
        foreach (MovementPoint point in portal.SourcePoints)
        {
            sumX += point.X;
            sumY += point.Y;
        }
        // With no source points, both divisions are 0 / 0 in float, which gives NaN rather than
        // throwing.
        return new((float)sumX / portal.SourcePoints.Length, (float)sumY / portal.SourcePoints.Length);
    }
}
