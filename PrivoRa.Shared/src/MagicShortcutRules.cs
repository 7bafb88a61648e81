namespace PrivoRa.Shared;

/// <summary>Describes the versioned serialized form of a learned magic's combat shortcut.</summary>
public static class MagicShortcutRules
{
    /// <summary>The unassigned shortcut and wire-format value.</summary>
    public const int Unassigned = -1;
    /// <summary>
    /// The marker bit keeps every assigned value positive and apart from -1, so unassigned can
    /// never be confused with a key.
    /// </summary>
    private const int AssignedMarker = 1 << 24;
    private const int ControlModifier = 1 << 16;
    private const int KeyMask = 0xFFFF;
    /// <summary>
    /// Any bit outside the marker, the Control bit and the low 16 key bits makes a value invalid,
    /// so unknown layouts are refused.
    /// </summary>
    private const int AllowedMask = AssignedMarker | ControlModifier | KeyMask;

    /// <summary>Gets whether a shortcutId has a known shared-format layout.</summary>
    public static bool IsValid(int shortcutId) =>
        shortcutId == Unassigned
        || ((shortcutId & AssignedMarker) != 0 && (shortcutId & ~AllowedMask) == 0 && IsValidKeyId(shortcutId & KeyMask));

    /// <summary>Gets whether a key identifier is in the supported one-based 255-key range.</summary>
    public static bool IsValidKeyId(int keyId) => keyId is >= 1 and <= 255;

    /// <summary>Creates an assigned shortcut from a one-based keyboard key identifier.</summary>
    public static int Create(int keyId, bool control)
    {
        if (!IsValidKeyId(keyId))
            throw new ArgumentOutOfRangeException(nameof(keyId));
        // Example: key 65 with Control gives 0x1000000 | 0x10000 | 65 = 16842817.
        return AssignedMarker | (control ? ControlModifier : 0) | keyId;
    }

    /// <summary>Gets the one-based keyboard key identifier from an assigned shortcut.</summary>
    public static int GetKeyId(int shortcutId)
    {
        // Unassigned passes IsValid but carries no key, so it is rejected here on purpose.
        if (!IsValid(shortcutId) || shortcutId == Unassigned)
            throw new ArgumentOutOfRangeException(nameof(shortcutId));
        return shortcutId & KeyMask;
    }

    /// <summary>Gets whether an assigned shortcut requires the Control modifier.</summary>
    public static bool UsesControl(int shortcutId)
    {
        if (!IsValid(shortcutId) || shortcutId == Unassigned)
            throw new ArgumentOutOfRangeException(nameof(shortcutId));
        return (shortcutId & ControlModifier) != 0;
    }
}
