/*
 * Immutable Auto Play recovery state, compared by value as a record.
 */
namespace PrivoRa.Client.World;

internal sealed record AutoPlayRecovery(
    bool Enabled,
    long? HuntingMapId,
    int RevivalAttempts,
    AutoPlayRecoveryPhase Phase);
