/*
 * Builds patch server addresses. Every patch list request is resolved against the root address and
 * gets a fresh GUID query value, so each request URL is distinct.
 */
namespace PrivoRa.Shared.Patching;

public static class PatchLocations {
    public const string DefaultRootAddress =
        "https://download.example/";
    public const string ContentManagerDirectory = "ContentManager";
    public const string ContentManagerPrefix = ContentManagerDirectory + "/";
    public const string DefaultContentManagerAddress =
        DefaultRootAddress + ContentManagerPrefix;

    public static Uri CreatePatchListRequestUri(Uri rootAddress) =>
        new(rootAddress, $"{PatchList.FileName}?request={Guid.NewGuid():N}");
}
