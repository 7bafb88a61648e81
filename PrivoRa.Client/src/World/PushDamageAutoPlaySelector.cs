/*
 * Chooses, for auto-play, where to stand and which way to push a monster with the class's push
 * skill, and estimates the expected damage. CanAfford and GetMagic gate the call. Select then
 * rejects targets the skill cannot move. It derives a success chance and a power range, and scores
 * each of the eight-way directions. Candidates come from the caller's route-distance map and
 * tile-availability test. The cheapest reachable standing tile wins, and expected damage breaks
 * ties.
 */
using System.Drawing;
using ClientUser = PrivoRa.Client.World.Objects.UserObject;
using ClientMonster = PrivoRa.Client.World.Objects.MonsterObject;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal readonly record struct PushDamageDecision(
    MagicWindowEntry Entry,
    Point Origin,
    MapDirection Direction,
    int RouteSteps,
    double ExpectedDamage);

internal static class PushDamageAutoPlaySelector
{
    /// <summary>
    /// Reads Learned without a null check, so callers must pass a learned entry; Select calls it
    /// only after that check passes. For Mir3DragonRepulse, cost is read as per-mille of the
    /// maximum pools: with MaxHealth 2000 and cost 50, health must be at least 200 (the 10% floor)
    /// and above 100.
    /// </summary>
    public static bool CanAfford(ClientUser user, MagicWindowEntry entry)
    {
        var cost = entry.Definition.GetManaCost(entry.Learned!.Value.Level);
        return entry.Definition.Type == MagicType.Mir3DragonRepulse
            ? user.Health >= user.MaxHealth / 10 && user.Mana >= user.MaxMana / 10
                && user.Health > (long)user.MaxHealth * cost / 1_000
                && user.Mana > (long)user.MaxMana * cost / 1_000
            : user.Mana >= cost;
    }

    public static MagicType GetMagic(MirProfile profile, CharacterClass characterClass)
    {
        return profile switch
        {
            MirProfile.Mir3 => characterClass switch
            {
                CharacterClass.Warrior => MagicType.Mir3ShoulderDash,
                CharacterClass.Wizard => MagicType.Mir3Repulsion,
                CharacterClass.Taoist => MagicType.Mir3TaoistCombatKick,
                CharacterClass.Assassin => MagicType.Mir3DragonRepulse,
                _ => MagicType.None,
            },
            MirProfile.Mir2 => characterClass switch
            {
                CharacterClass.Warrior => MagicType.Mir2ShoulderDash,
                CharacterClass.Wizard => MagicType.Mir2Repulsion,
                CharacterClass.Taoist => MagicType.Mir2EnergyRepulsor,
                CharacterClass.Assassin => MagicType.Mir2FireBurst,
                _ => MagicType.None,
            },
            _ => MagicType.None,
        };
    }

    /// <summary>
    /// Returns null when the skill is not auto-use, unaffordable, not the class's push skill, or
    /// when no direction has a reachable origin and a free tile behind the target.
    /// </summary>
    public static PushDamageDecision? Select(
        ClientUser user,
        ClientMonster target,
        MagicWindowEntry entry,
        IReadOnlyDictionary<Point, int> routeDistances,
        Func<Point, bool> isAvailable,
        int maximumRouteSteps)
    {
        // The Learned pattern comes first, so CanAfford never sees a null Learned.
        if (entry.Learned is not { AutoUse: true } learned || !CanAfford(user, entry))
        {
            return null;
        }

        var magic = entry.Definition;
        // Owned monsters, dead ones, ones without basic data and ones flagged CannotPush are never
        // chosen.
        if (magic.Type != GetMagic(user.Appearance.Profile, user.Appearance.Class)
            || target.OwnerObjectId != 0
            || target.IsDead
            || target.Definition.Basic is not { } basic
            || (basic.Flags & MonsterFlags.CannotPush) != 0)
        {
            return null;
        }

        var mirFour = magic.Type == MagicType.Mir3DragonRepulse;
        // Except for mirFour, a higher-level monster is refused. Mir3Repulsion and
        // Mir3TaoistCombatKick also refuse an equal level.
        if (!mirFour
            && (basic.Level > user.Level || (magic.Type is MagicType.Mir3Repulsion or MagicType.Mir3TaoistCombatKick && basic.Level == user.Level)))
        {
            return null;
        }

        // For Mir3Repulsion at skill level 2, user level 40 and monster level 38, the chance is (6
        // + 6 + 40 - 38) / 16 = 0.875. Other skills use the numerator and denominator parameters,
        // clamped to 0..1.
        var successChance = mirFour
            ? 1
            : magic.Type == MagicType.Mir3Repulsion
                ? Math.Clamp((6 + learned.Level * 3 + user.Level - basic.Level) / 16d, 0, 1)
                : Math.Clamp(
                    (magic.GetParameter(MagicParameterType.SuccessChanceNumerator, learned.Level) + user.Level - basic.Level)
                    / (double)magic.GetParameter(MagicParameterType.SuccessChanceDenominator, learned.Level),
                    0,
                    1);
        if (successChance <= 0)
        {
            return null;
        }

        var independentExpansion = magic.Type is MagicType.Mir2ShoulderDash or MagicType.Mir3ShoulderDash;
        // The power range is the number of tiles a push may move the target. mirFour always pushes
        // exactly one tile. Non-Mir3 skills span base to base + variance - 1.
        var (minimumPower, maximumPower) = mirFour
            ? (1, 1)
            : magic.Type is MagicType.Mir3ShoulderDash or MagicType.Mir3Repulsion or MagicType.Mir3TaoistCombatKick
                ? magic.GetPowerRange(learned.Level)
                : (minimumPower: magic.GetParameter(
                        independentExpansion
                            ? MagicParameterType.MaximumDistance
                            : MagicParameterType.PushDistance,
                        learned.Level),
                    maximumPower: magic.GetParameter(independentExpansion
                            ? MagicParameterType.MaximumDistance
                            : MagicParameterType.PushDistance,
                        learned.Level)
                    + magic.GetParameter(MagicParameterType.DistanceVariance, learned.Level) - 1);

        PushDamageDecision? best = null;
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            var offset = MovementRules.GetOffset(direction);
            // The origin is the tile on the opposite side of the target, so a push from there
            // moves the target along the direction.
            var origin = new Point(target.FinalLocation.X - offset.X, target.FinalLocation.Y - offset.Y);
            // The user's own tile counts as a valid origin even though it is occupied. Origins
            // missing from routeDistances or beyond maximumRouteSteps are skipped.
            if ((origin != user.Location && !isAvailable(origin))
                || !routeDistances.TryGetValue(origin, out var routeSteps) || routeSteps > maximumRouteSteps)
            {
                continue;
            }

            var availableSteps = 0;
            // Counts the free tiles in a row behind the target, stopping at the first blocked one
            // and never exceeding maximumPower.
            for (var step = 1; step <= maximumPower; step++)
            {
                var possibleTarget = new Point(
                    target.FinalLocation.X + offset.X * step,
                    target.FinalLocation.Y + offset.Y * step);
                if (!isAvailable(possibleTarget))
                {
                    break;
                }

                availableSteps++;
            }

            // Shoulder-dash skills need the full maximumPower run clear; other skills need at
            // least one free tile.
            if (availableSteps == 0 || (independentExpansion && availableSteps < maximumPower))
            {
                continue;
            }

            var total = 0.0;
            // Each pushed tile counts as one point, so known health caps the count. Unknown health
            // uses int.MaxValue, which leaves it uncapped.
            var health = target.TryGetKnownHealth(out var current, out _) ? current : int.MaxValue;
            for (var range = minimumPower; range <= maximumPower; range++)
            {
                var steps = Math.Min(health, Math.Min(availableSteps, range));
                if (independentExpansion)
                {
                    // Each further tile only counts if every earlier push succeeded. With chance
                    // 0.5 and 3 steps this gives 0.5 + 0.25 + 0.125 = 0.875.
                    for (var removed = 1; removed <= steps; removed++)
                    {
                        total += Math.Pow(successChance, removed);
                    }
                }
                else
                {
                    total += steps * successChance;
                }
            }

            // Averages over every power value in the range, treating each as equally likely.
            var decision = new PushDamageDecision(
                entry,
                origin,
                direction,
                routeSteps,
                total / (maximumPower - minimumPower + 1));
            // A shorter route always wins. At equal route length, a strictly higher damage is
            // needed, so the first direction in enum order keeps a tie.
            if (best is null || routeSteps < best.Value.RouteSteps
                || (routeSteps == best.Value.RouteSteps && decision.ExpectedDamage > best.Value.ExpectedDamage))
            {
                best = decision;
            }
        }

        return best;
    }
}
