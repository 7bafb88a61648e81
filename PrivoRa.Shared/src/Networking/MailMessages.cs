/*
 * Encodes and decodes mail packets: attachment items, whole mails, mailbox summaries carrying a
 * mail policy, and mailbox page requests. Each type writes its fields in a fixed order through
 * PacketWriter and reads them back in that same order, so Write and Read must change together.
 * Reads reject out-of-range or inconsistent values with InvalidDataException. The payload-level
 * readers call reader.Complete() after their last field, while the item and mail readers advance a
 * caller's reader by ref, so a mail's attachments follow its header in one stream.
 */
using System.Buffers;

namespace PrivoRa.Shared.Networking;

public readonly record struct MailItemSnapshot(
    long Id,
    long ItemDefinitionId,
    int Slot,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    ItemProgress Progress = default)
{
    /// <summary>
    /// The field order here must match Read: two Int64 ids, four Int32 values, added stats,
    /// enhancement stats, then progress.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteInt64(Id);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteInt32(Slot);
        writer.WriteInt32(Amount);
        writer.WriteInt32(CurrentDurability);
        writer.WriteInt32(Colour);
        SystemSnapshotMessage.WriteStats(writer, AddedStats);
        SystemSnapshotMessage.WriteStats(writer, EnhancementStats);
        Progress.Write(writer);
    }

    /// <summary>
    /// Constructor arguments are evaluated left to right, which keeps the read order aligned with
    /// Write; validation runs only once the whole item has been read.
    /// </summary>
    internal static MailItemSnapshot Read(ref PacketReader reader)
    {
        MailItemSnapshot value = new(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            SystemSnapshotMessage.ReadStats(ref reader),
            SystemSnapshotMessage.ReadStats(ref reader),
            ItemProgress.Read(ref reader));

        // Slot must be 0 to 4 (slot 5 is rejected), amount must be at least 1, and durability may
        // be zero.
        if (value.Id <= 0 || value.ItemDefinitionId <= 0 || value.Slot is < 0 or >= 5 ||
            value.Amount <= 0 || value.CurrentDurability < 0)
        {
            throw new InvalidDataException("The mail item is invalid.");
        }

        return value;
    }
}

public readonly record struct MailSnapshot(
    long Id,
    MailOrigin Origin,
    string Sender,
    string Subject,
    string Body,
    DateTime CreatedUtc,
    DateTime EmptyExpiresUtc,
    bool IsRead,
    long Gold,
    IReadOnlyList<MailItemSnapshot> Items)
{
    /// <summary>
    /// The item count goes out as Int32 ahead of the items. Times are sent as raw ticks, so a
    /// default expiry is written as 0.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteInt64(Id);
        writer.WriteByte((byte)Origin);
        writer.WriteString(Sender);
        writer.WriteString(Subject);
        writer.WriteString(Body);
        writer.WriteInt64(CreatedUtc.Ticks);
        writer.WriteInt64(EmptyExpiresUtc.Ticks);
        writer.WriteByte(IsRead ? (byte)1 : (byte)0);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (MailItemSnapshot item in Items)
        {
            item.Write(writer);
        }
    }

    internal static MailSnapshot Read(ref PacketReader reader)
    {
        long id = reader.ReadInt64();
        MailOrigin origin = (MailOrigin)reader.ReadByte();
        string sender = reader.ReadString(80);
        string subject = reader.ReadString(320);
        string body = reader.ReadString(4000);
        // Only the expiry may be zero ticks and come back as default. The creation time passes
        // through the same range check without that exemption.
        DateTime createdUtc = ReadUtc(ref reader, false);
        DateTime expiryUtc = ReadUtc(ref reader, true);
        byte read = reader.ReadByte();
        long gold = reader.ReadInt64();
        int itemCount = reader.ReadInt32();

        // The body is not checked, so it may be empty or whitespace. The read flag must be exactly
        // 0 or 1, and origin must be a defined MailOrigin.
        if (id <= 0 || !Enum.IsDefined(origin) || string.IsNullOrWhiteSpace(sender) ||
            string.IsNullOrWhiteSpace(subject) || read > 1 || gold < 0 ||
            itemCount is < 0 or > 5)
        {
            throw new InvalidDataException("The mail is invalid.");
        }

        // The count is validated before this allocation, so the array never holds more than 5
        // entries.
        MailItemSnapshot[] items = new MailItemSnapshot[itemCount];
        HashSet<long> itemIds = [];
        HashSet<int> slots = [];
        for (int index = 0; index < items.Length; index++)
        {
            items[index] = MailItemSnapshot.Read(ref reader);
            // Each item is checked as soon as it is read. Because slots are 0 to 4 and at most 5
            // items exist, every slot can appear at most once.
            if (!itemIds.Add(items[index].Id) || !slots.Add(items[index].Slot))
            {
                throw new InvalidDataException("The mail contains duplicate attachments.");
            }
        }

        // Example: gold 0, no items and expiry ticks 0 give hasAttachment false while the expiry
        // equals default, so false != true and the mail is rejected.
        bool hasAttachment = gold > 0 || items.Length > 0;
        // Only an empty mail (no gold and no items) expires: an attachment requires the zero
        // default, and a mail with no attachment a non-zero expiry; either mismatch is rejected.
        if (hasAttachment != (expiryUtc == default))
        {
            throw new InvalidDataException("The mail expiry is inconsistent with its value.");
        }

        return new MailSnapshot(id, origin, sender, subject, body, createdUtc,
            expiryUtc, read != 0, gold, items);
    }

    /// <summary>
    /// Ticks outside DateTime's range, such as negative values, make the constructor throw. That
    /// exception is rethrown as InvalidDataException with the original as its inner exception.
    /// </summary>
    private static DateTime ReadUtc(ref PacketReader reader, bool allowDefault)
    {
        long ticks = reader.ReadInt64();
        if (allowDefault && ticks == 0)
        {
            return default;
        }

        try
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("The mail timestamp is invalid.", exception);
        }
    }
}

public readonly record struct MailboxSummaryMessage(
    MailPolicy Policy,
    int TotalMail,
    int UnreadMail,
    int ValueMail)
{
    /// <summary>
    /// The policy goes first via WritePolicy, followed by total, unread and value counts in the
    /// order Read expects.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        WritePolicy(writer, Policy);
        writer.WriteInt32(TotalMail);
        writer.WriteInt32(UnreadMail);
        writer.WriteInt32(ValueMail);
    }

    public static MailboxSummaryMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MailboxSummaryMessage message = new(
            ReadPolicy(ref reader), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        reader.Complete();
        // Unread and value counts are each bounded by the total. For example, total 3 with unread
        // 4 is rejected. These checks run after Complete.
        if (!message.Policy.IsValid || message.TotalMail < 0 || message.UnreadMail < 0 ||
            message.ValueMail < 0 || message.UnreadMail > message.TotalMail ||
            message.ValueMail > message.TotalMail)
        {
            throw new InvalidDataException("The mailbox summary is invalid.");
        }

        return message;
    }

    /// <summary>
    /// The order must match ReadPolicy: two Int64 postage values, then two Int32 values.
    /// </summary>
    internal static void WritePolicy(PacketWriter writer, MailPolicy policy)
    {
        writer.WriteInt64(policy.BasePostage);
        writer.WriteInt64(policy.AttachmentPostage);
        writer.WriteInt32(policy.PlayerCapacity);
        writer.WriteInt32(policy.EmptyRetentionDays);
    }

    /// <summary>
    /// No validation happens here; callers check the policy's IsValid themselves.
    /// </summary>
    internal static MailPolicy ReadPolicy(ref PacketReader reader) => new(
        reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32());
}

public readonly record struct MailboxPageRequestMessage(int Page)
{
    public void Write(PacketWriter writer) => writer.WriteInt32(Page);

    public static MailboxPageRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int page = reader.ReadInt32();
        reader.Complete();
        // Page zero is accepted. Only negative pages are rejected, and no upper bound is applied
        // here.
        if (page < 0)
        {
            throw new InvalidDataException("The mailbox page is invalid.");
        }

        return new MailboxPageRequestMessage(page);
    }
}
