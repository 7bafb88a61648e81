/*
 * Chooses the action the local character sends to the world each time it is asked, and keeps the
 * per-key audio and NPC texture caches and the per-map state that this choice relies on. The audio
 * getters load a set once per key, and the Refresh methods reload only incomplete sets whose load
 * revision is older than the installed one. ResetMapState clears targets, intents, effect timers
 * and NPC windows so nothing carries over to the next map. CreateWorldAction runs inputs in a
 * fixed order: dismount, magic, controller, manual mouse or journey, town work, then auto-play or
 * mining. CreateAutoPlayAction builds a target filter from the travel, follow, mining or journey
 * mode, checks the kept combat target again, tries harvest and loot, and then picks, switches or
 * drops a combat target before it returns a combat, loot or travel action.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using Vortice.Mathematics;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using WinForms = global::System.Windows.Forms;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Caches by profile, class and gender. The first request loads the set from the sound
    /// directory and stores it, and later requests return that stored set even if it is incomplete.
    /// Only RefreshPlayerAudio replaces an incomplete entry.
    /// </summary>
    private PlayerAudioSet GetPlayerAudio(
        MirProfile profile,
        CharacterClass characterClass,
        CharacterGender gender)
    {
        var key = (profile, characterClass, gender);
        if (_playerAudioSets.TryGetValue(key, out var audio))
            return audio;

        audio = PlayerAudioCatalog.Load(ClientAssetPaths.SoundDirectory, profile, characterClass, gender);
        _playerAudioSets.Add(key, audio);
        return audio;
    }

    /// <summary>
    /// Reloads only entries that are incomplete and were loaded under an older revision. For
    /// example, a set loaded at revision 3 is reloaded when installedRevision is 5 but skipped when
    /// it is 3, so the same assets are not loaded again. Returns true when at least one entry was
    /// reloaded.
    /// </summary>
    private bool RefreshPlayerAudio(long installedRevision)
    {
        // The keys are copied to an array first, so the query over the dictionary is finished
        // before the loop writes new values into it.
        var retryKeys = _playerAudioSets
            .Where(pair => !pair.Value.IsComplete && pair.Value.LoadRevision < installedRevision)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var key in retryKeys)
            _playerAudioSets[key] = PlayerAudioCatalog.Load(
                ClientAssetPaths.SoundDirectory,
                key.profile,
                key.characterClass,
                key.gender);

        return retryKeys.Length != 0;
    }

    /// <summary>
    /// Works like GetPlayerAudio but keys only on gender, since magic sounds vary by nothing else
    /// here.
    /// </summary>
    private MagicAudioSet GetMagicAudio(CharacterGender gender)
    {
        if (_magicAudioSets.TryGetValue(gender, out var audio))
            return audio;

        audio = MagicAudioCatalog.Load(ClientAssetPaths.SoundDirectory, gender);
        _magicAudioSets.Add(gender, audio);
        return audio;
    }

    /// <summary>
    /// Uses the same retry rule as RefreshPlayerAudio: incomplete and older than installedRevision.
    /// It returns true when any gender was reloaded.
    /// </summary>
    private bool RefreshMagicAudio(long installedRevision)
    {
        var retryGenders = _magicAudioSets
            .Where(pair => !pair.Value.IsComplete && pair.Value.LoadRevision < installedRevision)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var gender in retryGenders)
            _magicAudioSets[gender] = MagicAudioCatalog.Load(ClientAssetPaths.SoundDirectory, gender);

        return retryGenders.Length != 0;
    }

    /// <summary>
    /// Builds one catalog per profile. graphicsDevice and dataDirectory take effect only on the
    /// first call for a profile, and later calls return the stored catalog whatever values they
    /// pass.
    /// </summary>
    private NpcTextureCatalog GetNpcTextures(GraphicsDevice graphicsDevice, string dataDirectory, MirProfile profile)
    {
        if (_npcTextureCatalogs.TryGetValue(profile, out var catalog))
            return catalog;

        catalog = new NpcTextureCatalog(graphicsDevice, dataDirectory, profile);
        _npcTextureCatalogs.Add(profile, catalog);
        return catalog;
    }

    /// <summary>
    /// Drops all state tied to the current map: automation targets and intents, pending magic casts
    /// and charges, effect expiry timers, suppressions, NPC windows, overlays and map identity.
    /// Cached texture catalogs in _npcTextureCatalogs are kept, and only the active reference is
    /// cleared.
    /// </summary>
    private void ResetMapState()
    {
        InterfaceHidden = false;
        _playerPvpState = null;
        _pendingPlayerPoison = null;
        _activeTempestExpiries.Clear();
        _huntingJourneyRoute = null;
        CancelTravelCombat("map-reset");
        _pendingMagicCast = null;
        _submittedMagicCast = null;
        _pendingMagicCharges.Clear();
        _submittedMagicCharges.Clear();
        _audioDevice.StopWorldEffects();
        _hoveredObject = null;
        _targetedMonster = null;
        _targetedPlayer = null;
        _magicTargetedMonster = null;
        _controllerTargetLock = false;
        _autoCombatTarget = null;
        _autoCombatTargetPreferenceOverride = false;
        _autoHarvestTarget = null;
        _submittedAutoHarvestObjectId = null;
        _acceptedAutoHarvestObjectId = null;
        _pendingAutoHarvestManifestObjectId = null;
        _autoLootTarget = null;
        _submittedAutoLootObjectId = null;
        _autoRoamDestination = null;
        ResetAutoRoamExploration();
        _autoCombatTargetSuppressions.Clear();
        _autoCombatRouteDistances = null;
        _autoCombatEngagementRoutes.Clear();
        _autoWizardSelectors.Clear();
        _activeMagicEffectExpiries.Clear();
        _activeFireWallExpiries.Clear();
        _ownedFireWallExpiries.Clear();
        _activePoisonCloudExpiries.Clear();
        _autoHarvestSuppressions.Clear();
        _autoLootSuppressions.Clear();
        _ignoredAutoLootObjectIds.Clear();
        // The windows and overlays may not exist yet, so each is closed or cleared only when
        // present.
        _npcWindow?.CloseFromServer();
        _npcShopWindow?.CloseFromServer();
        _npcSellWindow?.CloseFromServer();
        _npcBuyBackWindow?.CloseFromServer();
        _npcRepairWindow?.CloseFromServer();
        _damageNumbers?.Clear();
        _monsterHealth?.Clear();
        _worldNames?.Clear();
        _monsterTargetWindow?.SetTarget(null);
        _npcTextures = null;
        _pendingNpcAction = null;
        _gameMasterMapPlayers = [];
        _pendingGameMasterTeleport = null;
        _dropFilterOpenRequested = false;
        _dropFilterOpenRequestPending = false;
        _itemFilterStateRequested = false;
        _mountOpenRequested = false;
        _companionOpenRequested = false;
        _companionOpenRequestSent = false;
        _mountToggleRequested = false;
        // A floor pickup whose request was already sent survives the reset; one that was never
        // sent is dropped.
        if (_pendingFloorItemPickup is not { RequestSent: true })
            _pendingFloorItemPickup = null;
        ClearDoorReentryProtection();
        _map = null;
        _mapProfile = null;
        _mapFileName = null;
        CancelMining();
        // A zero map id is what CreateAutoPlayAction checks to stop automation until a new map is
        // set.
        _mapId = 0;
    }

    /// <summary>
    /// Returns at most one request per call, in priority order, and returns null when nothing
    /// applies.
    /// </summary>
    private GameActionRequest? CreateWorldAction(long timestamp, bool shiftHeld, bool altHeld)
    {
        // While an automatic mount change is pending, no other world action is produced.
        if (IsAutomaticMountTransitionPending()) return null;
        // A pending cast, a controller attack, a targeted monster, a player targeted with shift,
        // or a held movement button with shift or alt all need the character on foot. If a
        // dismount request is produced, it becomes this call's action.
        if ((_pendingMagicCast is not null || _controllerAttack ||
                _targetedMonster is not null || _targetedPlayer is not null && shiftHeld ||
                _activeMovementButton != WinForms.MouseButtons.None && (shiftHeld || altHeld))
            && TryDismountForAction(timestamp, out var dismountAction))
        {
            return dismountAction;
        }

        // Mining is abandoned once the controller steers, the character mounts or the character
        // dies.
        if (_miningIntent is not null &&
            (_controllerDirection is not null || _user.IsMounted || _user.IsDead))
        {
            CancelMining();
        }

        // A ready magic cast outranks all movement, and any auto-roam progress is reset because
        // the character is acting by hand.
        if (TryCreateMagicCast(timestamp, out var magicCast))
        {
            ResetAutoRoamState();
            return new MagicCastGameActionRequest(magicCast!);
        }

        if (_controllerDirection is not null || _controllerAttack)
            return CreateControllerAction(timestamp);

        // With no mouse button held, an active travel-combat context goes to auto-play and a
        // manual travel intent goes to the manual journey. Otherwise an interface interaction
        // selects a target, and anything else becomes mouse movement.
        var actionRequest = _activeMovementButton == WinForms.MouseButtons.None && _travelCombatContext is not null
            ? CreateAutoPlayAction(timestamp)
            : _activeMovementButton == WinForms.MouseButtons.None && _manualTravelIntent is not null
                ? CreateManualJourneyAction(timestamp)
                : IsInterfaceInteracting
                    ? CreateTargetAction(timestamp, shiftHeld)
                    : CreateMovement(timestamp, shiftHeld, altHeld);
        // A manual result, or a pending manual intent even with a null result, ends the call here
        // so auto-play and mining do not run this time.
        if (actionRequest is not null || HasPendingManualWorldIntent())
        {
            ResetAutoRoamState();
            return actionRequest;
        }

        if (_townWorkPhase != TownWorkPhase.None)
            return CreateTownWorkAction(_user, timestamp);

        // Auto-play runs only when enabled, and otherwise mining is tried.
        return _autoPlayEnabled ? CreateAutoPlayAction(timestamp) : CreateMiningAction(timestamp);
    }

    /// <summary>
    /// Applies the automation rules in order, and the first rule that yields a request wins. Null
    /// means there is nothing to do now, or that automation was cleared.
    /// </summary>
    private GameActionRequest? CreateAutoPlayAction(long timestamp)
    {
        var user = _user;
        // A dead character or an unset map cancels travel combat and all auto intents.
        if (user.IsDead || _mapId == 0)
        {
            CancelTravelCombat("player-unavailable");
            ClearAutoCombatIntent();
            ResetAutoRoamState();
            return null;
        }

        // Escaping a trap and reactive warrior magic are checked before any target logic.
        if (TryCreateTrapRockEscapeAction(user, timestamp, out var trapEscapeAction))
            return trapEscapeAction;

        if (TryCreateReactiveAutoWarriorMagic(timestamp, out var warriorReactiveAction))
            return warriorReactiveAction;

        var travelContext = _travelCombatContext;
        // The filter limits which objects may be fought. In travel combat it allows only
        // travel-combat targets, and with a mining intent it allows only objects passing
        // IsTargetingLocalCombatant. Null means no limit.
        var targetFilter = travelContext.HasValue
            ? (Func<RemoteMapObject, bool>)(monster =>
                IsTravelCombatTarget(monster, travelContext.GetValueOrDefault()))
            : _miningIntent is not null
                ? IsTargetingLocalCombatant
                : null;
        AutoFollowContext? followContext = null;
        // When following is expected but the group leader is offline, automation clears itself and
        // waits.
        if (IsAutoFollowExpected() &&
            _groupState.Leader is { IsOnline: false })
        {
            ClearAutoCombatAndHarvestIntent();
            ClearAutoFollowTravel();
            return null;
        }

        var canHarvest = true;
        if (!travelContext.HasValue)
        {
            // The first run without a recorded hunting map takes the current map as the hunting
            // map.
            _autoHuntingMapId ??= _mapId;
            if (_returningToHuntingMap && (IsAutoFollowExpected() ||
                                           _mapId == _autoHuntingMapId))
            {
                return CreateAutoReturnAction(user, timestamp);
            }

            if (_townWorkPhase != TownWorkPhase.None)
                return CreateTownWorkAction(user, timestamp);

            var activeTownTriggers = GetActiveTownTriggers();

            // Intersecting with the active triggers lets a suppressed trigger that has gone
            // inactive fire again later. For example, active A|B and suppressed A|C leave
            // suppressed A, so B is unsuppressed and starts town work when outside a town and not
            // travelling or returning.
            _suppressedTownStartupTriggers &= activeTownTriggers;
            if (_manualTravelIntent is null && !_returningToHuntingMap &&
                !_isInRecognizedTown &&
                (activeTownTriggers & ~_suppressedTownStartupTriggers) != GameScene.TownTrigger.None)
            {
                BeginAutomaticTownWork();
                return CreateTownWorkAction(user, timestamp);
            }

            if (IsAutoFollowExpected())
            {
                // Without a usable follow context the character hunts alone on the current map.
                if (!TryGetAutoFollowContext(out var currentFollow))
                {
                    ClearAutoFollowTravel();
                    _autoHuntingMapId = _mapId;
                }
                else
                {
                    if (GetAutoFollowUnavailableReason(currentFollow) is { } fallbackReason)
                    {
                        BeginAutoFollowHuntingFallback(currentFollow, fallbackReason);
                    }

                    // Local hunting keeps the current map. Otherwise the leader's map becomes the
                    // hunting map and targets are limited to those IsAutoFollowCombatTarget
                    // accepts.
                    if (ShouldAutoFollowHuntLocally(currentFollow))
                    {
                        _autoHuntingMapId = _mapId;
                    }
                    else
                    {
                        _autoHuntingMapId = currentFollow.Leader.MapId;
                        followContext = currentFollow;

                        canHarvest = AutoFollowCollectionPolicy.CanHarvest(
                            currentFollow.LeaderIsDead,
                            currentFollow.Leader.MapId == _mapId,
                            currentFollow.Distance);
                        if (!canHarvest) ClearAutoHarvestIntent();

                        targetFilter = monster => IsAutoFollowCombatTarget(
                            currentFollow,
                            monster,
                            timestamp);

                        // Auto-roam progress is reset while the leader is on another map or more
                        // than 10 cells away.
                        if (currentFollow.Leader.MapId != _mapId ||
                            currentFollow.Distance > 10)
                        {
                            ResetAutoRoamState();
                        }
                    }
                }
            }
        }

        // Outside travel combat, an active hunting journey prepares its route and replaces any
        // filter chosen above.
        if (travelContext is null && IsHuntingJourneyActive())
        {
            PrepareHuntingJourneyRoute(timestamp);
            targetFilter = IsHuntingJourneyCombatTarget;
        }

        var currentTarget = _autoCombatTarget;
        // The kept target is dropped if it left the object list, is no longer eligible, needs push
        // damage that cannot be selected, or fails the filter. It is also dropped if it fails the
        // acquisition check, unless the preference override is set.
        if (currentTarget is null ||
            !_objects.Contains(currentTarget) ||
            !IsEligibleAutoCombatTarget(currentTarget) ||
            currentTarget is MonsterObject requiresPushDamage &&
            requiresPushDamage.RequiresPushDamage &&
            SelectAutoPushDamage(requiresPushDamage) is null ||
            !_autoCombatTargetPreferenceOverride &&
            !IsEligibleAutoCombatAcquisitionTarget(currentTarget) ||
            targetFilter is not null && !targetFilter(currentTarget))
        {
            if (currentTarget is not null)
            {
                _autoPlayDiagnostics.Record(
                    travelContext.HasValue
                        ? "travel.blocker-target-rejected"
                        : "combat.target-cleared",
                    "reason=invalid-or-outside " + DescribeAutoPlayTarget(user, currentTarget));
            }

            // Combat travel is kept only in the case where no target was held and a mining intent
            // exists.
            if (currentTarget is not null || _miningIntent is null) ClearAutoCombatTravel();
            _autoKitingRetreating = false;
            _autoCombatTarget = null;
            _autoCombatTargetPreferenceOverride = false;
            currentTarget = null;
        }

        // Holding a combat target always cancels a pending loot intent.
        if (currentTarget is not null && _autoLootTarget is not null) ClearAutoLootIntent();

        // Taoist support actions are tried only when there is no combat target.
        if (currentTarget is null &&
            user.Appearance.Class == CharacterClass.Taoist &&
            TryCreateAutoTaoistSupport(timestamp, out var taoistSupportAction))
            return taoistSupportAction;

        FloorItemObject? lootTarget = null;
        // Harvest and loot are considered only outside travel combat and mining, and only with no
        // target or while not in melee.
        if (travelContext is null && _miningIntent is null &&
            (currentTarget is null || !IsAutoPlayEngagedInMelee(user)))
        {
            if (canHarvest &&
                _autoReturnSettings is not { IgnoreHarvest: true })
            {
                var harvestTarget = _autoHarvestTarget;
                // A kept harvest target is dropped if it is gone, ineligible, or more than 6 cells
                // from the follow location.
                if (harvestTarget is not null &&
                    (!_objects.Contains(harvestTarget) ||
                     !IsEligibleAutoHarvestTarget(harvestTarget) ||
                     followContext is { } currentFollowContext &&
                         GroupFollowPositionPolicy.GetDistance(currentFollowContext.Location, harvestTarget.FinalLocation) > 6))
                {
                    ClearAutoHarvestIntent();
                    harvestTarget = null;
                }

                if (harvestTarget is not null && !CanAttemptAutoHarvest(harvestTarget))
                {
                    ClearAutoHarvestIntent();
                    harvestTarget = null;
                }

                harvestTarget ??= SelectAutoHarvestTarget(timestamp,
                    followContext?.Location);
                if (harvestTarget is not null) _autoHarvestTarget = harvestTarget;

                if (harvestTarget is not null)
                {
                    ClearAutoRoamTravel();
                    return CreateAutoHarvestAction(user, harvestTarget, timestamp);
                }
            }

            if (currentTarget is null)
            {
                var lootDistances = GetAutoCombatRouteDistances();
                lootTarget = _autoLootTarget;
                // A kept loot target is dropped when it is gone or no loot route to it is found.
                if (lootTarget is not null &&
                    (!_objects.Contains(lootTarget) ||
                     !TryGetAutoLootRouteSteps(
                         lootTarget,
                         timestamp,
                         followContext,
                         lootDistances,
                         out _)))
                {
                    ClearAutoLootIntent();
                    lootTarget = null;
                }

                lootTarget ??= SelectAutoLootTarget(timestamp, followContext,
                    lootDistances);
                if (lootTarget is not null)
                {
                    _autoLootTarget = lootTarget;
                }
            }
        }

        if (currentTarget is null)
        {
            // When loot is pending, only monsters passing IsTargetingLocalCombatant, and the
            // active filter if any, can replace it. Idle monsters therefore do not pull the
            // character off its loot.
            Func<RemoteMapObject, bool>? combatFilter = lootTarget is null
                ? targetFilter
                : targetFilter is null
                    ? IsTargetingLocalCombatant
                    : monster => IsTargetingLocalCombatant(monster) && targetFilter(monster);
            currentTarget = SelectAutoCombatTarget(
                timestamp,
                true,
                combatFilter,
                out var initialRouteSteps,
                out var usedCastPositionRoute);
            _autoCombatTarget = currentTarget;
            _autoCombatTargetPreferenceOverride = false;
            if (currentTarget is not null)
            {
                // A selected combat target replaces the loot target.
                if (lootTarget is not null)
                {
                    ClearAutoLootIntent();
                }

                _autoPlayDiagnostics.Record(
                    "combat.target-selected",
                    $"routeSteps={initialRouteSteps} " +
                    $"priority={DescribeAutoCombatTargetPriority(currentTarget)} " +
                    $"routeMode={(usedCastPositionRoute ? "cast-position" : "target")} " +
                    DescribeAutoPlayTarget(user, currentTarget));
                if (travelContext.HasValue)
                {
                    _autoPlayDiagnostics.Record(
                        "travel.blocker-target-selected",
                        $"routeSteps={initialRouteSteps} " +
                        $"entrance={travelContext.GetValueOrDefault().Entrance.X}," +
                        $"{travelContext.GetValueOrDefault().Entrance.Y} " +
                        DescribeAutoPlayTarget(user, currentTarget));
                }
            }
        }

        if (currentTarget is null && lootTarget is not null)
        {
            ClearAutoRoamTravel();
            return CreateAutoLootAction(user, lootTarget, timestamp);
        }

        if (currentTarget is null)
        {
            // With no target, travel combat finishes and map travel resumes. Otherwise mining, and
            // then hunting travel, take over.
            if (travelContext.HasValue)
            {
                CompleteTravelCombat(timestamp);
                return CreateMapTravel(timestamp);
            }

            if (_miningIntent is not null) return CreateMiningAction(timestamp);

            // The idle record is sampled, not written on every call.
            if (_autoPlayDiagnostics.ShouldRecordSample("combat.idle",
                    timestamp))
            {
                _autoPlayDiagnostics.Record(
                    "combat.idle",
                    $"reason=no-target map={_mapId} " +
                    $"user={user.Location.X},{user.Location.Y}");
            }

            return CreateAutoHuntingTravelAction(user, followContext, timestamp);
        }

        ClearAutoRoamTravel();

        var distance = GetCellDistance(user.Location,
            currentTarget.FinalLocation);
        var engagedCurrentTarget = IsEngagedAutoCombatTarget(
            currentTarget,
            distance);
        // A target already engaged is never treated as lower priority.
        var currentTargetLowerPriority = !engagedCurrentTarget &&
                                         IsLowerPriorityAutoCombatTarget(
                                             currentTarget,
                                             targetFilter);
        // Alternatives are checked only when the target is not adjacent or is of lower priority.
        // For example, a distance of 1 with normal priority goes straight to the attack.
        if (distance != 1 || currentTargetLowerPriority)
        {
            var hasSelectionRouteSteps = TryGetAutoCombatSelectionRouteSteps(
                currentTarget,
                out var currentRouteSteps,
                out var currentUsedCastPosition);
            RemoteMapObject? nearbyEngagedTarget = null;
            var nearbyRouteSteps = int.MaxValue;
            var nearbyUsedCastPosition = false;
            var nearbyRouteReduction = false;
            // With no route to the current target, or with a lower-priority target, a full
            // reselection runs under the active filter. Otherwise, when more than 2 cells away,
            // only monsters passing IsTargetingLocalCombatant are searched.
            if (!hasSelectionRouteSteps || currentTargetLowerPriority)
            {
                nearbyEngagedTarget = SelectAutoCombatTarget(
                    timestamp,
                    !hasSelectionRouteSteps,
                    targetFilter,
                    out nearbyRouteSteps,
                    out nearbyUsedCastPosition);
            }
            else if (distance > 2)
            {
                nearbyEngagedTarget = SelectAutoCombatTarget(
                    timestamp,
                    false,
                    monster => IsTargetingLocalCombatant(monster) &&
                               (targetFilter is null || targetFilter(monster)),
                    out nearbyRouteSteps,
                    out nearbyUsedCastPosition);
                // A switch for distance needs a different object that is strictly closer. For
                // example, a current target 5 cells away and an engaged monster 3 cells away
                // trigger a switch.
                nearbyRouteReduction = nearbyEngagedTarget is not null &&
                                       nearbyEngagedTarget.ObjectId != currentTarget.ObjectId &&
                                       GetCellDistance(
                                           user.Location,
                                           nearbyEngagedTarget.FinalLocation) < distance;
            }

            var preferNearbyCurrentTarget = nearbyEngagedTarget is not null &&
                                            currentTargetLowerPriority &&
                                            !IsLowerPriorityAutoCombatTarget(
                                                nearbyEngagedTarget,
                                                targetFilter);
            // On a switch the old combat travel is cleared. A null replacement falls back to
            // travel, mining or hunting travel, just as it does with no target.
            if (!hasSelectionRouteSteps || preferNearbyCurrentTarget || nearbyRouteReduction)
            {
                var abandonedTarget = currentTarget;
                ClearAutoCombatTravel();
                currentTarget = nearbyEngagedTarget;
                _autoCombatTarget = currentTarget;
                _autoCombatTargetPreferenceOverride = false;
                if (currentTarget is null)
                {
                    _autoPlayDiagnostics.Record(
                        travelContext.HasValue
                            ? "travel.blocker-target-rejected"
                            : "combat.target-cleared",
                        "reason=unreachable " + DescribeAutoPlayTarget(user, abandonedTarget));
                    if (travelContext.HasValue)
                    {
                        CompleteTravelCombat(timestamp);
                        return CreateMapTravel(timestamp);
                    }

                    if (_miningIntent is not null) return CreateMiningAction(timestamp);
                    return CreateAutoHuntingTravelAction(user, followContext, timestamp);
                }

                _autoPlayDiagnostics.Record(
                    "combat.target-switched",
                    $"reason={(!hasSelectionRouteSteps ? "unreachable" : nearbyRouteReduction ? "nearer-engaged" : "higher-priority")} " +
                    $"previousObject={abandonedTarget.ObjectId} previousRouteSteps={currentRouteSteps} " +
                    $"previousRouteMode={(currentUsedCastPosition ? "cast-position" : "target")} " +
                    $"newRouteSteps={nearbyRouteSteps} " +
                    $"newRouteMode={(nearbyUsedCastPosition ? "cast-position" : "target")} " +
                    DescribeAutoPlayTarget(user, currentTarget));
                if (travelContext.HasValue)
                {
                    _autoPlayDiagnostics.Record(
                        "travel.blocker-target-selected",
                        $"reason=switch routeSteps={nearbyRouteSteps} " +
                        $"entrance={travelContext.GetValueOrDefault().Entrance.X}," +
                        $"{travelContext.GetValueOrDefault().Entrance.Y} " +
                        DescribeAutoPlayTarget(user, currentTarget));
                }

                distance = GetCellDistance(user.Location, currentTarget.FinalLocation);
            }
        }

        // Dismounting comes before any combat action against the chosen target.
        if (TryDismountForAction(timestamp, out var mountTransitionAction))
            return mountTransitionAction;

        if (currentTarget is RemotePlayerObject player)
            return CreateAutoPlayerCombatAction(user, player, timestamp);

        // Any target that is not a remote player is treated as a MonsterObject.
        return CreateAutoMonsterCombatAction(user, (MonsterObject)currentTarget, timestamp);
    }
}
