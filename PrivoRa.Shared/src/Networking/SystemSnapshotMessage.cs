/*
 * Encodes and decodes the whole catalog of game definitions as one binary packet body: 22 lists,
 * from maps through shop stock. Write emits each list as an Int32 count followed by its entries
 * through the matching Write helper. Read consumes the lists in the same fixed order, so the two
 * sequences, and each Write/Read helper pair, must change together. Each Read helper decodes its
 * fields in the order its writer emitted them, then checks ranges, enum values and identifier
 * rules, and throws InvalidDataException on the first violation. The top-level list counts share
 * one budget of one million objects per message. Each nested list of stats, magic parameters or
 * movement points is capped separately at 256 entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Carries the complete administrator-authored system catalog represented by the server's current authoritative revision.
/// </summary>
public readonly record struct SystemSnapshotMessage(
    IReadOnlyList<MapDefinition> Maps,
    IReadOnlyList<SafeZoneDefinition> SafeZones,
    IReadOnlyList<ItemSetDefinition> ItemSets,
    IReadOnlyList<ItemDefinition> Items,
    IReadOnlyList<MagicDefinition> Magics,
    IReadOnlyList<MountDefinition> Mounts,
    IReadOnlyList<CompanionDefinition> Companions,
    IReadOnlyList<LevelExperienceDefinition> LevelExperiences,
    IReadOnlyList<LevelRewardDefinition> LevelRewards,
    IReadOnlyList<DropDefinition> Drops,
    IReadOnlyList<MonsterDefinition> Monsters,
    IReadOnlyList<RespawnDefinition> Respawns,
    IReadOnlyList<RespawnExclusionDefinition> RespawnExclusions,
    IReadOnlyList<MonsterEventDefinition> MonsterEvents,
    IReadOnlyList<MonsterEventMapDefinition> MonsterEventMaps,
    IReadOnlyList<MonsterEventContributionDefinition> MonsterEventContributions,
    IReadOnlyList<MonsterEventActionDefinition> MonsterEventActions,
    IReadOnlyList<MovementDefinition> Movements,
    IReadOnlyList<NpcDefinition> Npcs,
    IReadOnlyList<NpcPlacementDefinition> NpcPlacements,
    IReadOnlyList<ShopDefinition> Shops,
    IReadOnlyList<ShopStockDefinition> ShopStock)
{
    /// <summary>
    /// Writes the 22 lists in the order Read expects, each as an Int32 count and then its entries
    /// back to back. Entries carry no length prefix, so a decoder cannot skip one without decoding
    /// it. Write runs no validation, so an entry that breaks a Read rule (for example, a blank item
    /// name) is still serialized and is only rejected on the receiving side.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // Maps come first and ShopStock last; moving any section here requires the same move in
        // Read(ref PacketReader).
        writer.WriteInt32(Maps.Count);
        foreach (var map in Maps)
        {
            WriteMap(writer, map);
        }

        writer.WriteInt32(SafeZones.Count);
        foreach (var safeZone in SafeZones)
        {
            WriteSafeZone(writer, safeZone);
        }

        writer.WriteInt32(ItemSets.Count);
        foreach (var itemSet in ItemSets)
        {
            WriteItemSet(writer, itemSet);
        }

        writer.WriteInt32(Items.Count);
        foreach (var item in Items)
        {
            WriteItem(writer, item);
        }

        writer.WriteInt32(Magics.Count);
        foreach (var magic in Magics)
        {
            WriteMagic(writer, magic);
        }

        writer.WriteInt32(Mounts.Count);
        foreach (var mount in Mounts)
        {
            WriteMount(writer, mount);
        }

        writer.WriteInt32(Companions.Count);
        foreach (var companion in Companions)
        {
            WriteCompanion(writer, companion);
        }

        writer.WriteInt32(LevelExperiences.Count);
        foreach (var value in LevelExperiences)
        {
            WriteLevelExperience(writer, value);
        }

        writer.WriteInt32(LevelRewards.Count);
        foreach (var value in LevelRewards)
        {
            WriteLevelReward(writer, value);
        }

        writer.WriteInt32(Drops.Count);
        foreach (var value in Drops)
        {
            WriteDrop(writer, value);
        }

        writer.WriteInt32(Monsters.Count);
        foreach (var value in Monsters)
        {
            WriteMonster(writer, value);
        }

        writer.WriteInt32(Respawns.Count);
        foreach (var value in Respawns)
        {
            WriteRespawn(writer, value);
        }

        writer.WriteInt32(RespawnExclusions.Count);
        foreach (var value in RespawnExclusions)
        {
            WriteRespawnExclusion(writer, value);
        }

        writer.WriteInt32(MonsterEvents.Count);
        foreach (var value in MonsterEvents)
        {
            WriteMonsterEvent(writer, value);
        }

        writer.WriteInt32(MonsterEventMaps.Count);
        foreach (var value in MonsterEventMaps)
        {
            WriteMonsterEventMap(writer, value);
        }

        writer.WriteInt32(MonsterEventContributions.Count);
        foreach (var value in MonsterEventContributions)
        {
            WriteMonsterEventContribution(writer, value);
        }

        writer.WriteInt32(MonsterEventActions.Count);
        foreach (var value in MonsterEventActions)
        {
            WriteMonsterEventAction(writer, value);
        }

        writer.WriteInt32(Movements.Count);
        foreach (var movement in Movements)
        {
            WriteMovement(writer, movement);
        }

        writer.WriteInt32(Npcs.Count);
        foreach (var npc in Npcs)
        {
            WriteNpc(writer, npc);
        }

        writer.WriteInt32(NpcPlacements.Count);
        foreach (var placement in NpcPlacements)
        {
            WriteNpcPlacement(writer, placement);
        }

        writer.WriteInt32(Shops.Count);
        foreach (var shop in Shops)
        {
            WriteShop(writer, shop);
        }

        writer.WriteInt32(ShopStock.Count);
        foreach (var stock in ShopStock)
        {
            WriteShopStock(writer, stock);
        }
    }

    /// <summary>
    /// Decodes a standalone payload. Complete runs only after all 22 lists have been decoded, so it
    /// sees the reader positioned just past the last shop-stock entry.
    /// </summary>
    public static SystemSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = Read(ref reader);
        reader.Complete();
        return message;
    }

    /// <summary>
    /// Shares the caller's reader position, so the snapshot can sit inside a larger packet. Every
    /// helper is called with its optional flags at their defaults, so each id must be strictly
    /// positive here. Only the top-level counts draw on remainingObjects. The nested stats,
    /// parameter and point lists are capped per list by their own readers.
    /// </summary>
    internal static SystemSnapshotMessage Read(ref PacketReader reader)
    {
        // Budget shared by all 22 counts. For example, if 600,000 maps are declared, a later item
        // count of 500,000 exceeds the 400,000 left and the read fails before that array is
        // allocated.
        var remainingObjects = 1_000_000;

        // ReadCount validates the count before the array is sized, so a hostile count cannot force
        // a large allocation.
        var mapCount = ReadCount(ref reader, ref remainingObjects);
        var maps = new MapDefinition[mapCount];
        for (var i = 0; i < mapCount; i++)
        {
            maps[i] = ReadMap(ref reader);
        }

        var safeZoneCount = ReadCount(ref reader, ref remainingObjects);
        var safeZones = new SafeZoneDefinition[safeZoneCount];
        for (var i = 0; i < safeZoneCount; i++)
        {
            safeZones[i] = ReadSafeZone(ref reader);
        }

        var itemSetCount = ReadCount(ref reader, ref remainingObjects);
        var itemSets = new ItemSetDefinition[itemSetCount];
        for (var i = 0; i < itemSetCount; i++)
        {
            itemSets[i] = ReadItemSet(ref reader);
        }

        var itemCount = ReadCount(ref reader, ref remainingObjects);
        var items = new ItemDefinition[itemCount];
        for (var i = 0; i < itemCount; i++)
        {
            items[i] = ReadItem(ref reader);
        }

        var magicCount = ReadCount(ref reader, ref remainingObjects);
        var magics = new MagicDefinition[magicCount];
        for (var i = 0; i < magicCount; i++)
        {
            magics[i] = ReadMagic(ref reader);
        }

        var mountCount = ReadCount(ref reader, ref remainingObjects);
        var mounts = new MountDefinition[mountCount];
        for (var i = 0; i < mountCount; i++)
        {
            mounts[i] = ReadMount(ref reader);
        }

        var companionCount = ReadCount(ref reader, ref remainingObjects);
        var companions = new CompanionDefinition[companionCount];
        for (var i = 0; i < companionCount; i++)
        {
            companions[i] = ReadCompanion(ref reader);
        }

        var levelExperienceCount = ReadCount(ref reader, ref remainingObjects);
        var levelExperiences = new LevelExperienceDefinition[levelExperienceCount];
        for (var i = 0; i < levelExperienceCount; i++)
        {
            levelExperiences[i] = ReadLevelExperience(ref reader);
        }

        var levelRewardCount = ReadCount(ref reader, ref remainingObjects);
        var levelRewards = new LevelRewardDefinition[levelRewardCount];
        for (var i = 0; i < levelRewardCount; i++)
        {
            levelRewards[i] = ReadLevelReward(ref reader);
        }

        var dropCount = ReadCount(ref reader, ref remainingObjects);
        var drops = new DropDefinition[dropCount];
        for (var i = 0; i < dropCount; i++)
        {
            drops[i] = ReadDrop(ref reader);
        }

        var monsterCount = ReadCount(ref reader, ref remainingObjects);
        var monsters = new MonsterDefinition[monsterCount];
        for (var i = 0; i < monsterCount; i++)
        {
            monsters[i] = ReadMonster(ref reader);
        }

        var respawnCount = ReadCount(ref reader, ref remainingObjects);
        var respawns = new RespawnDefinition[respawnCount];
        for (var i = 0; i < respawnCount; i++)
        {
            respawns[i] = ReadRespawn(ref reader);
        }

        var respawnExclusionCount = ReadCount(ref reader, ref remainingObjects);
        var respawnExclusions = new RespawnExclusionDefinition[respawnExclusionCount];
        for (var i = 0; i < respawnExclusionCount; i++)
        {
            respawnExclusions[i] = ReadRespawnExclusion(ref reader);
        }

        var monsterEventCount = ReadCount(ref reader, ref remainingObjects);
        var monsterEvents = new MonsterEventDefinition[monsterEventCount];
        for (var i = 0; i < monsterEventCount; i++)
        {
            monsterEvents[i] = ReadMonsterEvent(ref reader);
        }

        var monsterEventMapCount = ReadCount(ref reader, ref remainingObjects);
        var monsterEventMaps = new MonsterEventMapDefinition[monsterEventMapCount];
        for (var i = 0; i < monsterEventMapCount; i++)
        {
            monsterEventMaps[i] = ReadMonsterEventMap(ref reader);
        }

        var monsterEventContributionCount = ReadCount(ref reader, ref remainingObjects);
        var monsterEventContributions = new MonsterEventContributionDefinition[monsterEventContributionCount];
        for (var i = 0; i < monsterEventContributionCount; i++)
        {
            monsterEventContributions[i] = ReadMonsterEventContribution(ref reader);
        }

        var monsterEventActionCount = ReadCount(ref reader, ref remainingObjects);
        var monsterEventActions = new MonsterEventActionDefinition[monsterEventActionCount];
        for (var i = 0; i < monsterEventActionCount; i++)
        {
            monsterEventActions[i] = ReadMonsterEventAction(ref reader);
        }

        var movementCount = ReadCount(ref reader, ref remainingObjects);
        var movements = new MovementDefinition[movementCount];
        for (var i = 0; i < movementCount; i++)
        {
            movements[i] = ReadMovement(ref reader);
        }

        var npcCount = ReadCount(ref reader, ref remainingObjects);
        var npcs = new NpcDefinition[npcCount];
        for (var i = 0; i < npcCount; i++)
        {
            npcs[i] = ReadNpc(ref reader);
        }

        var npcPlacementCount = ReadCount(ref reader, ref remainingObjects);
        var npcPlacements = new NpcPlacementDefinition[npcPlacementCount];
        for (var i = 0; i < npcPlacementCount; i++)
        {
            npcPlacements[i] = ReadNpcPlacement(ref reader);
        }

        var shopCount = ReadCount(ref reader, ref remainingObjects);
        var shops = new ShopDefinition[shopCount];
        for (var i = 0; i < shopCount; i++)
        {
            shops[i] = ReadShop(ref reader);
        }

        var shopStockCount = ReadCount(ref reader, ref remainingObjects);
        var stock = new ShopStockDefinition[shopStockCount];
        for (var i = 0; i < shopStockCount; i++)
        {
            stock[i] = ReadShopStock(ref reader);
        }

        // The arrays are passed directly as the IReadOnlyList members, and their order matches the
        // positional record parameters.
        return new SystemSnapshotMessage(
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
            stock);
    }

    /// <summary>
    /// Mining is sent as its ToString text, and ReadMap rebuilds it with MiningTable.Parse. The
    /// round trip therefore relies on Parse accepting that text and on the text fitting the
    /// 4096-character read limit.
    /// </summary>
    internal static void WriteMap(PacketWriter writer, MapDefinition map)
    {
        writer.WriteInt64(map.Id);
        writer.WriteByte((byte)map.Profile);
        writer.WriteString(map.Name);
        writer.WriteString(map.FileName);
        writer.WriteString(map.MusicFileName);
        writer.WriteByte((byte)map.Light);
        writer.WriteByte(map.MountsAllowed ? (byte)1 : (byte)0);
        writer.WriteByte(map.Fight ? (byte)1 : (byte)0);
        writer.WriteString(map.Mining.ToString());
    }

    /// <summary>
    /// Fields are read into locals first, and validation runs only after the whole entry has been
    /// consumed. Name and file names are capped at 256 and 1024 characters on read. Profile and
    /// light must be defined enum values.
    /// </summary>
    internal static MapDefinition ReadMap(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var profile = (MirProfile)reader.ReadByte();
        var name = reader.ReadString(256);
        var fileName = reader.ReadString(1024);
        var musicFileName = reader.ReadString(1024);
        var light = (MapLightSetting)reader.ReadByte();
        var mountsAllowed = ReadBoolean(ref reader);
        var fight = ReadBoolean(ref reader);
        var mining = MiningTable.Parse(reader.ReadString(4096));
        // With requireTemporaryId the id must be negative, and otherwise it must be positive. An
        // id of -3 passes only in temporary mode, 7 passes only in normal mode, and 0 fails in
        // both.
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId
            || !Enum.IsDefined(profile)
            || !Enum.IsDefined(light))
        {
            throw new InvalidDataException("The map definition is invalid.");
        }

        // Fight and Mining are not constructor parameters, so they are assigned through the object
        // initializer.
        return new MapDefinition(id, profile, name, fileName, musicFileName, light, mountsAllowed)
        {
            Fight = fight,
            Mining = mining
        };
    }

    /// <summary>
    /// AllowedClasses and Type are narrowed to a single byte each. Any flag value above 255 would
    /// not survive the round trip.
    /// </summary>
    internal static void WriteSafeZone(PacketWriter writer, SafeZoneDefinition safeZone)
    {
        writer.WriteInt64(safeZone.Id);
        writer.WriteInt64(safeZone.MapId);
        writer.WriteInt32(safeZone.X);
        writer.WriteInt32(safeZone.Y);
        writer.WriteInt32(safeZone.Size);
        writer.WriteByte((byte)safeZone.AllowedClasses);
        writer.WriteByte((byte)safeZone.Type);
    }

    /// <summary>
    /// C# evaluates constructor arguments left to right, so the reads run in the writer's order:
    /// Id, MapId, X, Y, Size, classes, type.
    /// </summary>
    internal static SafeZoneDefinition ReadSafeZone(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var safeZone = new SafeZoneDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (CharacterClassFlags)reader.ReadByte(),
            (SafeZoneType)reader.ReadByte());
        // A negative MapId is tolerated only in temporary-id mode, and MapId 0 passes in both
        // modes. Enum.IsDefined on AllowedClasses accepts only values that equal a declared
        // member. A combination of bits with no named member of its own is rejected.
        var invalidId = requireTemporaryId ? safeZone.Id >= 0 : safeZone.Id <= 0;
        if (invalidId
            || !requireTemporaryId && safeZone.MapId < 0
            || !Enum.IsDefined(safeZone.Type)
            || !Enum.IsDefined(safeZone.AllowedClasses))
        {
            throw new InvalidDataException("The safe-zone definition is invalid.");
        }

        return safeZone;
    }

    /// <summary>
    /// Restrictions is cast to ushort and then widened to Int32 on the wire. Price and the two
    /// store prices are Int64, while the level, icon, shape, stack and durability fields are Int32.
    /// </summary>
    internal static void WriteItem(PacketWriter writer, ItemDefinition item)
    {
        writer.WriteInt64(item.Id);
        writer.WriteByte((byte)item.Profile);
        writer.WriteString(item.Name);
        writer.WriteByte((byte)item.Type);
        writer.WriteByte((byte)item.SubType);
        writer.WriteByte((byte)item.Rarity);
        writer.WriteInt32((ushort)item.Restrictions);
        writer.WriteByte((byte)item.AllowedClasses);
        writer.WriteInt32(item.RequiredLevel);
        writer.WriteInt32(item.IconIndex);
        writer.WriteInt32(item.Shape);
        writer.WriteInt32(item.StackSize);
        writer.WriteInt32(item.BaseDurability);
        writer.WriteByte(item.SupportsColour ? (byte)1 : (byte)0);
        writer.WriteInt64(item.Price);
        writer.WriteByte((byte)item.Affinity);
        WriteStats(writer, item.Stats);
        writer.WriteInt64(item.ItemSetId);
        writer.WriteByte(item.BothProfiles ? (byte)1 : (byte)0);
        writer.WriteInt32(item.FragmentValue);
        writer.WriteByte(item.GameStoreAvailable ? (byte)1 : (byte)0);
        writer.WriteInt64(item.GameGoldPrice);
        writer.WriteInt64(item.HuntGoldPrice);
        writer.WriteString(item.GameStoreCategory);
        writer.WriteInt32(item.GameStoreOrder);
    }

    /// <summary>
    /// Three id modes: requireTemporaryId requires a negative id, allowUnassignedId requires
    /// exactly 0, and with neither flag the id must be positive. If both flags are set, the
    /// temporary rule wins because the conditional tests it first.
    /// </summary>
    internal static ItemDefinition ReadItem(ref PacketReader reader, bool allowUnassignedId = false, bool requireTemporaryId = false)
    {
        // The Int32 restrictions value is truncated to ushort before the enum cast. For example,
        // 0x10001 arrives as 1 and is then tested against ItemRestrictions.All.
        var item = new ItemDefinition(
            reader.ReadInt64(),
            (MirProfile)reader.ReadByte(),
            reader.ReadString(256),
            (ItemType)reader.ReadByte(),
            (ItemSubType)reader.ReadByte(),
            (ItemRarity)reader.ReadByte(),
            (ItemRestrictions)(ushort)reader.ReadInt32(),
            (CharacterClassFlags)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            ReadBoolean(ref reader),
            reader.ReadInt64(),
            (CombatElement)reader.ReadByte(),
            ReadStats(ref reader),
            reader.ReadInt64(),
            ReadBoolean(ref reader),
            reader.ReadInt32(),
            ReadBoolean(ref reader),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadString(256),
            reader.ReadInt32());
        // In the non-temporary branch, && binds tighter than ||, giving (not unassigned and id <=
        // 0) or (unassigned and id != 0).
        var invalidId = requireTemporaryId
            ? item.Id >= 0
            : !allowUnassignedId && item.Id <= 0 || allowUnassignedId && item.Id != 0;
        // Beyond the per-enum checks, the subtype must be allowed for the type, restriction bits
        // must lie within ItemRestrictions.All, and a colour-capable item must have StackSize
        // exactly 1. A negative ItemSetId is accepted only in temporary mode. An ItemSetId of 0
        // passes in both modes.
        if (invalidId
            || string.IsNullOrWhiteSpace(item.Name)
            || !Enum.IsDefined(item.Profile)
            || !Enum.IsDefined(item.Type)
            || !Enum.IsDefined(item.SubType)
            || !ItemSubTypeRules.IsAllowed(item.Type, item.SubType)
            || !Enum.IsDefined(item.Rarity)
            || !Enum.IsDefined(item.AllowedClasses)
            || !Enum.IsDefined(item.Affinity)
            || !requireTemporaryId && item.ItemSetId < 0
            || (item.Restrictions & ~ItemRestrictions.All) != 0
            || !ProgressionRequirementRules.IsValid(item.RequiredLevel)
            || item.IconIndex < 0
            || item.Shape < 0
            || item.StackSize <= 0
            || item.BaseDurability < 0
            || item.FragmentValue < 0
            || item.SupportsColour && item.StackSize != 1
            || item.Price < 0
            || !GameStoreRules.IsValid(item))
        {
            throw new InvalidDataException("The item definition is invalid.");
        }

        return item;
    }

    /// <summary>
    /// Writes the bonus stats through the shared stats encoding used by items, mounts, companions
    /// and monsters.
    /// </summary>
    internal static void WriteItemSet(PacketWriter writer, ItemSetDefinition itemSet)
    {
        writer.WriteInt64(itemSet.Id);
        writer.WriteByte((byte)itemSet.Profile);
        writer.WriteString(itemSet.Name);
        WriteStats(writer, itemSet.BonusStats);
    }

    /// <summary>
    /// The set name is capped at 100 characters on read and must not be blank. The profile must be
    /// a defined enum value.
    /// </summary>
    internal static ItemSetDefinition ReadItemSet(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var itemSet = new ItemSetDefinition(
            reader.ReadInt64(),
            (MirProfile)reader.ReadByte(),
            reader.ReadString(100),
            ReadStats(ref reader));
        var invalidId = requireTemporaryId ? itemSet.Id >= 0 : itemSet.Id <= 0;
        if (invalidId
            || !Enum.IsDefined(itemSet.Profile)
            || string.IsNullOrWhiteSpace(itemSet.Name))
        {
            throw new InvalidDataException("The item-set definition is invalid.");
        }

        return itemSet;
    }

    /// <summary>
    /// Unlike most enums in this file, Type travels as an Int32 rather than a byte. The three level
    /// and experience pairs are interleaved as Int32 level and Int64 experience. The parameter list
    /// is written last.
    /// </summary>
    internal static void WriteMagic(PacketWriter writer, MagicDefinition magic)
    {
        writer.WriteInt64(magic.Id);
        writer.WriteInt32((int)magic.Type);
        writer.WriteString(magic.Name);
        writer.WriteByte((byte)magic.Affinity);
        writer.WriteInt32(magic.RequiredLevel1);
        writer.WriteInt64(magic.RequiredExperience1);
        writer.WriteInt32(magic.RequiredLevel2);
        writer.WriteInt64(magic.RequiredExperience2);
        writer.WriteInt32(magic.RequiredLevel3);
        writer.WriteInt64(magic.RequiredExperience3);
        writer.WriteInt32(magic.BaseManaCost);
        writer.WriteInt32(magic.ManaCostIncreaseAtLevel3);
        writer.WriteInt32(magic.MinimumPower);
        writer.WriteInt32(magic.MaximumPower);
        writer.WriteInt32(magic.MinimumPowerIncreaseAtLevel3);
        writer.WriteInt32(magic.MaximumPowerIncreaseAtLevel3);
        writer.WriteInt32(magic.CooldownMilliseconds);
        writer.WriteInt32(magic.BaseDurationMilliseconds);
        writer.WriteInt32(magic.DurationPerLevelMilliseconds);
        WriteMagicParameters(writer, magic.Parameters);
    }

    /// <summary>
    /// The constructor receives the 19 scalar fields in writer order, followed by the parameter
    /// list.
    /// </summary>
    internal static MagicDefinition ReadMagic(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var magic = new MagicDefinition(
            reader.ReadInt64(),
            (MagicType)reader.ReadInt32(),
            reader.ReadString(256),
            (CombatElement)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            ReadMagicParameters(ref reader));
        var invalidIdentifier = requireTemporaryId ? magic.Id >= 0 : magic.Id <= 0;
        // A magic type passes only if it is not None, is a declared MagicType member, and has an
        // English entry in MagicDescriptionCatalog.
        var invalidType = magic.Type == MagicType.None
            || !Enum.IsDefined(magic.Type)
            || !MagicDescriptionCatalog.TryGetEnglish(magic.Type, out _);
        // The name length is measured after trimming: "  Bolt  " counts as 4 characters, and a
        // name of only spaces counts as 0 and fails. The raw read still allows up to 256
        // characters, but more than 100 after trimming is rejected.
        var invalidLength = magic.Name.Trim().Length is < 1 or > 100;
        // All three required experiences must be strictly positive. Every required level must pass
        // ProgressionRequirementRules. The cost and power figures are left to the definition's own
        // HasValidBalance check.
        if (invalidIdentifier
            || invalidType
            || invalidLength
            || !Enum.IsDefined(magic.Affinity)
            || !ProgressionRequirementRules.IsValid(magic.RequiredLevel1)
            || magic.RequiredExperience1 <= 0
            || !ProgressionRequirementRules.IsValid(magic.RequiredLevel2)
            || magic.RequiredExperience2 <= 0
            || !ProgressionRequirementRules.IsValid(magic.RequiredLevel3)
            || magic.RequiredExperience3 <= 0
            || !magic.HasValidBalance)
        {
            throw new InvalidDataException("The magic definition is invalid.");
        }

        return magic;
    }

    /// <summary>
    /// Each entry takes 17 bytes: a one-byte parameter type and four Int32 values, one per level
    /// from 0 to 3.
    /// </summary>
    private static void WriteMagicParameters(PacketWriter writer, MagicParameters parameters)
    {
        writer.WriteInt32(parameters.Entries.Count);
        foreach (var entry in parameters.Entries)
        {
            writer.WriteByte((byte)entry.Type);
            writer.WriteInt32(entry.Level0Value);
            writer.WriteInt32(entry.Level1Value);
            writer.WriteInt32(entry.Level2Value);
            writer.WriteInt32(entry.Level3Value);
        }
    }

    /// <summary>
    /// At most 256 entries are read, and the parameter type bytes are not checked against
    /// MagicParameterType here.
    /// </summary>
    private static MagicParameters ReadMagicParameters(ref PacketReader reader)
    {
        var count = reader.ReadInt32();
        if (count is < 0 or > 256)
        {
            throw new InvalidDataException("The magic parameter count is invalid.");
        }

        var entries = new MagicParameter[count];
        for (var i = 0; i < count; i++)
        {
            entries[i] = new MagicParameter(
                (MagicParameterType)reader.ReadByte(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32());
        }

        return new MagicParameters(entries);
    }

    /// <summary>
    /// Mir2Presentation is always written before Mir3Presentation, and ReadMount relies on that
    /// order.
    /// </summary>
    internal static void WriteMount(PacketWriter writer, MountDefinition mount)
    {
        writer.WriteInt64(mount.Id);
        writer.WriteInt64(mount.PreviousMountId);
        writer.WriteInt64(mount.Price);
        WriteStats(writer, mount.EquippedStats);
        WriteMountPresentation(writer, mount.Mir2Presentation);
        WriteMountPresentation(writer, mount.Mir3Presentation);
    }

    /// <summary>
    /// PreviousMountId may be 0 in either mode, and a negative value is accepted only in temporary
    /// mode. Each presentation is validated inside ReadMountPresentation before the mount-level
    /// checks run.
    /// </summary>
    internal static MountDefinition ReadMount(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var mount = new MountDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            ReadStats(ref reader),
            ReadMountPresentation(ref reader),
            ReadMountPresentation(ref reader));
        var invalidId = requireTemporaryId ? mount.Id >= 0 : mount.Id <= 0;
        if (invalidId
            || !requireTemporaryId && mount.PreviousMountId < 0
            || mount.Price < 0
            || mount.Mir2Presentation.Shape < 0
            || mount.Mir3Presentation.Shape < 0)
        {
            throw new InvalidDataException("The mount definition is invalid.");
        }

        return mount;
    }

    /// <summary>
    /// The three stats blocks go out in the order unlock, equipped, bonus. ReadCompanion assigns
    /// them to the constructor in the same order.
    /// </summary>
    internal static void WriteCompanion(PacketWriter writer, CompanionDefinition companion)
    {
        writer.WriteInt64(companion.Id);
        writer.WriteByte((byte)companion.Profile);
        writer.WriteString(companion.Name);
        writer.WriteString(companion.Description);
        writer.WriteInt64(companion.PreviousCompanionId);
        writer.WriteInt64(companion.Price);
        writer.WriteInt32(companion.ImageOffset);
        writer.WriteInt32(companion.MoveDelayMilliseconds);
        writer.WriteInt32(companion.ViewRange);
        WriteStats(writer, companion.UnlockStats);
        WriteStats(writer, companion.EquippedStats);
        WriteStats(writer, companion.BonusStats);
    }

    /// <summary>
    /// Name and description must both be non-blank, within 100 and 1000 characters.
    /// MoveDelayMilliseconds and ViewRange must be at least 1, while Price and ImageOffset may be
    /// 0. A negative PreviousCompanionId passes only in temporary mode.
    /// </summary>
    internal static CompanionDefinition ReadCompanion(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var companion = new CompanionDefinition(
            reader.ReadInt64(),
            (MirProfile)reader.ReadByte(),
            reader.ReadString(100),
            reader.ReadString(1000),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            ReadStats(ref reader),
            ReadStats(ref reader),
            ReadStats(ref reader));
        var invalidId = requireTemporaryId ? companion.Id >= 0 : companion.Id <= 0;
        if (invalidId
            || !Enum.IsDefined(companion.Profile)
            || string.IsNullOrWhiteSpace(companion.Name)
            || string.IsNullOrWhiteSpace(companion.Description)
            || !requireTemporaryId && companion.PreviousCompanionId < 0
            || companion.Price < 0
            || companion.ImageOffset < 0
            || companion.MoveDelayMilliseconds <= 0
            || companion.ViewRange <= 0)
        {
            throw new InvalidDataException("The companion definition is invalid.");
        }

        return companion;
    }

    /// <summary>
    /// Name and Description are written as strings, followed by IconIndex and Shape as Int32
    /// values.
    /// </summary>
    internal static void WriteMountPresentation(PacketWriter writer, MountPresentation presentation)
    {
        writer.WriteString(presentation.Name);
        writer.WriteString(presentation.Description);
        writer.WriteInt32(presentation.IconIndex);
        writer.WriteInt32(presentation.Shape);
    }

    /// <summary>
    /// Shared by both presentation slots of a mount. A blank name or description, or a negative
    /// icon or shape, rejects the whole mount.
    /// </summary>
    internal static MountPresentation ReadMountPresentation(ref PacketReader reader)
    {
        var presentation = new MountPresentation(
            reader.ReadString(100),
            reader.ReadString(1000),
            reader.ReadInt32(),
            reader.ReadInt32());
        if (string.IsNullOrWhiteSpace(presentation.Name)
            || string.IsNullOrWhiteSpace(presentation.Description)
            || presentation.IconIndex < 0
            || presentation.Shape < 0)
        {
            throw new InvalidDataException("The mount presentation is invalid.");
        }

        return presentation;
    }

    /// <summary>
    /// Only 0 and 1 are accepted. A byte of 2 throws rather than being read as true. Several
    /// readers below check their raw flag bytes with the same greater-than-one rule before
    /// converting them.
    /// </summary>
    private static bool ReadBoolean(ref PacketReader reader)
    {
        var value = reader.ReadByte();
        if (value > 1)
        {
            throw new InvalidDataException("The boolean definition value is invalid.");
        }

        return value != 0;
    }

    /// <summary>
    /// Writes ItemId, Amount and RequiredLevel after the id. ReadLevelReward expects exactly this
    /// field order.
    /// </summary>
    internal static void WriteLevelReward(PacketWriter writer, LevelRewardDefinition levelReward)
    {
        writer.WriteInt64(levelReward.Id);
        writer.WriteInt64(levelReward.ItemId);
        writer.WriteInt32(levelReward.Amount);
        writer.WriteInt32(levelReward.RequiredLevel);
    }

    /// <summary>
    /// The level is written as Int32 and the required experience as Int64.
    /// </summary>
    internal static void WriteLevelExperience(PacketWriter writer, LevelExperienceDefinition value)
    {
        writer.WriteInt64(value.Id);
        writer.WriteInt32(value.Level);
        writer.WriteInt64(value.RequiredExperience);
    }

    /// <summary>
    /// Level and RequiredExperience must both be at least 1. No ordering or uniqueness across
    /// levels is checked here.
    /// </summary>
    internal static LevelExperienceDefinition ReadLevelExperience(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var value = new LevelExperienceDefinition(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt64());
        var invalidId = requireTemporaryId ? value.Id >= 0 : value.Id <= 0;
        if (invalidId
            || value.Level <= 0
            || value.RequiredExperience <= 0)
        {
            throw new InvalidDataException("The level-experience definition is invalid.");
        }

        return value;
    }

    /// <summary>
    /// Amount and RequiredLevel must be at least 1. ItemId 0 passes in both modes, and a negative
    /// ItemId only in temporary mode.
    /// </summary>
    internal static LevelRewardDefinition ReadLevelReward(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var levelReward = new LevelRewardDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());
        var invalidId = requireTemporaryId ? levelReward.Id >= 0 : levelReward.Id <= 0;
        if (invalidId
            || !requireTemporaryId && levelReward.ItemId < 0
            || levelReward.Amount <= 0
            || levelReward.RequiredLevel <= 0)
        {
            throw new InvalidDataException("The level-reward definition is invalid.");
        }

        return levelReward;
    }

    internal static void WriteDrop(PacketWriter writer, DropDefinition drop)
    {
        writer.WriteInt64(drop.Id);
        writer.WriteInt64(drop.MonsterId);
        writer.WriteInt64(drop.ItemId);
        writer.WriteInt32(drop.Chance);
        writer.WriteInt32(drop.Amount);
    }

    /// <summary>
    /// A Chance of 0 is accepted, but Amount must be at least 1. MonsterId and ItemId may be
    /// negative only in temporary mode.
    /// </summary>
    internal static DropDefinition ReadDrop(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var drop = new DropDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());
        var invalidId = requireTemporaryId ? drop.Id >= 0 : drop.Id <= 0;
        if (invalidId
            || !requireTemporaryId && (drop.MonsterId < 0 || drop.ItemId < 0)
            || drop.Chance < 0
            || drop.Amount <= 0)
        {
            throw new InvalidDataException("The drop definition is invalid.");
        }

        return drop;
    }

    /// <summary>
    /// Image and AI travel as UInt16, AttackDefences, AttackElement and Flags as single bytes, and
    /// Experience as Int64. The extra stats come last.
    /// </summary>
    internal static void WriteMonster(PacketWriter writer, MonsterDefinition monster)
    {
        writer.WriteInt64(monster.Id);
        writer.WriteByte((byte)monster.Profile);
        writer.WriteString(monster.Name);
        writer.WriteUInt16(monster.Image);
        writer.WriteUInt16(monster.AI);
        writer.WriteInt32(monster.Level);
        writer.WriteInt64(monster.Experience);
        writer.WriteInt32(monster.GoldAmount);
        writer.WriteInt32(monster.Health);
        writer.WriteInt32(monster.MinAC);
        writer.WriteInt32(monster.MaxAC);
        writer.WriteInt32(monster.MinAMC);
        writer.WriteInt32(monster.MaxAMC);
        writer.WriteInt32(monster.MinDC);
        writer.WriteInt32(monster.MaxDC);
        writer.WriteInt32(monster.Accuracy);
        writer.WriteInt32(monster.Agility);
        writer.WriteInt32(monster.ViewRange);
        writer.WriteByte((byte)monster.AttackDefences);
        writer.WriteByte((byte)monster.AttackElement);
        writer.WriteInt32(monster.CoolEyePercent);
        writer.WriteInt32(monster.MoveDelayMilliseconds);
        writer.WriteInt32(monster.AttackDelayMilliseconds);
        writer.WriteInt32(monster.KnowledgeRate);
        writer.WriteByte((byte)monster.Flags);
        WriteStats(writer, monster.Stats);
    }

    /// <summary>
    /// Uses the same three id modes as ReadItem. Image and AI are checked against the tables for
    /// the monster's profile, so the same number can be valid under one profile and invalid under
    /// another.
    /// </summary>
    internal static MonsterDefinition ReadMonster(ref PacketReader reader, bool allowUnassignedId = false, bool requireTemporaryId = false)
    {
        var monster = new MonsterDefinition(
            reader.ReadInt64(),
            (MirProfile)reader.ReadByte(),
            reader.ReadString(256),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MonsterAttackDefences)reader.ReadByte(),
            (CombatElement)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MonsterFlags)reader.ReadByte(),
            ReadStats(ref reader));
        var invalidId = requireTemporaryId
            ? monster.Id >= 0
            : !allowUnassignedId && monster.Id <= 0 || allowUnassignedId && monster.Id != 0;
        // AttackDefences may hold only the AC and AMC bits. Any element other than None also
        // requires the AMC bit, so an elemental attack with defences of AC alone is rejected while
        // AC|AMC passes. CoolEyePercent must lie between 0 and 100.
        if (invalidId
            || string.IsNullOrWhiteSpace(monster.Name)
            || !Enum.IsDefined(monster.Profile)
            || !MonsterImageRules.IsDefined(monster.Profile, monster.Image)
            || !MonsterAIRules.IsDefined(monster.Profile, monster.AI)
            || monster.Level < 0
            || monster.Experience < 0
            || monster.GoldAmount < 0
            || monster.Health < 0
            || monster.MinAC < 0
            || monster.MaxAC < 0
            || monster.MinAMC < 0
            || monster.MaxAMC < 0
            || monster.MinDC < 0
            || monster.MaxDC < 0
            || monster.Accuracy < 0
            || monster.Agility < 0
            || monster.ViewRange < 0
            || (monster.AttackDefences & ~(MonsterAttackDefences.AC | MonsterAttackDefences.AMC)) != 0
            || !Enum.IsDefined(monster.AttackElement)
            || monster.AttackElement != CombatElement.None && (monster.AttackDefences & MonsterAttackDefences.AMC) == 0
            || monster.CoolEyePercent is < 0 or > 100
            || monster.MoveDelayMilliseconds < 0
            || monster.AttackDelayMilliseconds < 0
            || monster.KnowledgeRate < 0
            || (monster.Flags & ~MonsterFlags.All) != 0
            || monster.Stats.Entries.Any(entry => MonsterDefinition.IsCommonStat(entry.Type) || entry.Type is StatType.CoolEye or StatType.KnowledgeRate))
        {
            throw new InvalidDataException("The monster definition is invalid.");
        }

        return monster;
    }

    /// <summary>
    /// Everything after the id is written in the order ReadRespawn reads it into locals.
    /// </summary>
    internal static void WriteRespawn(PacketWriter writer, RespawnDefinition respawn)
    {
        writer.WriteInt64(respawn.Id);
        writer.WriteByte(respawn.Enabled ? (byte)1 : (byte)0);
        writer.WriteInt64(respawn.MonsterId);
        writer.WriteInt64(respawn.MapId);
        writer.WriteInt32(respawn.X);
        writer.WriteInt32(respawn.Y);
        writer.WriteInt32(respawn.Range);
        writer.WriteInt32(respawn.Count);
        writer.WriteInt32(respawn.IntervalMinutes);
        writer.WriteInt32(respawn.TargetX);
        writer.WriteInt32(respawn.TargetY);
        // A nullable direction is packed into one byte: null becomes 0 and any value d becomes d +
        // 1. Direction 3 is sent as 4, and ReadRespawn maps 4 back to 3. Values up to 7 fit the
        // reader's limit of 8.
        writer.WriteByte(respawn.Direction is { } direction ? (byte)((byte)direction + 1) : (byte)0);
        writer.WriteByte((byte)respawn.ActivationMode);
    }

    /// <summary>
    /// Every field is read into a local first, so the raw enabled and direction bytes can be
    /// range-checked before they are converted for the constructor.
    /// </summary>
    internal static RespawnDefinition ReadRespawn(ref PacketReader reader, bool allowUnassignedId = false, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var enabled = reader.ReadByte();
        var monsterId = reader.ReadInt64();
        var mapId = reader.ReadInt64();
        var x = reader.ReadInt32();
        var y = reader.ReadInt32();
        var range = reader.ReadInt32();
        var count = reader.ReadInt32();
        var intervalMinutes = reader.ReadInt32();
        var targetX = reader.ReadInt32();
        var targetY = reader.ReadInt32();
        var direction = reader.ReadByte();
        var activationMode = (RespawnActivationMode)reader.ReadByte();
        var invalidId = requireTemporaryId
            ? id >= 0
            : !allowUnassignedId && id <= 0 || allowUnassignedId && id != 0;
        // Count must lie from 1 to 9999. TargetX and TargetY must be both zero or both non-zero,
        // since == and != share precedence and group as (targetX == 0) != (targetY == 0): (0, 5)
        // fails, while (0, 0) and (4, 5) pass.
        if (invalidId
            || enabled > 1
            || !requireTemporaryId && (monsterId < 0 || mapId < 0)
            || x < 0
            || y < 0
            || range < 0
            || count is < 1 or >= 10000
            || intervalMinutes < 0
            || targetX < 0
            || targetY < 0
            || targetX == 0 != (targetY == 0)
            || direction > 8
            || !Enum.IsDefined(activationMode))
        {
            throw new InvalidDataException("The respawn definition is invalid.");
        }

        return new RespawnDefinition(
            id,
            enabled != 0,
            monsterId,
            mapId,
            x,
            y,
            range,
            count,
            intervalMinutes,
            targetX,
            targetY,
            direction == 0 ? null : (MapDirection)(byte)(direction - 1),
            activationMode);
    }

    /// <summary>
    /// Writes RespawnId, X, Y and Range after the id, in the order ReadRespawnExclusion reads them.
    /// </summary>
    internal static void WriteRespawnExclusion(PacketWriter writer, RespawnExclusionDefinition exclusion)
    {
        writer.WriteInt64(exclusion.Id);
        writer.WriteInt64(exclusion.RespawnId);
        writer.WriteInt32(exclusion.X);
        writer.WriteInt32(exclusion.Y);
        writer.WriteInt32(exclusion.Range);
    }

    /// <summary>
    /// RespawnId only has to be non-zero, and no sign rule is applied to it in either mode. X, Y
    /// and Range must not be negative.
    /// </summary>
    internal static RespawnExclusionDefinition ReadRespawnExclusion(ref PacketReader reader, bool allowUnassignedId = false, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var respawnId = reader.ReadInt64();
        var x = reader.ReadInt32();
        var y = reader.ReadInt32();
        var range = reader.ReadInt32();
        var invalidId = requireTemporaryId
            ? id >= 0
            : !allowUnassignedId && id <= 0 || allowUnassignedId && id != 0;
        if (invalidId || respawnId == 0 || x < 0 || y < 0 || range < 0)
        {
            throw new InvalidDataException("The respawn exclusion definition is invalid.");
        }

        return new RespawnExclusionDefinition(id, respawnId, x, y, range);
    }

    /// <summary>
    /// Enabled is written as 0 or 1, and MaximumProgress as Int32.
    /// </summary>
    internal static void WriteMonsterEvent(PacketWriter writer, MonsterEventDefinition value)
    {
        writer.WriteInt64(value.Id);
        writer.WriteByte((byte)value.Profile);
        writer.WriteString(value.Name);
        writer.WriteByte(value.Enabled ? (byte)1 : (byte)0);
        writer.WriteInt32(value.MaximumProgress);
    }

    /// <summary>
    /// The name is limited to 128 characters and must not be blank. Enabled must be 0 or 1, and
    /// MaximumProgress at least 1.
    /// </summary>
    internal static MonsterEventDefinition ReadMonsterEvent(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var profile = (MirProfile)reader.ReadByte();
        var name = reader.ReadString(128);
        var enabled = reader.ReadByte();
        var maximumProgress = reader.ReadInt32();
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId || !Enum.IsDefined(profile) || string.IsNullOrWhiteSpace(name) || enabled > 1 || maximumProgress <= 0)
        {
            throw new InvalidDataException("The monster event definition is invalid.");
        }

        return new MonsterEventDefinition(id, profile, name, enabled != 0, maximumProgress);
    }

    internal static void WriteMonsterEventMap(PacketWriter writer, MonsterEventMapDefinition value)
    {
        writer.WriteInt64(value.Id);
        writer.WriteInt64(value.EventId);
        writer.WriteInt64(value.MapId);
    }

    /// <summary>
    /// Outside temporary mode, EventId and MapId must be positive. In temporary mode they may be
    /// negative but never 0. For example, (-2, 5) passes only in temporary mode, and (0, 5) fails
    /// in both.
    /// </summary>
    internal static MonsterEventMapDefinition ReadMonsterEventMap(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var eventId = reader.ReadInt64();
        var mapId = reader.ReadInt64();
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId || !requireTemporaryId && (eventId <= 0 || mapId <= 0) || eventId == 0 || mapId == 0)
        {
            throw new InvalidDataException("The monster event map definition is invalid.");
        }

        return new MonsterEventMapDefinition(id, eventId, mapId);
    }

    internal static void WriteMonsterEventContribution(PacketWriter writer, MonsterEventContributionDefinition value)
    {
        writer.WriteInt64(value.Id);
        writer.WriteInt64(value.EventId);
        writer.WriteInt64(value.MonsterId);
        writer.WriteInt32(value.Progress);
    }

    /// <summary>
    /// Progress only has to be non-zero, so negative values are accepted. EventId and MonsterId
    /// follow the same non-zero and sign rules as the event-map references.
    /// </summary>
    internal static MonsterEventContributionDefinition ReadMonsterEventContribution(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var eventId = reader.ReadInt64();
        var monsterId = reader.ReadInt64();
        var progress = reader.ReadInt32();
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId || !requireTemporaryId && (eventId <= 0 || monsterId <= 0) || eventId == 0 || monsterId == 0 || progress == 0)
        {
            throw new InvalidDataException("The monster event contribution definition is invalid.");
        }

        return new MonsterEventContributionDefinition(id, eventId, monsterId, progress);
    }

    internal static void WriteMonsterEventAction(PacketWriter writer, MonsterEventActionDefinition value)
    {
        writer.WriteInt64(value.Id);
        writer.WriteInt64(value.EventId);
        writer.WriteInt32(value.Threshold);
        writer.WriteInt32(value.Sequence);
        writer.WriteByte((byte)value.Type);
        writer.WriteInt64(value.MapId);
        writer.WriteInt64(value.MonsterId);
        writer.WriteInt64(value.RespawnId);
        writer.WriteString(value.Message);
    }

    /// <summary>
    /// Threshold must be at least 1 and Sequence must not be negative. MapId, MonsterId and
    /// RespawnId may each be 0, and may be negative only in temporary mode. The message is capped
    /// at 512 characters and may be empty.
    /// </summary>
    internal static MonsterEventActionDefinition ReadMonsterEventAction(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var eventId = reader.ReadInt64();
        var threshold = reader.ReadInt32();
        var sequence = reader.ReadInt32();
        var type = (MonsterEventActionType)reader.ReadByte();
        var mapId = reader.ReadInt64();
        var monsterId = reader.ReadInt64();
        var respawnId = reader.ReadInt64();
        var message = reader.ReadString(512);
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId
            || !requireTemporaryId && eventId <= 0
            || eventId == 0
            || threshold <= 0
            || sequence < 0
            || !Enum.IsDefined(type)
            || !requireTemporaryId && (mapId < 0 || monsterId < 0 || respawnId < 0))
        {
            throw new InvalidDataException("The monster event action definition is invalid.");
        }

        return new MonsterEventActionDefinition(id, eventId, threshold, sequence, type, mapId, monsterId, respawnId, message);
    }

    /// <summary>
    /// Each map id is followed immediately by its own counted point list, so the layout is id1,
    /// points1, id2, points2.
    /// </summary>
    internal static void WriteMovement(PacketWriter writer, MovementDefinition movement)
    {
        writer.WriteInt64(movement.Id);
        writer.WriteInt64(movement.Map1Id);
        WriteMovementPoints(writer, movement.Map1Points);
        writer.WriteInt64(movement.Map2Id);
        WriteMovementPoints(writer, movement.Map2Points);
        writer.WriteByte(movement.OneWay ? (byte)1 : (byte)0);
        writer.WriteByte((byte)movement.Map1Icon);
        writer.WriteByte((byte)movement.Map2Icon);
        writer.WriteInt32(movement.RequiredLevel);
        writer.WriteByte((byte)movement.DestinationMode);
        writer.WriteInt64(movement.ConsumedItemId);
        writer.WriteInt64(movement.RequiredRespawnId);
        writer.WriteByte((byte)movement.ArrivalEffect);
    }

    /// <summary>
    /// Uses the same three id modes as ReadItem. Only the map ids relax their sign rule in
    /// temporary mode. ConsumedItemId and RequiredRespawnId must be zero or positive in every mode,
    /// and RequiredLevel must not be negative.
    /// </summary>
    internal static MovementDefinition ReadMovement(ref PacketReader reader, bool allowUnassignedId = false, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var map1Id = reader.ReadInt64();
        var map1Points = ReadMovementPoints(ref reader);
        var map2Id = reader.ReadInt64();
        var map2Points = ReadMovementPoints(ref reader);
        var oneWay = reader.ReadByte();
        var map1Icon = (MapIcon)reader.ReadByte();
        var map2Icon = (MapIcon)reader.ReadByte();
        var requiredLevel = reader.ReadInt32();
        var destinationMode = (MovementDestinationMode)reader.ReadByte();
        var consumedItemId = reader.ReadInt64();
        var requiredRespawnId = reader.ReadInt64();
        var arrivalEffect = (MovementArrivalEffect)reader.ReadByte();
        var invalidId = requireTemporaryId
            ? id >= 0
            : !allowUnassignedId && id <= 0 || allowUnassignedId && id != 0;
        if (invalidId
            || !requireTemporaryId && (map1Id < 0 || map2Id < 0)
            || oneWay > 1
            || !Enum.IsDefined(map1Icon)
            || !Enum.IsDefined(map2Icon)
            || requiredLevel < 0
            || !Enum.IsDefined(destinationMode)
            || consumedItemId < 0
            || requiredRespawnId < 0
            || !Enum.IsDefined(arrivalEffect))
        {
            throw new InvalidDataException("The movement definition is invalid.");
        }

        return new MovementDefinition(
            id,
            map1Id,
            map1Points,
            map2Id,
            map2Points,
            oneWay != 0,
            map1Icon,
            map2Icon,
            requiredLevel,
            destinationMode,
            consumedItemId,
            requiredRespawnId,
            arrivalEffect);
    }

    /// <summary>
    /// Writes Description, then Service as a byte, then EnglishScript.
    /// </summary>
    internal static void WriteNpc(PacketWriter writer, NpcDefinition npc)
    {
        writer.WriteInt64(npc.Id);
        writer.WriteString(npc.Description);
        writer.WriteByte((byte)npc.Service);
        writer.WriteString(npc.EnglishScript);
    }

    /// <summary>
    /// The script may be up to 262,144 characters. Only the id and the service enum are validated,
    /// so a blank description or script is accepted.
    /// </summary>
    internal static NpcDefinition ReadNpc(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var npc = new NpcDefinition(
            reader.ReadInt64(),
            reader.ReadString(1000),
            (NpcService)reader.ReadByte(),
            reader.ReadString(262144));
        var invalidId = requireTemporaryId ? npc.Id >= 0 : npc.Id <= 0;
        if (invalidId || !Enum.IsDefined(npc.Service))
        {
            throw new InvalidDataException("The NPC definition is invalid.");
        }

        return npc;
    }

    internal static void WriteNpcPlacement(PacketWriter writer, NpcPlacementDefinition placement)
    {
        writer.WriteInt64(placement.Id);
        writer.WriteByte(placement.Enabled ? (byte)1 : (byte)0);
        writer.WriteInt64(placement.NpcId);
        writer.WriteInt64(placement.MapId);
        writer.WriteInt32(placement.X);
        writer.WriteInt32(placement.Y);
        writer.WriteInt32(placement.Image);
        writer.WriteString(placement.EnglishName);
    }

    /// <summary>
    /// Id and the enabled byte are read before the constructor so the raw byte can be checked
    /// later. The remaining arguments follow in writer order: NpcId, MapId, X, Y, Image,
    /// EnglishName.
    /// </summary>
    internal static NpcPlacementDefinition ReadNpcPlacement(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var enabled = reader.ReadByte();
        var placement = new NpcPlacementDefinition(
            id,
            enabled != 0,
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadString(100));
        var invalidId = requireTemporaryId ? placement.Id >= 0 : placement.Id <= 0;
        if (invalidId
            || enabled > 1
            || !requireTemporaryId && (placement.NpcId < 0 || placement.MapId < 0)
            || placement.X < 0
            || placement.Y < 0
            || placement.Image < 0
            || string.IsNullOrWhiteSpace(placement.EnglishName))
        {
            throw new InvalidDataException("The NPC placement definition is invalid.");
        }

        return placement;
    }

    internal static void WriteShop(PacketWriter writer, ShopDefinition shop)
    {
        writer.WriteInt64(shop.Id);
        writer.WriteString(shop.Name);
    }

    /// <summary>
    /// The name is capped at 100 characters and must not be blank.
    /// </summary>
    internal static ShopDefinition ReadShop(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var shop = new ShopDefinition(
            reader.ReadInt64(),
            reader.ReadString(100));
        var invalidId = requireTemporaryId ? shop.Id >= 0 : shop.Id <= 0;
        if (invalidId || string.IsNullOrWhiteSpace(shop.Name))
        {
            throw new InvalidDataException("The shop definition is invalid.");
        }

        return shop;
    }

    /// <summary>
    /// CanQuickBuy is written as 0 or 1, followed by PriceMultiplier and Order as Int32 values.
    /// </summary>
    internal static void WriteShopStock(PacketWriter writer, ShopStockDefinition stock)
    {
        writer.WriteInt64(stock.Id);
        writer.WriteInt64(stock.ShopId);
        writer.WriteInt64(stock.ItemId);
        writer.WriteByte(stock.CanQuickBuy ? (byte)1 : (byte)0);
        writer.WriteInt32(stock.PriceMultiplier);
        writer.WriteInt32(stock.Order);
    }

    /// <summary>
    /// ShopId and ItemId must be non-zero in every mode, and may be negative only in temporary
    /// mode. CanQuickBuy must be 0 or 1. A PriceMultiplier or Order of 0 is accepted.
    /// </summary>
    internal static ShopStockDefinition ReadShopStock(ref PacketReader reader, bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var shopId = reader.ReadInt64();
        var itemId = reader.ReadInt64();
        var canQuickBuy = reader.ReadByte();
        var priceMultiplier = reader.ReadInt32();
        var order = reader.ReadInt32();
        var invalidId = requireTemporaryId ? id >= 0 : id <= 0;
        if (invalidId || shopId == 0 || itemId == 0 || !requireTemporaryId && (shopId < 0 || itemId < 0) || canQuickBuy > 1 || priceMultiplier < 0 || order < 0)
        {
            throw new InvalidDataException("The shop stock definition is invalid.");
        }

        return new ShopStockDefinition(id, shopId, itemId, canQuickBuy != 0, priceMultiplier, order);
    }

    /// <summary>
    /// Writes a count and then X/Y pairs of 8 bytes each.
    /// </summary>
    private static void WriteMovementPoints(PacketWriter writer, IReadOnlyCollection<MovementPoint> points)
    {
        writer.WriteInt32(points.Count);
        foreach (var point in points)
        {
            writer.WriteInt32(point.X);
            writer.WriteInt32(point.Y);
        }
    }

    /// <summary>
    /// Allows at most 256 points per list. Coordinates are not range-checked here.
    /// </summary>
    private static MovementPoint[] ReadMovementPoints(ref PacketReader reader)
    {
        var count = reader.ReadInt32();
        if (count is < 0 or > 256)
        {
            throw new InvalidDataException("The movement point count is invalid.");
        }

        var points = new MovementPoint[count];
        for (var i = 0; i < count; i++)
        {
            points[i] = new MovementPoint(reader.ReadInt32(), reader.ReadInt32());
        }

        return points;
    }

    /// <summary>
    /// Writes a count and then 5 bytes per entry: a one-byte stat type and an Int32 amount.
    /// </summary>
    internal static void WriteStats(PacketWriter writer, Stats stats)
    {
        writer.WriteInt32(stats.Entries.Count);
        foreach (var entry in stats.Entries)
        {
            writer.WriteByte((byte)entry.Type);
            writer.WriteInt32(entry.Amount);
        }
    }

    /// <summary>
    /// Shared by items, item sets, mounts, companions and monsters, despite the wording of its
    /// error message. Stat types are cast from the byte without a definedness check, and at most
    /// 256 entries are accepted.
    /// </summary>
    internal static Stats ReadStats(ref PacketReader reader)
    {
        var count = reader.ReadInt32();
        if (count is < 0 or > 256)
        {
            throw new InvalidDataException("The item stat count is invalid.");
        }

        var entries = new ItemStat[count];
        for (var i = 0; i < count; i++)
        {
            entries[i] = new ItemStat((StatType)reader.ReadByte(), reader.ReadInt32());
        }

        return new Stats(entries);
    }

    /// <summary>
    /// A count must be non-negative, within the shared object budget, and no larger than the
    /// reader's RemainingLength. Every top-level entry begins with an 8-byte Int64 id, so a real
    /// list can never need more entries than there are bytes left.
    /// </summary>
    private static int ReadCount(ref PacketReader reader, ref int remainingObjects)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > remainingObjects || count > reader.RemainingLength)
        {
            throw new InvalidDataException("The system definition count is invalid.");
        }

        // The budget is charged only after the count passes. With 1,000,000 remaining and a count
        // of 10, the next list may declare at most 999,990.
        remainingObjects -= count;
        return count;
    }
}
