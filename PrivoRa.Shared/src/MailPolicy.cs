/*
 * Holds mail postage, per-player capacity and retention settings, with defaults and a validity
 * check. Also holds the outcome record of a mail change, which counts as a change on Success or
 * RetentionApplied.
 */
namespace PrivoRa.Shared;

public readonly record struct MailPolicy(
    long BasePostage,
    long AttachmentPostage,
    int PlayerCapacity,
    int EmptyRetentionDays)
{
    public static MailPolicy Default => new(1_000, 5_000, 100, 30);

    /// <summary>
    /// Postages may be zero. Capacity and retention days must be at least one, and Default passes
    /// the check.
    /// </summary>
    public bool IsValid => BasePostage >= 0 && AttachmentPostage >= 0 &&
                           PlayerCapacity > 0 && EmptyRetentionDays > 0;
}

public readonly record struct MailMutationResult(
    MailOperationResult Result,
    long MailId = 0,
    int MailCount = 0,
    int ItemCount = 0,
    long GoldAmount = 0)
{
    public bool Changed => Result is MailOperationResult.Success or MailOperationResult.RetentionApplied;
}
