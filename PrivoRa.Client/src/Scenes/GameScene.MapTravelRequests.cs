/*
 * Turns map-travel requests from the minimap, map window and NPC clicks into a travel goal, then
 * plans the route on a background task and installs the result on the game thread.
 * TryCompleteBackgroundMapTravelPlan is polled: with no task it snapshots world knowledge into a
 * request and queues planning, and once the task completes it discards stale results or hands a
 * failed plan to the handler for the goal's source. Blocker combat keeps the suspended travel goal
 * in _travelCombatContext and restores it when the fight ends. A game-master teleport clears all
 * automation first, and travel upkeep chooses a defensive spell by profile and class.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

sealed partial class GameScene
{
    /// <summary>
    /// Gives false with a null request while mounted or when no profile and class arm matches. A
    /// request can be produced even when the result is false, so callers should act on the returned
    /// flag.
    /// </summary>
    private bool TryCreateTravelDefensiveUpkeep(PrivoRa.Client.World.Objects.UserObject user, PrivoRa.Client.World.MapTravelGoalSource source, long timestamp, out GameActionRequest? request)
    {
        request = null;
        if (user.IsMounted)
        {
            return false;
        }
        // For a Mir3 wizard, || short-circuits, so Judgement of Heaven is tried only when Magic
        // Shield produced nothing. Its out assignment then replaces the request. Taoists on either
        // profile go through the support selector instead of a single spell.
        bool queued = user.Appearance.Profile switch
        {
            Shared.MirProfile.Mir2 when user.Appearance.Class == Shared.CharacterClass.Warrior => TryCreateAutoWarriorUpkeep(Shared.MagicType.Mir2ProtectionField, timestamp, out request),
            Shared.MirProfile.Mir2 when user.Appearance.Class == Shared.CharacterClass.Wizard => TryCreateAutoWizardUpkeep(Shared.MagicType.Mir2MagicShield, timestamp, out request),
            Shared.MirProfile.Mir3 when user.Appearance.Class == Shared.CharacterClass.Wizard => TryCreateAutoWizardUpkeep(Shared.MagicType.Mir3MagicShield, timestamp, out request)
                || TryCreateAutoWizardUpkeep(Shared.MagicType.Mir3JudgementOfHeaven, timestamp, out request),
            Shared.MirProfile.Mir2 or Shared.MirProfile.Mir3 when user.Appearance.Class == Shared.CharacterClass.Taoist => TryCreateAutoTaoistSupport(timestamp, out request),
            _ => false
        };
        // Only spell casts are logged. Other request types from the Taoist path are returned
        // without a diagnostic record.
        if (request is MagicCastGameActionRequest castRequest)
        {
            _autoPlayDiagnostics.Record(
                "travel.upkeep",
                $"source={source} magic={castRequest.Message.Magic} map={_mapId} " +
                $"user={user.Location.X},{user.Location.Y}");
        }
        return queued;
    }
    private bool TryCreateAutoTaoistSupport(long timestamp, out GameActionRequest? request)
    {
        request = null;
        // Checked here as well as by the caller, because this method is also reachable outside
        // travel upkeep.
        if (_user.IsMounted || !_user.CanAct(timestamp))
        {
            return false;
        }

        // The selector is passed as a lambda, so candidate selection runs only if
        // TryCreateAutoTaoistAction calls it.
        return TryCreateAutoTaoistAction(
            () => SelectAutoTaoistSupport(timestamp),
            timestamp,
            out request);
    }
    /// <summary>
    /// Builds every candidate from one filtered spell list and lets TaoistAutoPlaySelector choose
    /// among them. A spell passes only if it is a summon while the combat target is a remote
    /// player, or a heal or buff at any time, and it is also learned with AutoUse on and castable
    /// now. A null _magicState gives an empty list, so the method still reaches the selector.
    /// </summary>
    private PrivoRa.Client.World.TaoistActionCandidate? SelectAutoTaoistSupport(long timestamp)
    {
        bool playerCombat = _autoCombatTarget is Client.World.Objects.RemotePlayerObject;
        // Sorting by the numeric enum value gives the add methods a stable order regardless of how
        // the magic window lists its entries.
        MagicWindowEntry[] knownMagic = _magicState?.Entries
            .Where(entry =>
                ((playerCombat &&
                    entry.Definition.Type is Shared.MagicType.Mir2SummonSkeleton or
                        Shared.MagicType.Mir2SummonShinsu or Shared.MagicType.Mir2SummonHolyDeva or
                        Shared.MagicType.Mir3SummonSkeleton or Shared.MagicType.Mir3SummonJinSkeleton or
                        Shared.MagicType.Mir3SummonShinsu or Shared.MagicType.Mir3SummonDemonicCreature) ||
                entry.Definition.Type is
                    Shared.MagicType.Mir2Healing or Shared.MagicType.Mir2SoulShield or Shared.MagicType.Mir2BlessedArmour or
                    Shared.MagicType.Mir2MassHealing or Shared.MagicType.Mir2UltimateEnchancer or
                    Shared.MagicType.Mir2EnergyShield or Shared.MagicType.Mir3Heal or
                    Shared.MagicType.Mir3MagicResistance or Shared.MagicType.Mir3Resilience or
                    Shared.MagicType.Mir3ElementalSuperiority or Shared.MagicType.Mir3MassHeal or
                    Shared.MagicType.Mir3BloodLust or Shared.MagicType.Mir3CelestialLight)
                && entry.Learned is { AutoUse: true } && CanAffordAndCast(entry, timestamp))
            .OrderBy(entry => (int)entry.Definition.Type)
            .ToArray() ?? [];
        List<PrivoRa.Client.World.TaoistActionCandidate> candidates = [];
        List<string> outcomes = [];
        if (playerCombat)
        {
            if (_user.Appearance.Profile == Shared.MirProfile.Mir3)
            {
                AddMir3TaoistSummonCandidates(knownMagic, candidates, outcomes);
            }
            else
            {
                AddTaoistSummonCandidates(knownMagic, candidates, outcomes);
            }
        }
        // One pressure value is computed once and shared by the support and Mir3 upkeep passes, so
        // both judge the same situation.
        int pressure = GetEffectiveTaoistPressure(_user.ObjectId, _user.Location, _user.IsHidden, timestamp);
        AddTaoistSupportCandidates(
            knownMagic,
            pressure,
            timestamp,
            candidates,
            outcomes);
        // retainedTarget is null because travel upkeep has no retained combat target. Mir2 channel
        // upkeep instead takes its threats from GetTaoistUpkeepThreats and is tagged
        // "travel-upkeep" in its outcomes.
        if (_user.Appearance.Profile == Shared.MirProfile.Mir3)
        {
            AddMir3TaoistUpkeepCandidates(
                retainedTarget: null,
                knownMagic,
                pressure,
                timestamp,
                candidates,
                outcomes);
        }
        else
        {
            AddTaoistChannelUpkeepCandidates(
                GetTaoistUpkeepThreats(retainedTarget: null, timestamp),
                knownMagic,
                timestamp,
                candidates,
                outcomes,
                "travel-upkeep");
        }
        return new Client.World.TaoistAutoPlaySelector().Select(candidates);
    }
    /// <summary>
    /// Needs both a goal and a route. It passes the index of the next route point rather than the
    /// current one, so only a monster on the step ahead can start blocker combat.
    /// </summary>
    private bool TryBeginTravelBlockerCombat()
    {
        if (_mapTravelGoal is { } goal &&
            _mapTravelRoute is { } route &&
            TryBeginIgnoredMonsterBlockerCombat(goal, route, _mapTravelRouteIndex + 1))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// A target must be on the map where the fight began and must have the recorded blocker id. A
    /// player blocker counts while it stays eligible and within AutoCombatMaximumRouteSteps cells
    /// of the entrance. A monster counts only while it stands exactly on the entrance cell, so a
    /// monster at (10,10) that steps to (11,10) stops being the target.
    /// </summary>
    private bool IsTravelCombatTarget(
        PrivoRa.Client.World.Objects.RemoteMapObject monster,
        TravelCombatContext context)
    {
        return context.SourceMapId == _mapId &&
            monster.ObjectId == context.BlockerObjectId &&
            (context.PlayerAttacker
                ? monster is Client.World.Objects.RemotePlayerObject &&
                    IsEligibleAutoCombatTarget(monster) &&
                    GetCellDistance(context.Entrance, monster.FinalLocation) <= AutoCombatMaximumRouteSteps
                : monster is Client.World.Objects.MonsterObject &&
                    monster.FinalLocation == context.Entrance);
    }
    private void CompleteTravelCombat(long timestamp)
    {
        RestoreCombatTravel(timestamp, "area-clear");
    }
    /// <summary>
    /// Does nothing without a context. The context is cleared before the goal is restored, and the
    /// route is invalidated, so the next plan starts from where the fight left the user rather than
    /// from the old route index.
    /// </summary>
    private void RestoreCombatTravel(long timestamp, string reason)
    {
        if (_travelCombatContext is not { } context)
        {
            return;
        }
        _travelCombatContext = null;
        ClearAutoCombatIntent();
        _mapTravelGoal = context.TravelGoal;
        _mapTravelGoalDiagnosticId = context.TravelDiagnosticId;
        InvalidateMapTravelRoute();
        _autoPlayDiagnostics.Record(
            "travel.blocker-combat-complete",
            $"reason={reason} sourceMap={context.SourceMapId} " +
            $"entrance={context.Entrance.X},{context.Entrance.Y}");
        _autoPlayDiagnostics.Record(
            "travel.blocker-route-resumed",
            $"goalMap={context.TravelGoal.MapId} user={_user.Location.X},{_user.Location.Y} " +
            $"timestamp={timestamp}");
    }
    /// <summary>
    /// Unlike RestoreCombatTravel, this drops the context without restoring the travel goal or
    /// clearing combat intent.
    /// </summary>
    private void CancelTravelCombat(string reason)
    {
        if (_travelCombatContext is not { } context)
        {
            return;
        }
        _travelCombatContext = null;
        _autoPlayDiagnostics.Record(
            "travel.blocker-combat-cancelled",
            $"reason={reason} sourceMap={context.SourceMapId} " +
            $"entrance={context.Entrance.X},{context.Entrance.Y}");
    }
    /// <summary>
    /// Each request overload allocates an operation id and logs goal.request under it. The id is
    /// then carried into planning, where StartBackgroundMapTravelPlan reuses it, so request, plan
    /// and route records share one id.
    /// </summary>
    private void RequestMapTravel(Point requested)
    {
        long operationId = _mapTravelDiagnostics.NextOperationId();
        _mapTravelDiagnostics.Record(
            operationId,
            "goal.request",
            $"source=MiniMap map={_mapId} origin={_user.Location.X},{_user.Location.Y} " +
                $"requested={requested.X},{requested.Y}");
        RequestMapTravel(_mapId, requested, useNpcApproach: false, diagnosticId: operationId);
    }
    private void RequestMiniMapTravel(long mapId, Point requested)
    {
        long operationId = _mapTravelDiagnostics.NextOperationId();
        _mapTravelDiagnostics.Record(
            operationId,
            "goal.request",
            $"source=MiniMap map={_mapId} origin={_user.Location.X},{_user.Location.Y} " +
                $"destinationMap={mapId} requested={requested.X},{requested.Y}");
        RequestMapTravel(mapId, requested, useNpcApproach: false, diagnosticId: operationId);
    }
    private void RequestMapTravel(long mapId, Point requested)
    {
        long operationId = _mapTravelDiagnostics.NextOperationId();
        _mapTravelDiagnostics.Record(
            operationId,
            "goal.request",
            $"source=MapWindow map={_mapId} origin={_user.Location.X},{_user.Location.Y} " +
                $"destinationMap={mapId} requested={requested.X},{requested.Y}");
        RequestMapTravel(mapId, requested, useNpcApproach: false, diagnosticId: operationId);
    }
    /// <summary>
    /// Non-admins return silently, with no state touched.
    /// </summary>
    private void RequestGameMasterTeleport(long mapId, Point requested)
    {
        if (!_gameMasterStatus.IsAdmin)
        {
            return;
        }

        // A Ctrl-click is a deliberate replacement for any existing route, NPC
        // approach, or close-window postcondition. Leaving those private
        // continuations behind could resume old work after the server accepts
        // the teleport, so clear the automation first and let its normal
        // network flow reconcile with the authoritative user update.
        InterruptAutoPlayRun();
        ClearMapTravel();
        // The teleport is only stored here as a message. A second Ctrl-click made before it is
        // consumed overwrites it.
        _pendingGameMasterTeleport = new PrivoRa.Shared.Networking
            .GameMasterTeleportRequestMessage(mapId, requested.X, requested.Y);
    }
    /// <summary>
    /// NPC travel passes diagnostic id 0, so no goal.request is logged and planning allocates a
    /// fresh operation id.
    /// </summary>
    private void RequestNpcTravel(Point requested)
    {
        RequestMapTravel(_mapId, requested, useNpcApproach: true, diagnosticId: 0);
    }
    private void RequestNpcTravel(long mapId, Point requested)
    {
        RequestMapTravel(mapId, requested, useNpcApproach: true, diagnosticId: 0);
    }
    /// <summary>
    /// Every call cancels mining and interrupts the current auto-play run first, even when the
    /// destination turns out to be unusable.
    /// </summary>
    private void RequestMapTravel(long mapId, Point requested, bool useNpcApproach, long diagnosticId)
    {
        CancelMining(null);
        InterruptAutoPlayRun();
        // A goal is created only for a map with cached history. For an unknown map _mapTravelGoal
        // becomes null, so the request cancels any current travel instead of starting new travel.
        _mapTravelGoal = _worldKnowledge.TryGetHistory(mapId, out _)
            ? new MapTravelGoal(
                mapId,
                requested,
                useNpcApproach,
                MapTravelGoalSource.Manual)
            : null;
        _mapTravelGoalDiagnosticId = _mapTravelGoal is null ? 0 : diagnosticId;
        if (_mapTravelGoal is { } manualGoal)
        {
            _manualTravelIntent = new ManualTravelIntent(manualGoal, diagnosticId);
            // A plain travel click turns auto-play on and starts a run. An NPC approach leaves
            // auto-play as it was, so the hunting map below changes only if auto-play was already
            // enabled.
            if (!useNpcApproach)
            {
                _autoPlayEnabled = true;
                BeginAutoPlayRun();
            }
            if (_autoPlayEnabled)
            {
                _autoHuntingMapId = manualGoal.MapId;
            }
        }
        // All targets are cleared whether or not a goal was set, so stale targets cannot pull the
        // user off the new route.
        _autoCombatTarget = null;
        _autoCombatTargetPreferenceOverride = false;
        _autoHarvestTarget = null;
        _autoLootTarget = null;
        _targetedMonster = null;
        _targetedPlayer = null;
        InvalidateMapTravelRoute();
    }
    private MapTravelPathSnapshot? GetMapTravelPath()
    {
        return GetMapTravelPath(_mapId);
    }
    /// <summary>
    /// On the current map it reports the live route and position. For another map it uses the first
    /// planned segment for that map, starting at index 0. With no route but a known destination, an
    /// empty path still carries the destination label, and with neither it returns null.
    /// </summary>
    private MapTravelPathSnapshot? GetMapTravelPath(long mapId)
    {
        MapTravelDestinationSnapshot? destination = GetFinalTravelDestination();
        if (mapId == _mapId && _mapTravelRoute is { } route)
        {
            return new MapTravelPathSnapshot(mapId, route, _mapTravelRouteIndex, destination);
        }

        foreach (MapTravelSegment segment in _mapTravelSegments)
        {
            if (segment.MapId == mapId)
            {
                return new MapTravelPathSnapshot(mapId, segment.Points, CurrentIndex: 0, destination);
            }
        }

        return destination.HasValue
            ? new MapTravelPathSnapshot(mapId, [], CurrentIndex: 0, destination)
            : null;
    }
    /// <summary>
    /// A manual intent takes precedence over returning to the hunting map, and the hunting map has
    /// no requested cell. For a known map the text is the MapDestination label, ": ", and the
    /// cached name, for example with " (120, 45)" appended. For an unknown map the name is
    /// _language.Unknown.
    /// </summary>
    private MapTravelDestinationSnapshot? GetFinalTravelDestination()
    {
        long mapId;
        Point? requestedLocation;
        if (_manualTravelIntent is { } manual)
        {
            mapId = manual.Goal.MapId;
            requestedLocation = manual.Goal.RequestedLocation;
        }
        else if (_returningToHuntingMap && _autoHuntingMapId is { } huntingMapId)
        {
            mapId = huntingMapId;
            requestedLocation = null;
        }
        else
        {
            return null;
        }

        string cachedName = _worldKnowledge.TryGetHistory(mapId, out Shared.AccountMapHistory history)
            ? history.Name
            : _language.Unknown;
        string text = _language.MapDestination + ": " + cachedName;
        if (requestedLocation is { } location)
        {
            text += $" ({location.X}, {location.Y})";
        }
        return new MapTravelDestinationSnapshot(mapId, requestedLocation, text);
    }
    /// <summary>
    /// Polled as a small state machine. With no task it may queue a plan and return false, while
    /// the task runs it returns false, and once the task completes it consumes the result. It
    /// returns true only when a new route was installed.
    /// </summary>
    private bool TryCompleteBackgroundMapTravelPlan(long timestamp)
    {
        if (_mapTravelPlanTask is null)
        {
            // Planning waits for the retry time, a goal, and history for the current map.
            if (timestamp < _mapTravelPlanRetryAt || _mapTravelGoal is not { } goal ||
                !_worldKnowledge.TryGetHistory(_mapId, out _))
            {
                return false;
            }
            // The spread expressions copy histories and portals into new collections, so the
            // worker never reads the live knowledge lists.
            var request = new MapTravelPlanRequest(
                _worldKnowledge.NavigationRevision,
                _mapId,
                _user.Location,
                goal,
                _user.Level,
                [.. _worldKnowledge.Histories],
                [.. _worldKnowledge.Portals],
                CaptureMovementOccupiedCells());
            StartBackgroundMapTravelPlan(request);
            return false;
        }
        if (!_mapTravelPlanTask.IsCompleted)
        {
            return false;
        }

        // The task, request and cancellation source are released before the result is read. The !
        // relies on the cancellation source always being set together with the task in
        // StartBackgroundMapTravelPlan.
        Task<MapTravelPlanResult> completed = _mapTravelPlanTask;
        _mapTravelPlanTask = null;
        _mapTravelPlanRequest = null;
        _mapTravelPlanCancellation!.Dispose();
        _mapTravelPlanCancellation = null;
        // The task has already completed, so GetResult does not block. Planner failures arrive in
        // result.Error and are rethrown here on the game thread, wrapped.
        MapTravelPlanResult result = completed.GetAwaiter().GetResult();
        _mapTravelDiagnostics.Record(
            result.OperationId,
            "plan.observed",
            $"found={result.Plan is not null} staticFound={result.StaticPlan is not null} error={result.Error is not null}");
        if (result.Error is not null)
        {
            throw new InvalidOperationException(
                "Background map travel planning failed.",
                result.Error);
        }

        // A result is kept only if the goal, navigation revision, map and origin still match the
        // snapshot. On discard the retry time is left unchanged, so a fresh plan can be queued on
        // the next poll.
        if (_mapTravelGoal != result.Request.Goal ||
            _worldKnowledge.NavigationRevision != result.Request.WorldRevision ||
            _mapId != result.Request.SourceMapId ||
            _user.Location != result.Request.Origin)
        {
            _mapTravelDiagnostics.Record(
                result.OperationId,
                "plan.discarded",
                "reason=state-changed");
            return false;
        }

        // With no usable plan, the handling depends on the goal's source.
        if (result.Plan is null)
        {
            if (result.Request.Goal.Source == MapTravelGoalSource.AutoHarvest)
            {
                FinishAutoHarvestTarget(timestamp);
                return false;
            }
            if (result.Request.Goal.Source == MapTravelGoalSource.AutoLoot)
            {
                FinishAutoLootTarget(timestamp);
                return false;
            }
            // For combat and follow goals, a missing static plan means no route exists at all. A
            // static plan with no live plan means occupants block the route, so only then are the
            // occupied cells handed to the hunting fallback.
            if (result.Request.Goal.Source is MapTravelGoalSource.AutoCombat
                or MapTravelGoalSource.AutoFollow)
            {
                if (TryGetAutoFollowContext(out GameScene.AutoFollowContext context))
                {
                    BeginAutoFollowHuntingFallback(
                        context,
                        result.StaticPlan is null
                            ? "no-static-route"
                            : "route-blocked",
                        result.StaticPlan is null
                            ? null
                            : result.Request.OccupiedCells);
                }
                else
                {
                    ClearAutoFollowTravel();
                }
                return false;
            }
            // The recovery plan is stored without returning. Execution falls through to the mining
            // check and the 250 ms retry below, so planning is still retried.
            if (result.StaticPlan is { } automaticTravelRecovery &&
                IsAutomaticTravelRecoverySource(
                    result.Request.Goal.Source))
            {
                _automaticTravelRecoveryPlan =
                    new AutomaticTravelRecoveryPlan(
                        result.Request,
                        automaticTravelRecovery);
            }
            else if (result.Request.Goal.Source == MapTravelGoalSource.AutoRoam)
            {
                ClearAutoRoamIntent();
                return false;
            }
            else if (result.Request.Goal.Source == MapTravelGoalSource.AutoReturn &&
                !IsAutoFollowExpected())
            {
                StopAutoPlay(_language.AutoReturnUnreachable);
                return false;
            }
            else if (result.Request.Goal.Source == MapTravelGoalSource.AutoTown)
            {
                // During the trip to town an unreachable goal stops auto-play. In the other town
                // phases the unreachable NPC is skipped by advancing _townNpcIndex.
                if (_townWorkPhase == TownWorkPhase.TravelToTown)
                {
                    StopAutoPlay(_language.AutoTownUnreachable);
                }
                else
                {
                    _townNpcIndex++;
                    _townActionPending = false;
                    ClearAutoTownTravel();
                }
                return false;
            }
            // This applies only to a combat goal with no combat target while mining, which the
            // code treats as the path to a mining wall.
            if (_miningIntent is not null && _autoCombatTarget is null &&
                result.Request.Goal.Source == MapTravelGoalSource.AutoCombat)
            {
                CancelMining("Mining stopped because the chosen wall cannot be reached.");
                return false;
            }
            ResetMapTravelRoute();
            // The expression is Stopwatch ticks per second times 250/1000. With a frequency of
            // 10,000,000 that is 2,500,000 ticks. Multiplying before dividing keeps the fraction
            // from truncating to zero.
            _mapTravelPlanRetryAt = timestamp + Stopwatch.Frequency * 250 / 1000;
            return false;
        }

        _automaticTravelRecoveryPlan = null;
        _mapTravelResolvedDestination = result.Plan.ResolvedDestination;
        _mapTravelRoute = result.Plan.CurrentRoute;
        _mapTravelRouteIndex = 0;
        _mapTravelPortal = result.Plan.CurrentPortal;
        _mapTravelSegments = result.Plan.Segments;
        _mapTravelNavigationRevision = result.Request.WorldRevision;
        // The route includes the origin cell. A single-point route toward a portal therefore means
        // the user already stands on the portal cell and only waits for the map change.
        _mapTravelAwaitingTransition = result.Plan.CurrentPortal is not null &&
            result.Plan.CurrentRoute.Count == 1;
        _activeMapTravelPlanDiagnosticId = result.OperationId;
        _mapTravelPlanMovementStarted = false;
        _mapTravelDiagnostics.Record(
            result.OperationId,
            "route.accepted",
            $"routeSteps={result.Plan.CurrentRoute.Count - 1} " +
                $"segments={result.Plan.Segments.Count} " +
                $"portal={(result.Plan.CurrentPortal is { } portal ? $"{portal.MovementId}:{portal.Side}" : "none")}");
        return true;
    }
    /// <summary>
    /// Any earlier plan is cancelled and the old route dropped before queuing, so at most one
    /// planning task is active. The operation id is written back to _mapTravelGoalDiagnosticId, so
    /// replans for the same goal keep logging under it.
    /// </summary>
    private void StartBackgroundMapTravelPlan(MapTravelPlanRequest request)
    {
        CancelBackgroundMapTravelPlan();
        ResetMapTravelRoute();
        long operationId = _mapTravelGoalDiagnosticId != 0
            ? _mapTravelGoalDiagnosticId
            : _mapTravelDiagnostics.NextOperationId();
        _mapTravelGoalDiagnosticId = operationId;
        long queuedAt = Stopwatch.GetTimestamp();
        _activeMapTravelPlanDiagnosticId = operationId;
        _mapTravelPlanMovementStarted = false;
        _mapTravelDiagnostics.Record(
            operationId,
            "plan.queued",
            $"source={request.Goal.Source} sourceMap={request.SourceMapId} " +
                $"destinationMap={request.Goal.MapId} revision={request.WorldRevision}");
        // Whether the static recovery plan is needed is decided here on the game thread, because
        // the check reads live map objects the worker does not see.
        bool useStaticRecoveryPlan = HasMonsterBlockedAutomaticTravelEgress(request);
        var cancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = cancellation.Token;
        _mapTravelPlanRequest = request;
        _mapTravelPlanCancellation = cancellation;
        _mapTravelNavigationRevision = request.WorldRevision;
        // The worker sees only the captured request and token, besides the planner and the
        // diagnostics, so the game thread can keep mutating state while planning runs.
        _mapTravelPlanTask = Task.Run(new MapTravelPlanWork
        {
            owner = this,
            operationId = operationId,
            queuedAt = queuedAt,
            useStaticRecoveryPlan = useStaticRecoveryPlan,
            request = request,
            cancellationToken = cancellationToken
        }.Run);
    }
    /// <summary>
    /// Only automatic recovery sources qualify. The method is true only when at least one
    /// neighbouring cell is in bounds, walkable and not a portal, and every such cell is both
    /// marked occupied in the request and held by an attackable monster.
    /// </summary>
    private bool HasMonsterBlockedAutomaticTravelEgress(
        MapTravelPlanRequest request)
    {
        if (!IsAutomaticTravelRecoverySource(
            request.Goal.Source))
        {
            return false;
        }

        var hasNeutralEgress = false;
        foreach (MapDirection direction in Enum.GetValues<MapDirection>())
        {
            Point offset = Shared.World.MovementRules.GetOffset(direction);
            var cell = new Point(
                request.Origin.X + offset.X,
                request.Origin.Y + offset.Y);
            // Out-of-bounds, blocked and portal cells are not exits, so they neither count as free
            // nor as blocked by monsters.
            if (cell.X < 0 || cell.Y < 0 ||
                cell.X >= _map.Width || cell.Y >= _map.Height ||
                _map.IsBlocked(cell.X, cell.Y) || IsPortalCell(cell.X, cell.Y))
            {
                continue;
            }
            hasNeutralEgress = true;
            // One exit that is unoccupied, or occupied by anything other than an attackable
            // monster, means the user is not walled in by monsters. If every neighbour was
            // skipped, hasNeutralEgress stays false and so does the result.
            if (!request.OccupiedCells.Contains(cell) ||
                !_objects.OfType<Client.World.Objects.MonsterObject>().Any(monster =>
                    IsEligiblePhysicalAttackTarget(monster) &&
                    monster.FinalLocation == cell))
            {
                return false;
            }
        }
        return hasNeutralEgress;
    }
    /// <summary>
    /// When any map changed, the running portal-route refresh is stopped before the caches are
    /// updated. The collision cache and the planner's portal cache are then synced, and a refresh
    /// for the changed maps is restarted afterwards. With no changes, only the two caches are
    /// synced.
    /// </summary>
    private void SynchronizeWorldNavigation(
        WorldKnowledgeCache knowledge,
        IReadOnlySet<long> changedMapIds)
    {
        if (changedMapIds.Count != 0)
        {
            CancelBackgroundPortalRouteCacheRefresh();
        }

        _mapCollisionCache.Synchronize(knowledge.Histories);
        _mapTravelPlanner.SynchronizePortalRouteCache(
            knowledge.NavigationRevision,
            changedMapIds);
        if (changedMapIds.Count != 0)
        {
            StartBackgroundPortalRouteCacheRefresh(knowledge, changedMapIds);
        }
    }
}
