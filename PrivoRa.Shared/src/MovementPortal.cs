/*
 * Value records for one side of a movement link, keyed by movement id plus side, with source and
 * exit points.
 */
namespace PrivoRa.Shared
{
    public readonly record struct MovementPortalKey(
        long MovementId,
        MovementSide Side);

    public readonly record struct MovementPortal(
        MovementPortalKey Key,
        long SourceMapId,
        long DestinationMapId,
        MapIcon Icon,
        int RequiredLevel,
        MovementPoint[] SourcePoints,
        MovementPoint[] ExitPoints);
}
