namespace PrivoRa.Shared.Networking;

/// <summary>Defines the authoritative networking limits displayed and configurable from the server console.</summary>
/// <remarks>These values are the server-global top-level limits for listeners, connections, timeouts and outbound queues.</remarks>
public sealed record AdministrativeNetworkSettings
{
	/// <summary>The maximum number of concurrent gameplay connections.</summary>
	public int MaximumGameplayConnections { get; init; } = 512;

	/// <summary>The maximum number of concurrent gameplay connections accepted from one network endpoint.</summary>
	public int MaximumGameplayConnectionsPerAddress { get; init; } = 16;

	/// <summary>The maximum number of concurrent gameplay handshakes.</summary>
	public int MaximumGameplayHandshakes { get; init; } = 32;

	/// <summary>The maximum number of concurrent administrative connections.</summary>
	public int MaximumAdministrativeConnections { get; init; } = 4;

	/// <summary>The maximum number of concurrent administrative connections accepted from one network endpoint.</summary>
	public int MaximumAdministrativeConnectionsPerAddress { get; init; } = 4;

	/// <summary>The maximum number of concurrent administrative handshakes.</summary>
	public int MaximumAdministrativeHandshakes { get; init; } = 2;

	/// <summary>The maximum whole-second duration for protocol negotiation and authentication.</summary>
	public int HandshakeTimeoutSeconds { get; init; } = 10;

	/// <summary>The maximum whole-second interval without an inbound gameplay frame.</summary>
	public int GameplayIdleTimeoutSeconds { get; init; } = 300;

	/// <summary>The maximum whole-second interval without an inbound administrative frame.</summary>
	public int AdministrativeIdleTimeoutSeconds { get; init; } = 120;

	/// <summary>The maximum whole-second duration for a started frame payload.</summary>
	public int FramePayloadTimeoutSeconds { get; init; } = 15;

	/// <summary>The whole-second interval for client-server heartbeat frames.</summary>
	public int HeartbeatIntervalSeconds { get; init; } = 30;

	/// <summary>The maximum whole-second absence of inbound heartbeat progress.</summary>
	public int HeartbeatTimeoutSeconds { get; init; } = 90;

	/// <summary>The maximum whole-second duration for flushing a graceful close.</summary>
	public int CloseFlushTimeoutSeconds { get; init; } = 2;

	/// <summary>The maximum gameplay frames queued for one connection.</summary>
	public int MaximumQueuedGameplayFramesPerConnection { get; init; } = 64;

	/// <summary>The maximum gameplay payload bytes queued for one connection.</summary>
	public int MaximumQueuedGameplayPayloadBytesPerConnection { get; init; } = 256 * 1024;

	/// <summary>The shared maximum gameplay payload bytes queued across clients.</summary>
	public long MaximumQueuedGameplayPayloadBytes { get; init; } = 16L * 1024 * 1024;

	/// <summary>The maximum outbound gameplay bytes pending across clients.</summary>
	public long MaximumQueuedGameplayOutboundBytes { get; init; } = 4L * 1024 * 1024;

	/// <summary>The maximum queued administrative frames for one connection.</summary>
	public int MaximumQueuedAdministrativeOutboundFrames { get; init; } = 8;

	/// <summary>The maximum queued administrative bytes for one connection.</summary>
	public long MaximumQueuedAdministrativeOutboundBytes { get; init; } = 20L * 1024 * 1024;

	/// <summary>
	/// This is the wire layout, and Read must consume the same fields in the same order with the
	/// same widths. Three fields are written as Int64, so changing any property between int and
	/// long, or reordering a call here without doing the same in Read, misaligns every field after
	/// it.
	/// </summary>
	internal void Write(PacketWriter writer)
	{ writer.WriteInt32(MaximumGameplayConnections); writer.WriteInt32(MaximumGameplayConnectionsPerAddress); writer.WriteInt32(MaximumGameplayHandshakes); writer.WriteInt32(MaximumAdministrativeConnections); writer.WriteInt32(MaximumAdministrativeConnectionsPerAddress); writer.WriteInt32(MaximumAdministrativeHandshakes); writer.WriteInt32(HandshakeTimeoutSeconds); writer.WriteInt32(GameplayIdleTimeoutSeconds); writer.WriteInt32(AdministrativeIdleTimeoutSeconds); writer.WriteInt32(FramePayloadTimeoutSeconds); writer.WriteInt32(HeartbeatIntervalSeconds); writer.WriteInt32(HeartbeatTimeoutSeconds); writer.WriteInt32(CloseFlushTimeoutSeconds); writer.WriteInt32(MaximumQueuedGameplayFramesPerConnection); writer.WriteInt32(MaximumQueuedGameplayPayloadBytesPerConnection); writer.WriteInt64(MaximumQueuedGameplayPayloadBytes); writer.WriteInt64(MaximumQueuedGameplayOutboundBytes); writer.WriteInt32(MaximumQueuedAdministrativeOutboundFrames); writer.WriteInt64(MaximumQueuedAdministrativeOutboundBytes); }
	/// <summary>
	/// Mirrors Write exactly: nineteen values, with Int64 for the three long properties. Adding a
	/// setting means appending it at the same position in both methods, or older and newer peers
	/// will misread each other.
	/// </summary>
	internal static AdministrativeNetworkSettings Read(ref PacketReader reader)
	{ return new AdministrativeNetworkSettings { MaximumGameplayConnections = reader.ReadInt32(), MaximumGameplayConnectionsPerAddress = reader.ReadInt32(), MaximumGameplayHandshakes = reader.ReadInt32(), MaximumAdministrativeConnections = reader.ReadInt32(), MaximumAdministrativeConnectionsPerAddress = reader.ReadInt32(), MaximumAdministrativeHandshakes = reader.ReadInt32(), HandshakeTimeoutSeconds = reader.ReadInt32(), GameplayIdleTimeoutSeconds = reader.ReadInt32(), AdministrativeIdleTimeoutSeconds = reader.ReadInt32(), FramePayloadTimeoutSeconds = reader.ReadInt32(), HeartbeatIntervalSeconds = reader.ReadInt32(), HeartbeatTimeoutSeconds = reader.ReadInt32(), CloseFlushTimeoutSeconds = reader.ReadInt32(), MaximumQueuedGameplayFramesPerConnection = reader.ReadInt32(), MaximumQueuedGameplayPayloadBytesPerConnection = reader.ReadInt32(), MaximumQueuedGameplayPayloadBytes = reader.ReadInt64(), MaximumQueuedGameplayOutboundBytes = reader.ReadInt64(), MaximumQueuedAdministrativeOutboundFrames = reader.ReadInt32(), MaximumQueuedAdministrativeOutboundBytes = reader.ReadInt64() }; }
}

/// <summary>Defines the authoritative SMTP-relay configuration used by account-verification messages.</summary>
public sealed record AdministrativeEmailSettings
{
	/// <summary>Determines whether the server transmits account-verification messages.</summary>
	public bool Enabled { get; init; }

	/// <summary>The SMTP relay host name or address.</summary>
	public string Host { get; init; } = string.Empty;

	/// <summary>The SMTP relay port.</summary>
	public int Port { get; init; } = 587;

	/// <summary>Determines whether the SMTP connection requires transport security.</summary>
	public bool EnableTls { get; init; } = true;

	/// <summary>The optional SMTP account identity.</summary>
	public string UserName { get; init; } = string.Empty;

	/// <summary>The optional SMTP account password.</summary>
	public string Password { get; init; } = string.Empty;

	/// <summary>The sender email address.</summary>
	public string FromAddress { get; init; } = string.Empty;

	/// <summary>The sender display name.</summary>
	public string FromName { get; init; } = "PrivoRa";

	/// <summary>The maximum SMTP delivery duration in milliseconds.</summary>
	public int TimeoutMilliseconds { get; init; } = 15000;

	/// <summary>
	/// The password is written in plain form inside this payload, as the request's summary says
	/// secret SMTP values are included. The field order must stay the same as in Read.
	/// </summary>
	internal void Write(PacketWriter writer)
	{ AdministrativeServerSettings.WriteBoolean(writer, Enabled); writer.WriteString(Host); writer.WriteInt32(Port); AdministrativeServerSettings.WriteBoolean(writer, EnableTls); writer.WriteString(UserName); writer.WriteString(Password); writer.WriteString(FromAddress); writer.WriteString(FromName); writer.WriteInt32(TimeoutMilliseconds); }
	/// <summary>
	/// The string limits bound what a peer can make the reader accept: 1024 for most text and 2048
	/// for the password. A value longer than its limit cannot be read back, so settings that are
	/// saved must fit these limits.
	/// </summary>
	internal static AdministrativeEmailSettings Read(ref PacketReader reader)
	{ return new AdministrativeEmailSettings { Enabled = AdministrativeServerSettings.ReadBoolean(ref reader), Host = reader.ReadString(1024), Port = reader.ReadInt32(), EnableTls = AdministrativeServerSettings.ReadBoolean(ref reader), UserName = reader.ReadString(1024), Password = reader.ReadString(2048), FromAddress = reader.ReadString(1024), FromName = reader.ReadString(1024), TimeoutMilliseconds = reader.ReadInt32() }; }
}

/// <summary>Requests the complete authoritative server settings, including secret SMTP values.</summary>
public readonly record struct AdministrativeServerSettingsRequestMessage(string RequestId)
{
	/// <summary>
	/// The payload holds only the request identity, and it must be 32 characters or fewer for Read
	/// to accept it.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteString(RequestId);
	}

	/// <summary>
	/// A new reader is built for each payload, so nothing is carried over from one message to the
	/// next.
	/// </summary>
	public static AdministrativeServerSettingsRequestMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// A "N" format GUID is exactly 32 hex digits with no hyphens, so a 32-character read limit
		// fits the only identity that ValidateRequestId accepts and refuses anything longer before
		// it is parsed.
		AdministrativeServerSettingsRequestMessage message = new(reader.ReadString(32));
		// The identity is checked before Complete, so a malformed identity is reported as an
		// invalid identity rather than as a framing problem further on.
		ValidateRequestId(message.RequestId);
		// This runs only after every field has been read and the identity accepted, so it is the
		// last step before the message is returned.
		reader.Complete();
		return message;
	}

	internal static void ValidateRequestId(string requestId)
	{
		// Only the 32-digit "N" form passes; hyphenated, braced, empty or null identities all
		// throw, so senders must format their GUID with "N".
		if (!Guid.TryParseExact(requestId, "N", out _)) throw new InvalidDataException("The administrative server-settings request identity is invalid.");
	}
}
