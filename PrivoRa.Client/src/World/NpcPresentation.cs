using PrivoRa.Client.UserInterface;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Owns selected-NPC identity text, while <see cref="ObjectPresentation"/> owns
/// shared player/monster frame and entity-label presentation.
/// </summary>
internal static class NpcPresentation
{
    /// <summary>
    /// Opaque pure green as red, green, blue, alpha floats in 0 to 1; static readonly keeps one
    /// shared value across every selected-NPC label.
    /// </summary>
    public static readonly Color4 IdentityColour = new(0F, 1F, 0F, 1F);
}
