/*
 * Holds the per-kind name-display switches and decides, for a given map object, whether its name
 * is shown.
 */
using PrivoRa.Client.World.Objects;

namespace PrivoRa.Client.World;

internal readonly record struct WorldNameDisplay(
    bool Monsters,
    bool Players,
    bool Npcs,
    bool FloorItems)
{
    public bool Any => Monsters || Players || Npcs || FloorItems;

    /// <summary>
    /// Dead monsters and companions never show names; any other object type throws.
    /// </summary>
    public bool Shows(MapObject worldObject) => worldObject switch
    {
        MonsterObject monster => Monsters && !monster.IsDead,
        NpcObject => Npcs,
        FloorItemObject => FloorItems,
        PlayerObject => Players,
        CompanionObject => false,
        _ => throw new ArgumentOutOfRangeException(nameof(worldObject)),
    };
}
