/*
 * Defines one shared constant, a twenty-item limit for buy-back.
 */
namespace PrivoRa.Shared;

public static class BuyBackRules
{
    public const int MaximumItems = 20;
}
