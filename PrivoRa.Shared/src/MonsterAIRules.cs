/*
 * Converts raw ushort AI codes to and from names by casting them to one of two enums, chosen by
 * MirProfile. The option lists for each profile are built once from the enum members and sorted by
 * name, and Mir2 entries whose value is in the borrowed set get a suffix on their name.
 * GetOptions, IsDefined, GetName and Parse treat any profile other than Mir2 as Mir3, but TryParse
 * fails for it. The Is and Requires predicates classify codes by fixed numbers.
 */
namespace PrivoRa.Shared;

public static class MonsterAIRules
{
    /// <summary>
    /// Static initializers run in declaration order, so this set must stay above Mir2Options, which
    /// reads it while being built.
    /// </summary>
    private static readonly HashSet<ushort> Mir2BorrowedBehaviours =
    [
        30,
        33,
        34,
        35,
        93,
        38
    ];

    /// <summary>
    /// The record 'with' expression keeps Value and only renames, so the list still sorts by the
    /// unsuffixed name.
    /// </summary>
    private static readonly MonsterAIOption[] Mir2Options = CreateOptions<Mir2MonsterAI>()
        .Select(option => Mir2BorrowedBehaviours.Contains(option.Value)
            ? option with { Name = $"{option.Name} (borrowed Mir 3)" }
            : option)
        .ToArray();

    private static readonly MonsterAIOption[] Mir3Options = CreateOptions<Mir3MonsterAI>();

    public static IReadOnlyList<MonsterAIOption> GetOptions(MirProfile profile)
        => profile == MirProfile.Mir2 ? Mir2Options : Mir3Options;

    /// <summary>
    /// Casting an unknown code to an enum does not fail, so this check is what tells a named member
    /// from an arbitrary number.
    /// </summary>
    public static bool IsDefined(MirProfile profile, ushort ai)
        => profile == MirProfile.Mir2 ? Enum.IsDefined((Mir2MonsterAI)ai) : Enum.IsDefined((Mir3MonsterAI)ai);

    /// <summary>
    /// An undefined code comes back as its number in text, for example "999", not as an error.
    /// </summary>
    public static string GetName(MirProfile profile, ushort ai)
        => profile == MirProfile.Mir2 ? ((Mir2MonsterAI)ai).ToString() : ((Mir3MonsterAI)ai).ToString();

    /// <summary>
    /// Throws for unknown names, and like Enum.Parse it also accepts numeric text.
    /// </summary>
    public static ushort Parse(MirProfile profile, string name)
        => profile == MirProfile.Mir2 ? (ushort)Enum.Parse<Mir2MonsterAI>(name) : (ushort)Enum.Parse<Mir3MonsterAI>(name);

    public static bool TryParse(MirProfile profile, string name, out ushort ai)
    {
        if (profile == MirProfile.Mir2 && Enum.TryParse<Mir2MonsterAI>(name, out var mir2))
        {
            ai = (ushort)mir2;
            return true;
        }
        if (profile == MirProfile.Mir3 && Enum.TryParse<Mir3MonsterAI>(name, out var mir3))
        {
            ai = (ushort)mir3;
            return true;
        }
        // Reached on a failed parse or on any profile other than Mir2 or Mir3.
        ai = 0;
        return false;
    }

    public static bool IsGuard(MirProfile profile, ushort ai)
        => profile == MirProfile.Mir2
            ? (Mir2MonsterAI)ai is Mir2MonsterAI.Guard or Mir2MonsterAI.ArcherGuard
            : ai == 4;

    /// <summary>
    /// The same code counts for both profiles, so the profile argument is ignored.
    /// </summary>
    public static bool IsTree(MirProfile profile, ushort ai) => ai == 5;

    public static bool IsTrainer(MirProfile profile, ushort ai) => profile == MirProfile.Mir2 && ai == 9;

    public static bool RequiresPushDamage(MirProfile profile, ushort ai)
        => profile == MirProfile.Mir2
           && ai is 96 or 97;

    /// <summary>
    /// Ordinal order puts every uppercase initial before every lowercase one, so "Zed" sorts ahead
    /// of "apple".
    /// </summary>
    private static MonsterAIOption[] CreateOptions<T>() where T : struct, Enum
        => Enum.GetValues<T>()
            .Select(value => new MonsterAIOption(Convert.ToUInt16(value), value.ToString()))
            .OrderBy(option => option.Name, StringComparer.Ordinal)
            .ToArray();
}
