/*
 * Static helpers that size and paint inventory item cells on a UiRasterizer. Nearly every overlay
 * first shrinks the cell through GetCellVisualBounds, so background, rarity, hover, selection and
 * pending layers all share the same inset rounded rectangle. The lock badge and durability bar are
 * the exceptions: they are placed from the raw cell edges. Nothing is stored apart from the
 * constants and the shared colours at the end.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal static class ItemPresentation
{
    public const float CellSize = 40;
    public const float CellCornerRadius = 5;
    /// <summary>
    /// Applied on every side, so a 40x40 cell at (0,0) becomes a 38x38 rectangle at (1,1).
    /// </summary>
    private const float CellVisualInset = 1;

    /// <summary>
    /// Any profile other than the two listed throws.
    /// </summary>
    public static int GetGoldIconIndex(MirProfile profile) => profile switch
    {
        MirProfile.Mir2 => 112,
        MirProfile.Mir3 => 120,
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    /// <summary>
    /// Any rarity value not listed throws rather than falling back to a default colour.
    /// </summary>
    public static Color4 GetRarityColour(ItemRarity rarity) => rarity switch
    {
        ItemRarity.Common => new Color4(0.82f, 0.87f, 0.91f, 1),
        ItemRarity.Uncommon => new Color4(0.32f, 0.88f, 0.42f, 1),
        ItemRarity.Rare => new Color4(0.27f, 0.62f, 1, 1),
        ItemRarity.Epic => new Color4(0.64f, 0.39f, 1, 1),
        ItemRarity.Exceptional => new Color4(0.88f, 0.32f, 0.9f, 1),
        ItemRarity.Legendary => new Color4(1, 0.62f, 0.2f, 1),
        ItemRarity.Mythic => new Color4(1, 0.25f, 0.25f, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(rarity))
    };

    /// <summary>
    /// The scale is the smaller of the two fit ratios, capped at maximumScale, so icons shrink to
    /// fit but never grow past that cap. Example: a 40x40 cell at (0,0) and a 32x50 image give
    /// min(1, min(1.25, 0.8)) = 0.8, so the icon is 25.6x40. Its left edge is round(7.2) = 7 and
    /// its top is 0. Only the position is rounded, so the icon lands on whole pixels while its size
    /// stays fractional.
    /// </summary>
    public static RectangleF GetCellIconBounds(RectangleF cell, int imageWidth, int imageHeight, float maximumScale = 1)
    {
        var scale = Math.Min(maximumScale, Math.Min(cell.Width / imageWidth, cell.Height / imageHeight));
        var width = imageWidth * scale;
        var height = imageHeight * scale;
        return new RectangleF(MathF.Round(cell.Left + (cell.Width - width) / 2),
            MathF.Round(cell.Top + (cell.Height - height) / 2), width, height);
    }

    public static RectangleF GetCellVisualBounds(RectangleF cell) =>
        new(cell.Left + CellVisualInset,
            cell.Top + CellVisualInset,
            cell.Width - CellVisualInset * 2,
            cell.Height - CellVisualInset * 2);

    /// <summary>
    /// Decorated palettes get the window-chrome inset. Other palettes get a rounded field fill with
    /// a 1-pixel border.
    /// </summary>
    public static void DrawCellBackground(UiRasterizer renderer,
        RectangleF cell,
        InterfacePalette palette)
    {
        var rectangle = GetCellVisualBounds(cell);
        if (palette.Decorated)
        {
            UiWindowChrome.DrawInset(renderer, rectangle, palette, false, false);
            return;
        }

        renderer.FillRounded(rectangle, CellCornerRadius, palette.Field);
        renderer.OutlineRounded(rectangle, CellCornerRadius, palette.FieldBorder, 1);
    }

    public static void DrawRarityBorder(UiRasterizer renderer, RectangleF cell, ItemRarity rarity) =>
        renderer.OutlineRounded(GetCellVisualBounds(cell), CellCornerRadius, GetRarityColour(rarity), 1);

    /// <summary>
    /// Draws two L-shaped marks, each made of two 8-pixel strokes: one at the top-left corner and
    /// one at the bottom-right corner.
    /// </summary>
    public static void DrawRarityCorners(UiRasterizer renderer, RectangleF cell, ItemRarity rarity)
    {
        var rectangle = GetCellVisualBounds(cell);
        var colour = GetRarityColour(rarity);
        renderer.Line(new PointF(rectangle.Left, rectangle.Top + 8), new PointF(rectangle.Left, rectangle.Top), colour,
            1);
        renderer.Line(new PointF(rectangle.Left, rectangle.Top), new PointF(rectangle.Left + 8, rectangle.Top), colour,
            1);
        renderer.Line(new PointF(rectangle.Right - 8, rectangle.Bottom), new PointF(rectangle.Right, rectangle.Bottom),
            colour, 1);
        renderer.Line(new PointF(rectangle.Right, rectangle.Bottom), new PointF(rectangle.Right, rectangle.Bottom - 8),
            colour, 1);
    }

    /// <summary>
    /// Differs from DrawSelection only in its fill alpha, 0.12 here against 0.2, so a selected cell
    /// reads stronger than a hovered one.
    /// </summary>
    public static void DrawHover(UiRasterizer renderer, RectangleF cell, InterfacePalette palette)
    {
        var rectangle = GetCellVisualBounds(cell);
        renderer.FillRounded(rectangle, CellCornerRadius, new Color4(palette.ButtonBorder.R, palette.ButtonBorder.G,
            palette.ButtonBorder.B, 0.12f));
        renderer.OutlineRounded(rectangle, CellCornerRadius, palette.ButtonBorder, 2);
    }

    public static void DrawSelection(UiRasterizer renderer, RectangleF cell, InterfacePalette palette)
    {
        var rectangle = GetCellVisualBounds(cell);
        renderer.FillRounded(rectangle, CellCornerRadius, new Color4(palette.ButtonBorder.R, palette.ButtonBorder.G,
            palette.ButtonBorder.B, 0.2f));
        renderer.OutlineRounded(rectangle, CellCornerRadius, palette.ButtonBorder, 2);
    }

    /// <summary>
    /// Darkens the cell with a translucent black fill and outlines it in Warning.
    /// </summary>
    public static void DrawPending(UiRasterizer renderer, RectangleF cell)
    {
        var rectangle = GetCellVisualBounds(cell);
        renderer.FillRounded(rectangle, CellCornerRadius, new Color4(0, 0, 0, 0.38f));
        renderer.OutlineRounded(rectangle, CellCornerRadius, Warning, 2);
    }

    public static void DrawLock(UiRasterizer renderer, RectangleF cell)
    {
        // A 12x14 badge whose right edge sits 3 pixels inside the cell's right edge and whose top
        // sits 3 pixels below the cell's top.
        var rectangle = new RectangleF(cell.Right - 15, cell.Top + 3, 12, 14);
        renderer.FillRounded(rectangle, 3, new Color4(0, 0, 0, 0.72f));
        // The outlined shackle and the filled body overlap vertically so they read as one padlock.
        renderer.OutlineRounded(new RectangleF(rectangle.Left + 3, rectangle.Top + 2, 6, 7), 3, Warning, 1.5f);
        renderer.FillRounded(new RectangleF(rectangle.Left + 2, rectangle.Top + 7, 8, 5), 1, Warning);
    }

    public static void DrawDurability(UiRasterizer renderer,
        RectangleF cell,
        ItemDefinition definition,
        int currentDurability,
        Stats modifications)
    {
        // No bar is drawn for items without base durability, or for weapons and trinkets.
        if (definition.BaseDurability == 0 || definition.Type is ItemType.Weapon or ItemType.Trinket)
        {
            return;
        }

        // The current durability is divided by the maximum from WeaponRefineRules, which includes
        // the modifications, and then clamped to 0..1.
        var progress = Math.Clamp((float) currentDurability /
            WeaponRefineRules.MaximumDurability(definition, modifications), 0, 1);
        // A 2-pixel bar inset 4 pixels from each side, with its top 6 pixels above the cell
        // bottom.
        var bounds = new RectangleF(cell.Left + 4, cell.Bottom - 6, cell.Width - 8, 2);
        var fill = new RectangleF(bounds.Left, bounds.Top, bounds.Width * GetDurabilityFill(progress), bounds.Height);
        // The corner radius is capped at 1 and shrinks for bars narrower than 2 pixels.
        renderer.FillRounded(fill, Math.Min(fill.Width / 2, 1), GetDurabilityColour(progress));
    }

    /// <summary>
    /// Zero progress returns a full bar, so an item at zero durability shows a full bar in Danger
    /// instead of an empty one. Example: progress 0 gives fill 1, while 0.4 gives 0.4.
    /// </summary>
    public static float GetDurabilityFill(float progress) => progress > 0 ? progress : 1;

    /// <summary>
    /// Above 0.25 the bar is green. Above 0 up to 0.25 it is Warning, and exactly 0 is Danger.
    /// </summary>
    public static Color4 GetDurabilityColour(float progress) => progress > 0.25f
        ? new Color4(0.3f, 0.82f, 0.43f, 1)
        : progress > 0
            ? Warning
            : Danger;

    public static readonly Color4 AddedStat = new(0.34f, 0.9f, 0.72f, 1);
    /// <summary>
    /// Warning is shared by the pending outline, the lock badge and low durability.
    /// </summary>
    public static readonly Color4 Warning = new(0.94f, 0.66f, 0.22f, 1);
    public static readonly Color4 Danger = new(0.92f, 0.3f, 0.25f, 1);
}
