/*
 * Immutable value pairing a player menu action with the object ID and name it targets.
 */
namespace PrivoRa.Client.World;

internal readonly record struct PlayerMenuChoice(PlayerMenuAction Action, long ObjectId, string Name);
