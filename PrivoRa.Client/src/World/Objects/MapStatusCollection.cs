/*
 * Holds monster statuses received as remaining durations and turns them into absolute Stopwatch
 * deadlines, so any later read can report the time left at its own timestamp. Apply replaces the
 * whole set. TryGet, GetActive and HasActionRestriction skip entries whose deadline has passed
 * without removing them, and reads recompute remaining and next-tick times through GetCurrent.
 * Entries are keyed by kind and source magic, so one kind can be held from several sources at
 * once.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PrivoRa.Client.World.Objects;

/// <summary>
/// Stores synchronized monster status durations by presentation timestamp.
/// </summary>
internal sealed class MapStatusCollection
{
    /// <summary>
    /// ExpiresAt of long.MaxValue means no expiry; NextTickAt of 0 means no ticks.
    /// </summary>
    private readonly record struct ActiveStatus(MonsterStatusState State,
        long ExpiresAt, long NextTickAt);

    private readonly Dictionary<(MonsterStatusKind Kind, MagicType
        SourceMagic), ActiveStatus> _statuses = [];

    public void Apply(IReadOnlyList<MonsterStatusState> statuses, long timestamp)
    {
        // A duplicate kind and source pair in the input makes Dictionary.Add throw.
        _statuses.Clear();
        foreach (MonsterStatusState status in statuses)
        {
            // An int.MaxValue duration maps to a deadline that never passes; a negative next-tick
            // time is clamped so the tick is due at once.
            _statuses.Add((status.Kind, status.SourceMagic), new ActiveStatus(status,
                status.RemainingMilliseconds == int.MaxValue ? long.MaxValue :
                    timestamp + ToStopwatchTicks(status.RemainingMilliseconds),
                status.RemainingTicks > 0 && status.TickIntervalMilliseconds > 0 ?
                    timestamp + ToStopwatchTicks(Math.Max(0,
                        status.NextTickMilliseconds)) : 0));
        }
    }

    public bool TryGet(MonsterStatusKind kind, long timestamp, out MonsterStatusState status)
    {
        bool found = false;
        MagicType sourceMagic = 0;
        ActiveStatus selected = default;
        foreach (KeyValuePair<(MonsterStatusKind Kind, MagicType SourceMagic),
            ActiveStatus> entry in _statuses)
        {
            if (entry.Key.Kind != kind || timestamp >= entry.Value.ExpiresAt)
            {
                continue;
            }

            // With several sources of one kind, the lowest SourceMagic value wins.
            if (!found || entry.Key.SourceMagic < sourceMagic)
            {
                found = true;
                sourceMagic = entry.Key.SourceMagic;
                selected = entry.Value;
            }
        }

        if (!found)
        {
            status = default;
            return false;
        }

        status = GetCurrent(selected, timestamp);
        return true;
    }

    public IReadOnlyList<MonsterStatusState> GetActive(long timestamp)
    {
        if (_statuses.Count == 0)
        {
            return [];
        }

        List<MonsterStatusState> active = new(_statuses.Count);
        foreach (ActiveStatus entry in _statuses.Values)
        {
            if (timestamp < entry.ExpiresAt)
            {
                active.Add(GetCurrent(entry, timestamp));
            }
        }

        // Ordered by the kind's byte value.
        active.Sort((left, right) => ((byte)left.Kind).CompareTo(
            (byte)right.Kind));
        return active;
    }

    public bool HasActionRestriction(long timestamp)
    {
        foreach (KeyValuePair<(MonsterStatusKind Kind, MagicType SourceMagic),
            ActiveStatus> entry in _statuses)
        {
            if (timestamp < entry.Value.ExpiresAt &&
                CombatRules.RestrictsPlayerActions(entry.Key.Kind))
            {
                return true;
            }
        }
        return false;
    }

    public void Clear()
    {
        _statuses.Clear();
    }

    public void Remove(MonsterStatusKind kind)
    {
        // Keys are copied first because the dictionary cannot change while it is enumerated.
        foreach ((MonsterStatusKind Kind, MagicType SourceMagic) key in
            _statuses.Keys.Where(key => key.Kind == kind).ToArray())
        {
            _statuses.Remove(key);
        }
    }

    private static MonsterStatusState GetCurrent(ActiveStatus active, long timestamp)
    {
        // Times round up and never drop below 1, so a live entry never reports 0 left; e.g. 1500.2
        // ms reads as 1501, and a next tick already past reads as 1.
        return active.State with
        {
            RemainingMilliseconds = active.ExpiresAt == long.MaxValue ?
                int.MaxValue : Math.Max(1, checked((int)Math.Ceiling(
                    Stopwatch.GetElapsedTime(timestamp, active.ExpiresAt).TotalMilliseconds))),
            NextTickMilliseconds = active.NextTickAt == 0 ? 0 :
                Math.Max(1, checked((int)Math.Ceiling(Stopwatch.GetElapsedTime(
                    timestamp, active.NextTickAt).TotalMilliseconds)))
        };
    }

    private static long ToStopwatchTicks(int milliseconds)
    {
        // e.g. 250 ms at a frequency of 10,000,000 ticks per second gives 2,500,000 ticks.
        return checked((long)((long)milliseconds / 1000d *
            System.Diagnostics.Stopwatch.Frequency));
    }
}
