namespace PrivoRa.Shared.Networking;

/// <summary>
/// One timed stat bonus granted by using an item.
/// </summary>
public readonly record struct ActiveItemEffectEntry(
    long ItemDefinitionId,
    StatType Stat,
    int Amount,
    long RemainingMilliseconds);

/// <summary>
/// The full set of the user's timed item effects; each message replaces the previous set, and an
/// item and stat pair appears at most once.
/// </summary>
public readonly record struct ActiveItemEffectsMessage(IReadOnlyList<ActiveItemEffectEntry> Effects)
{
    public const int MaximumEffects = 64;

    public static ActiveItemEffectsMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var count = reader.ReadInt32();
        if (count is < 0 or > MaximumEffects)
            throw new InvalidDataException("The active item effect count is invalid.");
        var effects = new ActiveItemEffectEntry[count];
        var keys = new HashSet<(long, StatType)>();
        for (var index = 0; index < count; index++)
        {
            var effect = new ActiveItemEffectEntry(
                reader.ReadInt64(), (StatType)reader.ReadByte(), reader.ReadInt32(), reader.ReadInt64());
            if (effect.ItemDefinitionId <= 0 || effect.Stat == StatType.None || !Enum.IsDefined(effect.Stat)
                || effect.Amount == 0 || effect.RemainingMilliseconds <= 0
                || !keys.Add((effect.ItemDefinitionId, effect.Stat)))
            {
                throw new InvalidDataException("An active item effect is invalid.");
            }
            effects[index] = effect;
        }
        reader.Complete();
        return new ActiveItemEffectsMessage(effects);
    }
}
