/*
 * Describes one object to delete by kind and positive id, with an optional plan token. Read and
 * Write are internal and work on a reader or writer passed in by the caller. Read never calls
 * Complete, so this entry can sit inside a larger payload.
 */
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeObjectDeletion(
    AdministrativeObjectKind ObjectKind,
    long ObjectId,
    string PlanToken = "")
{
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)ObjectKind);
        writer.WriteInt64(ObjectId);
        writer.WriteString(PlanToken);
    }

    internal static AdministrativeObjectDeletion Read(ref PacketReader reader)
    {
        byte kind = reader.ReadByte();
        long objectId = reader.ReadInt64();
        string planToken = reader.ReadString(64);
        // The && binds tighter than ||, so the token rule applies only to a non-empty token. An
        // empty token passes, otherwise it must be exactly 64 hex digits, so 63 characters or a
        // 'g' throws.
        if (!Enum.IsDefined((AdministrativeObjectKind)kind)
            || objectId <= 0
            || planToken.Length != 0
            && (planToken.Length != 64 || planToken.Any(character => !Uri.IsHexDigit(character))))
        {
            throw new InvalidDataException("The administrative deletion is invalid.");
        }

        return new AdministrativeObjectDeletion((AdministrativeObjectKind)kind, objectId, planToken);
    }
}
