/*
 * Carries the companion selection outcome as one byte; Read rejects any byte with no matching
 * CompanionSelectResult member.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionSelectResultMessage(CompanionSelectResult Result)
{
    /// <summary>
    /// Casting to byte assumes every member value fits in 0 to 255.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static CompanionSelectResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = reader.ReadByte();
        if (!Enum.IsDefined((CompanionSelectResult)value))
            throw new InvalidDataException("The companion selection result is invalid.");

        reader.Complete();
        return new CompanionSelectResultMessage((CompanionSelectResult)value);
    }
}
