namespace PrivoRa.Client.World;

/// <summary>
/// Summarises bounded frontier work without retaining a movement attempt or map callback graph.
/// </summary>
internal readonly record struct MapPathSearchMetrics(int ExpandedNodes, int EnqueuedNodes);
