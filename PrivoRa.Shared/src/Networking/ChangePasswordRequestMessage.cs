namespace PrivoRa.Shared.Networking;

/// <summary>
/// Requests a password change after proving the account's current password.
/// </summary>
public readonly record struct ChangePasswordRequestMessage(
	string Email,
	string CurrentPassword,
	string NewPassword)
{
	/// <summary>
	/// Writes this request as three length-prefixed UTF-8 strings.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		// Email, current password, new password: Read depends on this exact order.
		writer.WriteString(Email);
		writer.WriteString(CurrentPassword);
		writer.WriteString(NewPassword);
	}

	/// <summary>
	/// Reads a password-change request and rejects oversized string fields.
	/// </summary>
	public static ChangePasswordRequestMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// Arguments evaluate left to right. The email gets the 1016 limit and both passwords get
		// 512, matching the three writes in order.
		ChangePasswordRequestMessage message = new(
			reader.ReadString(1016),
			reader.ReadString(512),
			reader.ReadString(512));

		reader.Complete();

		return message;
	}
}
