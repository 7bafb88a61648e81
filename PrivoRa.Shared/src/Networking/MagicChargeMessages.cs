/*
 * Defines the wire form of a Magic charge request and its result. Each Write emits fields in a
 * fixed order, and the matching Read takes them back in that same order. Read then throws
 * InvalidDataException if the decoded values break the message's rules. The result repeats the
 * request's RequestId and Magic, so a reply can be matched to its request.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct MagicChargeRequestMessage(int RequestId, MagicType Magic)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(RequestId);
        writer.WriteInt32((int)Magic);
    }

    public static MagicChargeRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicChargeRequestMessage(reader.ReadInt32(), (MagicType)reader.ReadInt32());
        reader.Complete();

        // A request needs a positive id and a declared Magic value, and MagicType.None is also
        // refused by name.
        if (message.RequestId <= 0 || message.Magic == MagicType.None || !Enum.IsDefined(message.Magic))
        {
            throw new InvalidDataException("The Magic charge request is invalid.");
        }

        return message;
    }
}

public readonly record struct MagicChargeResultMessage(
    int RequestId,
    MagicChargeResult Result,
    MagicType Magic,
    int CooldownMilliseconds)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(RequestId);
        // Result goes out as a single byte, so Read decodes a byte and checks it against the enum
        // before use.
        writer.WriteByte((byte)Result);
        writer.WriteInt32((int)Magic);
        writer.WriteInt32(CooldownMilliseconds);
    }

    public static MagicChargeResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicChargeResultMessage(
            reader.ReadInt32(),
            (MagicChargeResult)reader.ReadByte(),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt32());
        reader.Complete();

        // Cooldown must agree with Result. OnCooldown needs a positive cooldown, Accepted allows
        // zero or more, and every other result must carry zero. For example, OnCooldown with 0 ms
        // throws, and Accepted with 1500 ms passes.
        if (message.RequestId <= 0
            || !Enum.IsDefined(message.Result)
            || message.Magic == MagicType.None
            || !Enum.IsDefined(message.Magic)
            || message.CooldownMilliseconds < 0
            || (message.Result == MagicChargeResult.OnCooldown && message.CooldownMilliseconds == 0)
            || ((message.Result is not (MagicChargeResult.Accepted or MagicChargeResult.OnCooldown))
                && message.CooldownMilliseconds != 0))
        {
            throw new InvalidDataException("The Magic charge result is invalid.");
        }

        return message;
    }
}
