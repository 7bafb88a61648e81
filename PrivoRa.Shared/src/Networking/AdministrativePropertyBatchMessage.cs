/*
 * Carries one batch of administrative edits: new definitions of many kinds, property changes and
 * deletions, together with a mutation id and the revision the batch is based on. Write emits the
 * id and revision, then each list as a 32-bit count followed by its entries, which are encoded by
 * SystemSnapshotMessage, MagicMessageSerialization or the change and deletion types themselves.
 * Read must consume the fields in exactly that order. All of Read's lists draw on one shared
 * object budget, and Read rejects a negative revision, an out-of-range count and a batch with no
 * entries at all.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// The order of the list parameters matches the wire order used by Write and Read, so adding a list
/// means inserting it at the same position in all three places.
/// </summary>
public readonly record struct AdministrativePropertyBatchMessage(
    string MutationId,
    long BaseRevision,
    IReadOnlyList<MapDefinition> NewMaps,
    IReadOnlyList<SafeZoneDefinition> NewSafeZones,
    IReadOnlyList<ItemSetDefinition> NewItemSets,
    IReadOnlyList<ItemDefinition> NewItems,
    IReadOnlyList<MagicDefinition> NewMagics,
    IReadOnlyList<MountDefinition> NewMounts,
    IReadOnlyList<CompanionDefinition> NewCompanions,
    IReadOnlyList<LevelExperienceDefinition> NewLevelExperiences,
    IReadOnlyList<LevelRewardDefinition> NewLevelRewards,
    IReadOnlyList<DropDefinition> NewDrops,
    IReadOnlyList<MonsterDefinition> NewMonsters,
    IReadOnlyList<RespawnDefinition> NewRespawns,
    IReadOnlyList<RespawnExclusionDefinition> NewRespawnExclusions,
    IReadOnlyList<MonsterEventDefinition> NewMonsterEvents,
    IReadOnlyList<MonsterEventMapDefinition> NewMonsterEventMaps,
    IReadOnlyList<MonsterEventContributionDefinition> NewMonsterEventContributions,
    IReadOnlyList<MonsterEventActionDefinition> NewMonsterEventActions,
    IReadOnlyList<MovementDefinition> NewMovements,
    IReadOnlyList<NpcDefinition> NewNpcs,
    IReadOnlyList<NpcPlacementDefinition> NewNpcPlacements,
    IReadOnlyList<ShopDefinition> NewShops,
    IReadOnlyList<ShopStockDefinition> NewShopStock,
    IReadOnlyList<LearnedMagic> NewLearnedMagics,
    IReadOnlyList<AdministrativePropertyChange> Changes,
    IReadOnlyList<AdministrativeObjectDeletion> Deletions)
{
    public const int MaximumMutationCount = 1_000;

    /// <summary>
    /// Write does not validate anything, so it can produce a batch that Read refuses, for example
    /// one where every list is empty.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // Read passes 64 as the limit to ReadString when reading this id back.
        writer.WriteString(MutationId);
        writer.WriteInt64(BaseRevision);
        // The order of these calls is the wire format, and each call must line up with the
        // matching ReadDefinitions call in Read.
        WriteDefinitions(writer, NewMaps, SystemSnapshotMessage.WriteMap);
        WriteDefinitions(writer, NewSafeZones, SystemSnapshotMessage.WriteSafeZone);
        WriteDefinitions(writer, NewItemSets, SystemSnapshotMessage.WriteItemSet);
        WriteDefinitions(writer, NewItems, SystemSnapshotMessage.WriteItem);
        WriteDefinitions(writer, NewMagics, SystemSnapshotMessage.WriteMagic);
        WriteDefinitions(writer, NewMounts, SystemSnapshotMessage.WriteMount);
        WriteDefinitions(writer, NewCompanions, SystemSnapshotMessage.WriteCompanion);
        WriteDefinitions(writer, NewLevelExperiences, SystemSnapshotMessage.WriteLevelExperience);
        WriteDefinitions(writer, NewLevelRewards, SystemSnapshotMessage.WriteLevelReward);
        WriteDefinitions(writer, NewDrops, SystemSnapshotMessage.WriteDrop);
        WriteDefinitions(writer, NewMonsters, SystemSnapshotMessage.WriteMonster);
        WriteDefinitions(writer, NewRespawns, SystemSnapshotMessage.WriteRespawn);
        WriteDefinitions(writer, NewRespawnExclusions, SystemSnapshotMessage.WriteRespawnExclusion);
        WriteDefinitions(writer, NewMonsterEvents, SystemSnapshotMessage.WriteMonsterEvent);
        WriteDefinitions(writer, NewMonsterEventMaps, SystemSnapshotMessage.WriteMonsterEventMap);
        WriteDefinitions(writer, NewMonsterEventContributions, SystemSnapshotMessage.WriteMonsterEventContribution);
        WriteDefinitions(writer, NewMonsterEventActions, SystemSnapshotMessage.WriteMonsterEventAction);
        WriteDefinitions(writer, NewMovements, SystemSnapshotMessage.WriteMovement);
        WriteDefinitions(writer, NewNpcs, SystemSnapshotMessage.WriteNpc);
        WriteDefinitions(writer, NewNpcPlacements, SystemSnapshotMessage.WriteNpcPlacement);
        WriteDefinitions(writer, NewShops, SystemSnapshotMessage.WriteShop);
        WriteDefinitions(writer, NewShopStock, SystemSnapshotMessage.WriteShopStock);
        // Learned magic entries are encoded by MagicMessageSerialization rather than by the
        // snapshot writers, and Read uses the matching ReadLearned.
        WriteDefinitions(writer, NewLearnedMagics, MagicMessageSerialization.WriteLearned);
        // Changes and deletions use the same count-then-entries layout as the definition lists, so
        // Read can validate their counts with ReadMutationCount.
        writer.WriteInt32(Changes.Count);
        foreach (AdministrativePropertyChange change in Changes)
            change.Write(writer);
        writer.WriteInt32(Deletions.Count);
        foreach (AdministrativeObjectDeletion deletion in Deletions)
            deletion.Write(writer);
    }

    /// <summary>
    /// Builds a reader over the payload and reads the fields in the order Write produced them. Any
    /// malformed count, negative revision or empty batch throws InvalidDataException before a
    /// message is built.
    /// </summary>
    public static AdministrativePropertyBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        string mutationId = reader.ReadString(64);
        long baseRevision = reader.ReadInt64();
        // Zero is accepted as a base revision; only negative values are rejected.
        if (baseRevision < 0)
            throw new InvalidDataException("The administrative base revision is invalid.");

        // One budget is shared by all 25 lists: the 23 definition lists plus changes and
        // deletions. For example, if the map list declares 600,000 entries, all later lists
        // together may declare at most 400,000.
        int remainingObjects = 1_000_000;
        // Lambdas adapt each reader method to DefinitionReader, because a Func delegate cannot
        // take the PacketReader by ref. The reader must advance across calls, so it has to be
        // passed by ref.
        MapDefinition[] maps = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMap(ref value, true));
        SafeZoneDefinition[] safeZones = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadSafeZone(ref value, true));
        ItemSetDefinition[] itemSets = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadItemSet(ref value, true));
        ItemDefinition[] items = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadItem(ref value, false, true));
        MagicDefinition[] magics = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMagic(ref value, true));
        MountDefinition[] mounts = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMount(ref value, true));
        CompanionDefinition[] companions = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadCompanion(ref value, true));
        LevelExperienceDefinition[] levelExperiences = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadLevelExperience(ref value, true));
        LevelRewardDefinition[] levelRewards = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadLevelReward(ref value, true));
        DropDefinition[] drops = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadDrop(ref value, true));
        MonsterDefinition[] monsters = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMonster(ref value, false, true));
        RespawnDefinition[] respawns = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadRespawn(ref value, false, true));
        RespawnExclusionDefinition[] respawnExclusions = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadRespawnExclusion(ref value, false, true));
        MonsterEventDefinition[] monsterEvents = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMonsterEvent(ref value, true));
        MonsterEventMapDefinition[] monsterEventMaps = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMonsterEventMap(ref value, true));
        MonsterEventContributionDefinition[] monsterEventContributions = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMonsterEventContribution(ref value, true));
        MonsterEventActionDefinition[] monsterEventActions = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMonsterEventAction(ref value, true));
        MovementDefinition[] movements = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadMovement(ref value, false, true));
        NpcDefinition[] npcs = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadNpc(ref value, true));
        NpcPlacementDefinition[] npcPlacements = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadNpcPlacement(ref value, true));
        ShopDefinition[] shops = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadShop(ref value, true));
        ShopStockDefinition[] shopStock = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => SystemSnapshotMessage.ReadShopStock(ref value, true));
        LearnedMagic[] magicProgress = ReadDefinitions(ref reader, ref remainingObjects, (ref PacketReader value) => MagicMessageSerialization.ReadLearned(ref value, true));
        // Changes and deletions are read inline, but their counts still pass through
        // ReadMutationCount, so they take from the same budget as the definition lists.
        int changeCount = ReadMutationCount(ref reader, ref remainingObjects);
        AdministrativePropertyChange[] changes = new AdministrativePropertyChange[changeCount];
        for (int changeIndex = 0; changeIndex < changeCount; changeIndex++)
            changes[changeIndex] = AdministrativePropertyChange.Read(ref reader);
        int deletionCount = ReadMutationCount(ref reader, ref remainingObjects);
        AdministrativeObjectDeletion[] deletions = new AdministrativeObjectDeletion[deletionCount];
        for (int deletionIndex = 0; deletionIndex < deletionCount; deletionIndex++)
            deletions[deletionIndex] = AdministrativeObjectDeletion.Read(ref reader);
        // Every list may be empty on its own, but at least one entry in total is required. The sum
        // cannot overflow, because the shared budget caps the total at 1,000,000.
        if ((maps.Length + safeZones.Length + itemSets.Length + items.Length + magics.Length + mounts.Length + companions.Length + levelExperiences.Length + levelRewards.Length + drops.Length + monsters.Length + respawns.Length + respawnExclusions.Length + monsterEvents.Length + monsterEventMaps.Length + monsterEventContributions.Length + monsterEventActions.Length + movements.Length + npcs.Length + npcPlacements.Length + shops.Length + shopStock.Length + magicProgress.Length + changes.Length + deletions.Length) == 0)
            throw new InvalidDataException("The administrative mutation is empty.");

        // Complete runs only after every list has been read and the emptiness check has passed.
        reader.Complete();
        return new(
            mutationId,
            baseRevision,
            maps,
            safeZones,
            itemSets,
            items,
            magics,
            mounts,
            companions,
            levelExperiences,
            levelRewards,
            drops,
            monsters,
            respawns,
            respawnExclusions,
            monsterEvents,
            monsterEventMaps,
            monsterEventContributions,
            monsterEventActions,
            movements,
            npcs,
            npcPlacements,
            shops,
            shopStock,
            magicProgress,
            changes,
            deletions);
    }

    /// <summary>
    /// Writes the list's Count as an Int32, then passes each element to the supplied writer in list
    /// order. This is the layout that ReadDefinitions expects.
    /// </summary>
    private static void WriteDefinitions<T>(
        PacketWriter writer,
        IReadOnlyList<T> definitions,
        Action<PacketWriter, T> write)
    {
        writer.WriteInt32(definitions.Count);
        foreach (T definition in definitions)
            write(writer, definition);
    }

    /// <summary>
    /// A custom delegate is needed because the PacketReader must be passed by ref, which the
    /// built-in Func types do not allow.
    /// </summary>
    private delegate T DefinitionReader<T>(ref PacketReader reader);

    /// <summary>
    /// The count is validated before the array is allocated, so a hostile or corrupt count cannot
    /// force a large allocation. Each element is then read in place through the shared reader.
    /// </summary>
    private static T[] ReadDefinitions<T>(
        ref PacketReader reader,
        ref int remainingObjects,
        DefinitionReader<T> read)
    {
        int count = ReadMutationCount(ref reader, ref remainingObjects);
        T[] definitions = new T[count];
        for (int index = 0; index < count; index++)
            definitions[index] = read(ref reader);
        return definitions;
    }

    /// <summary>
    /// Validates a declared entry count and deducts it from the shared budget. The budget is
    /// reduced only when every check passes.
    /// </summary>
    private static int ReadMutationCount(ref PacketReader reader, ref int remainingObjects)
    {
        int count = reader.ReadInt32();
        // A count is rejected if it is negative, exceeds the objects left in the budget, or
        // exceeds the bytes left in the payload. For example, a count of 5,000 with only 100 bytes
        // remaining throws before any array is allocated.
        if (count < 0 || count > remainingObjects || count > reader.RemainingLength)
            throw new InvalidDataException("The administrative mutation count is invalid.");
        // If the budget reaches zero, for example remainingObjects 10 and a count of 10, every
        // later list must declare a count of 0 or the read fails.
        remainingObjects -= count;
        return count;
    }
}
