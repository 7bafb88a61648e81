/*
 * Chooses the label text, the second line and the colour for a map object's name. Text depends on
 * the object type. Only players have a second line, their guild name. Colour comes from player
 * criminality, from the NPC identity colour, or from the first active monster status in a fixed
 * priority order. Other objects are white.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal static class WorldNameLabel
{
    /// <summary>
    /// Earlier entries win when several statuses are active, so a monster that is both Frozen and
    /// Slow is drawn in the Frozen colour.
    /// </summary>
    private static readonly MonsterStatusKind[] StatusPriority =
    [
        MonsterStatusKind.ElectricShock,
        MonsterStatusKind.Trap,
        MonsterStatusKind.Paralysis,
        MonsterStatusKind.Frozen,
        MonsterStatusKind.Slow
    ];

    /// <summary>
    /// Object types not listed here throw, so a new map object type must be added before it can be
    /// labelled.
    /// </summary>
    public static string GetText(MapObject worldObject, string unknownMonsterName)
    {
        return worldObject switch
        {
            MonsterObject monster => monster.GetDisplayName(unknownMonsterName),
            NpcObject npc => npc.Name,
            FloorItemObject floorItem => GetFloorItemText(floorItem),
            PlayerObject player => player.Name,
            CompanionObject companion => companion.DisplayName,
            _ => throw new ArgumentOutOfRangeException(nameof(worldObject))
        };
    }

    /// <summary>
    /// Returns an empty string for every non-player, which the overlay treats as having no second
    /// line.
    /// </summary>
    public static string GetSubText(MapObject worldObject)
    {
        return worldObject is PlayerObject player ? player.GuildName : string.Empty;
    }

    /// <summary>
    /// Floor items and companions fall through to white.
    /// </summary>
    public static Color4 GetColour(MapObject worldObject, long timestamp)
    {
        return worldObject switch
        {
            MonsterObject monster => GetMonsterColour(monster, timestamp),
            NpcObject => NpcPresentation.IdentityColour,
            PlayerObject player => GetPlayerColour(player),
            _ => Colors.White
        };
    }

    /// <summary>
    /// A criminality value not listed here throws instead of falling back to a default colour.
    /// </summary>
    private static Color4 GetPlayerColour(PlayerObject player)
    {
        return player.Criminality switch
        {
            PlayerCriminality.Innocent => Colors.White,
            PlayerCriminality.Warning => new Color4(1.00f, 0.92f, 0.20f, 1.00f),
            PlayerCriminality.Brown => new Color4(0.55f, 0.27f, 0.07f, 1.00f),
            PlayerCriminality.Red => new Color4(1.00f, 0.15f, 0.15f, 1.00f),
            _ => throw new ArgumentOutOfRangeException(nameof(player))
        };
    }

    /// <summary>
    /// Gold is shown as its name followed by the amount with group separators, such as "Gold
    /// 1,500". Other items show only their name when the amount is 1, and "Name x3" for an amount
    /// of 3.
    /// </summary>
    private static string GetFloorItemText(FloorItemObject floorItem)
    {
        return floorItem.Definition.SubType == ItemSubType.Gold
            ? $"{floorItem.Definition.Name} {floorItem.Amount:N0}"
            : floorItem.Amount == 1
                ? floorItem.Definition.Name
                : $"{floorItem.Definition.Name} x{floorItem.Amount:N0}";
    }

    /// <summary>
    /// Walks StatusPriority in order and returns the colour of the first status active at the
    /// timestamp; with none active the name stays white.
    /// </summary>
    private static Color4 GetMonsterColour(MonsterObject monster, long timestamp)
    {
        foreach (var status in StatusPriority)
        {
            if (monster.TryGetStatus(status, timestamp, out _))
            {
                return GetStatusColour(status);
            }
        }

        return Colors.White;
    }

    private static Color4 GetStatusColour(MonsterStatusKind status)
    {
        return status switch
        {
            MonsterStatusKind.ElectricShock => new Color4(0.30f, 0.94f, 1.00f, 1.00f),
            MonsterStatusKind.Trap => new Color4(1.00f, 0.58f, 0.18f, 1.00f),
            MonsterStatusKind.Paralysis => new Color4(0.84f, 0.44f, 1.00f, 1.00f),
            MonsterStatusKind.Frozen => new Color4(0.58f, 0.90f, 1.00f, 1.00f),
            MonsterStatusKind.Slow => new Color4(0.32f, 0.72f, 1.00f, 1.00f),
            _ => throw new ArgumentOutOfRangeException(nameof(status))
        };
    }
}
