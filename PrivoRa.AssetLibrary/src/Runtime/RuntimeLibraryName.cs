/*
 * Converts runtime entry names to and from UTF-8 and applies the same check both ways: a name must
 * not be empty or whitespace and must contain no character the platform forbids in file names.
 * Decode turns malformed UTF-8 into InvalidDataException, and contentType only feeds the error
 * messages.
 */
using System.IO;
using System.Text;

namespace PrivoRa.AssetLibrary.Runtime;

/// <summary>
/// Shared, verified UTF-8 encoding for optional runtime library entry names.
/// </summary>
internal static class RuntimeLibraryName
{
    /// <summary>
    /// Emits no BOM, and throws on invalid bytes or unpaired surrogates instead of replacing them.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] Encode(string name, string contentType)
    {
        // An unpaired surrogate passes Validate and then makes GetBytes throw
        // EncoderFallbackException, which is not wrapped here.
        Validate(name, contentType);
        return StrictUtf8.GetBytes(name);
    }

    public static string Decode(ReadOnlySpan<byte> encodedName, string contentType)
    {
        try
        {
            var name = StrictUtf8.GetString(encodedName);
            Validate(name, contentType);
            return name;
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                $"A named runtime {contentType} entry is not valid UTF-8.",
                exception);
        }
    }

    private static void Validate(string name, string contentType)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidDataException(
                $"A named runtime {contentType} entry must have a non-empty name.");
        }

        // The forbidden set comes from Path.GetInvalidFileNameChars and so differs by platform;
        // the path separators it contains are rejected, which keeps each name a single file key.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException(
                $"The runtime {contentType} name '{name}' must be a filename key, not a path.");
        }
    }
}
