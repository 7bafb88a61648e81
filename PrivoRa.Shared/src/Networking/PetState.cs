/*
 * Converts pet messages to and from byte payloads: a pet mode change, a pet mode state, and a list
 * of owned pet snapshots. Each Read method makes a PacketReader over the payload and reads fields
 * in the same order its Write emits them. It calls Complete on the reader, and bad values throw
 * InvalidDataException. The owned pet list allows at most 100 entries with distinct ids. Write and
 * Read both run each pet through the same Validate rules, and status lists are handled by
 * MonsterStatusSnapshotMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// The payload is a single byte. Read rejects any byte that is not a defined PetMode.
/// </summary>
public readonly record struct PetModeChangeMessage(PetMode Mode)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Mode);
    }

    public static PetModeChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Casting a byte to the enum never fails, so undefined values are caught only by the
        // IsDefined check below.
        var value = new PetModeChangeMessage((PetMode)reader.ReadByte());
        reader.Complete();
        if (!Enum.IsDefined(value.Mode))
            throw new InvalidDataException("The pet mode change is invalid.");

        return value;
    }
}

/// <summary>
/// This has the same one-byte layout as PetModeChangeMessage and differs only in its error text.
/// </summary>
public readonly record struct PetModeStateMessage(PetMode Mode)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Mode);
    }

    public static PetModeStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = new PetModeStateMessage((PetMode)reader.ReadByte());
        reader.Complete();
        if (!Enum.IsDefined(value.Mode))
            throw new InvalidDataException("The pet mode state is invalid.");

        return value;
    }
}

/// <summary>
/// Read passes values to this positional constructor in wire order, so reordering parameters of the
/// same type would swap values without any error.
/// </summary>
public readonly record struct OwnedPetState(
    long ObjectId,
    MagicType SourceMagic,
    long MapId,
    int X,
    int Y,
    int CurrentHealth,
    int MaxHealth,
    int MinimumAC,
    int MaximumAC,
    int MinimumAMC,
    int MaximumAMC,
    long TargetObjectId,
    int MinimumDC,
    int MaximumDC,
    int Accuracy,
    int Luck,
    int AttackDelayMilliseconds,
    IReadOnlyList<MonsterStatusState> Statuses);

public readonly record struct OwnedPetStateMessage(IReadOnlyList<OwnedPetState> Pets)
{
    public void Write(PacketWriter writer)
    {
        // The count and uniqueness checks run before anything is written. Per-pet validation runs
        // inside the loop, so a bad later pet throws after earlier pets are already in the writer.
        if (Pets.Count > 100 ||
            Pets.Select(static pet => pet.ObjectId).Distinct().Count() != Pets.Count)
        {
            throw new InvalidDataException("The owned pet state is invalid.");
        }

        writer.WriteInt32(Pets.Count);
        foreach (var pet in Pets)
        {
            Validate(pet);
            writer.WriteInt64(pet.ObjectId);
            writer.WriteInt32((int)pet.SourceMagic);
            writer.WriteInt64(pet.MapId);
            writer.WriteInt32(pet.X);
            writer.WriteInt32(pet.Y);
            writer.WriteInt32(pet.CurrentHealth);
            writer.WriteInt32(pet.MaxHealth);
            writer.WriteInt32(pet.MinimumAC);
            writer.WriteInt32(pet.MaximumAC);
            writer.WriteInt32(pet.MinimumAMC);
            writer.WriteInt32(pet.MaximumAMC);
            writer.WriteInt64(pet.TargetObjectId);
            writer.WriteInt32(pet.MinimumDC);
            writer.WriteInt32(pet.MaximumDC);
            writer.WriteInt32(pet.Accuracy);
            writer.WriteInt32(pet.Luck);
            writer.WriteInt32(pet.AttackDelayMilliseconds);
            MonsterStatusSnapshotMessage.WriteStatuses(writer, pet.Statuses);
        }
    }

    public static OwnedPetStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var count = reader.ReadInt32();
        // The count is checked before the array is allocated, so a corrupted count cannot cause a
        // large allocation. The limit matches Write.
        if (count is < 0 or > 100)
            throw new InvalidDataException("The owned pet count is invalid.");

        var pets = new OwnedPetState[count];
        var ids = new HashSet<long>();
        for (var index = 0; index < count; index++)
        {
            // C# evaluates arguments left to right, which makes these reads follow the order Write
            // used.
            var pet = new OwnedPetState(
                reader.ReadInt64(),
                (MagicType)reader.ReadInt32(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                MonsterStatusSnapshotMessage.ReadStatuses(ref reader));
            Validate(pet);
            // A repeated ObjectId makes HashSet.Add return false, so the message is rejected.
            if (!ids.Add(pet.ObjectId))
                throw new InvalidDataException("The owned pet state is duplicated.");
            pets[index] = pet;
        }

        reader.Complete();
        return new OwnedPetStateMessage(pets);
    }

    private static void Validate(OwnedPetState pet)
    {
        // CurrentHealth must lie in 1 to MaxHealth. For example, 0 of 50 fails and 51 of 50 fails.
        // TargetObjectId may be 0. MinimumDC, MaximumDC, Accuracy and Luck are not checked, and
        // the two DC values need not be ordered.
        if (pet.ObjectId <= 0 || pet.SourceMagic == MagicType.None ||
            !Enum.IsDefined(pet.SourceMagic) || pet.MapId <= 0 ||
            pet.X < 0 || pet.Y < 0 || pet.MaxHealth <= 0 ||
            pet.CurrentHealth <= 0 || pet.CurrentHealth > pet.MaxHealth ||
            pet.TargetObjectId < 0 || pet.MinimumAC < 0 ||
            pet.MaximumAC < pet.MinimumAC || pet.MinimumAMC < 0 ||
            pet.MaximumAMC < pet.MinimumAMC || pet.AttackDelayMilliseconds <= 0)
        {
            throw new InvalidDataException("The owned pet state is invalid.");
        }
    }
}
