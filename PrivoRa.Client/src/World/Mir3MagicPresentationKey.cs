namespace PrivoRa.Client.World;

/// <summary>
/// 魔法表现表的查找键（段与效果编号）。
/// </summary>
internal readonly record struct Mir3MagicPresentationKey(
    Mir3MagicPresentationSection Section, int EffectId);
