/*
 * Carries one revision as an eight-byte integer, and Read rejects any value of zero or less after
 * Complete.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>Sent for a revision whose ordered bestiary batches have been exhausted.</summary>
public readonly record struct MonsterKnowledgeReadyMessage(long Revision)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(Revision);

    public static MonsterKnowledgeReadyMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        reader.Complete();

        // Zero is excluded as well as negatives, which matches the revision rule in the batch
        // message.
        if (revision <= 0)
            throw new InvalidDataException("The monster-knowledge revision is invalid.");

        return new MonsterKnowledgeReadyMessage(revision);
    }
}
