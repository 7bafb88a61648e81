namespace PrivoRa.Shared.Networking;

/// <summary>
/// Represents a town or safe zone a character is recognized at,
/// with the destination map and coordinates.
/// </summary>
public readonly record struct RecognizedTown(
    long SafeZoneId,
    long MapId,
    int X,
    int Y
);
