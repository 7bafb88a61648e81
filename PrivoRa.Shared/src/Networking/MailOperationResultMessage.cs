/*
 * Serializes the result of a mail operation as a fixed layout: one byte each for kind and result,
 * then an Int64 mail id, two Int32 counts and an Int64 gold amount. Read parses the fields in the
 * same order that Write emits them and calls Complete on the reader before validating, so the two
 * methods must be changed together.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct MailOperationResultMessage(
    MailMutationKind Kind,
    MailOperationResult Result,
    long MailId,
    int MailCount,
    int ItemCount,
    long GoldAmount)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Kind);
        writer.WriteByte((byte)Result);
        writer.WriteInt64(MailId);
        writer.WriteInt32(MailCount);
        writer.WriteInt32(ItemCount);
        writer.WriteInt64(GoldAmount);
    }

    public static MailOperationResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MailOperationResultMessage message = new(
            (MailMutationKind)reader.ReadByte(),
            (MailOperationResult)reader.ReadByte(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt64());
        reader.Complete();
        // The kind and result must be defined enum members, and no numeric field may be negative;
        // zero is allowed for each one, so a result carrying no mail, items or gold still passes.
        if (!Enum.IsDefined(message.Kind) || !Enum.IsDefined(message.Result) || message.MailId < 0
            || message.MailCount < 0 || message.ItemCount < 0 || message.GoldAmount < 0)
        {
            throw new InvalidDataException("The mail operation result is invalid.");
        }

        return message;
    }
}
