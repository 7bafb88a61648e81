using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Requests creation of one client-owned account.
/// </summary>
public readonly record struct CreateAccountRequestMessage(string Account, string Password)
{
	/// <summary>
	/// Writes this request as two length-prefixed UTF-8 strings.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		// Field order must stay account, then password, to match Read.
		writer.WriteString(Account);
		writer.WriteString(Password);
	}

	/// <summary>
	/// Reads an account-creation request and rejects oversized account or password text.
	/// </summary>
	public static CreateAccountRequestMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		// Arguments evaluate left to right, so the account gets the 1016 limit and the password
		// gets 512, mirroring Write's order.
		CreateAccountRequestMessage message = new(
			reader.ReadString(1016),
			reader.ReadString(512));

		reader.Complete();

		return message;
	}
}

/// <summary>
/// Reports whether an account-creation request established a new account.
/// </summary>
public readonly record struct CreateAccountResponseMessage(CreateAccountResult Result)
{
	/// <summary>
	/// Writes this response as one enum byte.
	/// </summary>
	public void Write(PacketWriter writer)
	{
		writer.WriteByte((byte)Result);
	}

	/// <summary>
	/// Reads an account-creation response and rejects an undefined result byte.
	/// </summary>
	public static CreateAccountResponseMessage Read(ReadOnlySpan<byte> payload)
	{
		PacketReader reader = new(payload);
		byte result = reader.ReadByte();

		// The cast accepts any byte. Values not named in CreateAccountResult are rejected here
		// instead of becoming an unnamed enum value.
		if (!Enum.IsDefined<CreateAccountResult>((CreateAccountResult)result))
			throw new InvalidDataException("The account-creation result is invalid.");

		// Reached only for a defined result, after the single byte is consumed.
		reader.Complete();

		return new CreateAccountResponseMessage((CreateAccountResult)result);
	}
}
