using System;

namespace PrivoRa.Shared.Networking;

/// <summary>Rejects one administrative mutation correlation identifier with a reason.</summary>
public readonly record struct AdministrativeMutationRejectedMessage(string MutationId, string Reason)
{
    /// <summary>Writes the rejection response using the existing bounded string format.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteString(MutationId);
        writer.WriteString(Reason);
    }

    /// <summary>Reads the rejection response from a payload.</summary>
    public static AdministrativeMutationRejectedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Arguments evaluate left to right, so the identifier is read before the reason, matching
        // the order Write emits them; the 64 and 1024 limits apply to each field separately.
        var message = new AdministrativeMutationRejectedMessage(reader.ReadString(64), reader.ReadString(1024));
        // Complete runs after both reads so a payload with extra trailing bytes is treated as
        // malformed.
        reader.Complete();
        return message;
    }
}
