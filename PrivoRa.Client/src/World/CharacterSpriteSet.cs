/*
 * Holds the layered sprite frames for one character and answers frame lookups at draw time. A set
 * is built once from a frame array plus optional combat-style frames keyed by style, direction and
 * frame. From these it works out its overall bounding rectangle and whether it carries an armour
 * effect. GetFrame reads the keyed table when a nonzero combat style is given, and otherwise
 * indexes the array through the group's layout offset. GetArmourEffect prefers a separate
 * animation and falls back to the texture stored on the resolved frame.
 */
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct CharacterSpriteComponent(
    GraphicsTexture Texture,
    GraphicsTexture? Overlay,
    int Colour,
    TextureEffect Effect);

internal record struct CharacterSpriteFrame(
    CharacterSpriteComponent? BackPrimary,
    CharacterSpriteComponent? BackSecondary,
    CharacterSpriteComponent? Body,
    CharacterSpriteComponent? Hair,
    CharacterSpriteComponent? FrontPrimary,
    CharacterSpriteComponent? FrontSecondary,
    CharacterSpriteComponent? Mount = null,
    GraphicsTexture? ArmourEffect = null);

internal sealed class CharacterSpriteSet
{
    private readonly CharacterSpriteGroup _group;
    private readonly CharacterSpriteFrame[] _frames;
    private readonly CharacterArmourEffectAnimation? _armourEffect;
    private readonly IReadOnlyDictionary<(int Style, MapDirection Direction, int Frame), CharacterSpriteFrame> _mir3CombatFrames;

    public CharacterSpriteSet(
        CharacterSpriteGroup group,
        CharacterSpriteFrame[] frames,
        bool projectsCompositeShadow,
        IReadOnlyDictionary<(int Style, MapDirection Direction, int Frame), CharacterSpriteFrame>? mir3CombatFrames = null,
        CharacterArmourEffectAnimation? armourEffect = null)
    {
        _group = group;
        _frames = frames;
        _armourEffect = armourEffect;
        // An empty dictionary stands in for a missing table, so the bounds calculation and later
        // lookups need no null checks.
        _mir3CombatFrames = mir3CombatFrames
            ?? new Dictionary<(int Style, MapDirection Direction, int Frame), CharacterSpriteFrame>();
        ProjectsCompositeShadow = projectsCompositeShadow;
        // Either source is enough to set the flag, even when only a single frame carries a
        // texture.
        HasArmourEffect = armourEffect is not null || frames.Any(frame => frame.ArmourEffect is not null);
        Bounds = GetBounds(frames.Concat(_mir3CombatFrames.Values));
    }

    public Rectangle Bounds { get; }
    public bool ProjectsCompositeShadow { get; }
    public bool HasArmourEffect { get; }

    public CharacterArmourEffectFrame? GetArmourEffect(
        CharacterSpriteAction action,
        MapDirection direction,
        int frame,
        int mir3CombatStyle,
        long animationFrame)
    {
        if (_armourEffect is not null)
            return _armourEffect.GetFrame(action, direction, animationFrame);

        var texture = GetFrame(action, direction, frame, mir3CombatStyle).ArmourEffect;
        // Per-frame textures get the fixed values 0.7 and false, while the animation path supplies
        // its own frame.
        return texture is null ? null : new CharacterArmourEffectFrame(texture, 0.7F, false);
    }

    public CharacterSpriteFrame GetFrame(
        CharacterSpriteAction action,
        MapDirection direction,
        int frame,
        int mir3CombatStyle = 0)
    {
        // A style of 0 means no combat style, so the regular array is used.
        if (mir3CombatStyle != 0)
            return _mir3CombatFrames[(mir3CombatStyle, direction, frame)];

        return _frames[CharacterSpriteLayout.GetFrameOffset(_group, action, (byte)direction, frame)];
    }

    private static Rectangle GetBounds(IEnumerable<CharacterSpriteFrame> frames)
    {
        Rectangle? bounds = null;

        void Add(CharacterSpriteComponent? component)
        {
            if (component is not { } value)
                return;

            var rect = new Rectangle(value.Texture.X, value.Texture.Y, value.Texture.Width, value.Texture.Height);
            bounds = bounds is { } current ? Rectangle.Union(current, rect) : rect;
        }

        foreach (var frame in frames)
        {
            // Every layer except ArmourEffect widens the bounds, and because union is
            // order-independent, the layer order here has no effect.
            Add(frame.Mount);
            Add(frame.BackPrimary);
            Add(frame.BackSecondary);
            Add(frame.Body);
            Add(frame.Hair);
            Add(frame.FrontPrimary);
            Add(frame.FrontSecondary);
        }

        // When no frame has any layer, a 1x1 rectangle at the origin is returned, so the bounds
        // never have zero size.
        return bounds ?? new Rectangle(0, 0, 1, 1);
    }
}
