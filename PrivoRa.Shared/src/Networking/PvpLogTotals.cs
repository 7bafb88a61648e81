namespace PrivoRa.Shared.Networking;

/// <summary>Contains four independent unsigned PVP counters.</summary>
/// <param name="DamageDealt">Damage the observed character dealt as a PVP attacker.</param>
/// <param name="DamageTaken">Damage the observed character received as a PVP defender.</param>
/// <param name="Kills">PVP kills recorded by the observed character.</param>
/// <param name="Deaths">PVP deaths recorded against the observed character.</param>
public readonly record struct PvpLogTotals(
    long DamageDealt,
    long DamageTaken,
    long Kills,
    long Deaths)
{
    /// <summary>Writes the structure after the enclosed message writes PacketWriter.BeginPacket.</summary>
    internal void Write(PacketWriter writer)
    {
        // Four Int64 counters in fixed order, 32 bytes; Read must consume them in the same order.
        writer.WriteInt64(DamageDealt);
        writer.WriteInt64(DamageTaken);
        writer.WriteInt64(Kills);
        writer.WriteInt64(Deaths);
    }

    /// <summary>Reads the structure before the enclosed message reads PacketReader.Complete.</summary>
    internal static PvpLogTotals Read(ref PacketReader reader)
    {
        PvpLogTotals totals = new(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64());
        // Each counter is stored signed on the wire, so a negative value means it is out of the
        // unsigned range these totals use, and the structure is rejected rather than showing
        // negative damage or counts.
        return totals.DamageDealt < 0 ||
            totals.DamageTaken < 0 ||
            totals.Kills < 0 ||
            totals.Deaths < 0
            ? throw new InvalidDataException("Invalid PvP totals.")
            : totals;
    }
}
