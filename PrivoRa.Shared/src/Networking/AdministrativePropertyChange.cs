/*
 * Describes one property edit on an administrative object: a property name, a base value and a new
 * value. Read and Write are internal, use the caller's reader or writer, and call no Complete.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativePropertyChange(
    AdministrativeObjectKind ObjectKind,
    long ObjectId,
    string PropertyName,
    string BaseValue,
    string Value)
{
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)ObjectKind);
        writer.WriteInt64(ObjectId);
        writer.WriteString(PropertyName);
        writer.WriteString(BaseValue);
        writer.WriteString(Value);
    }

    internal static AdministrativePropertyChange Read(ref PacketReader reader)
    {
        byte kind = reader.ReadByte();
        // Only the kind is validated. The id and the three strings are returned exactly as read.
        if (!Enum.IsDefined((AdministrativeObjectKind)kind))
        {
            throw new InvalidDataException("The administrative object kind is invalid.");
        }

        // Arguments evaluate left to right, matching Write's order, and both values are read under
        // a limit of 3145728.
        return new AdministrativePropertyChange((AdministrativeObjectKind)kind, reader.ReadInt64(),
            reader.ReadString(64), reader.ReadString(3145728), reader.ReadString(3145728));
    }
}
