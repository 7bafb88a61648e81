namespace PrivoRa.Shared.World;

/// <summary>
/// Image and map files under the data folder, laid out like the sound folder: Shared/ for files
/// every profile uses, and one folder per profile, with its maps in Maps/.
/// </summary>
public static class MapAssetPaths
{
    public const string SharedDirectoryName = "Shared";
    public const string MapDirectoryName = "Maps";
    public const string MiniMapLibraryFileName = "MiniMap.maim";

    public static string GetSharedLibraryPath(string dataDirectory, string fileName) =>
        Path.Combine(dataDirectory, SharedDirectoryName, fileName);

    public static string GetLibraryDirectory(string dataDirectory, MirProfile profile) =>
        Path.Combine(dataDirectory, profile.ToString());

    /// <summary>
    /// fileName is the map definition's FileName, without the extension.
    /// </summary>
    public static string GetMapPath(string dataDirectory, MirProfile profile, string fileName) =>
        Path.Combine(GetLibraryDirectory(dataDirectory, profile), MapDirectoryName, fileName + MapFile.FileExtension);

    public static string GetMiniMapLibraryPath(string dataDirectory, MirProfile profile) =>
        Path.Combine(GetLibraryDirectory(dataDirectory, profile), MiniMapLibraryFileName);
}
