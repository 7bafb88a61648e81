/*
 * Defines the asset paths for the login and selection files and lets callers check whether each
 * set is on disk. It also asks PatchClient for any selection file that is still missing.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Patching;

internal static class ClientBootstrap
{
    private static readonly string[] LoginFiles =
    [
        Path.Combine(ClientAssetPaths.SoundDirectory, "Shared", "Interface.maau"),
        MapAssetPaths.GetSharedLibraryPath(ClientAssetPaths.DataDirectory, "Interface.maim")
    ];

    private static readonly string[] SelectionFiles =
    [
        MapAssetPaths.GetSharedLibraryPath(ClientAssetPaths.DataDirectory, "Selection.Icons.maim"),
        MapAssetPaths.GetSharedLibraryPath(ClientAssetPaths.DataDirectory, "Selection.Portraits.maim")
    ];

    public static IReadOnlyList<string> RequiredLoginFiles => LoginFiles;
    public static bool LoginFilesAvailable => Available(LoginFiles);
    public static bool SelectionFilesAvailable => Available(SelectionFiles);

    public static void DemandSelectionFiles() => Demand(SelectionFiles);

    /// <summary>
    /// True only when every file exists; an empty list gives true.
    /// </summary>
    private static bool Available(IEnumerable<string> files) => files.All(File.Exists);

    private static void Demand(IEnumerable<string> files)
    {
        // Files already on disk are skipped, so only missing ones are demanded.
        foreach (var path in files)
            if (!File.Exists(path)) PatchClient.Demand(path);
    }
}
