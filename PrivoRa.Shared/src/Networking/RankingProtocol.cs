/*
 * Fixes ranking limits. The value 255, the largest byte value, stands for all profiles or all
 * classes.
 */
namespace PrivoRa.Shared.Networking;

public static class RankingProtocol
{
    public const byte AllProfiles = 255;
    public const byte AllClasses = 255;
    public const int MaximumPageSize = 20;
    public const int DamageWindowSeconds = 60;
}
