/*
 * Normal form suits any image; ShinsuAttack suits image 3 only; other forms never.
 */
namespace PrivoRa.Shared;

public static class MonsterPresentationRules
{
    public static bool IsValidForm(MirProfile profile, ushort image, MonsterForm form) => form switch
    {
        MonsterForm.Normal => true,
        MonsterForm.ShinsuAttack => image == 3,
        _ => false,
    };
}
