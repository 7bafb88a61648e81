/*
 * Builds Taoist auto-combat options and a single Assassin auto-cast request from the monsters
 * around the user. Threats found by GetTaoistUpkeepThreats drive defensive buff candidates. The
 * retained target drives Soul Fire Ball, poison and area candidates. Offers and rejection reasons
 * go into collections the caller owns. Poison is weighed with kill-time estimates built on the
 * expected spell and melee damage helpers. The Assassin path tries trap, Light Body, Haste, Flash
 * Dash and supplemental skills in that order and returns the first request it makes, while the
 * last two helpers price spells in mana plus materials.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
	/// <summary>
	/// A monster counts as a threat when it is eligible, unclaimed, able to fight and able to see
	/// the user if hidden, and it is either an effective threat or the retained target itself. The
	/// retained target gets in only while it is not paralysed, has no target of its own and is not
	/// passive, so an idle current target still counts.
	/// </summary>
	private MonsterObject[] GetTaoistUpkeepThreats(MonsterObject retainedTarget, long timestamp)
	{
		var user = _user;
		return [
			.. _objects.OfType<MonsterObject>().Where(monster => IsEligibleHostileMagicTarget(monster) && !IsClaimedByAnotherCombatant(monster)
				&& !IsIncapableAutoCombatMonster(monster)
				&& !user.IsHiddenFromMonster(monster.CanSeeHidden)
				&& (IsEffectiveTaoistThreatTo(monster, user.ObjectId,
					user.Location, user.IsHidden, timestamp)
					|| (retainedTarget is not null
						&& !monster.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _)
						&& ReferenceEquals(monster, retainedTarget)
						&& monster.TargetObjectId == 0
						&& !IsPassiveAutoCombatMonster(monster.Definition))))
		];
	}

	private void AddTaoistChannelUpkeepCandidates(
		IReadOnlyList<MonsterObject> effectiveThreats,
		IReadOnlyList<MagicWindowEntry> available,
		long timestamp,
		ICollection<TaoistActionCandidate> candidates,
		ICollection<string> rejected,
		string outcome)
	{
		var user = _user;
		// ORs every threat's attack flags together. An empty threat list leaves None, so neither
		// buff is offered; threats with AC and AMC flags make both buffs eligible.
		var threatChannels = effectiveThreats.Aggregate(
			MonsterAttackDefences.None,
			(channels, monster) => channels | monster.AttackDefences);
		// Written as "id:flags" pairs joined by commas, this string goes into both rejection
		// reasons and candidate labels.
		var threatIds = string.Join(',', effectiveThreats.Select(monster => $"{monster.ObjectId}:{monster.AttackDefences}"));
		void AddChannel(MagicType magic, MonsterAttackDefences channel)
		{
			if ((threatChannels & channel) == 0) return;
			// SingleOrDefault throws if two entries share a type. An absent entry comes back as
			// default, and its Definition.Id of 0 is the not-found signal checked next.
			var cached = available.SingleOrDefault(entry => entry.Definition.Type == magic);
			if (cached.Definition.Id == 0 || cached.Learned is null) return;
			if (IsMagicEffectActive(magic, timestamp))
			{
				rejected.Add($"Spiritualism:{magic}:identified-channel-already-active:threats={threatIds}");
				return;
			}
			// A buff whose cooldown query succeeds with at most 500 ms left is still offered. The
			// plain label covers unknown (long.MaxValue) or long waits, and only a failed query
			// with a short cooldown prints the number.
			if (!TryGetMagicCooldown(cached, timestamp, out var cooldown)
				|| cooldown > 500)
			{
				var cooldownText = cooldown == long.MaxValue || cooldown >= 500
					? "magic-cooldown" : $"magic-cooldown={cooldown}";
				rejected.Add($"Spiritualism:{magic}:{cooldownText}");
				return;
			}
			if (!CanAffordCast(cached)) { rejected.Add($"Spiritualism:{magic}:cost"); return; }
			var materialBudget = GetAutoMagicBagSpace(cached);
			// A negative bag-space budget rejects the buff and puts that value in the reason.
			if (materialBudget < 0) { rejected.Add($"Spiritualism:{magic}:{materialBudget}"); return; }
			// The buff is offered as an upkeep candidate; the selector decides whether it is cast.
			candidates.Add(CreateTaoistCandidate(cached, user.ObjectId, user.Location, user.Direction,
				0, 0, 0, 0, 1, 0, 0, $"{outcome}:threatened-{magic.ToString().ToLowerInvariant()}:{threatIds}"));
		}
		// Blessed Armour answers physical (AC) threats and Soul Shield magical (AMC) ones. Other
		// channels get no buff.
		AddChannel(MagicType.Mir2BlessedArmour, MonsterAttackDefences.AC);
		AddChannel(MagicType.Mir2SoulShield, MonsterAttackDefences.AMC);
	}
	/// <summary>
	/// Dereferences retainedTarget at once, so it must not be null. Range and facing use its
	/// FinalLocation.
	/// </summary>
	private void AddTaoistOffensiveCandidates(
		MonsterObject retainedTarget,
		IReadOnlyList<MagicWindowEntry> available,
		long timestamp,
		ICollection<TaoistActionCandidate> candidates,
		ICollection<string> rejected)
	{
		var user = _user;
		var target = retainedTarget.FinalLocation;
		var distance = GetCellDistance(user.Location, target);
		// At distance 0 both offsets are zero, so the user's current facing is kept.
		var direction = distance == 0
			? user.Direction
			: MovementRules.GetDirection(
				target.X - user.Location.X,
				target.Y - user.Location.Y);
		// This list of every eligible monster is only used by the area step at the end.
		var monsterTargets = _objects.OfType<MonsterObject>()
			.Where(IsEligibleHostileMagicTarget).ToArray();
		var soulFireBall = available.SingleOrDefault(entry =>
			entry.Definition.Type == MagicType.Mir2SoulFireBall);
		// Soul Fire Ball is offered within 10 cells, with its expected damage as the candidate's
		// value.
		if (soulFireBall.Definition.Id != 0 && distance <= 10)
		{
			candidates.Add(CreateTaoistCandidate(
				soulFireBall,
				retainedTarget.ObjectId,
				target,
				direction,
				0, 0, 0, 0, 0,
				GetExpectedTaoistDamage(soulFireBall, retainedTarget), 0,
				"direct-damage-baseline"));
		}
		var poison = available.SingleOrDefault(entry =>
			entry.Definition.Type == MagicType.Mir2Poisoning);
		// Poison needs the learned entry, a range of 10 cells and equipped poison, whose shape
		// picks green or red.
		if (poison.Definition.Id != 0 && distance <= 10
			&& TryGetEquippedPoisonStatusKind(out var candidateKind))
		{
			var evaluationLevel =
				AutoPlayMagicTrainingRules.GetEvaluationLevel(poison, user.Level);
			var identity = TaoistPoisonRules.Calculate(poison.Definition, evaluationLevel,
				user.Level,
				(int)Math.Round(GetExpectedTaoistPower(poison)),
				GetAutoPlayStats()[StatType.DarkAttack]);
			var potency = identity.Potency;
			var ticks = identity.TickCount;
			// The value of a full green run is potency times ticks; potency 6 over 5 ticks gives
			// 30.
			var greenValue = potency * (double)ticks;
			var hasActive = retainedTarget.TryGetStatus(
				candidateKind, timestamp, out var active);
			var redValue = 0.0;
			var redOutcome = string.Empty;
			// These checks run in order and the first match rejects: a quick kill without poison,
			// an equal or stronger green already active, any red already active, then red that
			// saves no actions.
			if (CanTaoistKillWithoutPoisonWithinThreshold(retainedTarget,
				soulFireBall, distance, timestamp, out var killOutcome))
				rejected.Add("Poisoning:direct-kill-within-threshold:" + killOutcome);
			else if (candidateKind == MonsterStatusKind.GreenPoison
				&& hasActive && active.Potency >= potency)
				rejected.Add("Poisoning:green-active-potency="
					+ $"{active.Potency}:new-potency={potency}:remainingTicks={active.RemainingTicks}");
			else if (candidateKind == MonsterStatusKind.RedPoison && hasActive)
				rejected.Add("Poisoning:red-active:"
					+ $"remainingMs={active.RemainingMilliseconds}");
			else if (candidateKind == MonsterStatusKind.RedPoison
				&& !TryGetRedPoisonOutcome(retainedTarget, available,
					identity.StatusDurationMilliseconds,
					timestamp, out redValue, out redOutcome))
				rejected.Add("Poisoning:red-no-value:" + redOutcome);
			else
			{
				// Used only in the details text, this is existing potency times remaining ticks,
				// counting at least one tick.
				var activeValue = hasActive
					? (double)active.Potency * Math.Max(1, active.RemainingTicks)
					: 0d;
				// Red uses the saved damage from TryGetRedPoisonOutcome. Green over an active
				// green counts only the potency gain, so new 6 over active 4 with 5 ticks gives
				// 10. A fresh green counts the full greenValue.
				var threatCost = candidateKind == MonsterStatusKind.RedPoison
					? redValue : hasActive
					? (double)Math.Max(1, potency - active.Potency) * ticks
					: greenValue;
				var redDetails = redOutcome;
				var details = candidateKind == MonsterStatusKind.RedPoison ? redDetails
					: $"green:new={greenValue:F1}:active={activeValue:F1}:"
						+ $"potency={potency}/{active.Potency}";
				candidates.Add(CreateTaoistCandidate(poison,
					retainedTarget.ObjectId, target, direction, 0, 0, 0, 0, 0,
					threatCost, 0, "poison:" + details));
			}
		}
		// Area candidates are added whatever happened to the poison candidate.
		AddTaoistAreaOffenseCandidates(retainedTarget, available, timestamp,
			monsterTargets, candidates, rejected);
	}

	/// <summary>
	/// Compares Soul Fire Ball at 1800 ms per cast with melee at the current attack interval and
	/// keeps the faster route. It returns true when that route kills within 5000 ms. Health 100 and
	/// fire damage 30 gives 4 casts, 7200 ms; melee damage 40 at 900 ms gives 3 hits, 2700 ms, so
	/// the result is true. Unknown health returns false, so poison is not blocked.
	/// </summary>
	private bool CanTaoistKillWithoutPoisonWithinThreshold(
		MonsterObject target,
		MagicWindowEntry soulFireBall,
		int targetDistance,
		long timestamp,
		out string outcome)
	{
		if (!target.TryGetFiniteCombatHealth(out var health, out _) || health <= 0)
		{
			outcome = "health=unknown";
			return false;
		}
		var fastest = long.MaxValue;
		var route = "none";
		var routeDamage = 0.0;
		var routeActions = 0;
		if (soulFireBall.Definition.Id != 0 && targetDistance <= 10)
		{
			var fireDamage = GetExpectedTaoistDamage(soulFireBall, target);
			if (fireDamage > 0)
			{
				var fireActions = Math.Max(1,
					(int)Math.Ceiling(health / fireDamage));
				// checked makes an overflowing time throw instead of wrapping to a small value.
				fastest = checked(fireActions * 1800L);
				route = "soul-fire-ball";
				routeDamage = fireDamage;
				routeActions = fireActions;
			}
		}
		// Missing settings count as melee enabled, here and in the other melee checks.
		if (_autoReturnSettings?.AutoMeleeAttackEnabled ?? true)
		{
			var meleeDamage = GetExpectedTaoistMeleeDamage(target);
			if (meleeDamage > 0)
			{
				var meleeActions = Math.Max(1,
					(int)Math.Ceiling(health / meleeDamage));
				var meleeTime = checked(meleeActions * (long)
					_user.GetCurrentAttackIntervalMilliseconds(timestamp));
				if (meleeTime < fastest)
				{
					fastest = meleeTime;
					route = "melee";
					routeDamage = meleeDamage;
					routeActions = meleeActions;
				}
			}
		}
		// When no route deals positive damage, fastest stays long.MaxValue and the result is
		// false.
		var ttk = fastest == long.MaxValue ? "unknown" : fastest.ToString();
		outcome = $"health={health}:route={route}:damage={routeDamage:F1}:"
			+ $"actions={routeActions}:ttkMs={ttk}:"
			+ $"thresholdMs={5000}";
		return fastest <= 5000;
	}

	/// <summary>
	/// Values red poison by the attack actions it saves, with each hit during the poison dealing
	/// 1.5 times direct damage. Direct damage is the better of Soul Fire Ball and melee.
	/// </summary>
	private bool TryGetRedPoisonOutcome(MonsterObject target,
		IReadOnlyList<MagicWindowEntry> available, int poisonDurationMilliseconds,
		long timestamp, out double value, out string outcome)
	{
		var direct = 0.0;
		var soulFireBall = available.SingleOrDefault(entry =>
			entry.Definition.Type == MagicType.Mir2SoulFireBall);
		if (soulFireBall.Definition.Id != 0)
			direct = GetExpectedTaoistDamage(soulFireBall, target);
		if (_autoReturnSettings?.AutoMeleeAttackEnabled ?? true)
			direct = Math.Max(direct, GetExpectedTaoistMeleeDamage(target));
		if (target.IsTrainer && direct > 0)
		{
			// For trainers, a 9000 ms poison gives 5 − 1 = 4 extra ticks. At direct damage 20 that
			// is worth 40, which beats one hit of 20.
			var extraTicks = Math.Max(0, poisonDurationMilliseconds
				/ 1800 - 1);
			value = extraTicks * direct * 0.5;
			outcome = $"trainer:extra={value:F1}:direct={direct:F1}:"
				+ $"enhancedHits={extraTicks}";
			return value > direct;
		}
		// With unknown health or no direct damage, red is kept with a token value of 1 rather than
		// rejected.
		if (!target.TryGetFiniteCombatHealth(out var health, out _) || direct <= 0)
		{
			value = 1;
			outcome = $"unresolved:healthKnown={health > 0}:direct={direct:F1}";
			return true;
		}
		var actions = Math.Max(1, (int)Math.Ceiling(health / direct));
		// The first action count only sets the window, in ms, in which an active green poison can
		// land ticks.
		var higherActions = actions * 1800L;
		var activeGreenHigher = 0L;
		// Green ticks inside the window are 1 + (window − next tick) / interval, capped by
		// remaining ticks. A 7200 ms window with the next tick at 500 and an interval of 2000
		// gives 4 ticks, so potency 5 removes 20 health.
		if (target.TryGetStatus(MonsterStatusKind.GreenPoison,
			timestamp, out var active)
			&& active.Potency > 0 && active.RemainingTicks > 0
			&& active.TickIntervalMilliseconds > 0
			&& active.NextTickMilliseconds <= higherActions)
		{
			var availableGreenTicks = Math.Min(active.RemainingTicks,
				1 + (int)((higherActions - active.NextTickMilliseconds)
					/ active.TickIntervalMilliseconds));
			activeGreenHigher = (long)active.Potency * availableGreenTicks;
		}
		// At least 1 health is kept so every estimate needs at least one action.
		var remainingHealth = Math.Max(1L, health - activeGreenHigher);
		actions = Math.Max(1, (int)Math.Ceiling(remainingHealth / direct));
		// Enhanced hits are capped by the poison duration at 1800 ms each and by the hits needed
		// at 1.5 times damage.
		var enhancedHits = Math.Min((int)(poisonDurationMilliseconds
			/ 1800L), Math.Max(0, (int)Math.Ceiling(
				remainingHealth / (direct * 1.5))));
		var healthAfterPoison = Math.Max(0, remainingHealth - enhancedHits
			* direct * 1.5);
		// The leading 1 is the action spent casting the poison. With 200 health, direct damage 20
		// and an 18000 ms poison: 10 plain actions, 7 enhanced hits and none after, so 8 together.
		// That saves 2 actions and gives a value of (2 + 1) × 20 = 60.
		var actionsTogether = 1 + enhancedHits
			+ (int)Math.Ceiling(healthAfterPoison / direct);
		var extraActions = actions - actionsTogether;
		value = extraActions > 0 ? (extraActions + 1) * direct : 0;
		outcome = $"health={health}:green={activeGreenHigher}:direct={direct:F1}:"
			+ $"actions={actions}->{actionsTogether}:"
			+ $"enhancedHits={enhancedHits}:"
			+ $"durationMs={poisonDurationMilliseconds}";
		return extraActions > 0;
	}

	/// <summary>
	/// A cell is occupied when the user stands on it or any object other than the converted monster
	/// blocks it, so the monster never blocks itself.
	/// </summary>
	private bool IsHallucinationMovementOccupied(MonsterObject converted,
		int x, int y)
	{
		if (_user.Location.X == x && _user.Location.Y == y)
			return true;
		return _objects.Any(worldObject =>
		{
			if (ReferenceEquals(worldObject, converted)) return false;
			var occupied = GetMovementOccupiedCell(worldObject);
			return occupied is { } cell && cell.X == x && cell.Y == y;
		});
	}
	/// <summary>
	/// Adds the midpoint of the spell's power range at the evaluation level to the mean of MinSC
	/// and MaxSC. A range of 10–20 with SC 4–8 gives 15 + 6 = 21.
	/// </summary>
	private double GetExpectedTaoistPower(MagicWindowEntry entry)
	{
		var evaluationLevel =
			AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
		var (minimum, maximum) = entry.Definition.GetPowerRange(evaluationLevel);
		var stats = GetAutoPlayStats();
		var selected = (stats[StatType.MaxSC]
			+ stats[StatType.MinSC]) / 2.0;
		return (minimum + maximum) / 2.0 + selected;
	}

	/// <summary>
	/// Push-damage targets are estimated at 0. Without basic stats, power is halved (unless magic
	/// armour is ignored) against zero defence; otherwise the mean AMC is the defence.
	/// </summary>
	private double GetExpectedTaoistDamage(MagicWindowEntry entry,
		MonsterObject target, bool ignoreMagicArmour = false)
	{
		if (target.RequiresPushDamage) return 0;
		var power = GetExpectedTaoistPower(entry);
		if (target.Definition.Basic is not { } basic)
			return AutoPlayElementalDamage.EstimateMagic(ignoreMagicArmour
				? power : power * 0.5, 0, entry.Definition.Affinity,
				GetAutoPlayStatsAffinity(),
				GetAutoPlayStats(), new Stats());
		var magicDefence = ignoreMagicArmour ? 0.0
			: (basic.Stats[StatType.MaxAMC]
				+ basic.Stats[StatType.MinAMC]) / 2.0;
		return AutoPlayElementalDamage.EstimateMagic(power, magicDefence,
			entry.Definition.Affinity, GetAutoPlayStatsAffinity(),
			GetAutoPlayStats(), basic.Stats);
	}
	/// <summary>
	/// Mean DC minus mean AC, floored at 0. Without basic stats the attack is halved instead.
	/// </summary>
	private double GetExpectedTaoistMeleeDamage(MonsterObject target)
	{
		if (target.RequiresPushDamage) return 0;
		var attack = (GetAutoPlayStats()[StatType.MaxDC]
			+ GetAutoPlayStats()[StatType.MinDC]) / 2.0;
		if (target.Definition.Basic is not { } basic)
			return AutoPlayElementalDamage.EstimatePhysical(attack * 0.5,
				CombatElement.None, GetAutoPlayStatsAffinity(),
				GetAutoPlayStats());
		var defence = (basic.Stats[StatType.MaxAC]
			+ basic.Stats[StatType.MinAC]) / 2.0;
		var damage = AutoPlayElementalDamage.EstimatePhysical(
			Math.Max(0, attack - defence), CombatElement.None,
			GetAutoPlayStatsAffinity(), GetAutoPlayStats(), basic.Stats);
		// A tree counts as taking 1 per hit whenever any damage lands.
		return MonsterAIRules.IsTree(target.Definition.Profile,
			target.Definition.AI) && damage > 0 ? 1 : damage;
	}
	private static MapDirection GetTaoistDirection(UserObject caster, Point target)
	{
		return target == caster.Location
			? caster.Direction : MovementRules.GetDirection(
				target.X - caster.Location.X,
				target.Y - caster.Location.Y);
	}
	private bool TryGetEquippedPoisonStatusKind(
		out MonsterStatusKind kind)
	{
		if (_inventory.TryGetEquipment(EquipmentSlot.Poison, out var hand)
			&& hand.Amount > 0)
		{
			// Shape 0 in the poison slot means green poison, and any other shape means red. An
			// empty stack means no poison is equipped.
			kind = _inventory.GetDefinition(hand.ItemDefinitionId).Shape == 0
				? MonsterStatusKind.GreenPoison : MonsterStatusKind.RedPoison;
			return true;
		}
		kind = default;
		return false;
	}
	/// <summary>
	/// Acts only for Mir2 or Mir3 Assassins who can act now, and Mir3 goes to its own path. For
	/// Mir2 the first option that applies builds the request, and the method returns false with a
	/// null request when none does.
	/// </summary>
	private bool TryCreateAutoAssassinMagic(MonsterObject target, long timestamp,
		out GameActionRequest? request)
	{
		request = null;
		var user = _user;
		if (!(user.Appearance is
			{ Profile: MirProfile.Mir2 or MirProfile.Mir3,
				Class: CharacterClass.Assassin })
			|| !user.CanAct(timestamp))
			return false;
		var selector = CreateAutoAssassinSelector(timestamp);
		if (user.Appearance.Profile == MirProfile.Mir3)
			return TryCreateAutoMir3AssassinMagic(selector, target,
				timestamp, out request);
		// The facing aims at the trap's own target, while the diagnostics describe the target that
		// was passed in.
		if (selector.SelectTrap(target) is { } trapCandidate)
		{
			var direction = MovementRules.GetDirection(
				trapCandidate.Target.FinalLocation.X
					- user.Location.X,
				trapCandidate.Target.FinalLocation.Y
					- user.Location.Y);
			_autoPlayDiagnostics.Record("assassin.trap",
				$"target={trapCandidate.Target.ObjectId} expectedHit="
				+ $"{trapCandidate.ExpectedDamagePerHit:F3} "
				+ $"expectedDps={trapCandidate.ExpectedDamagePerSecond:F3} "
				+ DescribeAutoPlayTarget(user, target));
			return TryCreateAutoMagicCast(MagicType.Mir2Trap,
				trapCandidate.Target.ObjectId,
				trapCandidate.Target.FinalLocation, direction,
				timestamp, out request);
		}
		// Light Body is cast only when a monster that can use magic is already targeting the user.
		if (_objects.OfType<MonsterObject>().Any(monster =>
			IsEligibleAutoCombatTarget(monster)
				&& monster.TargetObjectId == user.ObjectId
				&& (monster.AttackDefences
					& MonsterAttackDefences.AMC) != 0)
				&& TryGetAutoUseMagic(MagicType.Mir2LightBody, out var lightBody)
				&& CanAffordAndCast(lightBody, timestamp)
				&& !IsMagicEffectActive(MagicType.Mir2LightBody, timestamp))
			return TryCreateAutoMagicCast(lightBody, user.ObjectId,
				user.Location, user.Direction, timestamp, out request);
		// Haste is cast only when melee is enabled, it is affordable and castable, and it is not
		// already active.
		if ((_autoReturnSettings?.AutoMeleeAttackEnabled ?? true)
			&& TryGetAutoUseMagic(MagicType.Mir2Haste, out var haste)
			&& CanAffordAndCast(haste, timestamp)
			&& !IsMagicEffectActive(MagicType.Mir2Haste, timestamp))
			return TryCreateAutoMagicCast(haste, user.ObjectId,
				user.Location, user.Direction, timestamp, out request);
		// Dash cells must be safe and unoccupied. The cast uses target id 0 and the direction the
		// selector chose.
		if ((_autoReturnSettings?.AutoMeleeAttackEnabled ?? true)
			&& selector.CanUseFlashDash(target, cell =>
			IsSafeAutomaticDashCell(cell)
				&& !IsMovementOccupied(cell.X, cell.Y), out var dash,
			out var dashDirection))
			return TryCreateAutoMagicCast(dash, 0, user.Location,
				dashDirection, timestamp, out request);
		var supplementalDirection = MovementRules.GetDirection(
			target.FinalLocation.X - user.Location.X,
			target.FinalLocation.Y - user.Location.Y);
		if (selector.SelectSupplemental(supplementalDirection, target) is not { } supplemental)
			return false;
		_autoPlayDiagnostics.Record("assassin.supplemental",
			$"selected={supplemental.Entry.Definition.Type} usefulDamage="
			+ $"{supplemental.UsefulDamage:F3} expectedKills="
			+ $"{supplemental.ExpectedKills:F3} usefulTargets="
			+ $"{supplemental.UsefulTargets} "
			+ DescribeAutoPlayTarget(user, target));
		return TryCreateAutoMagicCast(supplemental.Entry, 0,
			user.Location, supplementalDirection, timestamp, out request);
	}

	/// <summary>
	/// Mana at the learned level plus 100 per material unit; mana 10 with two units costs 210. The
	/// spell must be learned, since Learned!.Value throws when it is null.
	/// </summary>
	private int GetAutoMagicResourceCost(
		MagicWindowEntry entry,
		int targetCount = 1,
		CombatElement materialAffinity = CombatElement.None)
	{
		return entry.Definition.GetManaCost(entry.Learned!.Value.Level)
			+ MagicMaterialRules.GetRequirements(
				entry.Definition.Type,
				targetCount,
				materialAffinity).Sum(requirement =>
					requirement.Amount * 100);
	}
	/// <summary>
	/// Every requirement needs an item of the right type in its slot with enough amount. A Shape
	/// below 0 accepts any shape. With no requirements the result is true.
	/// </summary>
	private bool HasAutoMagicMaterials(MagicType magic,
		int targetCount = 1,
		CombatElement materialAffinity = CombatElement.None)
	{
		return MagicMaterialRules.GetRequirements(magic, targetCount,
			materialAffinity).All(requirement =>
		{
			return TryGetAutoMagicEquipment(requirement.EquipmentSlot,
				out var item) && item.Amount >= requirement.Amount
				&& _inventory.GetDefinition(item.ItemDefinitionId).Type
					== requirement.Type
				&& (requirement.Shape < 0
				|| _inventory.GetDefinition(item.ItemDefinitionId).Shape
					== requirement.Shape);
		});
	}
}
