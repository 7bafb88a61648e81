/*
 * Serializes a user snapshot (accounts, characters, item instances, learned magics, and per-map
 * and per-monster statistics) into a packet and parses it back with validation. Write emits six
 * sections in a fixed order, each an Int32 count followed by that many records, and Read consumes
 * them in the same order, so any change to a field or section order on one side must be mirrored
 * on the other. While reading, one object budget is shared across all six counts, and each record
 * reader rejects out-of-range fields with InvalidDataException. Learned magics, stats and item
 * progress are encoded by other serializers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Write sends whatever lists the caller supplies, while Read always fills them with freshly
/// allocated arrays.
/// </summary>
public readonly record struct UserSnapshotMessage(
    IReadOnlyList<AccountDefinition> Accounts,
    IReadOnlyList<CharacterDefinition> Characters,
    IReadOnlyList<ItemInstanceDefinition> ItemInstances,
    IReadOnlyList<LearnedMagic> LearnedMagics,
    IReadOnlyList<AccountMapStatisticsDefinition> MapStatistics,
    IReadOnlyList<AccountBestiaryStatisticsDefinition> BestiaryStatistics)
{
    /// <summary>
    /// This is a single budget for all six sections combined, not a per-section limit: 600,000
    /// accounts leaves room for only 400,000 objects in the remaining sections.
    /// </summary>
    private const int MaximumObjects = 1000000;
    /// <summary>
    /// Write does not enforce this limit, so the writer must keep emails within it or the snapshot
    /// will fail to read back.
    /// </summary>
    private const int MaximumEmailLength = 1024;
    /// <summary>
    /// Like the email limit, this is enforced only by ReadString on the reading side.
    /// </summary>
    private const int MaximumCharacterNameLength = 128;
    /// <summary>
    /// Buy-back items must occupy slots 0 through 19.
    /// </summary>
    private const int BuyBackSlotCount = 20;

    public void Write(PacketWriter writer)
    {
        // Every section is prefixed by its element count, which ReadCount later checks against the
        // budget and the remaining payload length.
        writer.WriteInt32(Accounts.Count);
        foreach (var account in Accounts)
        {
            WriteAccount(writer, account);
        }

        writer.WriteInt32(Characters.Count);
        foreach (var character in Characters)
        {
            WriteCharacter(writer, character);
        }

        writer.WriteInt32(ItemInstances.Count);
        foreach (var item in ItemInstances)
        {
            WriteItemInstance(writer, item);
        }

        writer.WriteInt32(LearnedMagics.Count);
        foreach (var learned in LearnedMagics)
        {
            MagicMessageSerialization.WriteLearned(writer, learned);
        }

        writer.WriteInt32(MapStatistics.Count);
        foreach (var statistics in MapStatistics)
        {
            WriteMapStatistics(writer, statistics);
        }

        writer.WriteInt32(BestiaryStatistics.Count);
        foreach (var statistics in BestiaryStatistics)
        {
            WriteBestiaryStatistics(writer, statistics);
        }
    }

    /// <summary>
    /// The entry point for a standalone payload: it parses all six sections and then calls Complete
    /// on the reader before returning.
    /// </summary>
    public static UserSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = Read(ref reader);
        reader.Complete();
        return message;
    }

    /// <summary>
    /// The ref overload lets a caller parse a snapshot embedded in a larger packet without calling
    /// Complete, leaving the reader positioned after the bestiary section.
    /// </summary>
    internal static UserSnapshotMessage Read(ref PacketReader reader)
    {
        // Each ReadCount call deducts its count from this value, so the total object count across
        // all sections stays within MaximumObjects.
        var remainingObjects = MaximumObjects;

        var accountCount = ReadCount(ref reader, ref remainingObjects);
        // Allocation happens only after ReadCount has bounded the count by both the budget and the
        // bytes left, so a forged count cannot force a huge array.
        var accounts = new AccountDefinition[accountCount];
        for (var index = 0; index < accountCount; index++)
        {
            accounts[index] = ReadAccount(ref reader);
        }

        var characterCount = ReadCount(ref reader, ref remainingObjects);
        var characters = new CharacterDefinition[characterCount];
        for (var index = 0; index < characterCount; index++)
        {
            characters[index] = ReadCharacter(ref reader);
        }

        var itemCount = ReadCount(ref reader, ref remainingObjects);
        var items = new ItemInstanceDefinition[itemCount];
        for (var index = 0; index < itemCount; index++)
        {
            items[index] = ReadItemInstance(ref reader);
        }

        var learnedCount = ReadCount(ref reader, ref remainingObjects);
        var learnedMagics = new LearnedMagic[learnedCount];
        for (var index = 0; index < learnedCount; index++)
        {
            learnedMagics[index] = MagicMessageSerialization.ReadLearned(ref reader, false);
        }

        var mapStatisticsCount = ReadCount(ref reader, ref remainingObjects);
        var mapStatistics = new AccountMapStatisticsDefinition[mapStatisticsCount];
        for (var index = 0; index < mapStatisticsCount; index++)
        {
            mapStatistics[index] = ReadMapStatistics(ref reader);
        }

        var bestiaryCount = ReadCount(ref reader, ref remainingObjects);
        var bestiaryStatistics = new AccountBestiaryStatisticsDefinition[bestiaryCount];
        for (var index = 0; index < bestiaryCount; index++)
        {
            bestiaryStatistics[index] = ReadBestiaryStatistics(ref reader);
        }

        return new UserSnapshotMessage(accounts, characters, items, learnedMagics, mapStatistics, bestiaryStatistics);
    }

    /// <summary>
    /// Booleans go out as a single 0 or 1 byte, and the lockout time as raw ticks without its
    /// DateTimeKind.
    /// </summary>
    private static void WriteAccount(PacketWriter writer, AccountDefinition account)
    {
        writer.WriteInt64(account.Id);
        writer.WriteString(account.Email);
        writer.WriteInt64(account.Gold);
        writer.WriteByte(account.Admin ? (byte)1 : (byte)0);
        writer.WriteByte(account.Verified ? (byte)1 : (byte)0);
        writer.WriteInt32(account.FailedLoginAttempts);
        writer.WriteInt64(account.LockoutUntilUtc.Ticks);
    }

    /// <summary>
    /// All fields are read before any check, so the reader advances past the whole record before
    /// validation can throw.
    /// </summary>
    private static AccountDefinition ReadAccount(ref PacketReader reader)
    {
        var id = reader.ReadInt64();
        var email = reader.ReadString(MaximumEmailLength);
        var gold = reader.ReadInt64();
        var admin = reader.ReadByte();
        var verified = reader.ReadByte();
        var failedLoginAttempts = reader.ReadInt32();
        var lockoutUntilUtc = ReadUtcDateTime(ref reader);
        // The Admin and Verified bytes must be exactly 0 or 1, the email must not be blank, and
        // the lockout ticks were already range-checked by ReadUtcDateTime.
        if (id <= 0 || string.IsNullOrWhiteSpace(email) || gold < 0 || admin > 1 || verified > 1 || failedLoginAttempts < 0)
        {
            throw new InvalidDataException("The account definition is invalid.");
        }

        return new AccountDefinition(id, email, gold, admin != 0, verified != 0, failedLoginAttempts, lockoutUntilUtc);
    }

    private static void WriteCharacter(PacketWriter writer, CharacterDefinition character)
    {
        writer.WriteInt64(character.Id);
        writer.WriteInt64(character.AccountId);
        writer.WriteString(character.Name);
        writer.WriteByte((byte)character.Profile);
        writer.WriteByte((byte)character.Class);
        writer.WriteByte((byte)character.Gender);
        writer.WriteInt32(character.Level);
        writer.WriteInt64(character.Experience);
        writer.WriteInt64(character.MapId);
        writer.WriteInt32(character.X);
        writer.WriteInt32(character.Y);
        writer.WriteInt32(character.Mir2Hair);
        writer.WriteInt32(character.Mir3Hair);
        writer.WriteInt32(character.HairColour);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the argument order here is the wire order and must
    /// match WriteCharacter field for field.
    /// </summary>
    private static CharacterDefinition ReadCharacter(ref PacketReader reader)
    {
        var character = new CharacterDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadString(MaximumCharacterNameLength),
            (MirProfile)reader.ReadByte(),
            (CharacterClass)reader.ReadByte(),
            (CharacterGender)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32());
        // An Id must be positive, while an AccountId of 0 is allowed. HairColour is not checked,
        // so any Int32 is accepted. Enum.IsDefined rejects any byte that has no named member.
        if (character.Id <= 0
            || character.AccountId < 0
            || string.IsNullOrWhiteSpace(character.Name)
            || !Enum.IsDefined(character.Profile)
            || !Enum.IsDefined(character.Class)
            || !Enum.IsDefined(character.Gender)
            || character.Level <= 0
            || character.Experience < 0
            || character.MapId < 0
            || character.X < 0
            || character.Y < 0
            || character.Mir2Hair < 0
            || character.Mir3Hair < 0)
        {
            throw new InvalidDataException("The character definition is invalid.");
        }

        return character;
    }

    private static void WriteItemInstance(PacketWriter writer, ItemInstanceDefinition item)
    {
        writer.WriteInt64(item.Id);
        writer.WriteInt64(item.ItemDefinitionId);
        writer.WriteByte((byte)item.OwnerType);
        writer.WriteInt64(item.OwnerId);
        writer.WriteInt32(item.Slot);
        writer.WriteInt32(item.Amount);
        writer.WriteInt32(item.CurrentDurability);
        writer.WriteInt32(item.Colour);
        SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
        SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
        writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
        writer.WriteInt64(item.BuyBackUnitPrice);
        item.Progress.Write(writer);
    }

    /// <summary>
    /// ItemProgress.Read runs as the last constructor argument, after the buy-back price, which
    /// matches Write calling item.Progress.Write last.
    /// </summary>
    private static ItemInstanceDefinition ReadItemInstance(ref PacketReader reader)
    {
        var id = reader.ReadInt64();
        var itemDefinitionId = reader.ReadInt64();
        var ownerType = (ItemOwnerType)reader.ReadByte();
        var ownerId = reader.ReadInt64();
        var slot = reader.ReadInt32();
        var amount = reader.ReadInt32();
        var currentDurability = reader.ReadInt32();
        var colour = reader.ReadInt32();
        var addedStats = SystemSnapshotMessage.ReadStats(ref reader);
        var enhancementStats = SystemSnapshotMessage.ReadStats(ref reader);
        var isLocked = reader.ReadByte();
        var buyBackUnitPrice = reader.ReadInt64();
        var item = new ItemInstanceDefinition(
            id,
            itemDefinitionId,
            ownerType,
            ownerId,
            slot,
            amount,
            currentDurability,
            colour,
            addedStats,
            enhancementStats,
            isLocked != 0,
            buyBackUnitPrice,
            ItemProgress.Read(ref reader));

        // Owner types with byte code 1 to 4 are accepted, plus AccountBuyBack whatever its code
        // is.
        var ownerCode = (byte)item.OwnerType;
        var validOwner = ownerCode is >= 1 and <= 4 || item.OwnerType == ItemOwnerType.AccountBuyBack;
        var invalid = isLocked > 1 || item.Id <= 0 || item.ItemDefinitionId <= 0 || !validOwner;
        // The buy-back rule depends on the owner type. An AccountBuyBack item at slot 19 with
        // price 50 passes, while slot 20 or price 0 fails. Any other owner type must carry a price
        // of exactly 0, so a bag item priced 10 is rejected.
        if (invalid
            || item.OwnerId <= 0
            || item.Slot < 0
            || item.Amount <= 0
            || item.CurrentDurability < 0
            || (item.OwnerType == ItemOwnerType.AccountBuyBack
                ? item.Slot >= BuyBackSlotCount || item.BuyBackUnitPrice <= 0
                : item.BuyBackUnitPrice != 0))
        {
            throw new InvalidDataException("The item instance definition is invalid.");
        }

        return item;
    }

    /// <summary>
    /// TimeSpent is written as ticks and rebuilt with TimeSpan.FromTicks on read.
    /// </summary>
    private static void WriteMapStatistics(PacketWriter writer, AccountMapStatisticsDefinition statistics)
    {
        writer.WriteInt64(statistics.Id);
        writer.WriteInt64(statistics.AccountId);
        writer.WriteInt64(statistics.MapId);
        writer.WriteInt64(statistics.TimeSpent.Ticks);
        writer.WriteInt64(statistics.DistanceTravelled);
        writer.WriteInt64(statistics.MonstersKilled);
        writer.WriteInt64(statistics.ExperienceGained);
        writer.WriteInt64(statistics.Deaths);
        writer.WriteInt64(statistics.DamageDealt);
        writer.WriteInt64(statistics.DamageTaken);
    }

    /// <summary>
    /// All three ids must be positive, and every counter and the duration must be non-negative.
    /// There is no upper bound beyond the Int64 range.
    /// </summary>
    private static AccountMapStatisticsDefinition ReadMapStatistics(ref PacketReader reader)
    {
        var statistics = new AccountMapStatisticsDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            TimeSpan.FromTicks(reader.ReadInt64()),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64());
        if (statistics.Id <= 0
            || statistics.AccountId <= 0
            || statistics.MapId <= 0
            || statistics.TimeSpent < TimeSpan.Zero
            || statistics.DistanceTravelled < 0
            || statistics.MonstersKilled < 0
            || statistics.ExperienceGained < 0
            || statistics.Deaths < 0
            || statistics.DamageDealt < 0
            || statistics.DamageTaken < 0)
        {
            throw new InvalidDataException("The account map statistics are invalid.");
        }

        return statistics;
    }

    /// <summary>
    /// The knowledge grade is written as one byte between the monster id and the kill counters, the
    /// same position ReadBestiaryStatistics reads it from.
    /// </summary>
    private static void WriteBestiaryStatistics(PacketWriter writer, AccountBestiaryStatisticsDefinition statistics)
    {
        writer.WriteInt64(statistics.Id);
        writer.WriteInt64(statistics.AccountId);
        writer.WriteInt64(statistics.MonsterId);
        writer.WriteByte((byte)statistics.Knowledge);
        writer.WriteInt64(statistics.KillCount);
        writer.WriteInt64(statistics.KillAssistCount);
        writer.WriteInt64(statistics.DeathCount);
        writer.WriteInt64(statistics.DamageDealt);
        writer.WriteInt64(statistics.DamageTaken);
        writer.WriteInt64(statistics.ExperienceGained);
    }

    private static AccountBestiaryStatisticsDefinition ReadBestiaryStatistics(ref PacketReader reader)
    {
        // The knowledge byte is cast straight to KnowledgeGrade and only checked by Enum.IsDefined
        // below.
        var statistics = new AccountBestiaryStatisticsDefinition(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            (KnowledgeGrade)reader.ReadByte(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64());
        if (statistics.Id <= 0
            || statistics.AccountId <= 0
            || statistics.MonsterId <= 0
            || !Enum.IsDefined(statistics.Knowledge)
            || statistics.KillCount < 0
            || statistics.KillAssistCount < 0
            || statistics.DeathCount < 0
            || statistics.DamageDealt < 0
            || statistics.DamageTaken < 0
            || statistics.ExperienceGained < 0)
        {
            throw new InvalidDataException("The account bestiary statistics are invalid.");
        }

        return statistics;
    }

    /// <summary>
    /// Ticks are accepted in the range 0 to DateTime.MaxValue.Ticks. Out-of-range values become
    /// InvalidDataException instead of the ArgumentOutOfRangeException the DateTime constructor
    /// would raise. The kind is always set to Utc, because Write sends only ticks.
    /// </summary>
    private static DateTime ReadUtcDateTime(ref PacketReader reader)
    {
        var ticks = reader.ReadInt64();
        if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
        {
            throw new InvalidDataException("The administrative date is invalid.");
        }

        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// The count must be non-negative, no larger than the shared budget, and no larger than the
    /// bytes left in the reader. That last bound assumes each record takes at least one byte, which
    /// holds for every record type written here.
    /// </summary>
    private static int ReadCount(ref PacketReader reader, ref int remainingObjects)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > remainingObjects || count > reader.RemainingLength)
        {
            throw new InvalidDataException("The user definition count is invalid.");
        }

        // Subtracting only after the check keeps remainingObjects non-negative. With the full
        // budget, 10 accounts then 30 characters leave 999,960 for the remaining sections.
        remainingObjects -= count;
        return count;
    }
}
