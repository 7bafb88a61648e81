namespace PrivoRa.Shared.Networking;

/// <summary>
/// One registry row: the direction a message travels in and the connection stages that accept it.
/// </summary>
public readonly record struct MessageDescriptor(
    NetworkMessageId MessageId,
    MessageDirection Direction,
    ConnectionStages Stages)
{
    /// <summary>
    /// Each stage owns the bit at its own number, so Game is accepted when bit 4 of Stages is set.
    /// </summary>
    public bool Allows(ConnectionStage stage) =>
        (Stages & (ConnectionStages)(1 << (int)stage)) != 0;
}
