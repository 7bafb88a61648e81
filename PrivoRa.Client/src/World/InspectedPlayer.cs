/*
 * Holds the details and worn equipment of an inspected player for display through IEquipmentView.
 * Replace overwrites every field from a server inspect result. Equipment lookups, by slot or by
 * item id, read only the stored snapshot. Item definitions come from the CharacterInventory passed
 * to the constructor.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class InspectedPlayer(CharacterInventory definitions) : IEquipmentView
{
    private CharacterInventory all = definitions;
    private readonly Dictionary<EquipmentSlot, EquipmentItemSnapshot> _equipment = new();
    public long ObjectId { get; private set; }

    public string Name { get; private set; } = string.Empty;

    public CharacterClass Class { get; private set; }

    public int Level { get; private set; }

    public string GuildName { get; private set; } = string.Empty;

    public string GuildTitle { get; private set; } = string.Empty;

    public void Replace(PlayerInspectResultMessage result)
    {
        ObjectId = result.ObjectId;
        Name = result.Name;
        Class = result.Class;
        Level = result.Level;
        GuildName = result.GuildName;
        GuildTitle = result.GuildTitle;

        // Clearing first means no slot keeps an item from the previous inspection. If the result
        // lists the same slot twice, the later entry wins.
        _equipment.Clear();
        foreach (var item in result.Equipment)
        {
            _equipment[item.Slot] = item;
        }
    }

    public bool TryGetEquipment(EquipmentSlot slot, out EquipmentItemSnapshot item)
        => _equipment.TryGetValue(slot, out item);

    /// <summary>
    /// This is a linear scan of the worn items that returns the first one whose Id matches. When
    /// nothing matches, it returns false and a default item.
    /// </summary>
    public bool TryGetEquipment(long itemId, out EquipmentItemSnapshot item)
    {
        foreach (var equipped in _equipment.Values)
        {
            if (equipped.Id == itemId)
            {
                item = equipped;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>An inspection shows equipment only, so no carried item is ever known.</summary>
    public bool TryGetCarriedInventorySnapshot(long itemId, out InventoryItemSnapshot item)
    {
        item = default;
        return false;
    }

    /// <summary>
    /// Definitions are resolved through the given inventory's catalogue, because the inspect result
    /// carries only definition ids.
    /// </summary>
    public ItemDefinition GetDefinition(long definitionId)
        => all.GetDefinition(definitionId);

    public bool TryGetDefinition(long definitionId, out ItemDefinition definition)
        => all.TryGetDefinition(definitionId, out definition);
}
