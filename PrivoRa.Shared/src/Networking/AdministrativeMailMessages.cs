/*
 * Defines the binary messages for administrative mail: a send request, its result, an audit record
 * and a history page request. Each Write puts fields on a PacketWriter in a fixed order, and the
 * matching Read takes them off a PacketReader in that same order, so both sides must change
 * together. Reading caps string lengths and element counts, calls Complete after the last field,
 * and validates the result. Bad input raises InvalidDataException. Request ids are checked by
 * AdministrativeServerSettingsRequestMessage.ValidateRequestId. The audit snapshot reads from a
 * shared ref reader so it can sit inside a larger payload.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMailSendMessage(
    string RequestId,
    AdministrativeMailRecipientKind RecipientKind,
    long RecipientId,
    string Subject,
    string Body,
    long Gold,
    IReadOnlyList<AdministrativeMailItem> Items)
{
    /// <summary>
    /// Validation runs before anything is written, so an invalid message throws without leaving a
    /// partial packet in the writer.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteString(RequestId);
        writer.WriteByte((byte)RecipientKind);
        writer.WriteInt64(RecipientId);
        writer.WriteString(Subject);
        writer.WriteString(Body);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (AdministrativeMailItem item in Items)
            item.Write(writer);
    }

    public static AdministrativeMailSendMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The read caps of 320 and 4000 are four times the rune limits that Validate enforces (80
        // and 1000).
        string requestId = reader.ReadString(32);
        AdministrativeMailRecipientKind recipientKind = (AdministrativeMailRecipientKind)reader.ReadByte();
        long recipientId = reader.ReadInt64();
        string subject = reader.ReadString(320);
        string body = reader.ReadString(4000);
        long gold = reader.ReadInt64();
        int itemCount = reader.ReadInt32();
        // The count is checked before the array is allocated, so a corrupt value cannot request a
        // large array. The bound of five matches Validate's item limit.
        if (itemCount is < 0 or > 5)
            throw new InvalidDataException("The administrative mail item count is invalid.");
        AdministrativeMailItem[] items = new AdministrativeMailItem[itemCount];
        for (int index = 0; index < items.Length; index++)
            items[index] = AdministrativeMailItem.Read(ref reader);
        // Complete is called only after every item is read, and Validate runs last on the fully
        // built message.
        reader.Complete();
        AdministrativeMailSendMessage message = new(requestId, recipientKind, recipientId, subject, body, gold, items);
        message.Validate();
        return message;
    }

    private void Validate()
    {
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(RequestId);
        // Subject and body are measured in runes, so a surrogate pair counts once. The body may be
        // empty, but the subject may not be blank. Item definition ids must be unique: two items
        // with id 7 give a distinct count of 1 against 2 items, so the request is rejected.
        if (!Enum.IsDefined(RecipientKind) || RecipientId <= 0 ||
            string.IsNullOrWhiteSpace(Subject) ||
            Subject.EnumerateRunes().Count() > 80 ||
            Body.EnumerateRunes().Count() > 1000 ||
            Gold < 0 || Items.Count > 5 ||
            Items.Select(item => item.ItemDefinitionId).Distinct().Count() != Items.Count)
            throw new InvalidDataException("The administrative mail request is invalid.");
    }
}

public readonly record struct AdministrativeMailResultMessage(
    string RequestId,
    MailOperationResult Result,
    long RecipientAccountId,
    IReadOnlyList<long> MailIds)
{
    /// <summary>
    /// Unlike the send request, Write does no validation here; checks happen only on Read.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteByte((byte)Result);
        writer.WriteInt64(RecipientAccountId);
        writer.WriteInt32(MailIds.Count);
        foreach (long id in MailIds)
            writer.WriteInt64(id);
    }

    public static AdministrativeMailResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        string requestId = reader.ReadString(32);
        MailOperationResult result = (MailOperationResult)reader.ReadByte();
        long recipientAccountId = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Up to 1024 mail ids are accepted, bounded before allocation.
        if (count is < 0 or > 1024)
            throw new InvalidDataException("The administrative mail result count is invalid.");
        long[] ids = new long[count];
        for (int index = 0; index < ids.Length; index++) ids[index] = reader.ReadInt64();
        reader.Complete();
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
        // A recipient account id of zero passes here, while every mail id must be positive and
        // appear once.
        if (!Enum.IsDefined(result) || recipientAccountId < 0 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new InvalidDataException("The administrative mail result is invalid.");
        return new AdministrativeMailResultMessage(requestId, result, recipientAccountId, ids);
    }
}

public readonly record struct AdministrativeMailAuditSnapshot(
    long Id,
    string Endpoint,
    string RequestId,
    long RecipientAccountId,
    long MailId,
    DateTime OccurredUtc,
    string Subject,
    long Gold,
    IReadOnlyList<AdministrativeMailItem> Items)
{
    /// <summary>
    /// There is no Complete call on either side, because the snapshot is written into and read from
    /// a payload that the caller finishes.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteInt64(Id);
        writer.WriteString(Endpoint);
        writer.WriteString(RequestId);
        writer.WriteInt64(RecipientAccountId);
        writer.WriteInt64(MailId);
        // Only Ticks are sent, and Read rebuilds the value with DateTimeKind.Utc, so the Kind of
        // the original value is not carried over.
        writer.WriteInt64(OccurredUtc.Ticks);
        writer.WriteString(Subject);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (AdministrativeMailItem item in Items)
            item.Write(writer);
    }

    internal static AdministrativeMailAuditSnapshot Read(ref PacketReader reader)
    {
        long id = reader.ReadInt64();
        string endpoint = reader.ReadString(256);
        string requestId = reader.ReadString(32);
        long recipientAccountId = reader.ReadInt64();
        long mailId = reader.ReadInt64();
        long ticks = reader.ReadInt64();
        string subject = reader.ReadString(320);
        long gold = reader.ReadInt64();
        int itemCount = reader.ReadInt32();
        if (itemCount is < 0 or > 5)
            throw new InvalidDataException("The administrative mail audit count is invalid.");
        AdministrativeMailItem[] items = new AdministrativeMailItem[itemCount];
        for (int index = 0; index < items.Length; index++)
            items[index] = AdministrativeMailItem.Read(ref reader);
        DateTime occurredUtc;
        // Ticks outside DateTime's range are turned into InvalidDataException. Zero ticks builds
        // default, which the check below rejects.
        try { occurredUtc = new DateTime(ticks, DateTimeKind.Utc); }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("The administrative mail audit timestamp is invalid.", exception);
        }
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
        // Audit items are not checked for unique definition ids, unlike the send request.
        if (id <= 0 || string.IsNullOrWhiteSpace(endpoint) || recipientAccountId <= 0 || mailId <= 0 ||
            occurredUtc == default || string.IsNullOrWhiteSpace(subject) || gold < 0)
            throw new InvalidDataException("The administrative mail audit is invalid.");
        return new AdministrativeMailAuditSnapshot(id, endpoint, requestId, recipientAccountId, mailId, occurredUtc, subject, gold, items);
    }
}

public readonly record struct AdministrativeMailHistoryRequestMessage(string RequestId, int Page)
{
    public const int PageSize = 50;

    /// <summary>
    /// Page zero is valid; only negative pages are rejected, both here and in Read.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(RequestId);
        if (Page < 0) throw new InvalidDataException("The administrative mail history page is invalid.");
        writer.WriteString(RequestId);
        writer.WriteInt32(Page);
    }

    public static AdministrativeMailHistoryRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        AdministrativeMailHistoryRequestMessage message = new(
            reader.ReadString(32), reader.ReadInt32());
        reader.Complete();
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(message.RequestId);
        if (message.Page < 0) throw new InvalidDataException("The administrative mail history page is invalid.");
        return message;
    }
}
