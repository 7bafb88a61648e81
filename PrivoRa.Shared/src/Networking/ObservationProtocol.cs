/*
 * Builds a copy of an inventory snapshot with storage capacity set to zero and the storage,
 * companion bag and companion equipment lists emptied, keeping every other field.
 */
using System;

namespace PrivoRa.Shared.Networking;

public static class ObservationProtocol
{
    public const KnowledgeGrade PublicMonsterKnowledge = KnowledgeGrade.Basic;

    public static InventorySnapshotMessage CreatePublicInventorySnapshot(
        InventorySnapshotMessage snapshot)
    {
        // The with expression builds a new value, so the snapshot passed in is left as it was.
        return snapshot with
        {
            StorageCapacity = 0,
            Storage = Array.Empty<StorageItemSnapshot>(),
            CompanionBag = Array.Empty<CompanionBagItemSnapshot>(),
            CompanionEquipment = Array.Empty<CompanionBagItemSnapshot>()
        };
    }
}
