/*
 * Immutable value pairing a MagicDefinition with an integer level and a shortcut string.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct MagicTooltipItem(MagicDefinition Definition, int Level, string Shortcut);
