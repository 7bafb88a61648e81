/*
 * Defines the attack request a client sends and the result returned for it, each as a fixed-layout
 * binary packet. Write emits the fields in declaration order and Read consumes them in that same
 * order, so the two must change together. After reading, each Read calls Complete and then throws
 * InvalidDataException for any out-of-range value.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

public readonly record struct AttackRequestMessage(
    int Sequence,
    MapDirection Direction,
    MagicType Magic,
    long TargetObjectId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        // Direction is sent as one byte while Magic takes four, giving a 17-byte request: 4 + 1 +
        // 4 + 8.
        writer.WriteByte((byte)Direction);
        writer.WriteInt32((int)Magic);
        writer.WriteInt64(TargetObjectId);
    }

    public static AttackRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        var message = new AttackRequestMessage(
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt64());
        reader.Complete();
        // Sequence must be at least 1, but a TargetObjectId of zero passes. Enum values are
        // checked after the cast because casting any byte or int succeeds without error.
        if (message.Sequence <= 0 || !Enum.IsDefined(message.Direction) ||
            !Enum.IsDefined(message.Magic) || message.TargetObjectId < 0)
            throw new InvalidDataException("The attack request is invalid.");
        return message;
    }
}

public readonly record struct AttackResultMessage(
    int Sequence,
    AttackResult Result,
    int X,
    int Y,
    MapDirection Direction,
    CombatElement Element,
    MagicType Magic,
    bool SlayingReady)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        writer.WriteByte((byte)Result);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteByte((byte)Element);
        writer.WriteInt32((int)Magic);
        // The flag takes one byte: 1 for true and 0 for false. Read rejects any other value.
        writer.WriteByte(SlayingReady ? (byte)1 : (byte)0);
    }

    public static AttackResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int sequence = reader.ReadInt32();
        AttackResult result = (AttackResult)reader.ReadByte();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        MapDirection facing = (MapDirection)reader.ReadByte();
        CombatElement element = (CombatElement)reader.ReadByte();
        MagicType magic = (MagicType)reader.ReadInt32();
        byte readiness = reader.ReadByte();
        var message = new AttackResultMessage(
            sequence,
            result,
            x,
            y,
            facing,
            element,
            magic,
            readiness != 0);
        reader.Complete();
        // A Corrected result must carry no element and no magic. Corrected with None for both
        // passes, but Corrected with any other element or magic fails.
        if (message.Sequence <= 0 || !Enum.IsDefined(message.Result) || message.X < 0 || message.Y < 0 ||
            !Enum.IsDefined(message.Direction) || !Enum.IsDefined(message.Element) ||
            !Enum.IsDefined(message.Magic) || readiness > 1 ||
            (message.Result == AttackResult.Corrected && (message.Element != CombatElement.None || message.Magic != MagicType.None)))
            throw new InvalidDataException("The attack result is invalid.");
        return message;
    }
}
