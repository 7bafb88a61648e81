/*
 * Holds a request naming a companion, a revision, an action, a milestone level, a target stat and
 * a minimum, serialized in that fixed order. Read must consume fields in the same order Write
 * emits them, and it throws InvalidDataException unless every field falls in its allowed range and
 * no bytes are left over.
 */
using System.Buffers;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionRerollRequestMessage(
    long CompanionId,
    long Revision,
    CompanionRerollAction Action,
    int Level,
    StatType Target,
    int Minimum)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CompanionId);
        writer.WriteInt64(Revision);
        writer.WriteByte((byte)Action);
        writer.WriteInt32(Level);
        writer.WriteByte((byte)Target);
        writer.WriteInt32(Minimum);
    }

    public static CompanionRerollRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        CompanionRerollRequestMessage message = new(
            reader.ReadInt64(),
            reader.ReadInt64(),
            (CompanionRerollAction)reader.ReadByte(),
            reader.ReadInt32(),
            (StatType)reader.ReadByte(),
            reader.ReadInt32());
        // Fields are checked before Complete, so a bad field is reported before any trailing
        // bytes. For example, Minimum 0 or 301 fails, while 1 and 300 pass.
        if (message.CompanionId <= 0
            || message.Revision < 0
            || !Enum.IsDefined(message.Action)
            || !CompanionRerollRules.IsMilestone(message.Level)
            || !Enum.IsDefined(message.Target)
            || message.Minimum is < 1 or > 300)
        {
            throw new InvalidDataException("The companion reroll request is invalid.");
        }

        reader.Complete();
        return message;
    }
}
