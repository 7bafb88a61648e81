/*
 * Picks the learned damage spell that the player's auto-play casts against an enemy player.
 * SelectDamageMagic keeps the magic window entries that are marked for auto-use, match the
 * caster's profile, appear in the supported list and pass the caller's usability check. It then
 * ranks them by GetDamagePerAction. That score takes GetPower's estimated damage per cast,
 * multiplies it by GetHitWeight's weighted count of opponents the spell's shape would hit, and
 * divides it by the shared cast interval. CanReach reuses the same hit shapes with only the target
 * counted, and every distance is the larger of the X and Y gaps.
 */
namespace PrivoRa.Client.World;

using System.Drawing;
using Objects;
using Shared;
using Shared.Networking;
using Shared.World;

/// <summary>Selects the damage magic for player Auto Play.</summary>
internal static class PlayerAutoPlaySelector
{
    /// <summary>
    /// Any spell type not listed here returns false, so SelectDamageMagic never scores it.
    /// </summary>
    public static bool IsSupportedDamageMagic(MagicType magic) => magic switch
    {
        MagicType.Mir2FireBall or MagicType.Mir2GreatFireBall or MagicType.Mir2HellFire
            or MagicType.Mir2ThunderBolt or MagicType.Mir2FireBang or MagicType.Mir2FireWall
            or MagicType.Mir2Lightning or MagicType.Mir2FrostCrunch or MagicType.Mir2ThunderStorm
            or MagicType.Mir2Vampirism or MagicType.Mir2IceStorm or MagicType.Mir2FlameDisruptor
            or MagicType.Mir2FlameField or MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike
            or MagicType.Mir2SoulFireBall or MagicType.Mir2HeavenlySword or MagicType.Mir2PoisonSword
            or MagicType.Mir2CresentSlash or MagicType.Mir3FireBall or MagicType.Mir3LightningBall
            or MagicType.Mir3IceBolt or MagicType.Mir3GustBlast or MagicType.Mir3AdamantineFireBall
            or MagicType.Mir3ThunderBolt or MagicType.Mir3IceBlades or MagicType.Mir3Cyclone
            or MagicType.Mir3ScortchedEarth or MagicType.Mir3LightningBeam or MagicType.Mir3FrozenEarth
            or MagicType.Mir3BlowEarth or MagicType.Mir3FireWall or MagicType.Mir3FireStorm
            or MagicType.Mir3LightningWave or MagicType.Mir3IceStorm or MagicType.Mir3DragonTornado
            or MagicType.Mir3GreaterFrozenEarth or MagicType.Mir3ChainLightning or MagicType.Mir3MeteorShower
            or MagicType.Mir3Tempest or MagicType.Mir3ThunderStrike or MagicType.Mir3ExplosiveTalisman
            or MagicType.Mir3EvilSlayer or MagicType.Mir3GreaterEvilSlayer or MagicType.Mir3ImprovedExplosiveTalisman
            or MagicType.Mir3HellFire or MagicType.Mir3FlashOfLight => true,
        _ => false
    };

    /// <summary>Selects the usable damage magic with the highest estimated damage per action.</summary>
    public static MagicWindowEntry? SelectDamageMagic(
        UserObject user,
        RemotePlayerObject target,
        IReadOnlyList<RemotePlayerObject> opponents,
        IReadOnlyList<MagicWindowEntry> entries,
        Func<MagicWindowEntry, bool> canUse,
        CombatElement statsAffinity = CombatElement.None,
        long timestamp = 0) => entries
            .Where(entry => entry.Learned is { AutoUse: true }
                && MagicTypeRules.GetProfile(entry.Definition.Type) == user.Appearance.Profile
                && IsSupportedDamageMagic(entry.Definition.Type)
                && canUse(entry))
            .Select(entry => (Entry: entry,
                DamagePerAction: GetDamagePerAction(user, target, opponents, entry, statsAffinity, timestamp)))
            .Where(candidate => candidate.DamagePerAction > 0)
            .OrderByDescending(candidate => candidate.DamagePerAction)
            .ThenBy(candidate => candidate.Entry.Definition
                .GetManaCost(candidate.Entry.Learned!.Value.Level))
            .ThenBy(candidate => candidate.Entry.Definition.Type)
            .Select(candidate => (MagicWindowEntry?)candidate.Entry)
            .FirstOrDefault();

    /// <summary>
    /// The score is power times a penalty factor times hit weight, divided by the shared cast
    /// interval in milliseconds. For example, power 100, weight 2 and an interval of 1000 give 0.2.
    /// A target more than 10 cells away scores 0, which drops the entry in SelectDamageMagic.
    /// </summary>
    internal static double GetDamagePerAction(
        UserObject user,
        RemotePlayerObject target,
        IReadOnlyList<RemotePlayerObject> opponents,
        MagicWindowEntry entry,
        CombatElement statsAffinity = CombatElement.None,
        long timestamp = 0)
    {
        if (Distance(user.Location, target.FinalLocation) > 10)
        {
            return 0;
        }
        var learned = entry.Definition;
        var magic = learned.Type;
        // SelectDamageMagic only passes entries whose Learned has a value, which the
        // null-forgiving access depends on.
        var level = entry.Learned!.Value.Level;
        var actionMilliseconds = MagicTimingRules.GetActionMilliseconds(magic, level);
        var sharedCastInterval = MagicTimingRules.GetSharedCastIntervalMilliseconds(learned.Type, actionMilliseconds);
        // Blizzard and MeteorStrike get a factor of 4 where every other spell gets 1, so their
        // score is raised fourfold before the division.
        var consecutivePenalty = learned.Type is MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike ? 4 : 1;
        return GetPower(user, entry, statsAffinity)
            * consecutivePenalty
            * GetHitWeight(user.Location, target, opponents, entry, timestamp: timestamp)
            / sharedCastInterval;
    }

    /// <summary>
    /// Passing only the target as opponent and false for requireMultipleTargets means one victim is
    /// enough, so Crescent and Heavenly Sword slashes can reach a lone target.
    /// </summary>
    public static bool CanReach(Point origin, RemotePlayerObject target, MagicWindowEntry entry) =>
        Distance(origin, target.FinalLocation) <= 10
        && GetHitWeight(origin, target, [target], entry, false) > 0;

    /// <summary>
    /// Returns how many opponents, weighted, a cast aimed at the target would hit, or 0 when the
    /// target itself lies outside the shape. Spells with no shape case below count as hitting 1.
    /// </summary>
    private static double GetHitWeight(
        Point origin,
        RemotePlayerObject target,
        IReadOnlyList<RemotePlayerObject> opponents,
        MagicWindowEntry entry,
        bool requireMultipleTargets = true,
        long timestamp = 0)
    {
        var magic = entry.Definition.Type;
        var level = entry.Learned!.Value.Level;
        // The cast direction is taken from the caster toward the target's final location.
        var direction = MovementRules.GetDirection(target.FinalLocation.X - origin.X, target.FinalLocation.Y - origin.Y);

        if (magic is MagicType.Mir2CresentSlash or MagicType.Mir2PoisonSword or MagicType.Mir2HeavenlySword)
        {
            var cells = AssassinAutoPlaySelector.GetFootprint(origin, direction, magic);
            if (!cells.Contains(target.FinalLocation))
            {
                return 0;
            }

            // With requireMultipleTargets set, PoisonSword skips opponents already carrying
            // GreenPoison, so an already poisoned target adds no weight.
            var hits = opponents.Count(opponent => cells.Contains(opponent.FinalLocation)
                && (!requireMultipleTargets || magic != MagicType.Mir2PoisonSword
                    || !opponent.GetStatuses(timestamp).Any(status => status.Kind == MonsterStatusKind.GreenPoison)));
            // The or-pattern binds to the is check, so only CresentSlash and HeavenlySword drop to
            // 0 with fewer than two hits. PoisonSword returns its count even when that count is 1.
            return requireMultipleTargets && magic is MagicType.Mir2CresentSlash or MagicType.Mir2HeavenlySword && hits < 2
                ? 0
                : hits;
        }
        if (magic is MagicType.Mir3ScortchedEarth or MagicType.Mir3LightningBeam or MagicType.Mir3FrozenEarth or
            MagicType.Mir3BlowEarth or MagicType.Mir3GreaterFrozenEarth)
        {
            // Each cell carries a Primary flag: primary cells weigh 1 and the others weigh the
            // secondary percent. With 50%, a target on a primary cell plus an opponent on a
            // secondary cell gives 1.5. An opponent matching several cells is counted once per
            // cell.
            var cells = WizardAutoPlaySelector.GetMir3DirectionalCells(origin, direction, magic).ToArray();
            if (!cells.Any(cell => cell.Location == target.FinalLocation))
            {
                return 0;
            }
            // Dividing by 100.0 keeps the fraction rather than truncating it to zero.
            var secondaryDamageMultiplier = entry.Definition.GetParameter(MagicParameterType.SecondaryTargetDamagePercent, level) / 100.0;
            return opponents.Sum(opponent => cells
                .Where(cell => cell.Location == opponent.FinalLocation)
                .Sum(cell => cell.Primary ? 1.0 : secondaryDamageMultiplier));
        }

        if (magic is MagicType.Mir2HellFire or MagicType.Mir2Lightning or MagicType.Mir3FlashOfLight)
        {
            var offset = MovementRules.GetOffset(direction);
            // Line spells reach 4 cells for HellFire, 2 for FlashOfLight and 7 for Lightning,
            // starting one cell out. From (10,10) with an offset of (1,0), HellFire covers (11,10)
            // through (14,10).
            var distance = magic == MagicType.Mir2HellFire ? 4 : magic == MagicType.Mir3FlashOfLight ? 2 : 7;
            var cells = Enumerable.Range(1, distance).Select(distance => new Point(
                origin.X + offset.X * distance,
                origin.Y + offset.Y * distance)).ToHashSet();
            return cells.Contains(target.FinalLocation)
                ? opponents.Count(opponent => cells.Contains(opponent.FinalLocation))
                : 0;
        }

        // Gives a radius for each area spell. A value of -1 marks a spell without an area shape,
        // which counts as hitting only the target.
        var radius = magic switch
        {
            MagicType.Mir2FireBang or MagicType.Mir2IceStorm or MagicType.Mir3FireStorm or MagicType.Mir3LightningWave
                or MagicType.Mir3IceStorm or MagicType.Mir3DragonTornado => 1,
            MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField => 2,
            MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike => 2,
            MagicType.Mir3MeteorShower => 3,
            MagicType.Mir3ChainLightning => 4,
            MagicType.Mir3ThunderStrike => 6,
            MagicType.Mir2FireWall or MagicType.Mir3FireWall or MagicType.Mir3Tempest => 1,
            _ => -1
        };
        if (radius < 0)
        {
            return 1;
        }

        // ThunderStorm, FlameField and ThunderStrike centre on the caster, so the target must lie
        // within the radius of the caster. The rest centre on the target and always pass the check
        // that follows.
        var centre = magic is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField or MagicType.Mir3ThunderStrike ? origin : target.FinalLocation;
        if (Distance(centre, target.FinalLocation) > radius)
        {
            return 0;
        }
        // Fire walls only count opponents on the centre's row or column, a plus shape of radius 1.
        // MeteorShower also drops opponents more than 10 cells from the caster.
        var opponentsInRadius = opponents.Where(opponent =>
            Distance(centre, opponent.FinalLocation) <= radius
            && ((magic is not (MagicType.Mir2FireWall or MagicType.Mir3FireWall))
                || (opponent.FinalLocation.X == centre.X || opponent.FinalLocation.Y == centre.Y))
            && (magic != MagicType.Mir3MeteorShower || Distance(origin, opponent.FinalLocation) <= 10))
            .ToArray();
        if (magic == MagicType.Mir3ChainLightning)
        {
            // Each opponent is weighted by falloff / (falloff + distance). With falloff 2, the
            // target at distance 0 gives 1 and an opponent 2 cells away gives 0.5, for a total of
            // 1.5.
            double falloff = entry.Definition.GetParameter(MagicParameterType.DistanceFalloff, level);
            return opponentsInRadius.Sum(opponent => falloff / (falloff + Distance(centre, opponent.FinalLocation)));
        }
        // MeteorShower counts at most TargetCount opponents, while other area spells count
        // everyone in range.
        return magic == MagicType.Mir3MeteorShower
            ? Math.Min(opponentsInRadius.Length, entry.Definition.GetParameter(MagicParameterType.TargetCount, level))
            : opponentsInRadius.Length;
    }

    /// <summary>
    /// This is Chebyshev distance, so diagonal neighbours are 1 apart.
    /// </summary>
    private static int Distance(Point first, Point second) =>
        Math.Max(Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y));

    /// <summary>
    /// Estimates the damage of one cast. The base is half the sum of the spell's power range and
    /// the caster's SC stats for Taoist spells, or MC stats otherwise. A range of 10–20 with MC
    /// 30–50 gives 55.
    /// </summary>
    private static double GetPower(UserObject user, MagicWindowEntry entry, CombatElement statsAffinity)
    {
        var level = entry.Learned!.Value.Level;
        var (minimum, maximum) = entry.Definition.GetPowerRange(level);
        var distance = (minimum + maximum + user.Stats[entry.Definition.RequiredClass == CharacterClass.Taoist
            ? StatType.MinSC : StatType.MinMC]
            + user.Stats[entry.Definition.RequiredClass == CharacterClass.Taoist
                ? StatType.MaxSC : StatType.MaxMC]) / 2.0;
        if (entry.Definition.Type == MagicType.Mir2Blizzard)
        {
            // Blizzard counts only a quarter of the MC sum: (10+20)/2 + (30+50)/4 = 35.
            distance = (minimum + maximum) / 2.0 + (user.Stats[StatType.MinMC] + user.Stats[StatType.MaxMC]) / 4.0;
        }
        // Some spells scale by a per-level percent parameter, and the rest use 100%.
        var percent = entry.Definition.Type switch
        {
            MagicType.Mir2Lightning or MagicType.Mir2FlameDisruptor or MagicType.Mir3FireWall or MagicType.Mir3Tempest
                or MagicType.Mir3ThunderStrike => entry.Definition.GetParameter(MagicParameterType.DamagePercent, level),
            MagicType.Mir2ThunderStorm or MagicType.Mir2Vampirism => entry.Definition.GetParameter(MagicParameterType.LivingDamagePercent, level),
            _ => 100
        };
        if (entry.Definition.Type is MagicType.Mir2HeavenlySword or MagicType.Mir3FlashOfLight)
        {
            // These sword spells use the DC midpoint instead. Heavenly Sword takes its percent
            // from the PvP rule, and FlashOfLight uses the midpoint of its power range as the
            // percent.
            distance = (user.Stats[StatType.MinDC] + user.Stats[StatType.MaxDC]) / 2.0;
            percent = entry.Definition.Type == MagicType.Mir2HeavenlySword
                ? PvpMagicRules.GetHeavenlySwordPowerPercent(level)
                : (minimum + maximum) / 2;
        }
        if (entry.Definition.Type is MagicType.Mir2CresentSlash or MagicType.Mir3HellFire)
        {
            // The base is half of the DC sum plus the power range.
            distance = (user.Stats[StatType.MinDC] + user.Stats[StatType.MaxDC] + minimum + maximum) / 2.0;
        }
        if (entry.Definition.Type == MagicType.Mir3HellFire)
        {
            // Mir3HellFire adds the smaller of the SC and MC sums divided by 4, times the power
            // sum divided by 4. With SC 20, MC 40 and power 10+20, that is 5 × 7.5 = 37.5.
            distance += Math.Min(user.Stats[StatType.MinSC] + user.Stats[StatType.MaxSC],
                user.Stats[StatType.MinMC] + user.Stats[StatType.MaxMC]) / 4.0 * (minimum + maximum) / 4.0;
        }
        if (entry.Definition.Type == MagicType.Mir2PoisonSword)
        {
            // PoisonSword damage is poison strength times the number of ticks.
            distance = (double)entry.Definition.GetParameter(MagicParameterType.PoisonStrength, level)
                * entry.Definition.GetParameter(MagicParameterType.PoisonTicks, level);
        }
        if (entry.Definition.Type == MagicType.Mir2FlameField)
        {
            // FlameField uses ((RandomPowerFactor − 1)/2 × MaxMC + MinimumPowerFactor × MinMC) /
            // 10.
            var bow = (entry.Definition.GetParameter(MagicParameterType.RandomPowerFactor, level) - 1) / 2.0 * user.Stats[StatType.MaxMC];
            distance = (bow + (double)entry.Definition.GetParameter(MagicParameterType.MinimumPowerFactor, level)
                * user.Stats[StatType.MinMC]) / 10.0;
        }
        // The evasion bonus is fixed at 0 for this estimate.
        var attackPower = distance * percent / 100;
        var evasionBonus = 0.0;
        var affinity = PvpMagicRules.GetAffinity(entry.Definition.Type, entry.Definition.Affinity);
        var estimatedDamage = AutoPlayElementalDamage.EstimateMagic(
            attackPower,
            evasionBonus,
            affinity,
            statsAffinity,
            user.Stats);
        // The PvP damage percent is applied, and ThunderStrike is further scaled by its activation
        // chance, so 1/4 yields a quarter of the damage.
        var damage = estimatedDamage * (PvpMagicRules.GetDamagePercent(entry.Definition.Type) / 100.0);
        return entry.Definition.Type == MagicType.Mir3ThunderStrike
            ? damage * entry.Definition.GetParameter(MagicParameterType.ActivationChanceNumerator, level)
                / entry.Definition.GetParameter(MagicParameterType.ActivationChanceDenominator, level) : damage;
    }
}
