using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Requests a client-owned login from account and password text.
/// </summary>
public readonly record struct LoginRequestMessage(string Account, string Password)
{
	/// <summary>
	/// Writes this request as two length-prefixed UTF-8 strings.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteString(Account);
		writer.WriteString(Password);
	}

	/// <summary>
	/// Reads a login request and rejects oversized account or password text.
	/// </summary>
	public static LoginRequestMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// C# evaluates constructor arguments left to right, so the account is read before the
		// password. This matches the order Write uses, and swapping them would misparse every
		// request.
		LoginRequestMessage message = new(
			reader.ReadString(1016),
			reader.ReadString(512));

		// Called only after both strings are read, so it checks the position after the last field.
		reader.Complete();

		return message;
	}
}

/// <summary>
/// Reports whether the supplied account and password were accepted.
/// </summary>
public readonly record struct LoginResponseMessage(LoginResult Result)
{
	/// <summary>
	/// Writes this response as one enum byte.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		// The enum travels as one byte, so only LoginResult values from 0 to 255 round-trip
		// unchanged.
		writer.WriteByte((byte)Result);
	}

	/// <summary>
	/// Reads a login response and rejects an undefined result byte.
	/// </summary>
	public static LoginResponseMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		byte result = reader.ReadByte();

		// The cast alone accepts any byte. This check turns values not named in LoginResult into
		// an InvalidDataException.
		if (!Enum.IsDefined<LoginResult>((LoginResult)result))
			throw new InvalidDataException("The login result is invalid.");

		reader.Complete();

		return new LoginResponseMessage((LoginResult)result);
	}
}
