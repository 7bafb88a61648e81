/*
 * Holds a main PNG byte array with integer placement and shadow values, plus optional shadow and
 * overlay PNG bytes. The main image is set by the constructor and the other members are init-only.
 */
namespace PrivoRa.AssetLibrary.Authoring;

/// <summary>
/// A PNG image and its PrivoRa authoring metadata.
/// </summary>
public sealed class AuthoringImage
{
    public AuthoringImage(byte[] mainPng)
    {
        MainPng = mainPng;
    }

    public byte[] MainPng { get; }

    public int X { get; init; }

    public int Y { get; init; }

    public int ShadowType { get; init; }

    public int ShadowX { get; init; }

    public int ShadowY { get; init; }

    public byte[]? ShadowPng { get; init; }

    public byte[]? OverlayPng { get; init; }
}
