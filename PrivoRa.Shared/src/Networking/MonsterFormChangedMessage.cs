/*
 * Writes and reads an object id plus a monster form sent as a single byte.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>Changes a visible monster's authoritative base body without replacing it.</summary>
public readonly record struct MonsterFormChangedMessage(long ObjectId, MonsterForm Form)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteByte((byte)Form);
    }

    public static MonsterFormChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MonsterFormChangedMessage message = new(reader.ReadInt64(), (MonsterForm)reader.ReadByte());
        reader.Complete();
        // Validation runs after Complete. A cast byte that matches no MonsterForm member is
        // rejected here, as is an id of zero or less.
        if (message.ObjectId <= 0 || !Enum.IsDefined(message.Form))
            throw new InvalidDataException("The monster form change is invalid.");
        return message;
    }
}
