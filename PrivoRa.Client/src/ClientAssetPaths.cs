namespace PrivoRa.Client;

/// <summary>
/// Where the client finds its files. Root is the folder that holds PrivoRa.Client.exe (and, in an
/// installation, PrivoRa.Patcher.exe and the Patch folder); patch entries are relative to it, so
/// the data and sound folders sit beneath it.
/// </summary>
internal static class ClientAssetPaths
{
    public static string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));

    public static string DataDirectory { get; } = Path.Combine(Root, "Data");

    public static string SoundDirectory { get; } = Path.Combine(Root, "Sound");

    /// <summary>
    /// True when the client runs from a build inside a source checkout: Root or one of its parent
    /// folders holds PrivoRa.sln. Such a root is never patched or updated, and the server defaults
    /// to this machine.
    /// </summary>
    public static bool UsesDevelopmentRoot { get; } = IsInsideSourceCheckout(Root);

    private static bool IsInsideSourceCheckout(string directory)
    {
        for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
        {
            if (File.Exists(Path.Combine(current.FullName, "PrivoRa.sln")))
                return true;
        }
        return false;
    }
}
