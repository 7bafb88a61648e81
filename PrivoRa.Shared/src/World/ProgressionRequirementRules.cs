namespace PrivoRa.Shared.World;

/// <summary>
/// Level 0 is the ordinary Mir ladder: their first job with no prior tier and any second job.
/// One through three are exact required jobs one through three.
/// </summary>
public static class ProgressionRequirementRules
{
    /// <summary>
    /// Negative levels are the only invalid ones.
    /// </summary>
    public static bool IsValid(int requiredLevel) => requiredLevel >= 0;
}
