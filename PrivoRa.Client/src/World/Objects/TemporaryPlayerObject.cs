/*
 * Represents a player-shaped object spawned by a spell, recording its owner and source spell, with
 * no mount. The source spell fixes which attack magic and shield it may use, and combat messages
 * are checked against that before being queued through the remote presentation helpers. Movement
 * and status snapshots are forwarded unchanged.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Audio;
using PrivoRa.Shared.Networking;
using PrivoRa.AssetLibrary.Runtime;

namespace PrivoRa.Client.World.Objects
	{
	using System.IO;
	using PrivoRa.Shared;

	internal sealed class TemporaryPlayerObject : PlayerObject
		{
		public TemporaryPlayerObject(
			TemporaryPlayerSpawnMessage spawn,
			PlayerAudioSet audio,
			Action<PlayerObject, RuntimeAudio> playSound)
			: base(
				spawn.ObjectId,
				0,
				spawn.Name,
				new CharacterAppearance(
					spawn.Profile,
					spawn.Class,
					spawn.Gender,
					spawn.Hair,
					spawn.HairColour,
					spawn.WeaponShape,
					spawn.WeaponColour,
					spawn.ArmourShape,
					spawn.ArmourColour,
					spawn.ArmourImage,
					spawn.Light,
					-1),
				audio,
				playFootsteps: false,
				playSound,
				new Point(spawn.X, spawn.Y),
				spawn.Direction)
			{
			OwnerObjectId = spawn.OwnerObjectId;
			SourceMagic = spawn.SourceMagic;
			if (spawn.Dead)
				{
				IsDead = true;
				BeginPresentation(MapObjectAction.Dead, spawn.Direction, Stopwatch.GetTimestamp());
				}
			}

		public long OwnerObjectId { get; }

		public MagicType SourceMagic { get; }

		public bool IsDead { get; private set; }

		/// <summary>
		/// Only the two mirror source spells map to an attack spell; any other source gives None.
		/// </summary>
		public MagicType AttackMagic => SourceMagic switch
			{
			MagicType.Mir2Mirroring => MagicType.Mir2ThunderBolt,
			MagicType.Mir3MirrorImage => MagicType.Mir3ThunderBolt,
			_ => MagicType.None,
			};

		public void Apply(ObjectMovementMessage movement, long timestamp)
			=> ApplyRemoteMovement(movement, timestamp);

		public void Apply(MonsterStatusSnapshotMessage message, long timestamp)
			=> ApplyStatuses(message.Statuses, timestamp);

		public void Apply(ObjectCombatActionMessage message, long timestamp)
			{
			// The message position becomes FinalLocation first, so the queued attack, cast, struck
			// or dying step plays there.
			SetRemoteActionLocation(message);
			switch (message.Action)
				{
				case ObjectCombatAction.Attack:
					QueueAttack(message.Direction, message.Element, message.Magic, timestamp);
					break;
				case ObjectCombatAction.Cast:
					// A cast must use the source's attack spell or its matching shield and name a
					// target; otherwise the message is rejected.
					if (!CanCast(message.Magic) || message.TargetObjectId == 0)
						throw new InvalidDataException("The temporary player cast does not match its source Magic.");
					QueueMagicCast(message.Magic, message.Direction, timestamp);
					break;
				case ObjectCombatAction.Struck:
					QueueStruck(message.Direction, message.Element, timestamp);
					break;
				case ObjectCombatAction.Die:
					// IsDead turns true when the message arrives, before the Dying step has
					// played.
					IsDead = true;
					QueuePresentation(MapObjectAction.Dying, message.Direction, timestamp);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(message));
				}
			}

		internal bool CanCast(MagicType magic)
			=> magic == AttackMagic
				|| SourceMagic switch
					{
					MagicType.Mir2Mirroring => magic == MagicType.Mir2MagicShield,
					MagicType.Mir3MirrorImage => magic == MagicType.Mir3MagicShield,
					_ => false,
					};
		}
	}
