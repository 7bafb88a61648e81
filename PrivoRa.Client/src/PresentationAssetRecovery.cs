/*
 * Decides which asset-loading exceptions are recoverable and asks the patch client for the
 * affected asset, preferring the file name a FileNotFoundException carries over the asset name
 * given.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Patching;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client;

internal static class PresentationAssetRecovery
{
    public static bool IsRecoverable(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidDataException or KeyNotFoundException;

    public static void Demand(Exception exception, string asset) => PatchClient.Demand(
        exception is FileNotFoundException { FileName: { } fileName } ? fileName : asset);

    public static void DemandMissing(string asset) => PatchClient.Demand(asset);
}
