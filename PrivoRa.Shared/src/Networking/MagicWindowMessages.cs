/*
 * Holds a magic definition with an optional learned record, and an open message whose payload
 * carries no fields.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct MagicWindowEntry(MagicDefinition Definition, LearnedMagic? Learned);

public readonly record struct MagicOpenMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static MagicOpenMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        reader.Complete();
        return default;
    }
}
