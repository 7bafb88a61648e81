/*
 * Packs a revision and an ordered list of bestiary changes into a packet and reads them back.
 * Write emits the revision, the count, then each change in list order, and Read consumes the same
 * layout.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>A bounded server-ordered batch of account-specific bestiary knowledge changes.</summary>
public readonly record struct AccountBestiaryBatchMessage(
    long Revision,
    IReadOnlyList<AccountBestiaryChange> Changes)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
        writer.WriteInt32(Changes.Count);

        foreach (AccountBestiaryChange change in Changes)
            change.Write(writer);
    }

    public static AccountBestiaryBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();

        // The count is checked before the array is allocated, so at most 64 entries are allocated.
        // A count of 0 is rejected too.
        if (revision <= 0 || count is < 1 or > 64)
            throw new InvalidDataException("The account-bestiary batch is invalid.");

        AccountBestiaryChange[] changes = new AccountBestiaryChange[count];
        for (int index = 0; index < count; index++)
            changes[index] = AccountBestiaryChange.Read(ref reader);

        reader.Complete();

        return new AccountBestiaryBatchMessage(revision, changes);
    }
}
