/*
 * Identifies one follow-travel attempt; value equality lets a repeated attempt be recognised.
 */
using System.Drawing;

namespace PrivoRa.Client.World;

internal readonly record struct AutoFollowTravelAttempt(
    long LeaderCharacterId,
    long SourceMapId,
    long DestinationMapId,
    Point Destination,
    long NavigationRevision);
