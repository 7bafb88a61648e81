/*
 * Carries a request to give a companion an appearance, as two 64-bit ids written and read in the
 * same order.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionAppearanceMessage(long CompanionId, long AppearanceDefinitionId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CompanionId);
        writer.WriteInt64(AppearanceDefinitionId);
    }

    public static CompanionAppearanceMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // C# evaluates arguments left to right, so the first ReadInt64 fills CompanionId, matching
        // the order Write uses.
        var message = new CompanionAppearanceMessage(reader.ReadInt64(), reader.ReadInt64());
        // Zero or negative ids throw.
        if (message.CompanionId <= 0L || message.AppearanceDefinitionId <= 0L)
            throw new InvalidDataException("The companion appearance request is invalid.");

        reader.Complete();
        return message;
    }
}
