/*
 * Carries the protocol version, core version and password of an administrative hello. Write emits
 * the three fields in the same order Read takes them back, and the record's printed form hides the
 * password.
 */
using System.Text;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeHelloMessage(int ProtocolVersion, string CoreVersion, string Password)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(ProtocolVersion);
        writer.WriteString(CoreVersion);
        writer.WriteString(Password);
    }

    public static AdministrativeHelloMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // Arguments evaluate left to right, so the int32 and both strings come off the reader in
        // Write's order, with the strings read under limits of 64 and 512.
        AdministrativeHelloMessage message = new(reader.ReadInt32(), reader.ReadString(64), reader.ReadString(512));
        reader.Complete();
        return message;
    }

    /// <summary>
    /// Replaces the record's generated member printing so ToString shows the password as
    /// &lt;redacted&gt;.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ProtocolVersion = ");
        builder.Append(ProtocolVersion);
        builder.Append(", CoreVersion = ");
        builder.Append(CoreVersion);
        builder.Append(", Password = <redacted>");
        return true;
    }
}
