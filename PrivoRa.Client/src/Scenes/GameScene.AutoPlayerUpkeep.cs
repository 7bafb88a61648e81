/*
 * Chooses the automatic action a player character takes while fighting another player: class and
 * profile buffs and summons, Mir3 assassin Dark Conversion, Taoist poisons, Curse and Poison
 * Cloud, assassin gap-closing, and ranged retreat from nearby threats. Each Try method first
 * clears its out request, then checks options in a fixed priority order and returns true at the
 * first action it settles on, so the caller acts once per tick. Poison casting keeps
 * _pendingPlayerPoison for 3000 ms so the same status is not recast before it shows on the target.
 * When the matching poison is not equipped, it queues an amulet swap instead of casting. Ranged
 * retreat keeps _autoKitingRetreating across ticks and clears combat travel whenever that flag
 * flips.
 */
using PrivoRa.Client.World;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

using System.Runtime.InteropServices;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Priority order is Dark Conversion, then the class candidate list, then Energy Shield, then
    /// wizard spells or Shoulder Dash. A true result from an earlier step hides every later one.
    /// </summary>
    private bool TryCreateAutoPlayerUpkeep(
        UserObject user, RemotePlayerObject target, long timestamp, out GameActionRequest? request)
    {
        request = null;
        // Null settings count as melee enabled, because null != false is true. Kiting on always
        // makes this false.
        bool directCombatNeeded =
            !IsAutoKitingEnabled()
            && _autoReturnSettings?.AutoMeleeAttackEnabled != false;
        var appearance = user.Appearance;
        // Only a Mir3 assassin tries Dark Conversion, and a built request ends the method before
        // any other buff is considered.
        if (appearance.Profile is MirProfile.Mir3
            && appearance.Class is CharacterClass.Assassin
            && TryCreateAutoPlayerDarkConversion(user, timestamp, out request))
        {
            return true;
        }

        appearance = user.Appearance;
        // Lists are in priority order. When direct combat is not needed, shorter lists leave out
        // some entries, such as Rage and Fury for the Mir2 warrior. Any other pairing, including
        // every wizard, gets an empty list.
        MagicType[] candidates = (appearance.Profile, appearance.Class) switch
        {
            (MirProfile.Mir2, CharacterClass.Warrior) => directCombatNeeded
                ? [MagicType.Mir2Rage, MagicType.Mir2Fury, MagicType.Mir2ProtectionField]
                : [MagicType.Mir2ProtectionField],
            (MirProfile.Mir3, CharacterClass.Warrior) => directCombatNeeded
                ?
                [
                    MagicType.Mir3Defiance,
                    MagicType.Mir3Might,
                    MagicType.Mir3ReflectDamage
                ]
                : [MagicType.Mir3Defiance, MagicType.Mir3ReflectDamage],
            (MirProfile.Mir2, CharacterClass.Taoist) =>
                [MagicType.Mir2SummonSkeleton, MagicType.Mir2SummonShinsu, MagicType.Mir2SummonHolyDeva],
            (MirProfile.Mir3, CharacterClass.Taoist) => directCombatNeeded
                ?
                [
                    MagicType.Mir3SummonSkeleton,
                    MagicType.Mir3SummonShinsu,
                    MagicType.Mir3MagicResistance,
                    MagicType.Mir3Resilience
                ]
                : [MagicType.Mir3SummonSkeleton, MagicType.Mir3SummonShinsu, MagicType.Mir3MagicResistance],
            (MirProfile.Mir2, CharacterClass.Assassin) => directCombatNeeded
                ? [MagicType.Mir2LightBody, MagicType.Mir2Haste]
                : [MagicType.Mir2LightBody],
            (MirProfile.Mir3, CharacterClass.Assassin) => [MagicType.Mir3Evasion, MagicType.Mir3RagingWind],
            _ => []
        };

        // The first candidate for which TryCreateAutoWarriorUpkeep builds a request wins. That
        // helper is used here for every class, not only warriors.
        foreach (MagicType magicType in candidates)
        {
            if (TryCreateAutoWarriorUpkeep(magicType, timestamp, out request))
            {
                return true;
            }
        }

        // Energy Shield is checked for every class and profile once health falls to the learned
        // trigger percent. The 100L keeps the product in long. For example, health 300, max 1000
        // and trigger 30 give 30000 <= 30000, which passes.
        if (TryGetAutoUseMagic(MagicType.Mir2EnergyShield, out MagicWindowEntry energyShield)
            && user.Health * 100L <= user.MaxHealth * energyShield.Learned!.Value.AutoUseTriggerPercent
            && TryCreateAutoWarriorUpkeep(MagicType.Mir2EnergyShield, timestamp, out request))
        {
            return true;
        }

        appearance = user.Appearance;
        // Wizards always return inside this block, so they never reach the Shoulder Dash check.
        if (appearance.Class is CharacterClass.Wizard)
        {
            if (appearance.Profile is MirProfile.Mir2)
            {
                // A Mir2 wizard tries Magic Booster and falls back to Mirroring only when no
                // booster request was built.
                return TryCreateAutoMagicBooster(timestamp, out request)
                    || TryCreateAutoMirroring(timestamp, out request);
            }

            // Integer division rounds half down. With max 101 the limit is 50, so health 51 passes
            // and health 50 does not.
            if (TryGetAutoUseMagic(MagicType.Mir3MagicShield, out MagicWindowEntry magicShield)
                && user.Stats[StatType.MagicResistance] > 0
                && user.Health > user.MaxHealth / 2)
            {
                MagicDefinition definition = magicShield.Definition;
                (int _, int magicShieldMaximumPower) =
                    definition.GetPowerRange(magicShield.Learned!.Value.Level);
                // The shield is recast only while its top power at the learned level is below 50.
                if (magicShieldMaximumPower < 50
                    && TryCreateAutoWarriorUpkeep(
                        MagicType.Mir3MagicShield, timestamp, out request))
                {
                    return true;
                }
            }

            // A Mir3 wizard reaches Mirror Image whenever the shield path built nothing, whatever
            // the reason.
            return TryCreateAutoMirrorImage(timestamp, out request);
        }
        // Shoulder Dash needs direct combat, an adjacent target at distance 1, and health at or
        // below its own trigger percent.
        if (directCombatNeeded
            && GetCellDistance(user.Location, target.FinalLocation) == 1
            && TryGetAutoUseMagic(MagicType.Mir2ShoulderDash, out MagicWindowEntry shoulderDash)
            && user.Health * 100L <= user.MaxHealth * shoulderDash.Learned!.Value.AutoUseTriggerPercent)
        {
            return TryCreateAutoWarriorUpkeep(MagicType.Mir2ShoulderDash, timestamp, out request);
        }

        return false;
    }

    /// <summary>
    /// Dark Conversion works as a toggle. When it is already active, the same cast is sent with
    /// active set so it can be stopped.
    /// </summary>
    private bool TryCreateAutoPlayerDarkConversion(
        UserObject user, long timestamp, out GameActionRequest? request)
    {
        request = null;
        if (!TryGetLearnedMagic(MagicType.Mir3DarkConversion, out MagicWindowEntry entry))
        {
            return false;
        }

        LearnedMagic learned = entry.Learned!.Value;
        (int minimumPower, int maximumPower) = entry.Definition.GetPowerRange(learned.Level);
        // The reserve is the midpoint of the power range and never below 1. For example, power
        // 10..31 gives 41 / 2 = 20.
        int reserve = Math.Max(1, (minimumPower + maximumPower) / 2);
        int followUpReserve = GetMir3AssassinFollowUpManaReserve(timestamp);
        bool active = IsMagicEffectActive(
            MagicType.Mir3DarkConversion, timestamp);
        // When active, only the stop rule matters. When inactive, it needs auto-use, the mana and
        // cooldown to cast, and the start rule, which weighs health against the trigger and mana
        // against both reserves.
        bool shouldUse = active
            ? ShouldStopDarkConversion(
                user.Health, user.MaxHealth, user.Mana, reserve, followUpReserve)
            : learned.AutoUse
                && CanAffordAndCast(entry, timestamp)
                && CanStartDarkConversion(
                    user.Health, user.MaxHealth, learned.AutoUseTriggerPercent,
                    user.Mana, reserve, followUpReserve);
        return shouldUse
            && TryCreateAutoMagicCast(
                entry, user.ObjectId, user.Location, user.Direction, timestamp, out request, active);
    }

    /// <summary>
    /// For non-Taoists this returns false at once. Otherwise it tries red then green poison, then
    /// Mir2 Curse, then Poison Cloud.
    /// </summary>
    private bool TryCreateAutoPlayerPoison(
        UserObject user, RemotePlayerObject target, long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        if (user.Appearance.Class is not CharacterClass.Taoist)
        {
            return false;
        }

        // Every profile other than Mir2 uses Poison Dust.
        MagicType poisonMagic =
            user.Appearance.Profile == MirProfile.Mir2
                ? MagicType.Mir2Poisoning
                : MagicType.Mir3PoisonDust;
        // While an unexpired cast is still pending and its target is visible without the status
        // yet, this returns false. That blocks Curse and Poison Cloud too. If the target has
        // vanished, the status has landed or the time has passed, the entry is cleared below.
        if (_pendingPlayerPoison is (long objectId, MonsterStatusKind pendingKind, long expiresAt)
            && timestamp < expiresAt)
        {
            RemotePlayerObject? pendingTarget = _objects
                .OfType<RemotePlayerObject>()
                .FirstOrDefault(player => player.ObjectId == objectId);
            if (pendingTarget != null
                && !pendingTarget.GetStatuses(timestamp).Any(status => status.Kind == pendingKind))
            {
                return false;
            }
        }
        _pendingPlayerPoison = null;
        if (TryGetAutoUseMagic(poisonMagic, out MagicWindowEntry poisonous)
            && !user.IsMagicOnCooldown(poisonMagic, timestamp, targetsSelf: false)
            && user.Mana >= poisonous.Definition.GetManaCost(poisonous.Learned!.Value.Level))
        {
            // A pending item move returns true with a null request, so the tick is spent waiting
            // for the amulet swap rather than casting.
            if (_pendingItemMove is not null)
            {
                return true;
            }

            // Red comes before green, and any kind already on the target is skipped.
            MonsterStatusKind[] preferred = [MonsterStatusKind.RedPoison, MonsterStatusKind.GreenPoison];
            foreach (MonsterStatusKind kind in preferred)
            {
                if (target.GetStatuses(timestamp).Any(status => status.Kind == kind))
                {
                    continue;
                }
                // The cast is tried only when the equipped poison matches this kind. If the cast
                // cannot be afforded or built, the loop moves on to the next kind.
                if (TryGetEquippedPoisonStatusKind(out MonsterStatusKind equippedKind)
                    && equippedKind == kind)
                {
                    if (!CanAffordAndCast(poisonous, timestamp)
                        || !TryCreateAutoMagicCast(
                            poisonous, target.ObjectId, target.FinalLocation,
                            GetTaoistDirection(user, target.FinalLocation), timestamp, out request))
                    {
                        continue;
                    }
                    // Only an actual magic-cast request starts the 3000 ms wait. Other request
                    // types leave the pending entry clear.
                    if (request is MagicCastGameActionRequest)
                    {
                        _pendingPlayerPoison = (target.ObjectId, kind, timestamp + ToStopwatchTicks(3000));
                    }
                    return true;
                }
                // When the matching poison is not equipped, queuing a swap ends the tick. If no
                // swap can be queued, the next kind is tried.
                if (TryQueuePlayerPoisonEquipment(kind))
                {
                    return true;
                }
            }
        }

        if (user.Appearance.Profile == MirProfile.Mir2)
        {
            // True means Curse was not queued, because the target is already cursed or the cast
            // could not be built.
            bool curseSkipped = target.GetStatuses(timestamp)
                .Any(status => status.Kind == MonsterStatusKind.Curse)
                || !TryGetAutoUseMagic(MagicType.Mir2Curse, out MagicWindowEntry curse)
                || !CanAffordAndCast(curse, timestamp)
                || !TryCreateAutoMagicCast(
                    curse, target.ObjectId, target.FinalLocation,
                    GetTaoistDirection(user, target.FinalLocation), timestamp, out request);
            // A successful Curse gets the same 3000 ms pending wait as poison, keyed on the Curse
            // status.
            if (!curseSkipped)
            {
                if (request is MagicCastGameActionRequest)
                {
                    _pendingPlayerPoison = (
                        target.ObjectId, MonsterStatusKind.Curse,
                        timestamp + ToStopwatchTicks(3000));
                }
                return true;
            }
        }

        // Poison Cloud is the last resort. It is aimed at the target's cell with object id 0 and
        // is skipped while the centre cell is occupied.
        return !IsPoisonCloudCentreOccupied(target.FinalLocation, timestamp)
            && TryGetAutoUseMagic(MagicType.Mir2PoisonCloud, out MagicWindowEntry poisonCloud)
            && CanAffordAndCast(poisonCloud, timestamp)
            && TryCreateAutoMagicCast(
                poisonCloud, 0, target.FinalLocation,
                GetTaoistDirection(user, target.FinalLocation), timestamp, out request);
    }

    private bool TryQueuePlayerPoisonEquipment(MonsterStatusKind kind)
    {
        // Equipment is not swapped while an item is held, dropped or used, or while trade is open.
        // It is also not swapped when the current amulet cannot be removed.
        if (_heldItem != null || _pendingItemDrop != null || _pendingItemUse != null
            || (_tradeWindow?.IsOpen ?? false)
            || (_inventory.TryGetEquipment(EquipmentSlot.Amulet, out EquipmentItemSnapshot equipped)
                && (_inventory.GetDefinition(equipped.ItemDefinitionId).Restrictions
                    & ItemRestrictions.CannotRemove) != 0))
        {
            return false;
        }

        // Smallest stacks come first, with ties broken by slot, so partial stacks are used up
        // before full ones.
        foreach (InventoryItemSnapshot item in _inventory.Items
            .OrderBy(item => item.Amount)
            .ThenBy(item => item.Slot))
        {
            ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
            // Shape 0 is taken as red poison and any other shape as the other kind. Empty stacks
            // and non-poison items are skipped.
            if (definition.Type is not ItemType.Poison || item.Amount <= 0
                || (definition.Shape == 0) != (kind == MonsterStatusKind.RedPoison))
            {
                continue;
            }
            // The item must fit the amulet slot for the user's profile and meet class and level
            // requirements. _user is assumed non-null here.
            if (!ItemProfileRules.CanEquip(
                    definition, _user!.Appearance.Profile, EquipmentSlot.Amulet)
                || !ItemUseRules.MeetsRequirements(
                    definition, _user.Appearance.Class, _user.Level))
            {
                continue;
            }
            // Only the first matching item is queued for the amulet equipment slot.
            QueueItemMove(
                new ItemMoveRequestMessage(item.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Amulet));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dance of Swallow is used only in melee mode, against a target 2 to 10 cells away, when the
    /// spell is affordable.
    /// </summary>
    private bool TryCreateAutoPlayerAssassinMagic(
        UserObject user, RemotePlayerObject target, bool melee, long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        int distance = GetCellDistance(user.Location, target.FinalLocation);
        MapDirection approachDirection = MovementRules.GetDirection(
            target.FinalLocation.X - user.Location.X,
            target.FinalLocation.Y - user.Location.Y);
        if (melee && distance > 1 && distance <= 10
            && TryGetAutoUseMagic(MagicType.Mir3DanceOfSwallow, out MagicWindowEntry danceOfSwallow)
            && CanAffordAndCast(danceOfSwallow, timestamp))
        {
            // Cells around the target are scanned starting from the approach direction and
            // wrapping modulo 8. For example, direction 6 with offset 3 gives 1.
            for (int offset = 0; offset < 8; offset++)
            {
                Point delta = MovementRules.GetOffset(
                    (MapDirection)(((byte)approachDirection + offset) % 8));
                Point cell = new(target.FinalLocation.X + delta.X,
                    target.FinalLocation.Y + delta.Y);
                // Blocked cells are skipped, but the first free cell decides the outcome. A safe
                // zone, a portal or a failed cast there breaks the loop rather than trying further
                // cells.
                if (!IsAutoPositionAvailable(cell))
                {
                    continue;
                }
                if (!IsAutoCombatSafeZone(cell) && !IsPortalCell(cell.X, cell.Y)
                    && TryCreateAutoMagicCast(
                        danceOfSwallow, target.ObjectId, target.FinalLocation, approachDirection,
                        timestamp, out request))
                {
                    return true;
                }
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null and clears travel when already standing on the desired cell.
    /// </summary>
    private GameActionRequest? CreateAutoCombatApproach(Point desired, long timestamp)
    {
        if (desired == _user!.Location)
        {
            ClearAutoCombatTravel();
            return null;
        }

        MapTravelGoal goal = new(_mapId, desired, false, MapTravelGoalSource.AutoCombat);
        // The goal is replaced only when it changes, so an existing route survives across ticks. A
        // new goal resets the diagnostic id when a combat context exists and invalidates the
        // route.
        if (_mapTravelGoal != goal)
        {
            _mapTravelGoal = goal;
            if (_travelCombatContext != null)
            {
                _mapTravelGoalDiagnosticId = 0;
            }
            InvalidateMapTravelRoute();
        }
        return CreateMapTravel(timestamp);
    }

    /// <summary>
    /// Threats are eligible enemy players plus monsters that count as kiting safety threats. Other
    /// object types are ignored.
    /// </summary>
    private RemoteMapObject[] GetAutoRangedThreats(long timestamp)
        => _objects.OfType<RemoteMapObject>().Where(target =>
            target is RemotePlayerObject
                ? IsEligibleAutoCombatTarget(target)
                : target is MonsterObject monster
                    && IsAutoKitingSafetyThreat(monster, timestamp)).ToArray();

    private bool TryCreateAutoRangedRetreat(
        UserObject user, RemoteMapObject target, long timestamp, out GameActionRequest? action)
    {
        action = null;
        // Runs only when settings exist with both kiting and auto melee turned off. Null settings
        // return false.
        if (_autoReturnSettings is not { KitingEnabled: false, AutoMeleeAttackEnabled: false })
        {
            return false;
        }
        RemoteMapObject[] threats = GetAutoRangedThreats(timestamp);
        // With no threats, int.MaxValue keeps the user out of retreat.
        int closest = threats.Length == 0
            ? int.MaxValue
            : threats.Min(threat => GetCellDistance(user.Location, threat.FinalLocation));
        // This uses hysteresis: retreat starts at 2 cells or closer and ends only at 4 or more. At
        // distance 3 the current state is kept.
        bool retreating = _autoKitingRetreating ? closest < 4 : closest <= 2;
        if (retreating != _autoKitingRetreating)
        {
            _autoKitingRetreating = retreating;
            ClearAutoCombatTravel();
            _autoPlayDiagnostics.Record(retreating ? "ranged.enter-retreat" : "ranged.exit-retreat", $"closest={closest} target={target.ObjectId}");
        }
        if (!retreating)
        {
            return false;
        }
        // Against a monster target, Taoist magic is tried before any movement.
        if (target is MonsterObject rangedMonster
            && TryCreateAutoTaoistMagic(rangedMonster, timestamp, out action))
        {
            return true;
        }
        if (target is RemotePlayerObject
            && user.Appearance.Class is CharacterClass.Taoist)
        {
            // A Taoist facing a player uses Energy Shield on Mir2 or Celestial Light otherwise,
            // once health is at or below that spell's trigger.
            MagicType emergencyMagic = user.Appearance.Profile is MirProfile.Mir2
                ? MagicType.Mir2EnergyShield
                : MagicType.Mir3CelestialLight;
            if (TryGetAutoUseMagic(emergencyMagic, out MagicWindowEntry emergency)
                && user.Health * 100L <= user.MaxHealth * emergency.Learned!.Value.AutoUseTriggerPercent
                && TryCreateAutoWarriorUpkeep(
                    emergencyMagic, timestamp, out action))
            {
                return true;
            }
        }
        // A retreat cell must be usable as a combat position and still allow a ranged hit on the
        // target. The release distance of 4 matches the retreat exit threshold.
        if (_wizardKitingPositionPolicy.TrySelectRetreatCell(
                user.Location, target.FinalLocation,
                threats.Select(threat => threat.FinalLocation).ToArray(),
                GetAutoCombatRouteDistances(),
                cell => IsAutoPlayerCombatPositionAvailable(cell)
                    && CanAutoRangedTargetFrom(target, cell),
                out Point rangedRetreatCell, releaseDistance: 4))
        {
            action = CreateAutoCombatTravelAction(
                rangedRetreatCell, timestamp);
            return true;
        }

        // When no retreat cell is found against a monster, blocked-route recovery is tried first,
        // then wizard kiting recovery. Both need at least one monster threat.
        if (target is MonsterObject blockedMonster)
        {
            MonsterObject[] monsterThreats = threats.OfType<MonsterObject>().ToArray();
            if (monsterThreats.Length != 0
                && (TryCreateAutoTaoistBlockedRouteRecovery(
                        user, blockedMonster, monsterThreats, timestamp, out action)
                    || TryCreateAutoWizardKitingRecovery(
                        user, blockedMonster, monsterThreats, retreating: true, timestamp, out action)))
            {
                return true;
            }
        }

        // Travel is cleared so a stale retreat route is not followed after every option has
        // failed.
        ClearAutoCombatTravel();
        return false;
    }

    public void Apply(UpgradingStateMessage message)
    {
        // Does nothing when no upgrading window exists.
        _upgradingWindow?.Apply(message);
    }

    /// <summary>
    /// Decides from the monster image whether an action deals damage. Listed melee-only images
    /// count only Attack. Black Widow counts Attack, RangeAttack and Cast. Listed ranged images and
    /// catalog projectile or casting monsters count RangeAttack and Cast. Every other image returns
    /// false.
    /// </summary>
    private static bool IsMir2MonsterDamagingAction(
        Mir2MonsterImage image,
        ObjectCombatActionMessage action) =>
        image switch
        {
            Mir2MonsterImage.Deer
                or Mir2MonsterImage.DarkSpirit
                or Mir2MonsterImage.MissileMine
                or Mir2MonsterImage.MissileMine2
                or Mir2MonsterImage.MissileMine3
                => action.Action == ObjectCombatAction.Attack,
            Mir2MonsterImage.BlackWidow
                => action.Action
                    is ObjectCombatAction.Attack
                        or ObjectCombatAction.RangeAttack
                        or ObjectCombatAction.Cast,
            Mir2MonsterImage.RedBoar
                or Mir2MonsterImage.BlackBoar
                or Mir2MonsterImage.BoneSpearman
                or Mir2MonsterImage.RedBoar2
                or Mir2MonsterImage.BlackBoar2
                or Mir2MonsterImage.MinotaurArcher
                or Mir2MonsterImage.BoneSpearman2
                or Mir2MonsterImage.CaveMaggot
                or Mir2MonsterImage.ScytheMantis
                or Mir2MonsterImage.ScytheGuardian
                => action.Action
                    is ObjectCombatAction.RangeAttack
                        or ObjectCombatAction.Cast,
            _ when MagicEffectCatalog.Mir2ProjectileMonsters.Contains(image)
                || MagicEffectCatalog.Mir2CastingMonsters.Contains(image)
                => action.Action
                    is ObjectCombatAction.RangeAttack
                        or ObjectCombatAction.Cast,
            _ => false
        };

    /// <summary>
    /// Only the map cell is compared, so this holds for any item on the user's own cell.
    /// </summary>
    private bool IsFloorItemUnderUser(FloorItemObject floorItem) => floorItem.Location == _user!.Location;

    /// <summary>
    /// Both this and the threat variant return the same expected maximum from
    /// GetExpectedIncomingMaximumDamage.
    /// </summary>
    private long GetMonsterIncomingMaximumDamage(MonsterObject monster)
    {
        return GetExpectedIncomingMaximumDamage(monster);
    }

    private long GetThreatIncomingMaximumDamage(MonsterObject monster)
    {
        return GetExpectedIncomingMaximumDamage(monster);
    }

    private readonly partial record struct AutoAmuletPreview(EquipmentItemSnapshot Item, Stats Stats);
}
