/*
 * Nests two private enums, EffectAnchor and EffectRole, inside the partial MagicEffectCatalog
 * class.
 */
namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    private enum EffectAnchor
    {
        User,
        Object,
        Location,
        Projectile
    }
    private enum EffectRole
    {
        Target,
        Return,
        Loop,
        World
    }
}
