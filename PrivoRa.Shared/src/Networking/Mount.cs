/*
 * Encodes and decodes the mount packets: a full state snapshot, an empty open request, purchase
 * and upgrade requests carrying an expected definition and price, their one-byte results, and an
 * equip request. Each message pairs Write, which emits fields in a fixed order through
 * PacketWriter, with a static Read that consumes the same order from a PacketReader. Read rejects
 * out-of-range or inconsistent values with InvalidDataException and calls Complete after the last
 * field. Grade stats and presentation are written and read by SystemSnapshotMessage helpers, so
 * both sides of those must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct MountStateMessage(
	long Gold,
	long EquippedOwnedMountId,
	bool Mounted,
	IReadOnlyList<MountWindowEntry> Grades,
	IReadOnlyList<MountInstanceEntry> Mounts)
{
	public void Write(PacketWriter writer)
	{
		writer.WriteInt64(Gold);
		writer.WriteInt64(EquippedOwnedMountId);
		writer.WriteByte(Mounted ? (byte)1 : (byte)0);
		writer.WriteInt32(Grades.Count);
		foreach (var grade in Grades)
		{
			writer.WriteInt64(grade.Id);
			writer.WriteInt64(grade.PreviousMountId);
			writer.WriteInt64(grade.Price);
			SystemSnapshotMessage.WriteStats(writer, grade.EquippedStats);
			SystemSnapshotMessage.WriteMountPresentation(writer, grade.Presentation);
		}

		writer.WriteInt32(Mounts.Count);
		foreach (var entry in Mounts)
		{
			writer.WriteInt64(entry.Id);
			writer.WriteInt64(entry.MountDefinitionId);
			writer.WriteInt64(entry.AssignedCharacterId);
			writer.WriteString(entry.AssignedCharacterName);
		}
	}

	/// <summary>
	/// Validation runs in stages: header fields, then each grade, then the grade graph as a whole,
	/// then owned mounts against the grade ids, and finally the equipped mount against the owned
	/// ids.
	/// </summary>
	public static MountStateMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var gold = reader.ReadInt64();
		var equippedOwnedMountId = reader.ReadInt64();
		var mounted = reader.ReadByte();
		var gradeCount = reader.ReadInt32();
		// The grade count is capped at 10,000 before the array is allocated, so a corrupt count
		// cannot force a huge allocation.
		if (gold < 0 || equippedOwnedMountId < 0 || mounted > 1 || gradeCount < 0 || gradeCount > 10_000)
			throw new InvalidDataException("The mount state is invalid.");
		var grades = new MountWindowEntry[gradeCount];
		var gradeIds = new HashSet<long>();
		for (var index = 0; index < gradeCount; index++)
		{
			var id = reader.ReadInt64();
			var previousMountId = reader.ReadInt64();
			var price = reader.ReadInt64();
			var equippedStats = SystemSnapshotMessage.ReadStats(ref reader);
			var presentation = SystemSnapshotMessage.ReadMountPresentation(ref reader);
			// Checks run after the whole record is read. HashSet.Add returning false rejects a
			// duplicate grade id.
			if (id <= 0 || previousMountId < 0 || price < 0 || !gradeIds.Add(id))
				throw new InvalidDataException("The mount grade is invalid.");
			grades[index] = new(id, previousMountId, price, equippedStats, presentation);
		}

		// This runs after the loop because a grade may name a prerequisite that appears later in
		// the list.
		if (grades.Any(grade => grade.PreviousMountId != 0 && !gradeIds.Contains(grade.PreviousMountId)))
			throw new InvalidDataException("The mount prerequisite is unavailable.");
		foreach (var grade in grades)
		{
			var visited = new HashSet<long> { grade.Id };
			var previousMountId = grade.PreviousMountId;
			while (previousMountId != 0)
			{
				if (!visited.Add(previousMountId))
					throw new InvalidDataException("The mount upgrade chain contains a cycle.");
				previousMountId = grades.Single(value => value.Id == previousMountId).PreviousMountId;
			}
		}

		// A single root plus no shared prerequisite makes the grades one line. For example, grades
		// 1 (prev 0), 2 (prev 1) and 3 (prev 1) fail because prerequisite 1 appears twice. An
		// empty grade list passes.
		if (grades.Length != 0
			&& (grades.Count(grade => grade.PreviousMountId == 0) != 1
				|| grades.GroupBy(grade => grade.PreviousMountId).Any(group => group.Count() > 1)))
			throw new InvalidDataException("The mount grades must form one linear upgrade chain.");
		var mountCount = reader.ReadInt32();
		// At most ten owned mounts are accepted.
		if (mountCount < 0 || mountCount > 10)
			throw new InvalidDataException("The owned mount count is invalid.");
		var mounts = new MountInstanceEntry[mountCount];
		var mountIds = new HashSet<long>();
		var assignedCharacters = new HashSet<long>();
		for (var index = 0; index < mountCount; index++)
		{
			var mount = new MountInstanceEntry(
				reader.ReadInt64(),
				reader.ReadInt64(),
				reader.ReadInt64(),
				reader.ReadString(100));
			// Each owned mount needs a positive, unique id and a definition among the grade ids,
			// so any mount fails when no grades were sent. A character name must be present
			// exactly when a character id is nonzero, and each character may hold only one mount.
			if (mount.Id <= 0 || !mountIds.Add(mount.Id) || !gradeIds.Contains(mount.MountDefinitionId)
				|| mount.AssignedCharacterId < 0 || (mount.AssignedCharacterId == 0)
				!= string.IsNullOrEmpty(mount.AssignedCharacterName)
				|| (mount.AssignedCharacterId != 0 && !assignedCharacters.Add(mount.AssignedCharacterId)))
				throw new InvalidDataException("The owned mount state is invalid.");
			mounts[index] = mount;
		}

		// Zero means no mount is equipped. Being mounted requires an equipped mount, and that
		// mount must be one of the owned ids.
		if ((equippedOwnedMountId != 0 && !mountIds.Contains(equippedOwnedMountId))
			|| (mounted != 0 && equippedOwnedMountId == 0))
			throw new InvalidDataException("The equipped mount is unavailable.");
		reader.Complete();
		return new(gold, equippedOwnedMountId, mounted != 0, grades, mounts);
	}
}

/// <summary>
/// Carries no fields. Read only confirms the payload holds nothing beyond what was read.
/// </summary>
public readonly record struct MountOpenMessage
{
	public void Write(PacketWriter writer)
	{
	}

	public static MountOpenMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		reader.Complete();
		return new();
	}
}

public readonly record struct MountPurchaseMessage(
	long ExpectedDefinitionId,
	long ExpectedPrice)
{
	public void Write(PacketWriter writer)
	{
		writer.WriteInt64(ExpectedDefinitionId);
		writer.WriteInt64(ExpectedPrice);
	}

	public static MountPurchaseMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var message = new MountPurchaseMessage(reader.ReadInt64(), reader.ReadInt64());
		// The definition id must be positive, and a price of zero is allowed.
		if (message.ExpectedDefinitionId <= 0 || message.ExpectedPrice < 0)
			throw new InvalidDataException("The mount purchase request is invalid.");
		reader.Complete();
		return message;
	}
}

public readonly record struct MountPurchaseResultMessage(MountPurchaseResult Result)
{
	public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

	public static MountPurchaseResultMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var value = reader.ReadByte();
		// The raw byte is cast and checked with Enum.IsDefined, so values with no named member are
		// rejected instead of producing an undefined enum.
		if (!Enum.IsDefined((MountPurchaseResult)value))
			throw new InvalidDataException("The mount purchase result is invalid.");
		reader.Complete();
		return new((MountPurchaseResult)value);
	}
}

public readonly record struct MountUpgradeMessage(
	long MountId,
	long ExpectedDefinitionId,
	long ExpectedPrice)
{
	public void Write(PacketWriter writer)
	{
		writer.WriteInt64(MountId);
		writer.WriteInt64(ExpectedDefinitionId);
		writer.WriteInt64(ExpectedPrice);
	}

	public static MountUpgradeMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var message = new MountUpgradeMessage(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64());
		// The mount id and the definition id must both be positive. The price may be zero.
		if (message.MountId <= 0 || message.ExpectedDefinitionId <= 0 || message.ExpectedPrice < 0)
			throw new InvalidDataException("The mount upgrade request is invalid.");
		reader.Complete();
		return message;
	}
}

public readonly record struct MountUpgradeResultMessage(MountUpgradeResult Result)
{
	public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

	public static MountUpgradeResultMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var value = reader.ReadByte();
		if (!Enum.IsDefined((MountUpgradeResult)value))
			throw new InvalidDataException("The mount upgrade result is invalid.");
		reader.Complete();
		return new((MountUpgradeResult)value);
	}
}

public readonly record struct MountEquipMessage(long MountId)
{
	public void Write(PacketWriter writer) => writer.WriteInt64(MountId);

	public static MountEquipMessage Read(ReadOnlySpan<byte> payload)
	{
		var reader = new PacketReader(payload);
		var value = reader.ReadInt64();
		// Zero is accepted here, unlike the ids in the purchase and upgrade requests. Only
		// negative values are rejected.
		if (value < 0)
			throw new InvalidDataException("The mount selection request is invalid.");
		reader.Complete();
		return new(value);
	}
}
