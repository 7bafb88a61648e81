/*
 * Builds a player controlled elsewhere from its spawn message, with footsteps disabled, and feeds
 * later server messages into the remote queue. Movement goes straight to ApplyRemoteMovement; a
 * combat action of Die sets IsDead before the message is passed on.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Audio;
using PrivoRa.Shared.Networking;
using PrivoRa.AssetLibrary.Runtime;

namespace PrivoRa.Client.World.Objects
	{
	internal sealed class RemotePlayerObject : PlayerObject
		{
		public RemotePlayerObject(
			PlayerSpawnMessage spawn,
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
					spawn.MountShape),
				audio,
				playFootsteps: false,
				playSound,
				new Point(spawn.X, spawn.Y),
				spawn.Direction)
			{
			Criminality = spawn.Criminality;
			GuildName = spawn.GuildName;
			IsTopRanked = spawn.IsTopRanked;
			// A player spawned dead starts in the Dead presentation, timed with the current
			// Stopwatch reading because no frame time is at hand.
			if (spawn.Dead)
				{
				IsDead = true;
				BeginPresentation(MapObjectAction.Dead, spawn.Direction, Stopwatch.GetTimestamp());
				}
			}

		public bool IsDead { get; private set; }

		public void Apply(ObjectMovementMessage movement, long timestamp)
			=> ApplyRemoteMovement(movement, timestamp);

		public void Apply(ObjectCombatActionMessage message, long timestamp)
			{
			if (message.Action == ObjectCombatAction.Die)
				IsDead = true;
			ApplyRemoteCombatAction(message, timestamp);
			}
		}
	}
