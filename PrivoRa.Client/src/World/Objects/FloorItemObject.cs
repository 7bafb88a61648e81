/*
 * Represents an item lying on the map, built from its spawn message and a looked-up item
 * definition. It has one static frame. A pickup can be deferred until the player's inventory
 * revision changes, and the definition can be refreshed only for the same item id.
 */
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using System.Drawing;

namespace PrivoRa.Client.World.Objects;

internal sealed class FloorItemObject : MapObject
{
    /// <summary>
    /// Null until DeferPickup is called; after that only the exact stored revision counts as
    /// deferred, so any newer inventory revision ends the deferral.
    /// </summary>
    private long? _pickupDeferredInventoryRevision;

    /// <summary>
    /// A floor item has no facing, so it keeps the first direction.
    /// </summary>
    public FloorItemObject(FloorItemSpawnMessage spawn, ItemDefinition definition)
        : base(spawn.ObjectId, new Point(spawn.X, spawn.Y), default)
    {
        Definition = definition;
        Amount = spawn.Amount;
        IsPlayerDrop = spawn.IsPlayerDrop;
    }

    public ItemDefinition Definition { get; private set; }

    public int Amount { get; }

    public bool IsPlayerDrop { get; }

    public void DeferPickup(long inventoryRevision)
    {
        _pickupDeferredInventoryRevision = inventoryRevision;
    }

    public bool IsPickupDeferred(long inventoryRevision)
    {
        return _pickupDeferredInventoryRevision == inventoryRevision;
    }

    /// <summary>
    /// A single frame lasting int.MaxValue milliseconds keeps the item's image static.
    /// </summary>
    protected override int StandingFrameCount => 1;

    protected override int StandingFrameMilliseconds => int.MaxValue;

    /// <summary>
    /// Refreshes the item's data while keeping its identity; a definition with a different Id
    /// throws instead of replacing it.
    /// </summary>
    public void ApplyDefinition(ItemDefinition definition)
    {
        if (definition.Id != Definition.Id)
        {
            throw new InvalidOperationException("The floor-item definition identity changed.");
        }

        Definition = definition;
    }
}
