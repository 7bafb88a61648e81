/*
 * Serializes a player's object id, health and maximum health in a fixed Int64, Int32, Int32 order
 * that Read mirrors.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct FriendlyPlayerHealthMessage(long ObjectId, int Health, int MaxHealth)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(Health);
        writer.WriteInt32(MaxHealth);
    }

    public static FriendlyPlayerHealthMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new FriendlyPlayerHealthMessage(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());
        reader.Complete();
        // Health may equal MaxHealth but not exceed it, so 120 of 100 is rejected; a zero maximum
        // passes only with zero health.
        if (message.ObjectId <= 0 || message.Health < 0 || message.MaxHealth < message.Health)
        {
            throw new InvalidDataException("The friendly player health is invalid.");
        }

        return message;
    }
}
