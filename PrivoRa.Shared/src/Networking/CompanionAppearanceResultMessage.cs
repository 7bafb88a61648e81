/*
 * Carries the outcome of an appearance change as a single byte that Read maps back onto
 * CompanionAppearanceResult.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionAppearanceResultMessage(CompanionAppearanceResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static CompanionAppearanceResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var result = reader.ReadByte();
        // A byte that names no member, such as one past the largest defined value, throws before
        // the reader is completed.
        if (!Enum.IsDefined((CompanionAppearanceResult)result)) throw new InvalidDataException("The companion appearance result is invalid.");
        reader.Complete();
        return new CompanionAppearanceResultMessage((CompanionAppearanceResult)result);
    }
}
