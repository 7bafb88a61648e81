/*
 * Network event records, each tagged with the generation it belongs to.
 */
namespace PrivoRa.Client.Networking;

internal abstract record ClientNetworkEvent(int Generation);

internal sealed record TransportConnected(int Generation) : ClientNetworkEvent(Generation);
