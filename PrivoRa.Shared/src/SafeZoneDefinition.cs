/*
 * Immutable record placing a safe zone on a map with class and type rules.
 */
namespace PrivoRa.Shared;

public readonly record struct SafeZoneDefinition(
    long Id,
    long MapId,
    int X,
    int Y,
    int Size,
    CharacterClassFlags AllowedClasses,
    SafeZoneType Type);
