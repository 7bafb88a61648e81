using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Sent by a client after it opens a connection.
/// </summary>
public readonly record struct ClientHelloMessage(
	int ProtocolVersion,
	string CoreVersion,
	ContentLanguage Language)
{
	/// <summary>
	/// Writes this request in wire order.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteInt32(ProtocolVersion);
		writer.WriteString(CoreVersion);
		// The cast keeps only the low byte, so ContentLanguage values above 255 would not
		// round-trip.
		writer.WriteByte((byte)Language);
	}

	/// <summary>
	/// Reads and validates a client hello payload.
	/// </summary>
	public static ClientHelloMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// Reads follow Write's order: an Int32 version, a string limited to 64, then one language
		// byte.
		ClientHelloMessage message = new(
			reader.ReadInt32(),
			reader.ReadString(64),
			(ContentLanguage)reader.ReadByte());

		reader.Complete();

		// The cast accepts any byte. This check rejects a byte not named in ContentLanguage.
		if (!Enum.IsDefined(message.Language))
			throw new InvalidDataException("The client content language is invalid.");

		return message;
	}
}

/// <summary>
/// Sent by a server when both protocol generations are compatible.
/// </summary>
public readonly record struct ServerHelloMessage(int ProtocolVersion, string CoreVersion)
{
	/// <summary>
	/// Writes this response in wire order.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteInt32(ProtocolVersion);
		writer.WriteString(CoreVersion);
	}

	/// <summary>
	/// Reads a server hello payload.
	/// </summary>
	public static ServerHelloMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// The version and core string are returned as read. No compatibility check is made here.
		ServerHelloMessage message = new(
			reader.ReadInt32(),
			reader.ReadString(64));

		reader.Complete();

		return message;
	}
}

/// <summary>
/// Sent by a server when the connecting client must update.
/// </summary>
public readonly record struct UpdateRequiredMessage(int ProtocolVersion, string CoreVersion)
{
	/// <summary>
	/// Writes this update notice in wire order.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteInt32(ProtocolVersion);
		writer.WriteString(CoreVersion);
	}

	/// <summary>
	/// Reads an update notice payload.
	/// </summary>
	public static UpdateRequiredMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// Same layout and read order as ServerHelloMessage: an Int32, then a string limited to 64.
		UpdateRequiredMessage message = new(
			reader.ReadInt32(),
			reader.ReadString(64));

		reader.Complete();

		return message;
	}
}
