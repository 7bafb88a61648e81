/*
 * Describes a companion appearing on the map: its ids, owner, names, profile, image offset,
 * position and facing. Write emits the ten fields in a fixed order, and Read must consume them in
 * that same order because fields are read by position alone.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionSpawnMessage(long ObjectId, long OwnerCharacterId, string OwnerName,
    long CompanionDefinitionId, string Name, MirProfile Profile, int ImageOffset, int X, int Y,
    MapDirection Direction)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(OwnerCharacterId);
        writer.WriteString(OwnerName);
        writer.WriteInt64(CompanionDefinitionId);
        writer.WriteString(Name);
        writer.WriteByte((byte)Profile);
        writer.WriteInt32(ImageOffset);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
    }

    public static CompanionSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Arguments evaluate left to right, so each read lines up with the matching Write call;
        // the two names use different ReadString arguments, 20 and 100.
        var message = new CompanionSpawnMessage(reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(20),
            reader.ReadInt64(), reader.ReadString(100), (MirProfile)reader.ReadByte(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), (MapDirection)reader.ReadByte());
        // Ids must be positive, names non-blank, both enums defined, and the offset and
        // coordinates non-negative, so X = 0 passes while X = -1 throws.
        if (message.ObjectId <= 0L || message.OwnerCharacterId <= 0L ||
            string.IsNullOrWhiteSpace(message.OwnerName) || message.CompanionDefinitionId <= 0L ||
            string.IsNullOrWhiteSpace(message.Name) || !Enum.IsDefined(message.Profile) ||
            message.ImageOffset < 0 || message.X < 0 || message.Y < 0 ||
            !Enum.IsDefined(message.Direction))
            throw new InvalidDataException("The companion spawn is invalid.");

        reader.Complete();
        return message;
    }
}
