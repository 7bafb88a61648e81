/*
 * Returns a short reason code when an auto-follower should not engage a target, or null when it
 * may fight.
 */
namespace PrivoRa.Client.World;

internal static class AutoFollowCombatPolicy
{
    public static string? GetRejectionReason(
        bool leaderIsOnCurrentMap,
        bool leaderIsDead,
        int leaderDistance,
        int targetLeaderDistance,
        bool targetsLocalCombatant)
    {
        if (!leaderIsOnCurrentMap)
            return "leader-map";

        if (leaderDistance > 10)
            return "leader-distance";

        if (targetLeaderDistance > 8)
            return "target-distance";

        // A dead leader, or one further than 6 away, blocks combat only while
        // targetsLocalCombatant is false.
        return (leaderIsDead || leaderDistance > 6)
            && !targetsLocalCombatant
                ? "not-engaged"
                : null;
    }
}
