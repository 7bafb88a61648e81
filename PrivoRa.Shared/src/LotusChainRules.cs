/*
 * Implements the Lotus attack chain FullBloom, WhiteLotus, RedLotus, SweetBrier, where each attack
 * is enhanced only when the previous stage's waiting effect is active. GetActiveStage reduces the
 * caster's active magics to at most one waiting stage. Classify uses that stage to decide
 * enhancement and which stage is consumed and granted. ScalePhysicalPower applies a damage
 * percentage to physical power.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared;

public readonly record struct LotusChainSelection(
    bool IsEnhanced,
    MagicType ConsumedStage,
    MagicType GrantedStage);

public static class LotusChainRules
{
    public const int StageDurationMilliseconds = 15_000;

    public static bool IsLotusAttack(MagicType magic)
    {
        return magic is MagicType.Mir3FullBloom
            or MagicType.Mir3WhiteLotus
            or MagicType.Mir3RedLotus
            or MagicType.Mir3SweetBrier;
    }

    public static bool IsWaitingStage(MagicType magic)
    {
        return magic is MagicType.Mir3FullBloom or MagicType.Mir3WhiteLotus or MagicType.Mir3RedLotus;
    }

    /// <summary>
    /// Returns None when no waiting stage is present. The same stage listed twice is accepted, but
    /// two different stages throw InvalidDataException.
    /// </summary>
    public static MagicType GetActiveStage(IEnumerable<MagicType> activeMagics)
    {
        MagicType result = MagicType.None;

        foreach (MagicType magic in activeMagics)
        {
            if (!IsWaitingStage(magic))
                continue;

            if (result != MagicType.None && result != magic)
                throw new InvalidDataException($"Multiple Lotus stages are active: {result} and {magic}.");

            result = magic;
        }

        return result;
    }

    public static LotusChainSelection Classify(MagicType selectedMagic, MagicType activeStage)
    {
        if (!IsLotusAttack(selectedMagic))
            throw new ArgumentOutOfRangeException(nameof(selectedMagic));

        if (activeStage != MagicType.None && !IsWaitingStage(activeStage))
            throw new ArgumentOutOfRangeException(nameof(activeStage));

        MagicType consumedStage = selectedMagic switch
        {
            MagicType.Mir3FullBloom => MagicType.None,
            MagicType.Mir3WhiteLotus => MagicType.Mir3FullBloom,
            MagicType.Mir3RedLotus => MagicType.Mir3WhiteLotus,
            MagicType.Mir3SweetBrier => MagicType.Mir3RedLotus,
            _ => throw new ArgumentOutOfRangeException(nameof(selectedMagic)),
        };

        // FullBloom consumes None, so it is enhanced only when no stage is active. For example,
        // RedLotus with WhiteLotus active is enhanced, consumes WhiteLotus and grants RedLotus.
        // With FullBloom active, it returns default: not enhanced, with both stages None.
        if (activeStage != consumedStage)
            return default;

        return new LotusChainSelection(
            IsEnhanced: true,
            ConsumedStage: consumedStage,
            GrantedStage: selectedMagic is MagicType.Mir3SweetBrier ? MagicType.None : selectedMagic);
    }

    public static int ScalePhysicalPower(int dcPower, int damagePercent)
    {
        if (dcPower < 0)
            throw new ArgumentOutOfRangeException(nameof(dcPower));
        if (damagePercent < 0)
            throw new ArgumentOutOfRangeException(nameof(damagePercent));

        // Example: power 250 at 150 percent gives 375, truncating toward zero. The long product
        // avoids intermediate overflow, and checked throws OverflowException if the result exceeds
        // int.
        return checked((int)((long)dcPower * damagePercent / 100));
    }
}
