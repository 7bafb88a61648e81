/*
 * Helpers shared by these tests. Wire turns a message's Write method into the payload bytes that
 * the matching Read expects, and Items builds item definitions and inventory instances with fixed
 * defaults.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Tests.Shared;

internal static class Wire
{
    public static byte[] Bytes(Action<PacketWriter> write)
    {
        var writer = new PacketWriter();
        write(writer);
        return writer.ToArray();
    }
}

internal static class Items
{
    /// <summary>A single unstackable Mir2 item usable by every class from level 1.</summary>
    public static ItemDefinition Definition(ItemType type, ItemSubType subType = ItemSubType.None, int shape = 0,
        MirProfile profile = MirProfile.Mir2, string stats = "", int durability = 0) =>
        new(1, profile, type.ToString(), type, subType, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All,
            1, 0, shape, 1, durability, false, 100, CombatElement.None, Stats.Parse(stats));

    /// <summary>
    /// Only the ids, added stats, locked flag and bound flag vary; the other positional values stay
    /// fixed.
    /// </summary>
    public static InventoryItemSnapshot Instance(long id, long definitionId = 1, string added = "", bool locked = false, bool bound = false) =>
        new(id, definitionId, 0, 1, 0, 0, Stats.Parse(added), new Stats(), locked, new ItemProgress(0, IsBound: bound));
}
