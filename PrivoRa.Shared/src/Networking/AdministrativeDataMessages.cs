/*
 * Defines the wire formats for administrative snapshots, committed deltas and cascade-preview
 * requests. Each Write emits fields in a fixed order, and the matching static Read consumes them
 * in that same order from a PacketReader over the payload. Read checks the header fields before
 * reading any nested body. Snapshot and delta bodies reuse the system and user snapshot
 * serializers, then check the body against the declared data-set flags. Header checks that fail
 * throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Supplies the authoritative system and account datasets together with the revision at which both were observed.
/// </summary>
public readonly record struct AdministrativeDataSnapshotMessage(
    string RequestId,
    long Revision,
    AdministrativeDataSet DataSets,
    SystemSnapshotMessage System,
    UserSnapshotMessage Users)
{
    /// <summary>
    /// Field order must mirror Read exactly; the DataSets flags are widened to a 64-bit integer on
    /// the wire.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt64(Revision);
        writer.WriteInt64((long)DataSets);
        System.Write(writer);
        Users.Write(writer);
    }

    public static AdministrativeDataSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The "N" Guid format is exactly 32 hex digits with no hyphens, as produced by
        // Guid.ToString("N").
        string requestId = reader.ReadString(32);
        long revision = reader.ReadInt64();
        AdministrativeDataSet requestedDataSets = (AdministrativeDataSet)reader.ReadInt64();
        // Revision zero is accepted; only negative revisions are rejected.
        if (!Guid.TryParseExact(requestId, "N", out _) || revision < 0)
            throw new InvalidDataException("The administrative data snapshot header is invalid.");
        // Passing false for allowNone rejects an empty data-set selection here, unlike the delta
        // reader, which passes true.
        AdministrativeDataSets.Validate(requestedDataSets, false);

        SystemSnapshotMessage system = SystemSnapshotMessage.Read(ref reader);
        UserSnapshotMessage users = UserSnapshotMessage.Read(ref reader);
        // Snapshots carry no deletions, so null is passed for that argument.
        AdministrativeDataSets.ValidatePayload(requestedDataSets, system, users, null);
        reader.Complete();
        return new AdministrativeDataSnapshotMessage(requestId, revision, requestedDataSets, system, users);
    }
}

/// <summary>
/// Applies one administrative mutation that the server has already committed.
/// </summary>
/// <remarks>
/// <see cref="MutationId"/> identifies the acknowledged request for idempotency and correlation.
/// </remarks>
public readonly record struct AdministrativeDeltaMessage(
    string MutationId,
    long BaseRevision,
    long Revision,
    AdministrativeDataSet DataSets,
    SystemSnapshotMessage SystemUpserts,
    UserSnapshotMessage UserUpserts,
    IReadOnlyList<AdministrativeObjectDeletion> Deletions)
{
    public void Write(PacketWriter writer)
    {
        // Deletions are written last, as a 32-bit count followed by each entry, which Read relies
        // on to bound its allocation.
        writer.WriteString(MutationId);
        writer.WriteInt64(BaseRevision);
        writer.WriteInt64(Revision);
        writer.WriteInt64((long)DataSets);
        SystemUpserts.Write(writer);
        UserUpserts.Write(writer);
        writer.WriteInt32(Deletions.Count);
        foreach (AdministrativeObjectDeletion deletion in Deletions)
            deletion.Write(writer);
    }

    public static AdministrativeDeltaMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        string mutationId = reader.ReadString(32);
        long baseRevision = reader.ReadInt64();
        long revision = reader.ReadInt64();
        AdministrativeDataSet requestedDataSets = (AdministrativeDataSet)reader.ReadInt64();
        if (!Guid.TryParseExact(mutationId, "N", out _))
            throw new InvalidDataException("The administrative delta identity is invalid.");
        // The relationship between base and resulting revision is checked by the shared revision
        // rules rather than here.
        AdministrativeRevisionRules.ValidateDelta(baseRevision, revision);
        AdministrativeDataSets.Validate(requestedDataSets, allowNone: true);

        SystemSnapshotMessage systemUpserts = SystemSnapshotMessage.Read(ref reader);
        UserSnapshotMessage userUpserts = UserSnapshotMessage.Read(ref reader);
        int deletionCount = reader.ReadInt32();
        // Rejects any count that could not fit in the remaining bytes at 13 bytes per deletion
        // before the array is allocated; for example, 26 remaining bytes allow at most 2
        // deletions.
        if (deletionCount < 0 || deletionCount > 1000000 || deletionCount > reader.RemainingLength / 13)
            throw new InvalidDataException("The administrative delta deletion count is invalid.");

        AdministrativeObjectDeletion[] deletions = new AdministrativeObjectDeletion[deletionCount];
        for (int i = 0; i < deletions.Length; i++)
            deletions[i] = AdministrativeObjectDeletion.Read(ref reader);

        // Upserts and deletions are validated together against the declared data sets only after
        // the whole body has been read.
        AdministrativeDataSets.ValidatePayload(requestedDataSets, systemUpserts, userUpserts, deletions);
        reader.Complete();
        return new AdministrativeDeltaMessage(mutationId, baseRevision, revision, requestedDataSets, systemUpserts, userUpserts, deletions);
    }
}

/// <summary>
/// One administrative cascade back-link disposition.
/// </summary>
public readonly record struct AdministrativeCascadeImpact(
    AdministrativeObjectKind ObjectKind,
    AdministrativeCascadeEffect Effect,
    int Count);

/// <summary>
/// Requests a non-mutating deletion impact preview. This neutral DTO covers ordinary addressable objects only and
/// omits password, content, delta, deletion, persistence, and confirmation fields.
/// </summary>
public readonly record struct AdministrativeCascadePreviewRequestMessage(
    string RequestId,
    long BaseRevision,
    AdministrativeObjectKind ObjectKind,
    long ObjectId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt64(BaseRevision);
        // ObjectKind travels as a single byte, so its underlying values must fit in 0 to 255.
        writer.WriteByte((byte)ObjectKind);
        writer.WriteInt64(ObjectId);
    }

    public static AdministrativeCascadePreviewRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // C# evaluates constructor arguments left to right, so the reader calls consume fields in
        // wire order.
        AdministrativeCascadePreviewRequestMessage message = new(reader.ReadString(32), reader.ReadInt64(), (AdministrativeObjectKind)reader.ReadByte(), reader.ReadInt64());
        // Enum.IsDefined rejects bytes that cast to no named kind, and object ids must be
        // positive.
        if (!Guid.TryParseExact(message.RequestId, "N", out _) || message.BaseRevision < 0
            || !Enum.IsDefined<AdministrativeObjectKind>(message.ObjectKind) || message.ObjectId <= 0)
            throw new InvalidDataException("The administrative cascade-preview request is invalid.");
        reader.Complete();
        return message;
    }
}
