/*
 * Turns the configured patch address into an absolute URI.
 */
namespace PrivoRa.Client.Patching;

internal static class PatchAddress
{
    public static Uri? Resolve(string? configuredAddress)
    {
        var value = (configuredAddress ?? "https://download.example/").Trim();
        // A null setting falls back to the default, but a blank one yields null.
        if (value.Length == 0) return null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var address) || !value.EndsWith('/'))
            throw new InvalidDataException("The configured PatchAddress must be an absolute URL that ends with '/'.");
        return address;
    }
}
