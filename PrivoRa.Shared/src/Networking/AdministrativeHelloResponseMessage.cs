/*
 * Encodes the answer to an administrative hello as a result byte followed by a 64-bit revision.
 * Read rejects a result outside AdministrativeAuthenticationResult or a negative revision.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeHelloResponseMessage(AdministrativeAuthenticationResult Result, long Revision)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Result);
        writer.WriteInt64(Revision);
    }

    public static AdministrativeHelloResponseMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        long revision = reader.ReadInt64();
        // Both fields are checked before Complete, so a bad value throws InvalidDataException
        // whatever bytes follow. For example, revision -1 throws while 0 passes.
        if (!Enum.IsDefined((AdministrativeAuthenticationResult)result) || revision < 0)
        {
            throw new InvalidDataException("The administrative authentication result is invalid.");
        }

        reader.Complete();
        return new AdministrativeHelloResponseMessage((AdministrativeAuthenticationResult)result, revision);
    }
}
