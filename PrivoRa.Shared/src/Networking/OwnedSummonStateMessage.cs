/*
 * Encodes a single active flag as one byte, 1 for true and 0 for false.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>Owner-only authority state that prevents a second Necromancer summon.</summary>
public readonly record struct OwnedSummonStateMessage(bool Active)
{
    public void Write(PacketWriter writer) => writer.WriteByte(Active ? (byte)1 : (byte)0);

    public static OwnedSummonStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte raw = reader.ReadByte();
        reader.Complete();
        // Only 0 and 1 are accepted, so any other byte, such as 2, throws instead of being read as
        // true.
        if (raw > 1) throw new InvalidDataException("The owned-summon state is invalid.");
        return new OwnedSummonStateMessage(raw != 0);
    }
}
