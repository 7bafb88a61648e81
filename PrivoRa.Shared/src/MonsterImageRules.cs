/*
 * Converts raw ushort monster image codes to and from names using one enum per MirProfile, with
 * per-profile option lists built once at startup and sorted ordinally by name. GetOptions,
 * IsDefined, GetName and Parse treat any profile other than Mir2 as Mir3, while TryParse fails for
 * it.
 */
namespace PrivoRa.Shared;

/// <summary>
/// ToString returns only the name, so list controls that show items by ToString display the name.
/// </summary>
public sealed record MonsterImageOption(ushort Value, string Name)
{
    public override string ToString() => Name;
}

public static class MonsterImageRules
{
    private static readonly MonsterImageOption[] Mir2Options = CreateOptions<Mir2MonsterImage>();
    private static readonly MonsterImageOption[] Mir3Options = CreateOptions<Mir3MonsterImage>();

    public static IReadOnlyList<MonsterImageOption> GetOptions(MirProfile profile)
        => profile == MirProfile.Mir2 ? Mir2Options : Mir3Options;

    /// <summary>
    /// Cast values are not validated, so this is the only check for whether a code names a member.
    /// </summary>
    public static bool IsDefined(MirProfile profile, ushort image)
        => profile == MirProfile.Mir2 ? Enum.IsDefined((Mir2MonsterImage)image) : Enum.IsDefined((Mir3MonsterImage)image);

    public static string GetName(MirProfile profile, ushort image)
        => profile == MirProfile.Mir2 ? ((Mir2MonsterImage)image).ToString() : ((Mir3MonsterImage)image).ToString();

    public static ushort Parse(MirProfile profile, string name)
        => profile == MirProfile.Mir2 ? (ushort)Enum.Parse<Mir2MonsterImage>(name) : (ushort)Enum.Parse<Mir3MonsterImage>(name);

    public static bool TryParse(MirProfile profile, string name, out ushort image)
    {
        if (profile == MirProfile.Mir2 && Enum.TryParse<Mir2MonsterImage>(name, out var mir2))
        {
            image = (ushort)mir2;
            return true;
        }
        if (profile == MirProfile.Mir3 && Enum.TryParse<Mir3MonsterImage>(name, out var mir3))
        {
            image = (ushort)mir3;
            return true;
        }
        // Reached on a failed parse or on any profile other than Mir2 or Mir3.
        image = 0;
        return false;
    }

    /// <summary>
    /// Convert.ToUInt16 throws if an enum member's value does not fit in a ushort.
    /// </summary>
    private static MonsterImageOption[] CreateOptions<T>() where T : struct, Enum
        => Enum.GetValues<T>()
            .Select(value => new MonsterImageOption(Convert.ToUInt16(value), value.ToString()))
            .OrderBy(option => option.Name, StringComparer.Ordinal)
            .ToArray();
}
