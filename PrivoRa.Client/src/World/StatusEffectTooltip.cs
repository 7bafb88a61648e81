/*
 * Draws a fixed-size tooltip describing one status effect, placed beside the mouse pointer and
 * kept inside the viewport. Set stores the item and invalidates the texture cache only when the
 * item actually changes. SetLanguage rebuilds the text styles and also invalidates the cache. Draw
 * picks the box position, draws the window skin, then renders through the cache a coloured rule,
 * the effect name and three detail lines. The two text styles are owned here and disposed when
 * replaced or when the tooltip is disposed.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using System;
using System.Drawing;
using System.Numerics;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Being a record struct gives value equality over every field, which Set relies on; a non-null
/// ItemEffect replaces the text derived from Status and relabels the caster line as "Source".
/// </summary>
internal readonly record struct StatusEffectTooltipItem(
    MonsterStatusState Status,
    string Name,
    string Caster,
    long RemainingSeconds,
    string? ItemEffect = null);

internal sealed class StatusEffectTooltip : IDisposable
{
    private const float Width = 300f;
    private const float Height = 88f;
    private const float Padding = 9f;
    /// <summary>
    /// Also used as the point size of the name style in CreateStyles.
    /// </summary>
    private const float PointerGap = 12f;
    private readonly UiTextureCache _cache = new();
    private UiTextStyle _nameStyle;
    private UiTextStyle _detailStyle;
    /// <summary>
    /// Null means Draw does nothing.
    /// </summary>
    private StatusEffectTooltipItem? _item;

    public StatusEffectTooltip(UiRasterizer renderer, InterfaceLanguage language)
    {
        (_nameStyle, _detailStyle) = CreateStyles(renderer, language);
    }

    public void Set(StatusEffectTooltipItem? item)
    {
        // Equality covers RemainingSeconds too, so each change in the countdown invalidates the
        // cache, while setting the same item again, or null twice, keeps it.
        if (_item == item) return;
        _item = item;
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are built before anything is swapped, so if creation throws, the old
        // styles stay in place; the old ones are disposed only after the fields stop referring to
        // them.
        var (name, detail) = CreateStyles(renderer, language);
        var previousName = _nameStyle;
        var previousDetail = _detailStyle;
        _nameStyle = name;
        _detailStyle = detail;
        _cache.Invalidate();
        previousDetail.Dispose();
        previousName.Dispose();
    }

    public void Draw(Graphics.GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette, PointF pointer)
    {
        if (_item is not { } item) return;
        var x = pointer.X + PointerGap;
        var y = pointer.Y + PointerGap;
        // Flips the box to the other side of the pointer when it would overflow, e.g. pointer X
        // 900 with right edge 1000 gives 912 + 300 > 1000, so x becomes 900 - 12 - 300 = 588.
        if (x + Width > viewport.Bounds.Right) x = pointer.X - PointerGap - Width;
        if (y + Height > viewport.Bounds.Bottom) y = pointer.Y - PointerGap - Height;
        // The clamp keeps the box inside the viewport even after flipping; the viewport must be at
        // least Width by Height, since Math.Clamp throws when its minimum exceeds its maximum.
        var bounds = new RectangleF(
            Math.Clamp(x, viewport.Bounds.Left, viewport.Bounds.Right - Width),
            Math.Clamp(y, viewport.Bounds.Top, viewport.Bounds.Bottom - Height),
            Width,
            Height);

        graphicsDevice.WindowSkin.Draw(viewport, bounds, 16f, false);
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor, renderer =>
        {
            // One colour per status kind is shared by the rule under the name and the name text.
            var colour = GetColour(item.Status.Kind);
            renderer.Line(
                new PointF(bounds.Left + Padding, bounds.Top + 29f),
                new PointF(bounds.Right - Padding, bounds.Top + 29f),
                colour);
            renderer.Text(item.Name, new RectangleF(
                bounds.Left + Padding,
                bounds.Top + 8f,
                bounds.Width - 18f,
                20f), _nameStyle, colour);
            DrawDetail(renderer, bounds, 31f, "Effect", item.ItemEffect ?? GetEffect(item.Status), palette);
            // Reward bonus effects have no caster, so their source line shows the character
            // profile instead.
            var indefinite = item.Status.Kind is MonsterStatusKind.Mir2RewardBonus or MonsterStatusKind.Mir3RewardBonus;
            DrawDetail(renderer, bounds, 49f, indefinite || item.ItemEffect != null ? "Source" : "Caster", indefinite ? "Character profile" : item.Caster, palette);
            DrawDetail(renderer, bounds, 67f, "Remaining", FormatDuration(item.RemainingSeconds), palette);
        });
    }

    public void Dispose()
    {
        _detailStyle.Dispose();
        _nameStyle.Dispose();
        _cache.Dispose();
    }

    /// <summary>
    /// Each detail line is 17 units tall at the given offset from the top, and inset by Padding on
    /// both sides (18 = 2 × 9).
    /// </summary>
    private void DrawDetail(
        UiRasterizer renderer,
        RectangleF bounds,
        float top,
        string label,
        string value,
        InterfacePalette palette)
    {
        renderer.Text($"{label}: {value}", new RectangleF(
            bounds.Left + Padding,
            bounds.Top + top,
            bounds.Width - 18f,
            17f), _detailStyle, palette.Text);
    }

    private static string GetEffect(MonsterStatusState status)
    {
        // Kinds are matched first, so the SourceMagic cases apply only to kinds not listed above.
        // Most potencies are floored at 1; reward bonuses show the raw value, and magic shield is
        // clamped to 0–90. For the booster, potency 7 shows maximum +7 and minimum +3 through
        // integer division.
        return status.Kind switch
        {
            MonsterStatusKind.GreenPoison => $"{Math.Max(1, status.Potency):N0} damage/tick; no natural recovery",
            MonsterStatusKind.RedPoison => "Incoming Taoist damage +50%; other damage +20%",
            MonsterStatusKind.YellowPoison => $"Incoming damage +{Math.Max(1, status.Potency):N0}%",
            MonsterStatusKind.Curse => $"Physical attack reduced by {Math.Max(1, status.Potency):N0}%",
            MonsterStatusKind.MagicWeakness => "Magic defence reduced to zero",
            MonsterStatusKind.Cold => "Cold",
            MonsterStatusKind.Slow => "Movement and actions slowed",
            MonsterStatusKind.Frozen => "Unable to move or act",
            MonsterStatusKind.Paralysis => "Unable to move or act",
            MonsterStatusKind.ElectricShock => "Cannot move; attacking breaks the shock",
            MonsterStatusKind.Trap => "Cannot move; being struck or attacking breaks the trap",
            MonsterStatusKind.Hallucination => "Attacks nearby hostile monsters",
            MonsterStatusKind.Healing or MonsterStatusKind.MassHealing => $"Restores {Math.Max(1, status.Potency):N0} health per tick",
            MonsterStatusKind.Hiding or MonsterStatusKind.MassHiding => "Concealed from normal sight",
            MonsterStatusKind.SoulShield => $"Maximum AMC increased by {Math.Max(1, status.Potency):N0}",
            MonsterStatusKind.BlessedArmour => $"Maximum AC increased by {Math.Max(1, status.Potency):N0}",
            MonsterStatusKind.UltimateEnhancer => $"Maximum class attack increased by {Math.Max(1, status.Potency):N0}",
            MonsterStatusKind.EnergyShield => $"Prevents death and restores {Math.Max(1, status.Potency):N0}% health",
            MonsterStatusKind.Mir2RewardBonus => $"EXP and drop rate from Mir 2 monsters +{status.Potency:N0}%",
            MonsterStatusKind.Mir3RewardBonus => $"EXP and drop rate from Mir 3 monsters +{status.Potency:N0}%",
            _ when status.SourceMagic is MagicType.Mir2ProtectionField or MagicType.Mir3Defiance => "Minimum and maximum AC and AMC increased",
            _ when status.SourceMagic == MagicType.Mir2Rage => $"Minimum and maximum DC increased by {Math.Max(1, status.Potency):N0}",
            _ when status.SourceMagic is MagicType.Mir2MagicShield or MagicType.Mir3MagicShield => $"Incoming damage reduced by {Math.Clamp(status.Potency, 0, 90):N0}%",
            _ when status.SourceMagic == MagicType.Mir2MagicBooster => $"Maximum MC +{Math.Max(1, status.Potency):N0}; minimum MC +{Math.Max(1, status.Potency) / 2:N0}",
            _ when status.Potency > 0 => $"Power {status.Potency:N0}",
            _ => "Timed magic effect"
        };
    }

    private static string FormatDuration(long seconds)
    {
        // int.MaxValue / 1000 is 2147483 seconds, so any value at or above that shows as
        // indefinite; zero or negative values are raised to 1 and show "1s".
        if (seconds >= int.MaxValue / 1000) return "Indefinite";
        var duration = TimeSpan.FromSeconds(Math.Max(1L, seconds));
        // 90061 seconds gives "1d 01:01:01", 3725 gives "1:02:05", and 125 gives "2m 05s".
        if (duration.Days > 0) return $"{duration.Days}d {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        if (duration.Hours > 0) return $"{duration.Hours}:{duration.Minutes:00}:{duration.Seconds:00}";
        if (duration.Minutes > 0) return $"{duration.Minutes}m {duration.Seconds:00}s";
        return $"{duration.Seconds}s";
    }

    private static Color4 GetColour(MonsterStatusKind kind)
    {
        // Kinds not listed, such as the shields and reward bonuses, fall through to the gold
        // default.
        return kind switch
        {
            MonsterStatusKind.GreenPoison => new Color4(0.28f, 0.9f, 0.32f, 1f),
            MonsterStatusKind.RedPoison => new Color4(0.94f, 0.25f, 0.22f, 1f),
            MonsterStatusKind.YellowPoison => new Color4(1f, 0.9f, 0.25f, 1f),
            MonsterStatusKind.Curse or MonsterStatusKind.Hallucination or MonsterStatusKind.MagicWeakness => new Color4(0.72f, 0.35f, 0.9f, 1f),
            MonsterStatusKind.Cold or MonsterStatusKind.Slow => new Color4(0.32f, 0.72f, 1f, 1f),
            MonsterStatusKind.Frozen => new Color4(0.58f, 0.9f, 1f, 1f),
            MonsterStatusKind.Paralysis => new Color4(0.84f, 0.44f, 1f, 1f),
            MonsterStatusKind.ElectricShock => new Color4(0.3f, 0.94f, 1f, 1f),
            MonsterStatusKind.Trap => new Color4(1f, 0.58f, 0.18f, 1f),
            MonsterStatusKind.Healing or MonsterStatusKind.MassHealing => new Color4(0.3f, 0.9f, 0.65f, 1f),
            _ => new Color4(0.95f, 0.76f, 0.28f, 1f)
        };
    }

    private static (UiTextStyle Name, UiTextStyle Detail) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Both styles share the language's locale and reading direction; only the size (12 against
        // 10) and the weight differ.
        return (renderer.CreateTextStyle(language.Locale, PointerGap, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.SemiBold, "Segoe UI", false), renderer.CreateTextStyle(language.Locale, 10f, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", false));
    }
}
