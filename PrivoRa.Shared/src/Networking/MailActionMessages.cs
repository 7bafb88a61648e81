/*
 * Mail network messages, each a record struct that writes its fields onto a PacketWriter and
 * rebuilds itself from a byte payload through a PacketReader. Read decodes fields in the same
 * order Write emits them, then calls Complete on the reader. Most readers then check ranges and
 * throw InvalidDataException when a rule is broken. The page and send messages also validate in
 * Write, so a malformed message fails before any bytes are written.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct MailboxPageMessage(
    int Page,
    int TotalMail,
    IReadOnlyList<MailSnapshot> Mail)
{
    public void Write(PacketWriter writer)
    {
        // These limits match the checks in Read, so any page that gets written can be read back.
        // Because TotalMail must be at least Mail.Count, it can never be negative here.
        if (Page < 0 || TotalMail < Mail.Count || Mail.Count > 50)
        {
            throw new InvalidDataException("The mailbox page is invalid.");
        }

        writer.WriteInt32(Page);
        writer.WriteInt32(TotalMail);
        // The count goes before the entries because Read uses it to size the array before it
        // decodes any snapshots.
        writer.WriteInt32(Mail.Count);
        foreach (var mail in Mail)
        {
            mail.Write(writer);
        }
    }

    public static MailboxPageMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var page = reader.ReadInt32();
        var totalMail = reader.ReadInt32();
        var count = reader.ReadInt32();
        // The count is checked before the array is allocated, so the payload cannot ask for more
        // than 50 slots. For example, total 3 with count 5 is rejected because total is less than
        // count.
        if (page < 0 || totalMail < 0 || count is < 0 or > 50 || totalMail < count)
        {
            throw new InvalidDataException("The mailbox page is invalid.");
        }

        var mail = new MailSnapshot[count];
        // Ids must be unique within one page. The first repeated id throws once its snapshot has
        // been read.
        var seenIds = new HashSet<long>();
        for (var index = 0; index < mail.Length; index++)
        {
            mail[index] = MailSnapshot.Read(ref reader);
            if (!seenIds.Add(mail[index].Id))
            {
                throw new InvalidDataException("The mailbox page contains duplicate mail.");
            }
        }

        reader.Complete();
        return new MailboxPageMessage(page, totalMail, mail);
    }
}

public readonly record struct MailSendMessage(
    string Recipient,
    string Subject,
    string Body,
    long Gold,
    IReadOnlyList<MailAttachmentReference> Attachments)
{
    public void Write(PacketWriter writer)
    {
        // The untrimmed values are validated here and written as they are. Read trims the
        // recipient and subject only after its own validation.
        ValidateText(Recipient, Subject, Body, Gold, Attachments);
        writer.WriteString(Recipient);
        writer.WriteString(Subject);
        writer.WriteString(Body);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Attachments.Count);
        foreach (var attachment in Attachments)
        {
            attachment.Write(writer);
        }
    }

    public static MailSendMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // These read limits are four times the rune limits checked in ValidateText.
        var recipient = reader.ReadString(80);
        var subject = reader.ReadString(320);
        var body = reader.ReadString(4000);
        var gold = reader.ReadInt64();
        var count = reader.ReadInt32();
        // The count is checked before the array is allocated, so at most five attachment
        // references are decoded.
        if (count is < 0 or > 5)
        {
            throw new InvalidDataException("The mail attachment count is invalid.");
        }

        var attachments = new MailAttachmentReference[count];
        for (var index = 0; index < attachments.Length; index++)
        {
            attachments[index] = MailAttachmentReference.Read(ref reader);
        }

        reader.Complete();
        // Validation runs on the untrimmed strings, so " Bob " counts as 5 runes and then becomes
        // "Bob". The body is returned without trimming.
        ValidateText(recipient, subject, body, gold, attachments);
        return new MailSendMessage(recipient.Trim(), subject.Trim(), body, gold, attachments);
    }

    private static void ValidateText(
        string recipient,
        string subject,
        string body,
        long gold,
        IReadOnlyList<MailAttachmentReference> attachments)
    {
        // Lengths count runes, so a surrogate pair counts as one character. Zero gold is allowed.
        // Two attachments that share an ItemId give one distinct value against a count of 2, so
        // the request is rejected.
        if (string.IsNullOrWhiteSpace(recipient) ||
            recipient.EnumerateRunes().Count() > 20 ||
            string.IsNullOrWhiteSpace(subject) ||
            subject.EnumerateRunes().Count() > 80 ||
            body.EnumerateRunes().Count() > 1000 ||
            gold < 0 ||
            attachments.Count > 5 ||
            attachments.Select(static value => value.ItemId).Distinct().Count() != attachments.Count)
        {
            throw new InvalidDataException("The mail send request is invalid.");
        }
    }
}

public readonly record struct MailIdentityMessage(long MailId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(MailId);

    public static MailIdentityMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var mailId = reader.ReadInt64();
        reader.Complete();
        // Mail ids must be positive, and zero is rejected as well.
        if (mailId <= 0)
        {
            throw new InvalidDataException("The mail identity is invalid.");
        }

        return new MailIdentityMessage(mailId);
    }
}

public readonly record struct MailCollectMessage(
    long MailId,
    MailCollectionDestination Destination)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MailId);
        writer.WriteByte((byte)Destination);
    }

    public static MailCollectMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The byte is cast first, and Enum.IsDefined then rejects any value that has no named
        // member.
        var message = new MailCollectMessage(reader.ReadInt64(), (MailCollectionDestination)reader.ReadByte());
        reader.Complete();
        if (message.MailId <= 0 || !Enum.IsDefined(message.Destination))
        {
            throw new InvalidDataException("The mail collection request is invalid.");
        }

        return message;
    }
}

public readonly record struct MailCollectAllMessage(MailCollectionDestination Destination)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Destination);

    public static MailCollectAllMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var destination = reader.ReadByte();
        reader.Complete();
        // This uses the same destination rule as MailCollectMessage, with no mail id in the
        // payload.
        if (!Enum.IsDefined((MailCollectionDestination)destination))
        {
            throw new InvalidDataException("The mail collection destination is invalid.");
        }

        return new MailCollectAllMessage((MailCollectionDestination)destination);
    }
}

public readonly record struct MailEmptyRequestMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static MailEmptyRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        // The message has no fields, so Read only completes the reader and returns the default
        // value.
        var reader = new PacketReader(payload);
        reader.Complete();
        return default;
    }
}

public readonly record struct MailChangedMessage(
    long MailId,
    string Sender,
    string Subject,
    bool IsNew)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MailId);
        writer.WriteString(Sender);
        writer.WriteString(Subject);
        // The flag is sent as 1 or 0. Read rejects any byte above 1.
        writer.WriteByte(IsNew ? (byte)1 : (byte)0);
    }

    public static MailChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var mailId = reader.ReadInt64();
        var sender = reader.ReadString(80);
        var subject = reader.ReadString(320);
        var isNew = reader.ReadByte();
        reader.Complete();
        // The && binds tighter than ||, so the stricter checks apply only when isNew is 1. For
        // example, (0, "", "", 0) passes, but (0, "x", "y", 1) fails because a new-mail notice
        // needs a positive id and non-blank sender and subject.
        if (mailId < 0 || isNew > 1 || isNew != 0 &&
            (mailId <= 0 || string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(subject)))
        {
            throw new InvalidDataException("The mail change notification is invalid.");
        }

        return new MailChangedMessage(mailId, sender, subject, isNew == 1);
    }
}
