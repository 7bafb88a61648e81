/*
 * Belt slots are valid from 0 through SlotCount minus one.
 */
namespace PrivoRa.Shared;

public static class BeltShortcutRules
{
    public const int SlotCount = 10;

    public static bool IsValidSlot(int slot) => slot >= 0 && slot < SlotCount;
}
