/*
 * Immutable snapshot of the user's position, action, outstanding sequence and action and run
 * timings in milliseconds.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World.Objects
	{
	internal readonly record struct UserMovementDiagnosticState(
		int X,
		int Y,
		MapDirection Direction,
		MapObjectAction Action,
		int? OutstandingSequence,
		double ActionAvailableInMilliseconds,
		double RunAvailableForMilliseconds,
		double RunBlockedForMilliseconds);
	}
