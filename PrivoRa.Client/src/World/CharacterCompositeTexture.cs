/*
 * Builds a character's sprite components into one offscreen layer per frame and draws it in the
 * world. Ensure composites the mount, back, body, hair and front components in that order, and
 * must succeed before Draw, DrawShadow or DrawHoverOutline, which otherwise throw. Draw adds an
 * additive armour effect behind or in front of the layer. A separate silhouette mask, cached under
 * its own frame key, drives HitTest and the hover outline. The outline texture is rebuilt lazily
 * whenever the silhouette changes.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Mathematics;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed class CharacterCompositeTexture : IDisposable
{
    private readonly CharacterSpriteSet _sprites;
    /// <summary>
    /// Offscreen layer sized to the sprite set's bounds and reused for every frame.
    /// </summary>
    private readonly WorldLayerCache _texture;
    /// <summary>
    /// Scale 1 over the whole layer, so component offsets map one-to-one onto layer pixels.
    /// </summary>
    private readonly UiViewport _textureViewport;
    /// <summary>
    /// Key of the frame currently held in _texture; null until the first Ensure completes.
    /// </summary>
    private CharacterFrame? _frame;
    /// <summary>
    /// Silhouette and outline data are keyed separately, because HitTest can ask for a frame other
    /// than the drawn one.
    /// </summary>
    private CharacterFrame? _silhouetteFrame;
    private TextureHitMask _silhouette;
    /// <summary>
    /// Outline mask bytes sized (Width + 2) by (Height + 2), as passed to CreateMaskTexture.
    /// </summary>
    private byte[]? _outerOutline;
    private GraphicsMaskTexture? _outerOutlineTexture;

    public CharacterCompositeTexture(CharacterSpriteSet sprites)
    {
        _sprites = sprites;
        _texture = new WorldLayerCache(sprites.Bounds.Size);
        _textureViewport = new UiViewport(new UiScale(1), new RectangleF(0, 0, sprites.Bounds.Width, sprites.Bounds.Height));
    }

    /// <summary>
    /// Redraws the layer only when the action, direction, frame or combat style differs from the
    /// cached key.
    /// </summary>
    public void Ensure(
        GraphicsDevice graphicsDevice,
        CharacterSpriteAction action,
        MapDirection direction,
        int frame,
        int mir3CombatStyle)
    {
        var key = new CharacterFrame(action, direction, frame, mir3CombatStyle);
        if (_frame == key)
        {
            return;
        }

        var sprites = _sprites.GetFrame(action, direction, frame, mir3CombatStyle);
        graphicsDevice.BeginWorldLayer(_texture, Colors.Transparent);
        try
        {
            DrawComponent(graphicsDevice, sprites.Mount);
            DrawComponent(graphicsDevice, sprites.BackPrimary);
            DrawComponent(graphicsDevice, sprites.BackSecondary);
            DrawComponent(graphicsDevice, sprites.Body);
            DrawComponent(graphicsDevice, sprites.Hair);
            DrawComponent(graphicsDevice, sprites.FrontPrimary);
            DrawComponent(graphicsDevice, sprites.FrontSecondary);
            // The key is stored only after every component has drawn, so a throwing draw leaves
            // the old key and the next call retries.
            _texture.MarkRebuilt();
            _frame = key;
        }
        finally
        {
            graphicsDevice.EndWorldLayer();
        }
    }

    public bool HasArmourEffect => _sprites.HasArmourEffect;

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF location,
        float opacity,
        long animationFrame,
        bool drawArmourEffect,
        Color4? tint = null)
    {
        if (_frame is not { } frame)
        {
            throw new InvalidOperationException("The character composite has not been built.");
        }

        // The effect frame depends on animationFrame, so it can animate while the composite frame
        // stays cached.
        var effect = drawArmourEffect
            ? _sprites.GetArmourEffect(frame.Action, frame.Direction, frame.Frame, frame.Mir3CombatStyle, animationFrame)
            : null;
        if (effect is { Behind: true })
        {
            DrawArmourEffect(graphicsDevice, viewport, location, opacity, effect.Value);
        }

        graphicsDevice.DrawWorldTexture(
            _texture,
            GetBounds(location),
            viewport,
            blend: TextureBlend.Alpha,
            opacity: opacity,
            colour: tint is { } value ? new Color4(value.R * opacity, value.G * opacity, value.B * opacity, opacity) : null);

        if (effect is { Behind: false } frontEffect)
        {
            DrawArmourEffect(graphicsDevice, viewport, location, opacity, frontEffect);
        }
    }

    private static void DrawArmourEffect(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF location,
        float opacity,
        CharacterArmourEffectFrame effect)
    {
        var texture = effect.Texture;
        // The effect texture's X and Y are offsets from location itself, not from the layer
        // bounds.
        graphicsDevice.DrawWorldTexture(
            texture,
            new RectangleF(location.X + texture.X, location.Y + texture.Y, texture.Width, texture.Height),
            viewport,
            blend: TextureBlend.Additive,
            opacity: opacity * effect.Opacity);
    }

    public void DrawShadow(GraphicsDevice graphicsDevice, UiViewport viewport, PointF location, float opacity)
    {
        if (!_sprites.ProjectsCompositeShadow)
        {
            return;
        }

        if (_frame is not { } frame)
        {
            throw new InvalidOperationException("The character composite has not been built.");
        }

        var sprites = _sprites.GetFrame(frame.Action, frame.Direction, frame.Frame, frame.Mir3CombatStyle);
        // Only the mount, or the body when there is no mount, decides the shadow placement.
        var component = sprites.Mount ?? sprites.Body;
        if (component is not { } spriteComponent)
        {
            return;
        }

        var texture = spriteComponent.Texture;
        // Example: Bounds X -40, Y -80, Height 100 and texture X -20, Y -70, Height 60, ShadowX 5,
        // ShadowY 3 give horizontal 15, elevation 10, vertical -7 and advance 5. The shadow then
        // lands at location plus (-30, -2).
        var shadowHorizontalOffset = _sprites.Bounds.X
            + (texture.Height * 0.5f) - texture.X + texture.ShadowX;
        var shadowElevation = texture.Y - _sprites.Bounds.Y;
        var shadowVerticalOffset = _sprites.Bounds.Y - texture.Y + texture.ShadowY;
        var shadowAdvanceOffset = shadowElevation * 0.5f;
        var shadowLocation = new PointF(
            location.X + shadowHorizontalOffset + shadowAdvanceOffset - (_sprites.Bounds.Height * 0.5f),
            location.Y + shadowVerticalOffset + shadowAdvanceOffset);
        graphicsDevice.DrawWorldProjectedShadow(_texture, shadowLocation, viewport, opacity);
    }

    public void DrawHoverOutline(GraphicsDevice graphicsDevice, UiViewport viewport, PointF location)
    {
        if (_frame is not { } frame)
        {
            throw new InvalidOperationException("The character composite has not been built.");
        }

        EnsureSilhouette(frame);
        // The mask is two pixels larger than the layer, leaving a one-pixel ring on each side;
        // Inflate(1, 1) below matches it.
        _outerOutlineTexture ??= graphicsDevice.CreateMaskTexture(
            _outerOutline!,
            _sprites.Bounds.Width + 2,
            _sprites.Bounds.Height + 2);
        var outerBounds = GetBounds(location);
        outerBounds.Inflate(1, 1);
        graphicsDevice.DrawWorldCreatureOuterOutline(_outerOutlineTexture, outerBounds, viewport);
    }

    public bool HitTest(
        CharacterSpriteAction action,
        MapDirection direction,
        int frame,
        int mir3CombatStyle,
        PointF location,
        PointF point)
    {
        var bounds = GetBounds(location);
        var pixelX = (int)MathF.Floor(point.X - bounds.Left);
        var pixelY = (int)MathF.Floor(point.Y - bounds.Top);
        // The unsigned casts reject negative and too-large coordinates in one test; a point 1.5
        // pixels left of the bounds floors to -2 and fails.
        if ((uint)pixelX >= (uint)_sprites.Bounds.Width || (uint)pixelY >= (uint)_sprites.Bounds.Height)
        {
            return false;
        }

        // HitTest uses the frame it is given, not _frame, so it works without Ensure. A different
        // frame rebuilds the silhouette and drops the outline texture.
        EnsureSilhouette(new CharacterFrame(action, direction, frame, mir3CombatStyle));
        return _silhouette.ContainsCreaturePixel(pixelX, pixelY);
    }

    private RectangleF GetBounds(PointF location)
    {
        return new RectangleF(
            location.X + _sprites.Bounds.X,
            location.Y + _sprites.Bounds.Y,
            _sprites.Bounds.Width,
            _sprites.Bounds.Height);
    }

    /// <summary>
    /// Disposes the outline texture and the layer; _sprites is left untouched.
    /// </summary>
    public void Dispose()
    {
        _outerOutlineTexture?.Dispose();
        _texture.Dispose();
    }

    private void EnsureSilhouette(CharacterFrame presentation)
    {
        if (_silhouetteFrame == presentation)
        {
            return;
        }

        var sprites = _sprites.GetFrame(
            presentation.Action,
            presentation.Direction,
            presentation.Frame,
            presentation.Mir3CombatStyle);

        // One byte per layer pixel; checked makes an overflowing area throw instead of wrapping.
        var creature = new byte[checked(_sprites.Bounds.Width * _sprites.Bounds.Height)];
        void AddComponent(CharacterSpriteComponent? component, bool visibleBase)
        {
            if (component is not { } sprite)
            {
                return;
            }

            var texture = sprite.Texture;
            var offsetX = texture.X - _sprites.Bounds.X;
            var offsetY = texture.Y - _sprites.Bounds.Y;
            // Hair is added with AddVisiblePixels, while every other component uses
            // AddCreaturePixels.
            if (visibleBase)
            {
                texture.AddVisiblePixels(creature, _sprites.Bounds.Width, offsetX, offsetY);
            }
            else
            {
                texture.AddCreaturePixels(creature, _sprites.Bounds.Width, offsetX, offsetY);
            }

            // The overlay counts only when a colour is set, matching DrawComponent, which skips
            // the overlay when Colour is 0.
            if (sprite.Colour != 0)
            {
                sprite.Overlay?.AddVisiblePixels(creature, _sprites.Bounds.Width, offsetX, offsetY);
            }
        }

        AddComponent(sprites.Mount, false);
        AddComponent(sprites.BackPrimary, false);
        AddComponent(sprites.BackSecondary, false);
        AddComponent(sprites.Body, false);
        AddComponent(sprites.Hair, true);
        AddComponent(sprites.FrontPrimary, false);
        AddComponent(sprites.FrontSecondary, false);
        // The out parameter replaces the outline bytes, so the old outline texture is disposed and
        // the next DrawHoverOutline rebuilds it.
        _silhouette = TextureHitMask.CreateCreatureSilhouette(
            creature,
            _sprites.Bounds.Width,
            _sprites.Bounds.Height,
            out _outerOutline!);
        _outerOutlineTexture?.Dispose();
        _outerOutlineTexture = null;
        _silhouetteFrame = presentation;
    }

    private void DrawComponent(GraphicsDevice graphicsDevice, CharacterSpriteComponent? component)
    {
        if (component is not { } sprite)
        {
            return;
        }

        var texture = sprite.Texture;
        // Positions are relative to the layer origin; a texture at the bounds' X and Y lands at
        // (0, 0).
        var destination = new RectangleF(
            texture.X - _sprites.Bounds.X,
            texture.Y - _sprites.Bounds.Y,
            texture.Width,
            texture.Height);
        // Components are drawn in mount, back, body, hair, front order. Later components cover
        // earlier ones where their pixels are visible.
        graphicsDevice.DrawWorldTexture(
            texture,
            destination,
            _textureViewport,
            blend: TextureBlend.Alpha,
            effect: sprite.Effect);
        if (sprite.Colour == 0 || sprite.Overlay is not { } overlay)
        {
            return;
        }

        // Colour is packed ARGB, and each channel is divided by 255; alpha 0x80 with red 0xFF
        // gives roughly (1, 0, 0, 0.5).
        var colour = System.Drawing.Color.FromArgb(sprite.Colour);
        graphicsDevice.DrawWorldTexture(
            overlay,
            destination,
            _textureViewport,
            blend: TextureBlend.Alpha,
            sampling: TextureSampling.Point,
            colour: new Color4(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f));
    }

    /// <summary>
    /// Value equality on this record lets the == checks in Ensure and EnsureSilhouette compare all
    /// four fields.
    /// </summary>
    private readonly record struct CharacterFrame(
        CharacterSpriteAction Action,
        MapDirection Direction,
        int Frame,
        int Mir3CombatStyle);
}
