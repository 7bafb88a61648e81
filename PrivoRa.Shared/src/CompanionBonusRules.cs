/*
 * Holds the companion bonus pool, with each option tied to a level, a stat, an inclusive maximum
 * and a selection weight. IsValid checks stored bonuses against this pool, and Roll and Reroll
 * pick from the options at one level by walking a weighted ticket down the list. A bonus is either
 * empty or holds exactly one stat entry.
 */
namespace PrivoRa.Shared;

/// <summary>Maximums, levels and persisted representations of the companion bonus pool.</summary>
public static class CompanionBonusRules
{
    public static readonly IReadOnlyList<CompanionBonusOption> Options =
    [
        new(3, StatType.MaxAC, 10, 7),
        new(3, StatType.MaxAMC, 10, 7),
        new(3, StatType.MaxDC, 10, 5),
        new(3, StatType.MaxMC, 10, 5),
        new(3, StatType.MaxSC, 10, 5),
        new(3, StatType.Health, 200, 5),
        new(3, StatType.Mana, 100, 5),
        new(3, StatType.Comfort, 4, 5),
        new(5, StatType.Accuracy, 10, 10),
        new(5, StatType.Agility, 10, 10),
        new(5, StatType.ExperienceRate, 10, 5),
        new(5, StatType.DropRate, 10, 5),
        new(5, StatType.GoldRate, 10, 5),
        new(5, StatType.AttackSpeed, 5, 5),
        new(7, StatType.Health, 300, 10),
        new(7, StatType.Mana, 150, 10),
        new(7, StatType.MaxAC, 15, 7),
        new(7, StatType.MaxAMC, 15, 7),
        new(7, StatType.MaxDC, 20, 5),
        new(7, StatType.MaxMC, 20, 5),
        new(7, StatType.MaxSC, 20, 5),
        new(10, StatType.Luck, 1, 2),
        new(10, StatType.CriticalChance, 10, 2),
        new(10, StatType.FireResistance, 5, 2),
        new(10, StatType.IceResistance, 5, 2),
        new(10, StatType.LightningResistance, 5, 2),
        new(10, StatType.WindResistance, 5, 2),
        new(10, StatType.HolyResistance, 5, 2),
        new(10, StatType.DarkResistance, 5, 2),
        new(10, StatType.PhantomResistance, 5, 2)
    ];

    public static readonly IReadOnlyList<int> Levels = [3, 5, 7, 10];

    /// <summary>
    /// Valid means no entries, or a single entry whose stat is offered at this level with an amount
    /// from 1 to that option's maximum.
    /// </summary>
    public static bool IsValid(int level, Stats bonus) => bonus is not null &&
        (bonus.Entries.Count == 0 || bonus.Entries.Count == 1 && Options.Any(option => option.Level == level &&
            option.Stat == bonus.Entries[0].Type && bonus.Entries[0].Amount >= 1 && bonus.Entries[0].Amount <= option.Maximum));

    /// <summary>Selects a server-owned weighted bonus and an inclusive value in [1, Maximum].</summary>
    public static Stats Roll(int level, Random random)
    {
        CompanionBonusOption[] choices = Options.Where(option => option.Level == level).ToArray();
        // At level 10 there are nine options of weight 2, so the ticket falls in [0, 18). The
        // first option that drives it below zero is chosen.
        int ticket = random.Next(choices.Sum(static option => option.Weight));
        foreach (CompanionBonusOption option in choices)
        {
            ticket -= option.Weight;
            if (ticket < 0)
                return new Stats([new ItemStat(option.Stat, random.Next(1, option.Maximum + 1))]);
        }
        // Only an unlisted level gets here, because it leaves no choices and a zero total.
        throw new InvalidOperationException("The companion bonus pool is empty.");
    }

    /// <summary>Selects a weighted bonus of the same level that differs from the current one.</summary>
    public static Stats Reroll(int level, Stats current, Random random)
    {
        CompanionBonusOption[] choices = Options.Where(option => option.Level == level).ToArray();
        // Single throws unless the current bonus has exactly one entry.
        ItemStat previous = current.Entries.Single();
        double ticket = random.NextDouble() * choices.Sum(option => RerollWeight(option, previous));
        foreach (CompanionBonusOption option in choices)
        {
            double weight = RerollWeight(option, previous);
            ticket -= weight;
            // The weight check skips an option that cannot change, such as Luck at its maximum of
            // 1.
            if (ticket < 0 && weight != 0)
            {
                int maximum = option.Stat == previous.Type ? option.Maximum : option.Maximum + 1;
                int value = random.Next(1, maximum);
                // This skips the current amount. For example, with a current amount of 4 and a
                // maximum of 10, draws 1 to 9 become 1 to 3 and 5 to 10.
                if (option.Stat == previous.Type && value >= previous.Amount) value++;
                return new Stats([new ItemStat(option.Stat, value)]);
            }
        }
        throw new InvalidOperationException("The companion reroll pool is empty.");
    }

    /// <summary>
    /// Scaling the current stat by (Maximum - 1) / Maximum gives each new stat and value pair the
    /// same odds as in Roll once the current pair is removed.
    /// </summary>
    private static double RerollWeight(CompanionBonusOption option, ItemStat previous) => option.Weight *
        (option.Stat == previous.Type ? (option.Maximum - 1d) / option.Maximum : 1d);
}
