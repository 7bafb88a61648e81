/*
 * Decides whether an auto-following character may harvest or loot, based on whether the leader is
 * alive, on this map and close enough.
 */
namespace PrivoRa.Client.World;

internal static class AutoFollowCollectionPolicy
{
    public static bool CanHarvest(
        bool leaderIsDead,
        bool leaderIsOnCurrentMap,
        int leaderDistance) =>
        !leaderIsDead
        && leaderIsOnCurrentMap
        && leaderDistance <= 6;

    /// <summary>
    /// Looting uses the combat check with the target flag set to false, so it needs a living leader
    /// within 6 and a target within 8 of the leader.
    /// </summary>
    public static bool CanLoot(
        bool leaderIsDead,
        bool leaderIsOnCurrentMap,
        int leaderDistance,
        int targetLeaderDistance) =>
        AutoFollowCombatPolicy.GetRejectionReason(
            leaderIsOnCurrentMap,
            leaderIsDead,
            leaderDistance,
            targetLeaderDistance,
            false) is null;
}
