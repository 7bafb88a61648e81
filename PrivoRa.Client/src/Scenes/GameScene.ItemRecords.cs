/*
 * Defines small immutable value records that the game scene uses to track items and mounting:
 * where an item sits, what is held, and move, drop and use requests together with their sent and
 * accepted flags. Each record takes its values through a primary constructor and exposes them as
 * init-only properties, so an updated state is produced with a `with` copy rather than by
 * mutation. As record structs, two instances are equal only when every field matches.
 */
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Confirmed and AppearanceObserved default to false, so a transition built from just a
    /// sequence and a target mounted state starts unconfirmed and unobserved.
    /// </summary>
    private readonly record struct AutomaticMountTransition(
        int Sequence,
        bool Mounted,
        bool Confirmed = false,
        bool AppearanceObserved = false)
    {
        public int Sequence { get; init; } = Sequence;
        public bool Mounted { get; init; } = Mounted;
        public bool Confirmed { get; init; } = Confirmed;
        public bool AppearanceObserved { get; init; } = AppearanceObserved;
    }

    /// <summary>
    /// Equality covers both owner type and slot, so the same slot index under two different owner
    /// types gives two distinct placements.
    /// </summary>
    private readonly record struct ItemPlacement(ItemOwnerType OwnerType, int Slot)
    {
        public ItemOwnerType OwnerType { get; init; } = OwnerType;
        public int Slot { get; init; } = Slot;
    }

    /// <summary>
    /// Pairs an item id with the placement it was taken from.
    /// </summary>
    private readonly record struct HeldItem(long ItemId, ItemPlacement Source)
    {
        public long ItemId { get; init; } = ItemId;
        public ItemPlacement Source { get; init; } = Source;

        /// <summary>
        /// Enables positional syntax such as `var (id, source) = held;`, yielding values in
        /// constructor order.
        /// </summary>
        public void Deconstruct(out long ItemId, out ItemPlacement Source)
        {
            ItemId = this.ItemId;
            Source = this.Source;
        }
    }

    private readonly record struct HeldBeltShortcut(int Slot, long ItemDefinitionId)
    {
        public int Slot { get; init; } = Slot;
        public long ItemDefinitionId { get; init; } = ItemDefinitionId;

        public void Deconstruct(out int Slot, out long ItemDefinitionId)
        {
            Slot = this.Slot;
            ItemDefinitionId = this.ItemDefinitionId;
        }
    }

    /// <summary>
    /// RequestSent and Accepted are independent flags, so a move can be recorded before it is sent
    /// and then updated with a `with` copy as each stage happens.
    /// </summary>
    private readonly record struct PendingItemMove(
        ItemMoveRequestMessage Message,
        bool RequestSent,
        bool Accepted)
    {
        public ItemMoveRequestMessage Message { get; init; } = Message;
        public bool RequestSent { get; init; } = RequestSent;
        public bool Accepted { get; init; } = Accepted;

        public void Deconstruct(
            out ItemMoveRequestMessage Message,
            out bool RequestSent,
            out bool Accepted)
        {
            Message = this.Message;
            RequestSent = this.RequestSent;
            Accepted = this.Accepted;
        }
    }

    /// <summary>
    /// Source is kept beside the message, so the placement the item left stays known while the drop
    /// is pending.
    /// </summary>
    private readonly record struct PendingItemDrop(
        ItemDropRequestMessage Message,
        ItemPlacement Source,
        bool RequestSent,
        bool Accepted)
    {
        public ItemDropRequestMessage Message { get; init; } = Message;
        public ItemPlacement Source { get; init; } = Source;
        public bool RequestSent { get; init; } = RequestSent;
        public bool Accepted { get; init; } = Accepted;

        public void Deconstruct(
            out ItemDropRequestMessage Message,
            out ItemPlacement Source,
            out bool RequestSent,
            out bool Accepted)
        {
            Message = this.Message;
            Source = this.Source;
            RequestSent = this.RequestSent;
            Accepted = this.Accepted;
        }
    }

    /// <summary>
    /// FromOilWindow defaults to false, so callers that omit it build an ordinary use request; the
    /// two revision values are stored with the request.
    /// </summary>
    private readonly record struct PendingItemUse(
        ItemUseRequestMessage Message,
        bool RequestSent,
        bool Automatic,
        long InventoryRevision,
        long VitalsRevision,
        bool FromOilWindow = false)
    {
        public ItemUseRequestMessage Message { get; init; } = Message;
        public bool RequestSent { get; init; } = RequestSent;
        public bool Automatic { get; init; } = Automatic;
        public long InventoryRevision { get; init; } = InventoryRevision;
        public long VitalsRevision { get; init; } = VitalsRevision;
        public bool FromOilWindow { get; init; } = FromOilWindow;

        /// <summary>
        /// Yields all six values in constructor order, so a positional pattern on this record must
        /// list six elements, FromOilWindow last.
        /// </summary>
        public void Deconstruct(
            out ItemUseRequestMessage Message,
            out bool RequestSent,
            out bool Automatic,
            out long InventoryRevision,
            out long VitalsRevision,
            out bool FromOilWindow)
        {
            Message = this.Message;
            RequestSent = this.RequestSent;
            Automatic = this.Automatic;
            InventoryRevision = this.InventoryRevision;
            VitalsRevision = this.VitalsRevision;
            FromOilWindow = this.FromOilWindow;
        }
    }

    private readonly partial record struct TaoistHealingRecipient(
        long ObjectId,
        Point Location,
        int Health,
        int MaxHealth,
        bool IsPlayer,
        bool HasRegeneration,
        int Pressure)
    {
        /// <summary>
        /// Keeps a candidate's id, location, current and maximum health, player flag, regeneration
        /// flag and a pressure value as one comparable value.
        /// </summary>
        public long ObjectId { get; init; } = ObjectId;
        public Point Location { get; init; } = Location;
        public int Health { get; init; } = Health;
        public int MaxHealth { get; init; } = MaxHealth;
        public bool IsPlayer { get; init; } = IsPlayer;
        public bool HasRegeneration { get; init; } = HasRegeneration;
        public int Pressure { get; init; } = Pressure;
    }
}
