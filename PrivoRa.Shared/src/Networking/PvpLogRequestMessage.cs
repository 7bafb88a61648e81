namespace PrivoRa.Shared.Networking;

/// <summary>Requests one page from the current player's private per-opponent PVP ledger.</summary>
/// <param name="OpponentId">
/// The ordinary online opponent identifier, or zero for the totals-only monster bucket.
/// </param>
/// <param name="Page">The newest-first page index; zero when <paramref name="Clear"/> is true.</param>
/// <param name="Clear">
/// Whether to erase the current player's entire visible ledger.
/// </param>
public readonly record struct PvpLogRequestMessage(long OpponentId, int Page, bool Clear)
{
    /// <summary>Gets the fixed number of rows in each server-owned page.</summary>
    public const int PageSize = 16;

    /// <summary>Gets the ordinary online opponent identifier, or zero for monster totals.</summary>
    public long OpponentId { get; init; } = OpponentId;

    /// <summary>Gets the newest-first page index; zero for a clear request.</summary>
    public int Page { get; init; } = Page;

    /// <summary>Gets whether to erase the current player's entire visible ledger.</summary>
    public bool Clear { get; init; } = Clear;

    /// <summary>Writes the payload after PacketWriter.BeginPacket.</summary>
    public void Write(PacketWriter writer)
    {
        // Layout is Int64 opponent, Int32 page, one clear byte, 13 bytes in all.
        writer.WriteInt64(OpponentId);
        writer.WriteInt32(Page);
        writer.WriteByte(Clear ? (byte)1 : (byte)0);
    }

    /// <summary>Reads a payload received after PacketReader.ReadNext.</summary>
    public static PvpLogRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        long opponentId = reader.ReadInt64();
        int page = reader.ReadInt32();
        byte clear = reader.ReadByte();
        reader.Complete();
        // Page is capped at int.MaxValue / 16 so page times PageSize cannot overflow an Int32
        // offset; 134217727 times 16 is 2147483632.
        if (opponentId < 0 || page < 0 ||
            page > int.MaxValue / PageSize ||
            clear > 1 ||
            (clear == 1 && (opponentId != 0 || page != 0)))
        {
            throw new InvalidDataException("Invalid PvP log request.");
        }

        // The clear byte has already been limited to 0 or 1, so equality with 1 gives the exact
        // flag.
        return new PvpLogRequestMessage(opponentId, page, clear == 1);
    }
}
