/*
 * Encodes and decodes the binary messages for item-use results and for managing drop and Quick
 * Sell item filters. Each Write appends fields to a PacketWriter in a fixed order, and the
 * matching static Read must consume them from a PacketReader in that same order, then call
 * Complete. Read checks the decoded values and throws InvalidDataException when they break a rule.
 * ItemFilterStateMessage reuses one filter-list encoding, WriteFilters and ReadFilters, for both
 * the drop list and the Quick Sell list.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct ItemUseResultMessage(
    ItemUseResult Result,
    ItemSubType CooldownType,
    int CooldownRemainingMilliseconds)
{
    /// <summary>
    /// Field order is the result byte, then the cooldown-type byte, then the remaining milliseconds
    /// as a 32-bit integer.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Result);
        writer.WriteByte((byte)CooldownType);
        writer.WriteInt32(CooldownRemainingMilliseconds);
    }

    public static ItemUseResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var result = (ItemUseResult)reader.ReadByte();
        var cooldownType = (ItemSubType)reader.ReadByte();
        var cooldown = reader.ReadInt32();
        reader.Complete();
        // A cooldown-type byte of zero means no cooldown is attached.
        var hasCooldown = (byte)cooldownType != 0;
        // When a cooldown type is set, UsesCooldown must accept it, and the result must be either
        // the zero byte or OnCooldown. Without a cooldown type, OnCooldown is rejected and the
        // remaining time must be 0. OnCooldown also needs a non-zero remaining time. For example,
        // (OnCooldown, no type, 500) fails, and so does (OnCooldown, a cooldown type, 0).
        if (!Enum.IsDefined(result) || !Enum.IsDefined(cooldownType)
            || cooldown < 0 || hasCooldown && !ItemUseRules.UsesCooldown(cooldownType)
            || hasCooldown && (byte)result != 0 && result != ItemUseResult.OnCooldown
            || !hasCooldown && result == ItemUseResult.OnCooldown
            || !hasCooldown && cooldown != 0 || result == ItemUseResult.OnCooldown && cooldown == 0)
        {
            throw new InvalidDataException("The item-use result is invalid.");
        }

        return new ItemUseResultMessage(result, cooldownType, cooldown);
    }
}

public readonly record struct ItemFilterSummary(long Id, string Name, bool IsDefault);

public readonly record struct ItemFilterEntry(long ItemId, DropFilterRule DropRule, QuickSellMode QuickSellMode);

public readonly record struct ItemFilterOpenMessage
{
    public void Write(PacketWriter writer)
    {
    }

    /// <summary>
    /// The message has no fields, so reading only runs Complete on the payload.
    /// </summary>
    public static ItemFilterOpenMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return default;
    }
}

public readonly record struct ItemFilterStateMessage(
    long ActiveDropFilterId,
    IReadOnlyList<ItemFilterSummary> DropFilters,
    long ActiveQuickSellFilterId,
    IReadOnlyList<ItemFilterSummary> QuickSellFilters,
    IReadOnlyList<ItemFilterEntry> Items)
{
    /// <summary>
    /// Caps the item count that Read accepts; Write does not check it.
    /// </summary>
    private const int MaximumItems = 4096;

    public void Write(PacketWriter writer)
    {
        WriteFilters(writer, ActiveDropFilterId, DropFilters);
        WriteFilters(writer, ActiveQuickSellFilterId, QuickSellFilters);
        // The item list is a count prefix, then for each item its id followed by the drop-rule
        // byte and the Quick Sell byte.
        writer.WriteInt32(Items.Count);
        foreach (var item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteByte((byte)item.DropRule);
            writer.WriteByte((byte)item.QuickSellMode);
        }
    }

    public static ItemFilterStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var (activeDropFilterId, dropFilters) = ReadFilters(ref reader, "drop");
        var (activeQuickSellFilterId, quickSellFilters) = ReadFilters(ref reader, "Quick Sell");
        var count = reader.ReadInt32();
        // The count is checked before the array is allocated, so a bad count cannot make the
        // allocation larger than 4096 entries.
        if (count is < 0 or > MaximumItems)
        {
            throw new InvalidDataException("The item-filter item count is invalid.");
        }

        var items = new ItemFilterEntry[count];
        // HashSet.Add returns false for an id already seen, so duplicate item ids fail the check
        // below.
        var itemIds = new HashSet<long>();
        for (var index = 0; index < count; index++)
        {
            var item = new ItemFilterEntry(
                reader.ReadInt64(), (DropFilterRule)reader.ReadByte(), (QuickSellMode)reader.ReadByte());
            // Item ids must be positive, and both rule bytes must be defined enum values.
            if (item.ItemId <= 0 || !Enum.IsDefined(item.DropRule) || !Enum.IsDefined(item.QuickSellMode)
                || !itemIds.Add(item.ItemId))
            {
                throw new InvalidDataException("The item-filter item list is invalid.");
            }

            items[index] = item;
        }

        reader.Complete();
        return new ItemFilterStateMessage(
            activeDropFilterId, dropFilters, activeQuickSellFilterId, quickSellFilters, items);
    }

    /// <summary>
    /// Shared layout: the active filter id, the filter count, then for each filter its id, its
    /// name, and its default flag as a 0 or 1 byte.
    /// </summary>
    internal static void WriteFilters(PacketWriter writer, long activeFilterId, IReadOnlyList<ItemFilterSummary> filters)
    {
        writer.WriteInt64(activeFilterId);
        writer.WriteInt32(filters.Count);
        foreach (var filter in filters)
        {
            writer.WriteInt64(filter.Id);
            writer.WriteString(filter.Name);
            writer.WriteByte(filter.IsDefault ? (byte)1 : (byte)0);
        }
    }

    internal static (long ActiveFilterId, ItemFilterSummary[] Filters) ReadFilters(
        ref PacketReader reader, string kind)
    {
        var activeFilterId = reader.ReadInt64();
        var count = reader.ReadInt32();
        // A list must hold between 1 and 12 filters, so an empty list is rejected.
        if (count is < 1 or > 12)
        {
            throw new InvalidDataException($"The {kind}-filter count is invalid.");
        }

        var filters = new ItemFilterSummary[count];
        var filterIds = new HashSet<long>();
        // Names are compared case-insensitively, so "Loot" and "loot" in the same list count as
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var defaultCount = 0;
        for (var index = 0; index < count; index++)
        {
            // The name read passes a limit of 40, and any flag byte other than 0 or 1 throws.
            var filter = new ItemFilterSummary(reader.ReadInt64(), reader.ReadString(40), reader.ReadByte() switch
            {
                0 => false,
                1 => true,
                _ => throw new InvalidDataException($"The default {kind}-filter flag is invalid.")
            });
            if (filter.Id <= 0 || string.IsNullOrWhiteSpace(filter.Name)
                || !filterIds.Add(filter.Id) || !names.Add(filter.Name))
            {
                throw new InvalidDataException($"The {kind}-filter list is invalid.");
            }

            if (filter.IsDefault)
            {
                defaultCount++;
            }

            filters[index] = filter;
        }

        // After the loop, exactly one filter must be marked default, and the active id must match
        // one of the listed ids.
        return defaultCount == 1 && filterIds.Contains(activeFilterId)
            ? (activeFilterId, filters)
            : throw new InvalidDataException($"The active or default {kind} filter is invalid.");
    }
}

public readonly record struct DropFilterSelectMessage(long FilterId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(FilterId);

    public static DropFilterSelectMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new DropFilterSelectMessage(reader.ReadInt64());
        reader.Complete();
        // Only positive filter ids are accepted.
        return message.FilterId <= 0
            ? throw new InvalidDataException("The selected drop filter is invalid.")
            : message;
    }
}

public readonly record struct DropFilterCreateMessage(string Name, long SourceFilterId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteInt64(SourceFilterId);
    }

    public static DropFilterCreateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new DropFilterCreateMessage(reader.ReadString(40), reader.ReadInt64());
        reader.Complete();
        // Unlike the select message, this check lets a source id of zero through and rejects only
        // negative ids.
        return string.IsNullOrWhiteSpace(message.Name) || message.SourceFilterId < 0
            ? throw new InvalidDataException("The new drop filter is invalid.")
            : message;
    }
}
