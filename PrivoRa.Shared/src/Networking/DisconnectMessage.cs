using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Stores an optional typed reason provided alongside disconnect close codes.
/// </summary>
public readonly record struct DisconnectMessage(DisconnectReason Reason, string Detail)
{
	/// <summary>
	/// Writes this disconnect notice as one enum byte followed by UTF-8 detail text.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteByte((byte)Reason);
		writer.WriteString(Detail);
	}

	/// <summary>
	/// Reads a disconnect notice and rejects undefined enum bytes or oversized detail.
	/// </summary>
	public static DisconnectMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// The cast accepts any byte. The IsDefined check below is what restricts it to named
		// reasons.
		DisconnectReason reason = (DisconnectReason)reader.ReadByte();

		if (!Enum.IsDefined(reason))
			throw new InvalidDataException("The disconnect reason is invalid.");

		// The detail is read only after the reason passes the check, with a limit of 256, smaller
		// than the account fields.
		DisconnectMessage message = new(
			reason,
			reader.ReadString(256));

		reader.Complete();

		return message;
	}
}
