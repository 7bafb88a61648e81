/*
 * Encodes a mail attachment as an owner-type byte, an item id and an amount, and reads the three
 * back in that order.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct MailAttachmentReference(
    ItemOwnerType OwnerType,
    long ItemId,
    int Amount)
{
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)OwnerType);
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Amount);
    }

    internal static MailAttachmentReference Read(ref PacketReader reader)
    {
        var attachment = new MailAttachmentReference(
            (ItemOwnerType)reader.ReadByte(),
            reader.ReadInt64(),
            reader.ReadInt32());
        // Only the three listed owner types pass, so any other byte cast to ItemOwnerType is
        // rejected. ItemId and Amount must both be positive, so an amount of 0 fails.
        if (attachment.OwnerType is not (
                ItemOwnerType.CharacterInventory or
                ItemOwnerType.AccountStorage or
                ItemOwnerType.CompanionBag) ||
            attachment.ItemId <= 0 ||
            attachment.Amount <= 0)
        {
            throw new InvalidDataException("The mail attachment reference is invalid.");
        }
        return attachment;
    }
}
