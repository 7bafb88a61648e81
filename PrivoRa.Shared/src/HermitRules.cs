/*
 * Computes point-allocation rules for a bonus system in which each point spent on a category rolls
 * a bonus, and the bonus range grows for every ten points already spent. Range is the core of the
 * file: every planner, validator and roller calls it with the point's position as the prior spend,
 * so the order of a plan changes what it can yield. BuildPlan turns stat targets into one category
 * per point, first greedily and then by a bounded backtracking search, while ValidTargets and
 * PlanRange check a plan against targets. RollPlan, RollToTargets and CreateAllocationBonus turn a
 * plan into Stats using a caller-supplied random source. All members are static and keep no state
 * between calls.
 */
using System.Runtime.CompilerServices;

namespace PrivoRa.Shared;

public static partial class HermitRules
{
    /// <summary>
    /// GetEarnedPoints grants the first point at this level.
    /// </summary>
    public const int UnlockLevel = 40;
    public const long ForgetfulnessExperienceLossLimit = 1000000;
    /// <summary>
    /// The order matters: BuildPlan breaks ties in this order, and FitTargetMinimums indexes its
    /// needs and capacities by position in the filtered copy.
    /// </summary>
    public static readonly HermitAllocationType[] Categories =
    [
        HermitAllocationType.DC,
        HermitAllocationType.MC,
        HermitAllocationType.SC,
        HermitAllocationType.AC,
        HermitAllocationType.AMC,
        HermitAllocationType.Health,
        HermitAllocationType.Mana,
        HermitAllocationType.Element
    ];
    public static readonly StatType[] TargetStats =
    [
        StatType.Health, StatType.Mana, StatType.MaxAC, StatType.MaxAMC, StatType.MaxDC, StatType.MaxMC,
        StatType.MaxSC, StatType.None, StatType.FireAttack, StatType.IceAttack, StatType.LightningAttack,
        StatType.WindAttack, StatType.HolyAttack, StatType.DarkAttack, StatType.PhantomAttack
    ];
    /// <summary>
    /// A position in this array is the index that element rolls draw from. BuildPlan also uses the
    /// array's length to scale the expected total for a single element.
    /// </summary>
    public static readonly StatType[] ElementStats =
    [
        StatType.FireAttack, StatType.IceAttack, StatType.LightningAttack, StatType.WindAttack,
        StatType.HolyAttack, StatType.DarkAttack, StatType.PhantomAttack
    ];

    /// <summary>
    /// Returns the inclusive roll range for the next point, given how many points were already
    /// spent. With bucket = spent / 10 and spent = 25 (bucket 2), Health gives (20, 30) and Mana
    /// gives (30, 45). Other categories give (3, 4). At bucket 0, Health gives (1, 10) and Mana
    /// gives (5, 15). For Element, the value is a count of element rolls rather than a stat amount.
    /// </summary>
    public static (int Minimum, int Maximum) Range(HermitAllocationType category, int spent)
    {
        ValidateAllocation(category, spent);
        var bucket = spent / 10;
        return category switch
        {
            HermitAllocationType.Health => (Math.Max(1, bucket * 10), (bucket + 1) * 10),
            HermitAllocationType.Mana => (bucket == 0 ? 5 : bucket * 15, (bucket + 1) * 15),
            _ => (bucket + 1, bucket + 2)
        };
    }

    /// <summary>
    /// Accepts a non-null list of at most 17 targets with positive minimums and no repeated stat.
    /// Each stat must be a category stat (None included), an element stat, MinAC or MinAMC. An
    /// empty list passes.
    /// </summary>
    public static bool ValidTargetInput(List<HermitTarget>? targets)
        => targets is { Count: <= 17 } && targets.All(x =>
               x.Minimum > 0 &&
               (IsCategoryStat(x.Stat) || ElementStats.Contains(x.Stat) || x.Stat is StatType.MinAC or StatType.MinAMC)) &&
           targets.Select(x => x.Stat).Distinct().Count() == targets.Count;

    private static bool IsCategoryStat(StatType stat) => stat is
        StatType.None or StatType.Health or StatType.Mana or StatType.MaxAC or StatType.MaxAMC or
        StatType.MaxDC or StatType.MaxMC or StatType.MaxSC;

    /// <summary>
    /// Sums the Range maximum over points 0 to total-1, as if every point went to the stat's
    /// category. For example, Health with total 3 gives 10 + 10 + 10 = 30. Unsupported stats throw
    /// through TargetCategory.
    /// </summary>
    public static int MaximumTarget(StatType stat, int total)
    {
        var maximum = 0;
        for (var point = 0; point < total; point++)
            maximum += Range(TargetCategory(stat), point).Maximum;
        return maximum;
    }

    /// <summary>
    /// Binary-searches the largest value for stat, between 0 and its all-in maximum, for which
    /// BuildPlan still finds a plan that also meets the other required targets. The search assumes
    /// that feasibility only falls as the value rises. Each candidate is raised to at least
    /// current. The result is 0 if no candidate succeeds.
    /// </summary>
    public static int MaximumTargetWithOthers(StatType stat, int total, List<HermitTarget> required, int current)
    {
        var others = required.Where(x => x.Stat != stat).ToList();
        var lower = 0;
        var upper = MaximumTarget(stat, total);
        while (lower < upper)
        {
            // Rounding the midpoint up keeps the loop moving when lower is set to candidate.
            // Rounding down would repeat lower forever once upper equals lower + 1.
            var candidate = lower + (upper - lower + 1) / 2;
            var targets =
                new List<HermitTarget>(others) { new(stat, Math.Max(candidate, current)) };
            if (BuildPlan(total, targets) is not null) lower = candidate;
            else upper = candidate - 1;
        }

        return lower;
    }

    /// <summary>
    /// Sums the ranges at plan positions whose category matches the stat. An element stat gets a
    /// minimum of 0, because every element roll may land on a different element. None is the
    /// element total, so it keeps the full minimum.
    /// </summary>
    public static (int Minimum, int Maximum) PlanRange(List<HermitAllocationType> plan, StatType stat)
    {
        var minimum = 0;
        var maximum = 0;
        var element = ElementStats.Contains(stat);
        for (var point = 0; point < plan.Count; point++)
            if (plan[point] == TargetCategory(stat))
            {
                var range = Range(plan[point], point);
                minimum += element ? 0 : range.Minimum;
                maximum += range.Maximum;
            }

        return (minimum, maximum);
    }

    /// <summary>
    /// Each target's minimum must lie within the plan's PlanRange for its stat. A target below the
    /// plan's guaranteed minimum therefore fails as well as one above the maximum.
    /// </summary>
    public static bool ValidPlannedTargets(List<HermitAllocationType> plan, List<HermitTarget> targets)
        => ValidTargetInput(targets) && targets.All(target =>
        {
            var range = PlanRange(plan, target.Stat);
            return target.Minimum >= range.Minimum && target.Minimum <= range.Maximum;
        });

    /// <summary>
    /// A plan spends one point per entry, each on a defined category, and no more than maximum.
    /// </summary>
    public static bool ValidPlan(List<HermitAllocationType>? plan, int maximum)
        => plan is not null && plan.Count <= maximum && plan.All(category => Enum.IsDefined(category));

    /// <summary>
    /// Returns null for a non-positive total or for empty or invalid targets. Otherwise it records
    /// a needed amount per category and tries greedy plans. It falls back to FitTargetMinimums when
    /// no greedy plan passes ValidTargets.
    /// </summary>
    public static List<HermitAllocationType>? BuildPlan(int total, List<HermitTarget> targets)
    {
        if (total <= 0 || !ValidTargetInput(targets) || targets.Count == 0) return null;

        var minimum = new Dictionary<HermitAllocationType, double>();
        var expected = new Dictionary<HermitAllocationType, double>();
        foreach (var target in targets)
        {
            var category = TargetCategory(target.Stat);
            var value = target.Minimum;
            // Individual element stats are skipped here and summed below. None feeds the Element
            // minimum directly.
            if (category != HermitAllocationType.Element || target.Stat == StatType.None)
                minimum[category] = Math.Max(minimum.GetValueOrDefault(category), value);
        }

        var elementTargets = targets.Where(x => ElementStats.Contains(x.Stat)).ToArray();
        if (elementTargets.Length > 0)
        {
            // Element minimums tally into a single roll, so multiple element minimums only force one element roll.
            minimum[HermitAllocationType.Element] = Math.Max(minimum.GetValueOrDefault(HermitAllocationType.Element),
                elementTargets.Sum(x => (double)x.Minimum));
        }

        foreach (var value in minimum) expected[value.Key] = value.Value;
        // Each element roll lands on one of the seven elements, so one element receives about a
        // seventh of the rolls. A Fire minimum of 3 therefore expects 21 element units.
        if (elementTargets.Length > 0)
            expected[HermitAllocationType.Element] = Math.Max(expected[HermitAllocationType.Element],
                elementTargets.Max(x => x.Minimum * (double)ElementStats.Length));
        var categories = Categories.Where(minimum.ContainsKey).ToArray();
        // Pass 0 weighs each point by its range midpoint against the expected amounts. Pass 1
        // weighs it by its range maximum against the raw minimums. Each pass retries every
        // starting category, because only a strictly lower ratio replaces the current choice.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var start = 0; start < categories.Length; start++)
            {
                var planned = categories.ToDictionary(x => x, _ => 0.0);
                var plan = new List<HermitAllocationType>(total);
                for (var point = 0; point < total; point++)
                {
                    var category = categories[start];
                    var score = double.MaxValue;
                    for (var offset = 0; offset < categories.Length; offset++)
                    {
                        var candidate = categories[(offset + start) % categories.Length];
                        // Each point goes to the category with the lowest planned-to-wanted ratio.
                        // Divisors are never zero, because every stored minimum is positive.
                        var value = planned[candidate] /
                                    (pass == 0 ? expected[candidate] : minimum[candidate]);
                        if (value >= score) continue;
                        score = value;
                        category = candidate;
                    }

                    plan.Add(category);
                    var range = Range(category, point);
                    planned[category] += pass == 0 ? (range.Minimum + range.Maximum) / 2.0 : range.Maximum;
                }

                if (ValidTargets(plan, targets)) return plan;
            }
        }
        return FitTargetMinimums(total, categories, categories.Select(x => (long)minimum[x]).ToArray());
    }

    /// <summary>
    /// Searches from the last point downward, giving points to categories that still need value.
    /// The last points are tried first because Range maxima never fall as points rise. Totals above
    /// 512 are refused.
    /// </summary>
    private static List<HermitAllocationType>? FitTargetMinimums(int total, HermitAllocationType[] categories,
        long[] needed)
    {
        if (total > 512) return null;
        var capacities = categories.Select(category =>
        {
            // Prefix sums: values[n] is the summed maximum of points 0 to n-1 for one category.
            var values = new long[total + 1];
            for (var point = 0; point < total; point++)
                values[point + 1] = values[point] + Range(category, point).Maximum;
            return values;
        }).ToArray();
        var plan = new HermitAllocationType[total];
        var failed = new HashSet<string>();
        var visited = 0;
        return Search(total - 1) ? plan.ToList() : null;

        // Mutates needed and plan in place, and restores needed on backtrack. After 50,000 visits,
        // every further call fails.
        bool Search(int point)
        {
            if (++visited > 50000) return false;
            if (needed.All(x => x <= 0))
            {
                // When every need is met, the unassigned earlier points are filled round-robin
                // across the categories.
                for (var i = 0; i <= point; i++) plan[i] = categories[i % categories.Length];
                return true;
            }

            if (point < 0) return false;
            var remaining = point + 1;
            var minimumAssignments = 0;
            for (var index = 0; index < categories.Length; index++)
            {
                if (needed[index] <= 0) continue;
                if (needed[index] > capacities[index][remaining]) return false;
                // Finds the fewest of the latest remaining points that can cover this need. For
                // example, DC needs 5 with 3 points left whose maxima are 2, 2, 2: capacities are
                // [0, 2, 4, 6], and 2 points give 4, which is short, so 3 are needed.
                int low = 1, high = remaining;
                while (low < high)
                {
                    var mid = (low + high) / 2;
                    if (capacities[index][remaining] - capacities[index][remaining - mid] >= needed[index])
                        high = mid;
                    else low = mid + 1;
                }

                minimumAssignments += low;
            }

            // If the categories together need more points than remain, this branch cannot succeed.
            if (minimumAssignments > remaining) return false;
            // The key is the point plus every outstanding need, so a state that already failed is
            // not searched again.
            var key = point + ":" + string.Join(",", needed);
            if (failed.Contains(key)) return false;
            for (var index = 0; index < categories.Length; index++)
            {
                if (needed[index] <= 0) continue;
                var old = needed[index];
                needed[index] = Math.Max(0, old - Range(categories[index], point).Maximum);
                plan[point] = categories[index];
                if (Search(point - 1)) return true;
                needed[index] = old;
            }

            failed.Add(key);
            return false;
        }
    }

    /// <summary>
    /// Maps a target stat to the category that raises it. MinAC and MaxAC share AC, and None plus
    /// every element stat share Element. Any other stat throws.
    /// </summary>
    public static HermitAllocationType TargetCategory(StatType stat) => stat switch
    {
        StatType.MaxDC => HermitAllocationType.DC,
        StatType.MaxMC => HermitAllocationType.MC,
        StatType.MaxSC => HermitAllocationType.SC,
        StatType.MinAC or StatType.MaxAC => HermitAllocationType.AC,
        StatType.MinAMC or StatType.MaxAMC => HermitAllocationType.AMC,
        StatType.Health => HermitAllocationType.Health,
        StatType.Mana => HermitAllocationType.Mana,
        _ when stat == StatType.None || ElementStats.Contains(stat) => HermitAllocationType.Element,
        _ => throw new ArgumentOutOfRangeException(nameof(stat))
    };
    /// <summary>
    /// Rolls every point in order, using its index as the prior spend, and combines the bonuses.
    /// </summary>
    public static Stats RollPlan(List<HermitAllocationType> plan, Random random)
        => Stats.Combine(plan.Select((category, point) =>
            CreateAllocationBonus(category, point, random.Next)).ToArray());

    /// <summary>
    /// Walks the plan until every target is met. It returns the rolled Stats and how many points
    /// were used. An empty target list uses 0 points.
    /// </summary>
    public static (Stats Stats, int Points) RollToTargets(
        List<HermitAllocationType> plan, List<HermitTarget> targets, Random random)
    {
        var result = new Stats();
        var point = 0;
        for (; point < plan.Count; point++)
        {
            var missing = targets.Where(x => Result(result, x.Stat) < x.Minimum).ToArray();
            if (missing.Length == 0) break;
            var category = plan[point];
            // A planned point that serves no unmet target is redirected to the unmet target with
            // the lowest progress ratio. Ties go to the lower stat value, with None last.
            if (!missing.Any(x => TargetCategory(x.Stat) == category))
                category = TargetCategory(missing.OrderBy(x =>
                        (double)Result(result, x.Stat) / x.Minimum)
                    .ThenBy(x => x.Stat == StatType.None ? int.MaxValue : (int)x.Stat).First().Stat);
            result = Stats.Combine(result, CreateAllocationBonus(category, point, random.Next));
        }

        return (result, point);
    }
    /// <summary>
    /// None is read as the sum of all element stats.
    /// </summary>
    public static int Result(Stats stats, StatType stat) => stat == StatType.None ? ElementStats.Sum(x => stats[x]) : stats[stat];

    public static bool Meets(Stats stats, List<HermitTarget> targets)
        => targets.All(x => Result(stats, x.Stat) >= x.Minimum);

    /// <summary>
    /// Raises each minimum to the current value, so a candidate meets the targets only if it loses
    /// nothing on any of them. Invalid input gives null.
    /// </summary>
    public static List<HermitTarget>? RequiredTargets(List<HermitTarget>? targets, Stats current)
        => ValidTargetInput(targets)
            ? targets!.Select(x => new HermitTarget(x.Stat, Math.Max(x.Minimum, Result(current, x.Stat)))).ToList()
            : null;

    public static bool MeetsRequiredTargets(Stats candidate, List<HermitTarget>? targets, Stats current)
    {
        var required = RequiredTargets(targets, current);
        return required is not null && Meets(candidate, required);
    }

    /// <summary>
    /// True only if no target falls and at least one rises. An empty list gives false.
    /// </summary>
    public static bool ImprovesTargets(Stats candidate, List<HermitTarget>? targets, Stats current)
        => ValidTargetInput(targets) &&
           targets!.All(x => Result(candidate, x.Stat) >= Result(current, x.Stat)) &&
           targets!.Any(x => Result(candidate, x.Stat) > Result(current, x.Stat));

    /// <summary>
    /// Checks only upper bounds: each target must fit under the most the plan could roll. An
    /// element point adds its maximum to every element stat at once, and MinAC and MinAMC mirror
    /// their Max values, because one AC or AMC roll sets both.
    /// </summary>
    public static bool ValidTargets(List<HermitAllocationType> plan, List<HermitTarget> targets)
    {
        if (!ValidTargetInput(targets) || targets.Count == 0) return false;
        var maxima = new Dictionary<StatType, int>();
        var elementMaximum = 0;
        for (var point = 0; point < plan.Count; point++)
        {
            var maximum = Range(plan[point], point).Maximum;
            if (plan[point] == HermitAllocationType.Element)
            {
                elementMaximum += maximum;
                foreach (var element in ElementStats) maxima[element] = maxima.GetValueOrDefault(element) + maximum;
                continue;
            }

            var key = CategoryStat(plan[point]);
            maxima[key] = maxima.GetValueOrDefault(key) + maximum;
            if (key == StatType.MaxAC) maxima[StatType.MinAC] = maxima[key];
            if (key == StatType.MaxAMC) maxima[StatType.MinAMC] = maxima[key];
        }

        // Element stat minimums are also summed, because they compete for the same element rolls.
        return targets.All(x => x.Minimum <= (x.Stat == StatType.None ? elementMaximum : maxima.GetValueOrDefault(x.Stat))) &&
               targets.Where(x => ElementStats.Contains(x.Stat)).Sum(x => (long)x.Minimum) <= elementMaximum;
    }

    /// <summary>
    /// Maps each category to the stat that ValidTargets tallies. Element maps to None, its total.
    /// </summary>
    public static StatType CategoryStat(HermitAllocationType category) => category switch
    {
        HermitAllocationType.DC => StatType.MaxDC,
        HermitAllocationType.MC => StatType.MaxMC,
        HermitAllocationType.SC => StatType.MaxSC,
        HermitAllocationType.AC => StatType.MaxAC,
        HermitAllocationType.AMC => StatType.MaxAMC,
        HermitAllocationType.Health => StatType.Health,
        HermitAllocationType.Mana => StatType.Mana,
        HermitAllocationType.Element => StatType.None,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };

    /// <summary>
    /// Checks the counters, enum values, plan, targets, potion kind, message length and base stats.
    /// Parse runs only after the cheaper checks pass, so BaseStats is never null there. An
    /// InvalidDataException from parsing gives false, and other exceptions propagate.
    /// </summary>
    public static bool IsValidProgress(HermitRerollProgress progress)
    {
        var valid = progress.Revision >= 0 && progress.Used >= 0 && progress.CandidatePoints >= 0 &&
                    progress.BaseSpent >= 0 && progress.NextRollUtcTicks >= 0 &&
                    Enum.IsDefined(progress.Status) && ValidPlan(progress.Plan, int.MaxValue) &&
                    ValidTargetInput(progress.Targets) &&
                    progress.Potion is ItemSubType.ForgetfulnessPotion or ItemSubType.OblivionPotion &&
                    progress.Message is not null && progress.Message.Length <= 512 && progress.BaseStats is not null;
        try
        {
            valid = valid && IsValidBonusStats(Stats.Parse(progress.BaseStats!)) &&
                    (progress.Candidate is null || IsValidBonusStats(Stats.Parse(progress.Candidate)));
        }
        catch (InvalidDataException)
        {
            return false;
        }
        return valid;
    }

    /// <summary>
    /// Level 40 earns 1 point, level 45 earns 6, and any level below 40 earns none.
    /// </summary>
    public static int GetEarnedPoints(int level)
        => level >= UnlockLevel ? checked(level - UnlockLevel + 1) : 0;
    /// <summary>
    /// Spending beyond what was earned clamps to 0 rather than going negative. A negative spend
    /// throws.
    /// </summary>
    public static int GetUnspentPoints(int level, int spentPoints)
    {
        if (spentPoints < 0) throw new ArgumentOutOfRangeException(nameof(spentPoints));
        return Math.Max(0, GetEarnedPoints(level) - spentPoints);
    }

    /// <summary>
    /// Gives the top of the range for the next point.
    /// </summary>
    public static int GetNextReward(HermitAllocationType type, int priorSpentPoints)
        => Range(type, priorSpentPoints).Maximum;

    /// <summary>
    /// nextRandom(n) must return a value from 0 to n-1. The uint cast also rejects negative
    /// results. For Element, the rolled value is a count, and nextRandom is called once more for
    /// each element unit.
    /// </summary>
    public static Stats CreateAllocationBonus(
        HermitAllocationType type, int priorSpentPoints, Func<int, int> nextRandom)
    {
        ArgumentNullException.ThrowIfNull(nextRandom);
        var range = Range(type, priorSpentPoints);
        var roll = nextRandom(range.Maximum - range.Minimum + 1);
        if ((uint)roll >= (uint)(range.Maximum - range.Minimum + 1))
            throw new InvalidOperationException("The Hermit gain selector returned an invalid index.");
        var value = range.Minimum + roll;
        return type switch
        {
            HermitAllocationType.AC => new Stats([new ItemStat(StatType.MinAC, value),
                new ItemStat(StatType.MaxAC, value)]),
            HermitAllocationType.AMC => new Stats([new ItemStat(StatType.MinAMC, value),
                new ItemStat(StatType.MaxAMC, value)]),
            HermitAllocationType.Health => Single(StatType.Health, value),
            HermitAllocationType.Mana => Single(StatType.Mana, value),
            HermitAllocationType.DC => Single(StatType.MaxDC, value),
            HermitAllocationType.MC => Single(StatType.MaxMC, value),
            HermitAllocationType.SC => Single(StatType.MaxSC, value),
            HermitAllocationType.Element => CreateElementBonus(value, nextRandom),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }
    /// <summary>
    /// Every entry must be positive and of a supported type. None is not supported.
    /// </summary>
    public static bool IsValidBonusStats(Stats stats)
        => stats is not null && stats.Entries.All(entry => entry.Amount > 0 && IsSupportedBonusStat(entry.Type));

    public static bool IsSupportedBonusStat(StatType type) => type is
        StatType.Health or StatType.Mana or StatType.MinAC or StatType.MaxAC or
        StatType.MinAMC or StatType.MaxAMC or StatType.MaxDC or StatType.MaxMC or
        StatType.MaxSC or StatType.FireAttack or
        StatType.IceAttack or StatType.LightningAttack or StatType.WindAttack or
        StatType.HolyAttack or StatType.DarkAttack or StatType.PhantomAttack;

    /// <summary>
    /// Each of the rolls picks one element at random, so the amounts always sum to rolls. The
    /// returned Stats holds an entry for every element, including those with an amount of zero.
    /// </summary>
    private static Stats CreateElementBonus(int rolls, Func<int, int> nextRandom)
    {
        var amounts = new int[ElementStats.Length];
        for (var roll = 0; roll < rolls; roll++)
        {
            var index = nextRandom(ElementStats.Length);
            if ((uint)index >= (uint)ElementStats.Length)
                throw new InvalidOperationException("The Hermit element selector returned an invalid index.");
            amounts[index]++;
        }

        return new Stats(amounts.Select((amount, index) =>
            new ItemStat(ElementStats[index], amount)));
    }
    private static Stats Single(StatType type, int amount) => new([new ItemStat(type, amount)]);

    /// <summary>
    /// Range and every roller reach this check, so an undefined category or a negative spend throws
    /// before any value is computed.
    /// </summary>
    private static void ValidateAllocation(HermitAllocationType type, int priorSpentPoints)
    {
        if (!Enum.IsDefined(type)) throw new ArgumentOutOfRangeException(nameof(type));
        if (priorSpentPoints < 0) throw new ArgumentOutOfRangeException(nameof(priorSpentPoints));
    }
}
