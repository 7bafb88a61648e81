namespace PrivoRa.AssetLibrary.Runtime;

/// <summary>
/// Hard limits that bound archive metadata and UTF-8 index translation tables,
/// independent of available platform memory.
/// </summary>
public static class RuntimeLibraryLimits
{
    /// <summary>
    /// Maximum number of name entries in a runtime index.
    /// </summary>
    public const int MaximumEntries = MaximumNumericIndex + 1;

    /// <summary>
    /// Largest zero-based numeric library/group/image index.
    /// </summary>
    public const int MaximumNumericIndex = 999_999;

    /// <summary>
    /// Maximum UTF-8 bytes in one named group or event sound entry.
    /// </summary>
    public const int MaximumNameBytes = 1024;

    /// <summary>
    /// Maximum combined UTF-8 bytes for all variable-length group names and
    /// event IDs and their UTF-8 byte-length fields.
    /// </summary>
    public const int MaximumAggregateNameBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Maximum serialized size of one optional index or codec metadata record.
    /// </summary>
    public const int MaximumRecordBytes = 256 * 1024 * 1024;
}
