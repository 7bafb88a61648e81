/*
 * Holds one map cell's light byte and optional floor, middle and front layers.
 */
namespace PrivoRa.Client.World;

internal readonly record struct MapRenderCell(byte Light, MapRenderLayer? Floor, MapRenderLayer? Middle, MapRenderLayer? Front);
