/*
 * Defines two one-byte attack mode packets, a change message and a state message, with identical
 * layout and checks. Each Read casts the byte to AttackMode, calls Complete, and then throws
 * InvalidDataException if the value is not a defined AttackMode member.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

public readonly record struct AttackModeChangeMessage(AttackMode Mode)
{
    public void Write(PacketWriter writer)
    { writer.WriteByte((byte)Mode); }

    public static AttackModeChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        var message = new AttackModeChangeMessage((AttackMode)reader.ReadByte()); reader.Complete();
        // Casting any byte succeeds, so this check is what rejects unknown modes.
        if (!Enum.IsDefined(message.Mode)) throw new InvalidDataException("The attack mode change is invalid.");
        return message;
    }
}

public readonly record struct AttackModeStateMessage(AttackMode Mode)
{
    public void Write(PacketWriter writer)
    { writer.WriteByte((byte)Mode); }

    public static AttackModeStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        var message = new AttackModeStateMessage((AttackMode)reader.ReadByte()); reader.Complete();
        if (!Enum.IsDefined(message.Mode)) throw new InvalidDataException("The attack mode state is invalid.");
        return message;
    }
}
