/*
 * Carries one object's current and maximum health and how long the reveal lasts. The fields are
 * written as a long id then three ints, and read back in that order.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct ObjectHealthRevealMessage(long ObjectId, int Health, int MaxHealth, int DurationMilliseconds)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(Health);
        writer.WriteInt32(MaxHealth);
        writer.WriteInt32(DurationMilliseconds);
    }

    public static ObjectHealthRevealMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new ObjectHealthRevealMessage(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32());
        reader.Complete();

        // Health must lie between 0 and a positive MaxHealth. So 0 of 100 passes, but 120 of 100
        // or a zero duration throws.
        if (message.ObjectId <= 0
            || message.MaxHealth <= 0
            || message.Health < 0
            || message.Health > message.MaxHealth
            || message.DurationMilliseconds <= 0)
        {
            throw new InvalidDataException("The revealed object health is invalid.");
        }

        return message;
    }
}
