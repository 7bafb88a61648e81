/*
 * Raises an action count by the extra actions needed to offset regeneration between them.
 */
using System;
using System.Linq;

namespace PrivoRa.Client.World;

internal static class NaturalRegenerationEstimate
{
    public static double AdjustActionCount(
      double count,
      double damagePerAction,
      double regenerationPerAction,
      int intervalMilliseconds,
      int blockedMilliseconds)
    {
        if (!double.IsFinite(count) ||
            count <= 1.0)
            return count;

        // Gaps between actions, less those covered by the blocked time: count 5, blocked 1000,
        // interval 500 gives 2.
        var regenerations =
          Math.Max(
            0.0,
            count
              - 1.0
              - (double)blockedMilliseconds
                / intervalMilliseconds);

        if (regenerations == 0.0)
            return count;

        // If regeneration keeps pace with damage, no finite count suffices.
        if (damagePerAction <= regenerationPerAction)
            return double.PositiveInfinity;

        return count
          + regenerations
            * regenerationPerAction
            / (damagePerAction - regenerationPerAction);
    }
}
