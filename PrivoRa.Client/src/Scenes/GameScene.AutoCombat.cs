/*
 * Chooses an automatic combat action against other players for the local user and builds the
 * request that performs it. TryCreateAutoPlayerAreaAttack scores each candidate as expected damage
 * per millisecond against the eligible players nearby. It keeps the highest score and passes the
 * winning magic, cell and object id to TryCreateAutoMagicCast, using
 * IsAutoPuppetSpawnCellAvailable for the puppet estimate. TryCreateAutoPlayerEscape instead casts
 * a movement magic toward the cell farthest from every threat once health falls to its trigger.
 * All of these read shared scene state such as _objects, _map and the learned magic entries.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.AssetLibrary;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Direct3D11;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene
{
	/// <summary>
	/// Sets request to null first, then returns false if the target is more than 10 cells away, if
	/// no option wins, or if the cast cannot be built.
	/// </summary>
	bool TryCreateAutoPlayerAreaAttack(UserObject user, RemotePlayerObject target,
		MapDirection direction, long timestamp, out GameActionRequest request)
	{
		request = null;
		if (GetCellDistance(user.Location, target.FinalLocation) > 10) return false;
		// Computed once and reused below as the pool of collateral victims for every damage
		// estimate.
		var players = _objects.OfType<RemotePlayerObject>().Where(IsEligibleAutoCombatTarget).ToArray();
		// True only when kiting is off, melee is allowed (the default when there are no settings)
		// and the target is adjacent; the physical attack then competes with the magic options.
		var assassinDefenceFirst = !IsAutoKitingEnabled() && (_autoReturnSettings?.AutoMeleeAttackEnabled ?? true)
			&& GetCellDistance(user.Location, target.FinalLocation) == 1;
		// Warriors always return from inside this branch and never reach the general selector
		// below.
		if (user.Appearance.Class == CharacterClass.Warrior)
		{
			var warriorSelector = new WarriorAutoPlaySelector(user, GetAutoPlayStatsAffinity(), timestamp, players,
				IsEligibleAutoCombatTarget, _magicState?.Entries ?? [], _activeAttackMagics);
			var warriorDecision = user.Appearance.Profile == MirProfile.Mir2
				? warriorSelector.EvaluateBladeAvalanche(direction, target, false)
				: warriorSelector.EvaluateSwiftBlade(target, false);
			if (warriorDecision?.ShouldCast != true) return false;
			// Area magic is spread over 1800 ms, while physical damage is spread over the current
			// attack interval. For example, 3600 area damage gives 2 per ms, and 1500 physical
			// damage over 600 ms gives 2.5 per ms, so the method returns false.
			if (assassinDefenceFirst && (warriorDecision.Value.AreaMagic.PrimaryExpectedDamage
					+ warriorDecision.Value.AreaMagic.CollateralExpectedReturn) / 1800d
					<= (warriorDecision.Value.PhysicalAttack.PrimaryExpectedDamage
						+ warriorDecision.Value.PhysicalAttack.CollateralExpectedReturn)
						/ user.GetCurrentAttackIntervalMilliseconds(timestamp)) return false;
			return TryGetAutoUseMagic(user.Appearance.Profile == MirProfile.Mir2 ? MagicType.Mir2BladeAvalanche : MagicType.Mir3SwiftBlade, out var fallback)
				&& CanAffordAndCast(fallback, timestamp)
				&& TryCreateAutoMagicCast(fallback, target.ObjectId, target.FinalLocation, direction, timestamp, out request);
		}

		var selected = PlayerAutoPlaySelector.SelectDamageMagic(user, target, players,
			_magicState?.Entries ?? [], entry => CanUsePlayerDamageMagic(entry, target, timestamp),
			GetAutoPlayStatsAffinity(), timestamp);
		// Stays 0 when no magic qualifies, so any positive estimate below beats it.
		var selectedDps = selected is { } selectedEntry
			? PlayerAutoPlaySelector.GetDamagePerAction(user, target, players, selectedEntry,
				GetAutoPlayStatsAffinity(), timestamp)
			: 0d;
		if (assassinDefenceFirst)
		{
			if (user.Appearance.Class == CharacterClass.Assassin)
			{
				var assassinSelector = new WarriorAutoPlaySelector(user, GetAutoPlayStatsAffinity(), timestamp, players,
					IsEligibleAutoCombatTarget, _magicState?.Entries ?? [], _activeAttackMagics);
				var assassinDecision = user.Appearance.Profile == MirProfile.Mir3
					? assassinSelector.SelectMir3Assassin(direction, target)
					: assassinSelector.Select(direction, target);
				var assassinDps = (assassinDecision.PrimaryExpectedDamage
					+ assassinDecision.CollateralExpectedReturn)
					/ user.GetCurrentAttackIntervalMilliseconds(timestamp);
				// The assassin attack wins ties and clears selected, so no magic is cast unless a
				// later option beats it.
				if (assassinDps >= selectedDps) { selectedDps = assassinDps; selected = null; }
			}
		}
		var finalMagic = selected; var cell = target.FinalLocation; var objectId = target.ObjectId;

		// Considered only when the user has no living puppet from this magic.
		if (TryGetAutoUseMagic(MagicType.Mir3SummonPuppet, out var summonPuppet) && CanAffordAndCast(summonPuppet, timestamp)
			&& !_objects.OfType<TemporaryPlayerObject>().Any(value => value.OwnerObjectId == user.ObjectId
				&& value.SourceMagic == MagicType.Mir3SummonPuppet && !value.IsDead))
		{
			var level = summonPuppet.Learned!.Value.Level;
			var puppetRadius = summonPuppet.Definition.GetParameter(MagicParameterType.EffectRadius, level);
			var spawnBudget = summonPuppet.Definition.GetParameter(MagicParameterType.TargetCount, level);
			// Takes the 3x3 block centred on the user, keeping only the cells a puppet could
			// occupy.
			var spawns = Enumerable.Range(user.Location.Y - 1, 3)
				.SelectMany(y => Enumerable.Range(user.Location.X - 1, 3).Select(x => new Point(x, y)))
				.Where(IsAutoPuppetSpawnCellAvailable).ToArray();
			// Counts (spawn, player) pairs, so a player within range of two spawn cells counts
			// twice.
			var coveredVictims = players.Sum(player =>
				spawns.Count(spawn => GetCellDistance(spawn, player.FinalLocation) <= puppetRadius));
			var power = summonPuppet.Definition.GetPowerRange(level);
			var spellDamage = (user.Stats[StatType.MinMC] + user.Stats[StatType.MaxMC])
				/ 2d * (power.Minimum + power.Maximum) / 200d;
			// Uses the dark-stone affinity when the elemental puppet is learned and that affinity
			// is not None; otherwise it uses Fire.
			var stoneElement = TryGetLearnedMagic(MagicType.Mir3ElementalPuppet, out _)
				&& GetAutoPlayDarkStoneAffinity() is var stone && stone != CombatElement.None
				? stone : CombatElement.Fire;
			var perPuppet = AutoPlayElementalDamage.EstimateMagic(spellDamage,
				0, stoneElement, GetAutoPlayStatsAffinity(), user.Stats);
			// The spawn budget caps how many cells are used, and dividing by the total number of
			// cells averages the coverage. For example, 900 × 6 pairs × min(2, 4) / 4 / 1800 =
			// 1.5.
			var expandedDps = spawns.Length == 0 ? 0d
				: perPuppet * coveredVictims * Math.Min(spawnBudget, spawns.Length)
					/ spawns.Length / 1800d;
			if (expandedDps > selectedDps)
			{
				selectedDps = expandedDps;
				finalMagic = summonPuppet;
				cell = user.Location; objectId = 0;
			}
		}
		if (TryGetAutoUseMagic(MagicType.Mir3DemonExplosion, out var explosion)
			&& CanAffordAndCast(explosion, timestamp))
		{
			// Picks the demon pet with the lowest object id on the current map. The cast to a
			// nullable type makes FirstOrDefault yield null when there is none.
			var demonPet = _ownedPets.Values
				.Where(pet => pet.SourceMagic == MagicType.Mir3SummonDemonicCreature && pet.MapId == _mapId)
					.OrderBy(pet => pet.ObjectId).Cast<OwnedPetState?>().FirstOrDefault();
			if (demonPet is { } owned)
			{
				var level = explosion.Learned!.Value.Level;
				var trigger = explosion.Definition.GetParameter(MagicParameterType.SelfDamage, level);
				var petCell = new Point(owned.X, owned.Y);
				var victims = players.Count(player =>
					GetCellDistance(petCell, player.FinalLocation) <= explosion.Definition.GetParameter(MagicParameterType.EffectRadius, level));
				var power = explosion.Definition.GetPowerRange(level);
				// Adds the pet's maximum health scaled by the average power percent to the average
				// SC scaled by the damage multiplier.
				var spell = owned.MaxHealth * ((double)power.Minimum + power.Maximum) / 200d
					+ ((user.Stats[StatType.MinSC] + user.Stats[StatType.MaxSC]) / 2d)
					* explosion.Definition.GetParameter(MagicParameterType.DamageMultiplier, level);
				var equipped = GetEquippedAmuletAffinity();
				if (equipped == CombatElement.Holy)
					spell += user.Stats[StatType.MaxTaoEnergy] * explosion.Definition.GetParameter(
						MagicParameterType.ElementStatMultiplier, level);
				// Caps the damage per victim at 500 before it is multiplied by the victim count
				// and spread over 1800 ms.
				var estimate = Math.Min(500, AutoPlayElementalDamage.EstimateMagic(spell, 0, equipped,
					GetAutoPlayStatsAffinity(), user.Stats)) * victims / 1800d;
				// Requires the pet's health percent to exceed the trigger. For example, 600 of
				// 1000 health against a trigger of 50 gives 60000 > 50000. The products are
				// computed as long.
				if (owned.CurrentHealth * 100L > (long)owned.MaxHealth * trigger && estimate > selectedDps)
				{
					selectedDps = estimate;
					finalMagic = explosion;
					cell = petCell; objectId = 0;
				}
			}
		}
		// The cost is read as per-mille of maximum health and must leave more than half. For
		// example, with 2000 maximum health and a cost of 100, 200 is paid, and 1300 health leaves
		// 1100, which is above 1000.
		if (user.Appearance.Class == CharacterClass.Assassin
			&& TryGetAutoUseMagic(MagicType.Mir3DragonRepulse, out var dragonRepulse)
			&& !IsMagicEffectActive(MagicType.Mir3DragonRepulse, timestamp) && CanAffordAndCast(dragonRepulse, timestamp)
			&& user.Health - user.MaxHealth * dragonRepulse.Definition.GetManaCost(dragonRepulse.Learned!.Value.Level) / 1000L
				> user.MaxHealth / 2)
		{
			var level = dragonRepulse.Learned!.Value.Level;
			// Uses Manhattan distance, unlike the GetCellDistance checks elsewhere.
			var nearby = players.Count(player =>
				Math.Abs(player.FinalLocation.X - user.Location.X) + Math.Abs(player.FinalLocation.Y - user.Location.Y) <= 5);
			var tickInterval = dragonRepulse.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level);
			// For example, a duration of 7 with a tick interval of 2 gives (7-1)/2 = 3 retaliations under
			// integer division.
			var retaliations = (dragonRepulse.Definition.GetParameter(MagicParameterType.StatusDurationMilliseconds, level) - 1) / tickInterval;
			var power = dragonRepulse.Definition.GetPowerRange(level);
			var spell = (user.Stats[StatType.MinMC] + user.Stats[StatType.MaxMC])
				/ 2d * (power.Minimum + power.Maximum) / 200d + user.Level;
			var estimate = AutoPlayElementalDamage.EstimateMagic(spell, 0, dragonRepulse.Definition.Affinity,
				GetAutoPlayStatsAffinity(), user.Stats) * nearby * retaliations
				/ MagicTimingRules.GetActionMilliseconds(MagicType.Mir3DragonRepulse, level);
			// This is the last candidate, so selectedDps is not updated.
			if (estimate > selectedDps) { finalMagic = dragonRepulse; cell = user.Location; objectId = 0; }
		}
		if (finalMagic is not { } chosen)
			return false;
		// Travel is cleared only once a magic has actually been chosen.
		ClearAutoCombatTravel();
		return TryCreateAutoMagicCast(chosen, objectId, cell, direction, timestamp, out request);
	}

	/// <summary>
	/// A cell qualifies only if it lies inside the map, is not blocked, and holds no NPC, living
	/// monster or living temporary player. Dead monsters and dead temporary players do not occupy a
	/// cell.
	/// </summary>
	bool IsAutoPuppetSpawnCellAvailable(Point cell) =>
		cell.X >= 0 && cell.Y >= 0 && cell.X < _map.Width && cell.Y < _map.Height
		&& !_map.IsBlocked(cell.X, cell.Y)
		&& !_objects.Any(value => value is NpcObject npc ? npc.Location == cell
			: value is MonsterObject monster ? !monster.IsDead && monster.FinalLocation == cell
			: value is TemporaryPlayerObject temporary && !temporary.IsDead && temporary.FinalLocation == cell);

	void ReconcileContestRoomRecovery(long mapId)
	{
		// The flag is cleared only when no return is in progress and the map differs from the
		// auto-hunting map.
		if (_contestRoomRecovery && !_returningToHuntingMap && mapId != _autoHuntingMapId) _contestRoomRecovery = false;
	}

	/// <summary>
	/// Applies only to Mir3 Wizards (geo manipulation) and Taoists (transparency). It fires when
	/// the health percent is at or below the learned trigger percent.
	/// </summary>
	bool TryCreateAutoPlayerEscape(UserObject user, long timestamp, out GameActionRequest request)
	{
		request = null;
		var escapeMagic = user.Appearance.Class == CharacterClass.Wizard ? MagicType.Mir3GeoManipulation : MagicType.Mir3Transparency;
		if (user.Appearance.Profile != MirProfile.Mir3
			|| user.Appearance.Class is not (CharacterClass.Wizard or CharacterClass.Taoist)
			|| !TryGetAutoUseMagic(escapeMagic, out var entry)
			|| user.Health * 100L > (long)user.MaxHealth * entry.Learned!.Value.AutoUseTriggerPercent
			|| !CanAffordAndCast(entry, timestamp)) return false;
		var threats = _objects.OfType<RemotePlayerObject>().Where(IsEligibleAutoCombatTarget)
			.Select(value => value.FinalLocation).ToArray();
		if (threats.Length == 0) return false;
		// The distance to the nearest threat; any candidate cell must strictly improve on it.
		var safety = threats.Min(cell => GetCellDistance(user.Location, cell));
		// Scans the 21x21 square around the user, preferring the farthest distance from the
		// nearest threat. Ties go to the cell closest to the user, then to the lower Y and X, so
		// the choice is deterministic.
		var covered = Enumerable.Range(user.Location.Y - 10, 21).SelectMany(y =>
			Enumerable.Range(user.Location.X - 10, 21).Select(x => new Point(x, y)))
			.Where(cell => cell != user.Location && IsAutoPlayerCombatPositionAvailable(cell)
				&& !IsPortalCell(cell.X, cell.Y))
			.Select(cell => (cell, distance: threats.Min(threat => GetCellDistance(cell, threat))))
			.Where(candidate => candidate.distance > safety).OrderByDescending(candidate => candidate.distance)
			.ThenBy(candidate => GetCellDistance(user.Location, candidate.cell)).ThenBy(candidate => candidate.cell.Y)
			.ThenBy(candidate => candidate.cell.X).Select(candidate => (Point?)candidate.cell).FirstOrDefault();
		// Casts with object id 0 at the chosen cell, facing the direction GetTaoistDirection
		// gives.
		return covered is { } destination && TryCreateAutoMagicCast(entry, 0, destination,
			GetTaoistDirection(user, destination), timestamp, out request);
	}
}
