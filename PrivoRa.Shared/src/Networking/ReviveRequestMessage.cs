namespace PrivoRa.Shared.Networking;

/// <summary>
/// Empty command requesting revival.
/// </summary>
public readonly record struct ReviveRequestMessage
{
    /// <summary>
    /// Writes this empty command into a payload.
    /// </summary>
    public void Write(PacketWriter writer)
    {
    }

    /// <summary>
    /// Reads and validates one empty revival request.
    /// </summary>
    public static ReviveRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // Any byte in the payload makes this request invalid, because nothing is read before
        // Complete.
        reader.Complete();
        return default;
    }
}
