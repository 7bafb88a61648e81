/*
 * Carries the adoption outcome as one byte; Read accepts only bytes that name a
 * CompanionAdoptResult member.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionAdoptResultMessage(CompanionAdoptResult Result)
{
    /// <summary>
    /// The cast keeps only the low eight bits, so only members valued 0 to 255 survive the round
    /// trip.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static CompanionAdoptResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var result = reader.ReadByte();
        if (!Enum.IsDefined((CompanionAdoptResult)result)) throw new InvalidDataException("The companion adoption result is invalid.");
        reader.Complete();
        return new CompanionAdoptResultMessage((CompanionAdoptResult)result);
    }
}
