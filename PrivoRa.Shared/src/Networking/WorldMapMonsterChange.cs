namespace PrivoRa.Shared.Networking;

/// <summary>One map-monster object's identity and visibility on a map.</summary>
/// <param name="Removed">Whether the monster left the map.</param>
/// <param name="Monster">The compound monster identity on the map.</param>
public readonly record struct WorldMapMonsterChange(bool Removed, KnownMapMonster Monster)
{
    /// <summary>Gets whether the monster left the map.</summary>
    public bool Removed { get; init; } = Removed;

    /// <summary>Gets the compound monster identity on the map.</summary>
    public KnownMapMonster Monster { get; init; } = Monster;

    /// <summary>
    /// Layout is one flag byte then two Int64 identifiers, 17 bytes per change; Read must consume
    /// the fields in this same order.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte(Removed ? (byte)1 : (byte)0);
        writer.WriteInt64(Monster.MapId);
        writer.WriteInt64(Monster.MonsterId);
    }

    internal static WorldMapMonsterChange Read(ref PacketReader reader)
    {
        byte removed = reader.ReadByte();
        var monster = new KnownMapMonster(reader.ReadInt64(), reader.ReadInt64());
        // Only 0 or 1 is accepted for the flag, and both identifiers must be positive, so zero
        // never names a real map or monster.
        return removed > 1 || monster.MapId <= 0 || monster.MonsterId <= 0
            ? throw new InvalidDataException("The map-monster change is invalid.")
            : new WorldMapMonsterChange(removed != 0, monster);
    }
}
