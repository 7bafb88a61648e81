/*
 * Carries external sign-in requests and responses, each prefixed by enum bytes in a fixed order. A
 * request names a provider and a loopback callback URI, and Read sends the URI through
 * ExternalLoginCallback.Validate, which throws on anything but a strict local address. A response
 * returns a result, a provider and a detail string of up to 2048.
 */
using System.Buffers;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct ExternalLoginRequestMessage(SignInProvider Provider, string CallbackUri)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Provider);
        writer.WriteString(CallbackUri);
    }

    public static ExternalLoginRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        SignInProvider provider = (SignInProvider)reader.ReadByte();
        // The callback URI is bounded by the limit of 256 passed to ReadString before any URI
        // parsing happens.
        string callbackUri = reader.ReadString(256);
        reader.Complete();
        // Only the outside providers, Google and Discord, are accepted here; Password is not.
        if (provider is not (SignInProvider.Google or SignInProvider.Discord))
        {
            throw new InvalidDataException("Invalid external sign-in provider.");
        }

        ExternalLoginCallback.Validate(callbackUri);
        return new ExternalLoginRequestMessage(provider, callbackUri);
    }
}

public readonly record struct ExternalLoginResponseMessage(
    ExternalLoginResult Result,
    SignInProvider Provider,
    string Detail)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Result);
        writer.WriteByte((byte)Provider);
        writer.WriteString(Detail);
    }

    public static ExternalLoginResponseMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        ExternalLoginResult result = (ExternalLoginResult)reader.ReadByte();
        SignInProvider provider = (SignInProvider)reader.ReadByte();
        string detail = reader.ReadString(2048);
        reader.Complete();
        // Responses apply the same provider restriction as requests, and they also require a
        // defined result.
        if (!Enum.IsDefined(result) || provider is not (SignInProvider.Google or SignInProvider.Discord))
        {
            throw new InvalidDataException("Invalid external sign-in response.");
        }

        return new ExternalLoginResponseMessage(result, provider, detail);
    }
}

public static class ExternalLoginCallback
{
    public static void Validate(string value)
    {
        if (!value.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != "http"
            || uri.Host != "127.0.0.1"
            || uri.Port is < 1024 or > 65535
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new InvalidDataException("Invalid local sign-in callback.");
        }

        string path = uri.AbsolutePath;
        // The path must be "/signin/" followed by exactly 64 hex characters: 8 + 64 = 72.
        // AsSpan(8) skips the prefix so only those 64 characters are tested.
        if (!path.StartsWith("/signin/", StringComparison.Ordinal)
            || path.Length != 72
            || !path.AsSpan(8).ContainsOnlyHex())
        {
            throw new InvalidDataException("Invalid local sign-in callback.");
        }
    }

    /// <summary>
    /// An empty span returns true, but the length check above always leaves 64 characters. Both
    /// upper and lower case hex digits are accepted.
    /// </summary>
    private static bool ContainsOnlyHex(this ReadOnlySpan<char> value)
    {
        foreach (char element in value)
        {
            if (!char.IsAsciiHexDigit(element))
            {
                return false;
            }
        }
        return true;
    }
}
