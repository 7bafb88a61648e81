/*
 * Maps each equipment slot to a fixed position on a character preview panel for the chosen game
 * profile. Create builds the slot list by passing grid column and row numbers through Place, which
 * turns them into pixel offsets. GetCellBounds later adds those offsets to the preview rectangle's
 * top-left corner to get a 40-by-40 cell, so the same placements stay valid wherever the preview
 * is drawn.
 */
using System;
using System.Drawing;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// X and Y are offsets from the preview's top-left corner, not screen coordinates.
/// </summary>
internal readonly record struct EquipmentSlotPlacement(
    EquipmentSlot Slot,
    float X,
    float Y,
    int BackImageIndex);

internal static class EquipmentSlotLayout
{
    private const int GridColumnCount = 6;
    private const int GridRowCount = 7;
    private const float GridInset = 15f;
    private const float GridWidth = 265f;
    private const float GridHeight = 335f;
    private const float GridColumnStep = 45f;
    /// <summary>
    /// Spreads seven rows so that the last row's top sits 40 short of the grid height: (335 - 40) /
    /// 6 is about 49.17, which puts row 6 at 15 + 295 = 310.
    /// </summary>
    private const float GridRowStep = (GridHeight - 40f) / (GridRowCount - 1);

    /// <summary>
    /// Mir2 yields 15 placements including Emblem, and Mir3 yields 14 without it. Only the armour
    /// back image depends on gender, and any other profile throws ArgumentOutOfRangeException.
    /// </summary>
    public static EquipmentSlotPlacement[] Create(MirProfile profile, CharacterGender gender)
    {
        return profile switch
        {
            MirProfile.Mir2 =>
            [
                Place(EquipmentSlot.Weapon, 0, 0, 570),
                Place(EquipmentSlot.Amulet, 0, 1, -1),
                Place(EquipmentSlot.Helmet, 3, 0, 30),
                Place(EquipmentSlot.Armour, 4, 0, gender == CharacterGender.Male ? 60 : 80),
                Place(EquipmentSlot.Light, 5, 0, 100),
                Place(EquipmentSlot.Necklace, 5, 1, 131),
                Place(EquipmentSlot.BraceletLeft, 0, 2, 222),
                Place(EquipmentSlot.RingLeft, 0, 3, 180),
                Place(EquipmentSlot.RingRight, 5, 3, 180),
                Place(EquipmentSlot.BraceletRight, 0, 4, 145),
                Place(EquipmentSlot.Poison, 5, 4, 145),
                Place(EquipmentSlot.Emblem, 0, 6, 550),
                Place(EquipmentSlot.Belt, 2, 6, 257),
                Place(EquipmentSlot.Boots, 3, 6, 270),
                Place(EquipmentSlot.Stone, 5, 6, 560)
            ],
            MirProfile.Mir3 =>
            [
                Place(EquipmentSlot.Weapon, 0, 0, 325),
                Place(EquipmentSlot.Amulet, 0, 1, -1),
                Place(EquipmentSlot.Helmet, 2, 0, 1042),
                Place(EquipmentSlot.Armour, 3, 0, gender == CharacterGender.Male ? 941 : 951),
                Place(EquipmentSlot.Light, 5, 0, 370),
                Place(EquipmentSlot.Necklace, 5, 1, 291),
                Place(EquipmentSlot.BraceletLeft, 5, 3, 870),
                Place(EquipmentSlot.RingLeft, 0, 4, 646),
                Place(EquipmentSlot.RingRight, 5, 4, 646),
                Place(EquipmentSlot.BraceletRight, 0, 5, 530),
                Place(EquipmentSlot.Poison, 5, 5, 530),
                Place(EquipmentSlot.Belt, 2, 6, 132),
                Place(EquipmentSlot.Boots, 3, 6, 330),
                Place(EquipmentSlot.Stone, 5, 6, 1361)
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };
    }

    /// <summary>
    /// The 40-pixel size matches the 40 subtracted in the row step, so the bottom cell ends at 310
    /// + 40 = 350, the grid height plus the inset.
    /// </summary>
    public static RectangleF GetCellBounds(RectangleF preview, EquipmentSlotPlacement placement)
    {
        return new RectangleF(
            preview.Left + placement.X,
            preview.Top + placement.Y,
            40f,
            40f);
    }

    /// <summary>
    /// For column 5, row 3: X = 15 + 5 * 45 = 240 and Y = 15 + 3 * 49.17, about 162.5.
    /// </summary>
    private static EquipmentSlotPlacement Place(EquipmentSlot slot, int column, int row, int backImageIndex)
    {
        return new EquipmentSlotPlacement(
            slot,
            GridInset + column * GridColumnStep,
            GridInset + row * GridRowStep,
            backImageIndex);
    }
}
