namespace PrivoRa.Client.Networking;

using PrivoRa.Shared.Networking;

// These types form the contract between transport/codec and the game session
// worker.
internal sealed record ServerFrameReceived(
    int Generation,
    long PacketNumber,
    InboundFrame Frame,
    long ReceivedAt) : ClientNetworkEvent(Generation);

/// <summary>
/// Reports a dropped connection; Generation ties it to one connection so a stale drop can be told
/// apart.
/// </summary>
internal sealed record TransportDisconnected(int Generation, string Error)
    : ClientNetworkEvent(Generation);
