/*
 * Picks the armour-effect texture to draw from a flat frame array laid out direction by direction,
 * cycling through frames with an ever-growing animation counter. It wraps that texture with the
 * presentation's opacity and draw-behind choice.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed class CharacterArmourEffectAnimation
{
    private readonly Mir3ArmourEffectPresentation _presentation;
    private readonly GraphicsTexture?[] _frames;

    public CharacterArmourEffectAnimation(
        Mir3ArmourEffectPresentation presentation,
        GraphicsTexture?[] frames)
    {
        _presentation = presentation;
        _frames = frames;
    }

    public CharacterArmourEffectFrame? GetFrame(
        CharacterSpriteAction action,
        MapDirection direction,
        long animationFrame)
    {
        if (!Mir3ArmourEffectPresentation.IsVisible(action))
            return null;

        var relativeFrame = (int)(animationFrame % _presentation.FrameCount);
        // Each direction owns a block of FrameCount textures, so with FrameCount 10, direction 3
        // and animationFrame 27, relativeFrame is 7 and index is 37.
        var index = ((byte)direction * _presentation.FrameCount) + relativeFrame;
        var texture = _frames[index];

        // An empty slot in the frame array gives null, the same result as an action with no
        // visible effect.
        return texture is null
            ? null
            : new CharacterArmourEffectFrame(
                texture,
                _presentation.Opacity,
                _presentation.DrawBehind(direction));
    }
}
