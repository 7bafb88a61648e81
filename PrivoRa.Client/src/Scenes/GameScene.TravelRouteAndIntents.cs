/*
 * Keeps the scene's map-travel support state in order. A background task warms the planner's
 * portal-route cache from arrays copied out of world knowledge, and the scene later polls for its
 * result or cancels it. Cell predicates decide which tiles map travel may step on: portal tiles
 * count as walls unless they belong to the portal the route aims for, and tiles held by group
 * members or locally owned monsters are ignored. The remaining methods reset route state and clear
 * per-source auto-play intents, time per-object pickup suppression in stopwatch ticks, and judge
 * when moon-light is worth casting along a travel route.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Numerics;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Histories, portals and changed map ids are copied into local arrays and sets before
    /// Task.Run, so the worker never enumerates the knowledge cache's own collections while the
    /// game thread keeps changing them. The worker warms one map per history entry, each call given
    /// a single-map set.
    /// </summary>
    private void StartBackgroundPortalRouteCacheRefresh(
        WorldKnowledgeCache knowledge,
        IReadOnlySet<long> changedMapIds)
    {
        // The source is stored in _portalRouteCacheRefreshCancellation so the cancel method can
        // stop the worker. It is disposed only by the complete or cancel method.
        var cancellation = new CancellationTokenSource();
        var cancellationToken = cancellation.Token;
        // The revision is captured together with the snapshots, so the planner receives the
        // revision those copies belong to.
        var worldRevision = knowledge.NavigationRevision;
        var histories = knowledge.Histories.ToArray();
        var portals = knowledge.Portals.ToArray();
        var mapIds = changedMapIds.ToHashSet();
        var operationId = _mapTravelDiagnostics.NextOperationId();
        var queuedAt = Stopwatch.GetTimestamp();
        _mapTravelDiagnostics.Record(operationId, "warm.queued", $"revision={worldRevision} maps={mapIds.Count} " + $"portals={portals.Length}");
        _portalRouteCacheRefreshCancellation = cancellation;
        // The task returns the exception instead of throwing, so the game thread can rethrow it
        // later. A null result means the work finished or was cancelled.
        _portalRouteCacheRefreshTask = Task.Run(() =>
        {
            try
            {
                var started = Stopwatch.GetTimestamp();
                var portalCount = portals.Length;
                // Both timing figures measure the delay between queuing and the worker starting:
                // one at the moment of logging, the other at the start stamp.
                _mapTravelDiagnostics.Record(operationId, "warm.started", $"maps={mapIds.Count} portals={portalCount} " + $"waited={Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds:F1}ms " + $"histories={Stopwatch.GetElapsedTime(queuedAt, started).TotalMilliseconds:F1}ms");
                for (var index = 0; index < histories.Length; index++)
                {
                    // Checking before each map lets a cancel take effect between maps, as well as
                    // inside the planner, which receives the same token.
                    cancellationToken.ThrowIfCancellationRequested();
                    var mapStarted = Stopwatch.GetTimestamp();
                    // Builds this map's portal routes ahead of time for later route planning.
                    _mapTravelPlanner.WarmPortalRouteCache(
                        operationId,
                        worldRevision,
                        histories,
                        portals,
                        new HashSet<long> { histories[index].MapId },
                        cancellationToken);
                    _mapTravelDiagnostics.Record(
                        operationId,
                        "warm.map",
                        $"completed={index + 1}/{histories.Length} " +
                        $"elapsed={Stopwatch.GetElapsedTime(mapStarted).TotalMilliseconds:F1}ms");
                }

                _mapTravelDiagnostics.Record(
                    operationId,
                    "warm.done",
                    $"elapsed={Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds:F1}ms");
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and treated as a normal outcome, so the completion step
                // raises no error for it.
                _mapTravelDiagnostics.Record(
                    operationId,
                    "warm.cancelled",
                    $"completed={histories.Length} elapsed={Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds:F1}ms");
                return null;
            }
            catch (Exception exception)
            {
                _mapTravelDiagnostics.Record(
                    operationId,
                    "warm.failed",
                    $"elapsed={Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds:F1}ms " +
                    $"error={exception.GetType().Name}:{exception.Message}");
                return exception;
            }
        });
    }

    /// <summary>
    /// Meant to be polled, it returns at once until the task has finished. The fields are cleared
    /// before the result is read, so a rethrown failure leaves no stale task behind. For example, a
    /// worker that returned an IOException surfaces here as an InvalidOperationException with that
    /// IOException inside.
    /// </summary>
    private void CompleteBackgroundPortalRouteCacheRefresh()
    {
        var task = _portalRouteCacheRefreshTask;
        if (task is not { IsCompleted: true })
            return;

        _portalRouteCacheRefreshTask = null;
        // The null-forgiving operator relies on the start method storing the cancellation source
        // whenever it stores the task.
        _portalRouteCacheRefreshCancellation!.Dispose();
        _portalRouteCacheRefreshCancellation = null;
        var failure = task.GetAwaiter().GetResult();
        if (failure is not null)
            throw new InvalidOperationException("Background portal-route caching failed.", failure);
    }

    /// <summary>
    /// Does not wait for the worker. It signals the token and drops both references, and the worker
    /// stops at its next token check, inside the planner or between maps.
    /// </summary>
    private void CancelBackgroundPortalRouteCacheRefresh()
    {
        _portalRouteCacheRefreshCancellation?.Cancel();
        _portalRouteCacheRefreshCancellation?.Dispose();
        _portalRouteCacheRefreshCancellation = null;
        _portalRouteCacheRefreshTask = null;
    }

    /// <summary>
    /// A tile is open only when the map does not block it, it is not a portal or is the selected
    /// portal, and no counted object occupies it. For example, a free tile of some other portal
    /// stays closed, so routes cannot step through unintended portals.
    /// </summary>
    private bool IsMapTravelCellOpen(Point cell)
        => !_map.IsBlocked(cell.X, cell.Y) &&
           (!IsPortalCell(cell.X, cell.Y) || IsSelectedPortalCell(cell.X, cell.Y)) &&
           !IsPlayerMovementOccupied(cell.X, cell.Y);

    /// <summary>
    /// The set is rebuilt only when the current map or the navigation revision changes. The
    /// returned instance is the cached one, so callers that changed it would corrupt later lookups.
    /// </summary>
    private HashSet<Point> GetPortalCells()
    {
        var revision = _worldKnowledge.NavigationRevision;
        if (_portalCells is null || _portalCellsMapId != _mapId || _portalCellsNavigationRevision != revision)
        {
            _portalCells = _worldKnowledge.Portals
                .Where(portal => portal.SourceMapId == _mapId)
                .SelectMany(portal => portal.SourcePoints)
                .Select(point => new Point(point.X, point.Y))
                .ToHashSet();
            _portalCellsMapId = _mapId;
            _portalCellsNavigationRevision = revision;
        }

        return _portalCells;
    }

    private bool IsPortalCell(int x, int y)
        => GetPortalCells().Contains(new Point(x, y));

    /// <summary>
    /// Builds a set once, where IsSelectedPortalCell scans the portal list on each call. The
    /// requested tile of an auto-follow-portal goal on this map counts as selected even when no
    /// known portal lists it.
    /// </summary>
    private HashSet<Point> CaptureSelectedPortalCells()
    {
        var cells = _mapTravelPortal is { } key
            ? _worldKnowledge.Portals
                .Where(portal => portal.Key == key && portal.SourceMapId == _mapId)
                .SelectMany(portal => portal.SourcePoints)
                .Select(point => new Point(point.X, point.Y))
                .ToHashSet()
            : [];
        if (_mapTravelGoal is { } goal && goal.Source == MapTravelGoalSource.AutoFollowPortal &&
            goal.MapId == _mapId)
        {
            cells.Add(goal.RequestedLocation);
        }

        return cells;
    }

    /// <summary>
    /// The same rule as CaptureSelectedPortalCells, checked for one tile. Because &amp;&amp; binds
    /// tighter than ||, the result is either a goal match or a portal-key match.
    /// </summary>
    private bool IsSelectedPortalCell(int x, int y)
        => _mapTravelGoal is { } goal && goal.Source == MapTravelGoalSource.AutoFollowPortal &&
            goal.MapId == _mapId &&
            goal.RequestedLocation.X == x && goal.RequestedLocation.Y == y ||
           _mapTravelPortal is { } key && _worldKnowledge.Portals.Where(portal => portal.Key == key &&
                   portal.SourceMapId == _mapId)
               .SelectMany(portal => portal.SourcePoints)
               .Any(point => point.X == x && point.Y == y);

    /// <summary>
    /// A snapshot of the tiles that block the player's movement; objects on the same tile collapse
    /// into one entry.
    /// </summary>
    private HashSet<Point> CaptureMovementOccupiedCells()
    {
        var occupiedCells = new HashSet<Point>();
        foreach (var worldObject in _objects)
        {
            if (GetPlayerMovementOccupiedCell(worldObject) is { } cell)
                occupiedCells.Add(cell);
        }

        return occupiedCells;
    }

    /// <summary>
    /// Group members and monsters owned by a local combatant are left out, so routes may pass
    /// through their tiles.
    /// </summary>
    private Point? GetPlayerMovementOccupiedCell(MapObject worldObject)
        => worldObject switch
        {
            PlayerObject player when _groupMemberObjectIds.Contains(player.ObjectId) => null,
            MonsterObject monster when IsLocalCombatantOwner(monster.OwnerObjectId) => null,
            _ => GetMovementOccupiedCell(worldObject)
        };

    /// <summary>
    /// Living monsters and other living players block at FinalLocation, while NPCs block at their
    /// current Location. Dead monsters, dying or dead players, the user and any other object type
    /// never block.
    /// </summary>
    private Point? GetMovementOccupiedCell(MapObject worldObject)
        => worldObject switch
        {
            MonsterObject { IsDead: false } monster => monster.FinalLocation,
            PlayerObject player when !ReferenceEquals(player, _user) &&
                                     player.Action != MapObjectAction.Dying &&
                                     player.Action != MapObjectAction.Dead => player.FinalLocation,
            NpcObject npc => npc.Location,
            _ => null
        };

    /// <summary>
    /// Beyond ResetMapTravelRoute, this also drops any in-flight plan and zeroes the plan retry
    /// timestamp.
    /// </summary>
    private void InvalidateMapTravelRoute()
    {
        CancelBackgroundMapTravelPlan();
        ResetMapTravelRoute();
        _mapTravelPlanRetryAt = 0L;
    }

    /// <summary>
    /// _mapTravelGoal is left in place, so the goal survives and a new route can be planned for it.
    /// </summary>
    private void ResetMapTravelRoute()
    {
        _mapTravelRoute = null;
        _mapTravelRouteIndex = 0;
        _mapTravelStepPending = false;
        _mapTravelAwaitingTransition = false;
        _mapTravelPortal = null;
        _mapTravelSegments = [];
        _activeMapTravelPlanDiagnosticId = 0L;
        _mapTravelPlanMovementStarted = false;
    }

    /// <summary>
    /// Like the portal refresh cancel, the plan task is not awaited, only signalled and forgotten.
    /// </summary>
    private void CancelBackgroundMapTravelPlan()
    {
        _mapTravelPlanCancellation?.Cancel();
        _mapTravelPlanCancellation?.Dispose();
        _mapTravelPlanCancellation = null;
        _mapTravelPlanTask = null;
        _mapTravelPlanRequest = null;
    }

    /// <summary>
    /// Each Clear*Travel method drops the shared travel goal only when its own source set it.
    /// Clearing one automation therefore leaves travel started by another untouched.
    /// </summary>
    private void ClearAutoCombatTravel()
    {
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoCombat }) ClearMapTravel();
    }

    private void ClearAutoHarvestTravel()
    {
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoHarvest }) ClearMapTravel();
    }

    private void ClearAutoHarvestIntent()
    {
        _autoHarvestTarget = null;
        ClearAutoHarvestTravel();
    }

    private void ClearAutoRoamTravel()
    {
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoRoam }) ClearMapTravel();
    }

    private void ClearAutoRoamIntent()
    {
        _autoRoamDestination = null;
        ClearAutoRoamTravel();
    }

    /// <summary>
    /// Suppressing the finished target keeps auto pickup from choosing the same object again until
    /// the suppression expires.
    /// </summary>
    private void FinishAutoHarvestTarget(long timestamp)
    {
        if (_autoHarvestTarget is { } target)
            SuppressAutoPickup(_autoHarvestSuppressions, target.ObjectId, timestamp);
        ClearAutoHarvestIntent();
    }

    private void ClearAutoLootTravel()
    {
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoLoot }) ClearMapTravel();
    }

    private void ClearAutoLootIntent()
    {
        _autoLootTarget = null;
        ClearAutoLootTravel();
    }

    private void FinishAutoLootTarget(long timestamp)
    {
        if (_autoLootTarget is { } target)
            SuppressAutoPickup(_autoLootSuppressions, target.ObjectId, timestamp);
        ClearAutoLootIntent();
    }

    /// <summary>
    /// Expired entries are pruned on each insert, so the dictionary holds only live suppressions.
    /// The ToArray is needed because removing keys while enumerating the dictionary would throw.
    /// Suppressing an object again replaces its expiry.
    /// </summary>
    private static void SuppressAutoPickup(
        Dictionary<long, long> suppressions,
        long objectId,
        long timestamp)
    {
        foreach (var expiredObjectId in suppressions.Where(
                     entry => timestamp >= entry.Value
                 )
                 .Select(entry => entry.Key)
                 .ToArray())
            suppressions.Remove(expiredObjectId);
        suppressions[objectId] = timestamp +
                                 ToStopwatchTicks(AutoPickupRetrySuppressionMilliseconds);
    }

    /// <summary>
    /// An expired entry is removed lazily on lookup. A timestamp equal to the expiry counts as
    /// expired, matching the pruning rule above.
    /// </summary>
    private static bool IsAutoPickupSuppressed(
        Dictionary<long, long> suppressions,
        long objectId,
        long timestamp)
    {
        if (!suppressions.TryGetValue(objectId, out var expiry))
            return false;
        if (timestamp < expiry)
            return true;
        suppressions.Remove(objectId);
        return false;
    }

    private void ClearAutoCombatTargetIntent()
    {
        _autoCombatTarget = null;
        _autoCombatTargetPreferenceOverride = false;
        _autoKitingRetreating = false;
        ClearAutoCombatTravel();
    }

    private void ClearAutoCombatAndHarvestIntent()
    {
        ClearAutoCombatTargetIntent();
        ClearAutoHarvestIntent();
    }

    /// <summary>
    /// Clears combat, harvest and loot intents, together with any travel each of them owns.
    /// </summary>
    private void ClearAutoCombatIntent()
    {
        ClearAutoCombatAndHarvestIntent();
        ClearAutoLootIntent();
    }

    /// <summary>
    /// Keeps the current combat target and stops only the retreat and its travel.
    /// </summary>
    private void ResetAutoKitingIntent()
    {
        _autoKitingRetreating = false;
        ClearAutoCombatTravel();
    }

    /// <summary>
    /// A hunting map is recorded only when the user is on a non-zero map and alive. When following
    /// a leader is expected, the map comes from the leader or is cleared if that refresh fails.
    /// Town triggers already active at the start are recorded as suppressed.
    /// </summary>
    private void BeginAutoPlayRun()
    {
        ClearAutoFollowIntent();
        ResetAutoRoamState();
        _autoHuntingMapId = _mapId != 0L && _user?.IsDead == false ? _mapId : null;
        if (IsAutoFollowExpected() && !TryRefreshAutoHuntingMapFromLeader())
            _autoHuntingMapId = null;
        _autoReturnAttempts = 0;
        _returningToHuntingMap = false;
        _autoReturnRevivePending = false;
        _postDeathTownWorkPending = false;
        _automaticTravelRecoveryPlan = null;
        _autoPlayDiagnostics.Record(
            "run.begin",
            $"map={_mapId} user={_user?.Location.X},{_user?.Location.Y} " +
            $"profile={_user?.Appearance.Profile} class={_user?.Appearance.Class} " +
            $"kiting={_autoReturnSettings?.KitingEnabled == true} " +
            $"autoMelee={_autoReturnSettings?.AutoMeleeAttackEnabled == true} " +
            $"followLeader={IsAutoFollowExpected()}");
        _suppressedTownStartupTriggers = _isInRecognizedTown ? GetActiveTownTriggers() : TownTrigger.None;
    }

    /// <summary>
    /// Of the destination sources, only return-to-hunting, manual and click-map goals are cleared
    /// here. Goals from automation sources are cleared through ClearAutoCombatIntent and
    /// ResetAutoRoamState.
    /// </summary>
    private void InterruptAutoPlayRun()
    {
        _autoMountManualOverride = null;
        _contestRoomRecovery = false;
        _huntingJourneyRoute = null;
        _manualTravelIntent = null;
        CancelTravelCombat("interrupted");
        ClearAutoCombatIntent();
        ResetAutoRoamState();
        ClearAutoFollowIntent();
        if (_mapTravelGoal?.Source is MapTravelGoalSource.AutoReturnToHunting
            or MapTravelGoalSource.Manual
            or MapTravelGoalSource.ClickMap)
            ClearMapTravel();
        if (_townWorkPhase != TownWorkPhase.None) EndTownWork();
        _autoHuntingMapId = null;
        _autoReturnAttempts = 0;
        _returningToHuntingMap = false;
        _autoReturnRevivePending = false;
        _postDeathTownWorkPending = false;
        _automaticTravelRecoveryPlan = null;
        _suppressedTownStartupTriggers = TownTrigger.None;
        _autoCombatTargetSuppressions.Clear();
        _autoCombatRouteDistances = null;
        _autoCombatEngagementRoutes.Clear();
    }

    /// <summary>
    /// Lists the goal sources that travel toward a chosen destination, as opposed to automation
    /// sources such as combat, harvest, loot and roam.
    /// </summary>
    private static bool IsDestinationTravelSource(MapTravelGoalSource source)
        => source is MapTravelGoalSource.Manual or MapTravelGoalSource.ClickMap
            or MapTravelGoalSource.AutoFollowMap or MapTravelGoalSource.AutoFollowPortal
            or MapTravelGoalSource.AutoFollowPortalScroll or MapTravelGoalSource.AutoReturnToHunting;

    /// <summary>
    /// Returns true while waiting: before the due time, or while the user is away from the origin
    /// tile. Changing maps abandons the wait. Once the time has passed and the user is back at the
    /// origin, the wait ends and the route is invalidated so it is planned again from there.
    /// </summary>
    private bool IsWaitingForAutomaticDanceReturn(UserObject user, long timestamp)
    {
        if (_automaticDanceReturnDueAt == 0L)
            return false;
        if (_mapId != _automaticDanceOriginMapId)
        {
            _automaticDanceReturnDueAt = 0L;
            return false;
        }
        if (timestamp < _automaticDanceReturnDueAt || user.Location != _automaticDanceOrigin)
            return true;
        _automaticDanceReturnDueAt = 0L;
        InvalidateMapTravelRoute();
        return false;
    }

    /// <summary>
    /// Casts only when the spell is usable and affordable, at least six eligible monsters that
    /// cannot see hidden units could intercept the rest of the route, each expected hit exceeds 3%
    /// of max health, and projected health stays high enough.
    /// </summary>
    private bool TryCreatePortalMoonLight(
        UserObject user,
        int remainingRouteSteps,
        long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        if (!TryGetAutoUseMagic(MagicType.Mir2MoonLight, out var entry) ||
            !CanAffordAndCast(entry, timestamp))
            return false;

        var selector = CreateAutoAssassinSelector(timestamp);
        // Needs a current route, and takes the steps after the current index.
        var remainingRoute = _mapTravelRoute!.Skip(_mapTravelRouteIndex + 1).ToArray();
        var interceptors = _objects
            .OfType<MonsterObject>()
            .Where(monster => IsEligibleAutoCombatTarget(monster)
                              && !monster.CanSeeHidden
                              && CanInterceptTravelRoute(monster, remainingRoute)
                              && selector.GetExpectedIncomingDamagePerHit(monster)
                                  > user.MaxHealth * 0.03)
            .ToArray();
        if (interceptors.Length < 6)
            return false;
        var expectedHit = interceptors.Max(selector.GetExpectedIncomingDamagePerHit);
        var learned = entry.Learned!.Value;
        var drainPerSecond = entry.Definition.GetParameter(
            MagicParameterType.ResourceDrain,
            learned.Level);
        var addPerTick = entry.Definition.GetParameter(
            MagicParameterType.ResourceIntervalMilliseconds,
            learned.Level);
        // Travel is estimated at 600 ms per step, and ticks are found by rounding up. For example,
        // 10 steps give 6000 ms; with a 1000 ms interval that makes 6 ticks, and at a drain of 5
        // the drain totals 30.
        var travelMilliseconds = remainingRouteSteps * 600L;
        var estimatedTicks = addPerTick <= 0
            ? 0L
            : (travelMilliseconds + addPerTick - 1L) / addPerTick;
        var cost = entry.Definition.GetManaCost(learned.Level);
        // The cast cost and drain are subtracted from Health. For example, with max 1000, health
        // 900, cost 50, drain 30 and a strongest hit of 40, 820 is above 500 + 80 = 580, so the
        // cast goes ahead.
        var projectedHealth = user.Health - cost - estimatedTicks * drainPerSecond;
        if (projectedHealth <= user.MaxHealth / 2d + expectedHit * 2d)
            return false;
        var created = TryCreateAutoMagicCast(
            entry,
            user.ObjectId,
            user.Location,
            user.Direction,
            timestamp,
            out request);
        // The origin map is recorded only when the produced request is a magic cast.
        if (request is MagicCastGameActionRequest)
        {
            _automaticMoonLightOriginMapId = _mapId;
            _autoPlayDiagnostics.Record(
                "assassin.moon-light",
                $"interceptors={interceptors.Length} strongestHit={expectedHit:F3} " +
                $"routeSteps={remainingRouteSteps} drain={estimatedTicks * drainPerSecond} " +
                $"projectedHealth={projectedHealth:F3}");
        }

        return created;
    }
}
