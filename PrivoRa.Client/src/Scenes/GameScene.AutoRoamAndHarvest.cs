/*
 * Drives the scene's automatic play and mouse-driven actions. It ranks monsters as auto-combat
 * targets and works out whether a monster is pursuing the user, a group member or an object they
 * own. It also picks auto-harvest candidates, chooses far, least-recently-seen roam destinations,
 * and turns held mouse buttons into move, turn, attack, harvest or mining requests. Roaming shares
 * state across calls: an observation counter, a map from 8x8-cell regions to the counter value
 * when each was last near the user, and a queue of up to eight recent destination regions. Each
 * request builder returns null when there is nothing to send.
 */
#pragma warning disable IDE0005

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.AssetLibrary;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes
{
    internal sealed partial class GameScene : IDisposable
    {
        /// <summary>
        /// Applies only when the setting is on and the safe-zone geometry belongs to the current
        /// map and has at least one area. Only strictly lower-level monsters are ignored, and a
        /// monster with no Basic definition is never ignored.
        /// </summary>
        private bool IsIgnoredLowLevelTownMonster(MonsterObject monster)
        {
            return
                _autoReturnSettings?.IgnoreLowLevelTownMonsters == true &&
                _safeZoneGeometry is { Areas.Count: > 0 } geometry &&
                geometry.MapId == _mapId &&
                monster.Definition.Basic is { } basic &&
                basic.Level < _user.Level;
        }

        /// <summary>
        /// Lower numbers mean higher priority, so this is true when some present eligible target
        /// has a smaller number. Example: this monster scores 2 while an engaging spawner scores 0,
        /// so it returns true. With no eligible targets the best is int.MaxValue and the result is
        /// false.
        /// </summary>
        private bool IsLowerPriorityAutoCombatTarget(
            RemoteMapObject monster,
            Func<RemoteMapObject, bool> additionalEligibility = null)
        {
            return
                GetAutoCombatTargetPriority(monster) >
                GetBestPresentAutoCombatTargetPriority(additionalEligibility);
        }

        /// <summary>
        /// The caller supplies the distance in cells. An adjacent monster counts as engaged even
        /// when it targets someone outside the local side.
        /// </summary>
        private bool IsEngagedAutoCombatTarget(RemoteMapObject monster, int distance)
        {
            return
                distance <= 1 ||
                IsTargetingLocalCombatant(monster);
        }

        /// <summary>
        /// Returns 0 for an engaged aggressive spawner and 1 for any other engaged aggressive
        /// threat. Everything else, including passive monsters and unengaged ones, gets 2.
        /// </summary>
        private int GetAutoCombatTargetPriority(MonsterObject monster)
        {
            if (IsEngagedAggressiveAutoCombatThreat(monster))
            {
                return IsSpawnerAutoCombatMonster(monster.Definition) ? 0 : 1;
            }

            return 2;
        }

        /// <summary>
        /// Takes the minimum over eligible acquisition targets, narrowed by the optional filter. On
        /// an empty set it yields int.MaxValue, so any real priority compares as better.
        /// </summary>
        private int GetBestPresentAutoCombatTargetPriority(
            Func<RemoteMapObject, bool> additionalEligibility = null)
        {
            return _objects
                .OfType<RemoteMapObject>()
                .Where(monster =>
                    IsEligibleAutoCombatAcquisitionTarget(monster) &&
                    (additionalEligibility == null || additionalEligibility(monster)))
                .Select(GetAutoCombatTargetPriority)
                .DefaultIfEmpty(int.MaxValue)
                .Min();
        }

        /// <summary>
        /// Maps the numeric priority to a label for diagnostics output.
        /// </summary>
        private string DescribeAutoCombatTargetPriority(RemoteMapObject monster)
        {
            return GetAutoCombatTargetPriority(monster) switch
            {
                0 => "spawner",
                1 => "engaged-threat",
                _ => "normal"
            };
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so melee holds in any of three cases. These are a
        /// kiting retreat in progress, the current target being a player within one cell, or any
        /// adjacent monster being an engaged aggressive threat.
        /// </summary>
        private bool IsAutoPlayEngagedInMelee(UserObject user)
        {
            if (_autoKitingRetreating)
            {
                return true;
            }

            return
                _autoCombatTarget is RemotePlayerObject player &&
                    GetCellDistance(user.Location, player.FinalLocation) <= 1 ||
                _objects.OfType<MonsterObject>().Any(monster =>
                    GetCellDistance(user.Location, monster.FinalLocation) <= 1 &&
                    IsEngagedAggressiveAutoCombatThreat(monster));
        }

        /// <summary>
        /// All three conditions must hold: eligible, not passive, and pursuing the user, a group
        /// member or an object they own.
        /// </summary>
        private bool IsEngagedAggressiveAutoCombatThreat(MonsterObject monster)
        {
            return
                IsEligibleAutoCombatTarget(monster) &&
                !IsPassiveAutoCombatMonster(monster.Definition) &&
                IsTargetingLocalCombatant(monster);
        }

        /// <summary>
        /// A zero target id means the monster is unclaimed, so only a nonzero id that does not
        /// resolve to the local side counts as claimed.
        /// </summary>
        private bool IsClaimedByAnotherCombatant(MonsterObject monster)
        {
            return monster.TargetObjectId != 0 && !IsTargetingLocalCombatant(monster);
        }

        /// <summary>
        /// Testing for a zero id first skips the object lookup for monsters with no target.
        /// </summary>
        private bool IsTargetingLocalCombatant(MonsterObject monster)
        {
            return
                monster.TargetObjectId != 0 &&
                TryGetLocalPursuitTargetLocation(monster, out _);
        }

        private bool IsLocalCombatantOwner(long ownerObjectId)
        {
            return
                ownerObjectId == _user.ObjectId ||
                _groupMemberObjectIds.Contains(ownerObjectId);
        }

        /// <summary>
        /// Resolves the monster's target in a fixed order. It tries the user, then a monster or
        /// temporary player owned by the user or a group member, then a living visible group
        /// member. When auto-follow combat is active, it falls back to a same-map group roster
        /// entry. Visible objects report their final location rather than their current one.
        /// </summary>
        private bool TryGetLocalPursuitTargetLocation(MonsterObject monster, out Point location)
        {
            var targetObjectId = monster.TargetObjectId;

            if (targetObjectId == _user.ObjectId)
            {
                location = _user.Location;
                return true;
            }

            // SingleOrDefault throws if two objects in _objects share this id, so object ids must
            // stay unique there.
            var targetedObject = _objects.SingleOrDefault(value => value.ObjectId == targetObjectId);

            if (targetedObject is MonsterObject caster &&
                IsLocalCombatantOwner(caster.OwnerObjectId))
            {
                location = caster.FinalLocation;
                return true;
            }

            if (targetedObject is TemporaryPlayerObject temporaryOwner &&
                IsLocalCombatantOwner(temporaryOwner.OwnerObjectId))
            {
                location = temporaryOwner.FinalLocation;
                return true;
            }

            if (targetedObject is RemotePlayerObject targetedPlayer &&
                !targetedPlayer.IsDead &&
                _groupMemberObjectIds.Contains(targetedPlayer.ObjectId))
            {
                location = targetedPlayer.FinalLocation;
                return true;
            }

            if (IsAutoFollowCombatActive())
            {
                // A CharacterId of zero is treated as no matching roster member. Dead members and
                // members on another map are also rejected.
                var target = _groupState.Members.FirstOrDefault(
                    member => member.PlayerObjectId == targetObjectId);

                if (target.CharacterId != 0 &&
                    !target.IsDead &&
                    target.MapId == _mapId)
                {
                    location = new Point(target.X, target.Y);
                    return true;
                }
            }

            location = default;
            return false;
        }

        /// <summary>
        /// A corpse qualifies only when it has at least one harvest item and its AI is Guard, Tree
        /// or Haunted in either AI family.
        /// </summary>
        private static bool IsEligibleAutoHarvestTarget(MonsterObject monster)
        {
            return
                monster.IsDead &&
                monster.HarvestManifest is { Items.Count: > 0 } &&
                IsAutoHarvestMonster(monster);
        }

        private static bool IsAutoHarvestMonster(MonsterObject monster)
        {
            return
                monster.Definition.Mir2AI
                    is Mir2MonsterAI.Guard or Mir2MonsterAI.Tree or Mir2MonsterAI.Haunted ||
                monster.Definition.Mir3AI
                    is Mir3MonsterAI.Guard or Mir3MonsterAI.Tree or Mir3MonsterAI.Haunted;
        }

        /// <summary>
        /// Precondition: the monster must carry a harvest manifest, as IsEligibleAutoHarvestTarget
        /// ensures, or this throws. It returns false while harvesting is deferred at the current
        /// inventory revision or when no manifest item fits the inventory.
        /// </summary>
        private bool CanAttemptAutoHarvest(MonsterObject monster)
        {
            var manifest = monster.HarvestManifest
                ?? throw new InvalidOperationException(
                    "The auto-harvest target has no manifest.");

            return
                !monster.IsHarvestDeferred(_inventory.Revision) &&
                manifest.Items.Any(_inventory.CanGain);
        }

        /// <summary>
        /// The enclosed-escape check runs before anything else, so being hemmed in overrides
        /// roaming. The observation is recorded before a destination is chosen so the surroundings
        /// count as freshly seen. Example: at (100,100) with destination (105,107) the distance is
        /// 7, so intent is cleared and a new destination is picked in the same call. Null is
        /// returned when no region qualifies.
        /// </summary>
        private GameActionRequest CreateAutoRoamAction(UserObject user, long timestamp)
        {
            if (TryCreateEnclosedEscapeAction(user, timestamp, out var escapeAction))
            {
                return escapeAction;
            }

            RecordAutoRoamObservation(user.Location);
            Point destination;

            if (_autoRoamDestination is { } activeDestination &&
                GetCellDistance(user.Location, activeDestination) <= 8)
            {
                ClearAutoRoamIntent();
            }

            if (_autoRoamDestination is { } currentDestination)
            {
                destination = currentDestination;
            }
            else
            {
                if (!TrySelectAutoRoamDestination(out destination))
                {
                    return null;
                }

                // Only newly selected destinations enter the recent-region queue, not ones reused
                // across calls.
                RememberAutoRoamDestination(destination);
            }

            _autoRoamDestination = destination;
            var goal = new MapTravelGoal(
                _mapId,
                destination,
                false,
                MapTravelGoalSource.AutoRoam);

            // Replacing the goal and invalidating the route only when the goal differs keeps the
            // cached route while the same destination stays active.
            if (_mapTravelGoal != goal)
            {
                _mapTravelGoal = goal;
                InvalidateMapTravelRoute();
            }

            return CreateMapTravel(timestamp);
        }

        /// <summary>
        /// The user counts as enclosed when every neighbour is off the map, blocked, a portal,
        /// holds an eligible monster, or is movement-occupied. Any free neighbour returns false at
        /// once, and neighbours closed only by walls or players also give false. Portal cells are
        /// treated like walls here, so a free portal does not count as an exit.
        /// </summary>
        private bool TryCreateEnclosedEscapeAction(
            UserObject user,
            long timestamp,
            out GameActionRequest request)
        {
            request = null;
            var adjacentMonsters = new List<MonsterObject>();

            foreach (var neighbourDirection in Enum.GetValues<MapDirection>())
            {
                var offset = MovementRules.GetOffset(neighbourDirection);
                var cell = new Point(
                    user.Location.X + offset.X,
                    user.Location.Y + offset.Y);

                if (
                    cell.X < 0 ||
                    cell.Y < 0 ||
                    cell.X >= _map.Width ||
                    cell.Y >= _map.Height ||
                    _map.IsBlocked(cell.X, cell.Y) ||
                    IsPortalCell(cell.X, cell.Y))
                {
                    continue;
                }

                // Ordering by object id makes the choice deterministic when several eligible
                // monsters report the same cell.
                var monster = _objects
                    .OfType<MonsterObject>()
                    .Where(candidate =>
                        candidate.FinalLocation == cell &&
                        IsEligibleAutoCombatTarget(candidate))
                    .OrderBy(candidate => candidate.ObjectId)
                    .FirstOrDefault();

                if (monster is not null)
                {
                    adjacentMonsters.Add(monster);
                    continue;
                }

                if (IsPlayerMovementOccupied(cell.X, cell.Y))
                {
                    continue;
                }

                return false;
            }

            if (adjacentMonsters.Count == 0)
            {
                return false;
            }

            // OrderByDescending on a bool puts monsters targeting the user first, with the lowest
            // object id breaking ties.
            var target = adjacentMonsters
                .OrderByDescending(monster => monster.TargetObjectId == user.ObjectId)
                .ThenBy(monster => monster.ObjectId)
                .First();
            _autoCombatTarget = target;
            _autoCombatTargetPreferenceOverride = true;
            ClearAutoCombatTravel();
            ClearAutoRoamIntent();
            _autoPlayDiagnostics.Record(
                "combat.enclosed-escape",
                $"blockers={adjacentMonsters.Count} {DescribeAutoPlayTarget(user, target)}");

            // Returns true with a null request while the attack is on cooldown, so the caller does
            // not fall back to roaming during that tick.
            if (!user.CanAttack(timestamp))
            {
                return true;
            }

            var direction = MovementRules.GetDirection(
                target.FinalLocation.X - user.Location.X,
                target.FinalLocation.Y - user.Location.Y);
            var magic = SelectAutoAttackMagic(target, direction, timestamp);
            request = user.TryAttack(
                direction,
                magic,
                target.ObjectId,
                timestamp,
                out var attackRequest)
                ? new AttackGameActionRequest(attackRequest)
                : null;
            return true;
        }

        /// <summary>
        /// Portal cells are handed to the planner as a per-cell test. Reachable cells eight or
        /// fewer steps away, or movement-occupied, are dropped, and the rest are grouped by 8x8
        /// region. Regions with the oldest observation are kept, preferring those outside the
        /// recent-destination queue unless all of them are in it. Routes within eight steps of the
        /// longest survive. Example: 40, 35 and 30 steps give a threshold of 32, leaving 40 and 35
        /// for the random pick.
        /// </summary>
        private bool TrySelectAutoRoamDestination(out Point destination)
        {
            var portalCells = GetPortalCells();
            var movementOccupied = CaptureMovementOccupiedCells();
            var reachable = MapPathPlanner.FindReachableStepDistances(
                _map,
                (x, y) => portalCells.Contains(new Point(x, y)),
                _user.Location);
            // Each region keeps its farthest reachable cell and that cell's step count, so the
            // destination is the deepest point of the region.
            var regions = new Dictionary<Point, (Point LastStep, int Steps)>();

            foreach (var (step, stepCount) in reachable)
            {
                if (stepCount <= 8 || movementOccupied.Contains(step))
                {
                    continue;
                }

                var region = GetAutoRoamCoverageRegion(step);

                // Only a strictly longer route replaces the stored one, so equal-length ties keep
                // whichever cell the enumeration gave first.
                if (!regions.TryGetValue(region, out var current) ||
                    current.Steps < stepCount)
                {
                    regions[region] = (step, stepCount);
                }
            }

            if (regions.Count == 0)
            {
                destination = default;
                return false;
            }

            var oldestObservation = regions.Keys.Min(GetAutoRoamRegionObservation);
            var hasUnattemptedRegion = regions.Keys.Any(region =>
                GetAutoRoamRegionObservation(region) == oldestObservation &&
                !_autoRoamRecentDestinationRegions.Contains(region));
            var oldestRegions = regions
                .Where(pair =>
                    GetAutoRoamRegionObservation(pair.Key) == oldestObservation &&
                    (!hasUnattemptedRegion ||
                        !_autoRoamRecentDestinationRegions.Contains(pair.Key)))
                .ToArray();
            var longestRoute = oldestRegions.Max(pair => pair.Value.Steps);
            var longRoutes = oldestRegions
                .Where(pair => pair.Value.Steps >= longestRoute - 8)
                .ToArray();
            var selected = longRoutes[Random.Shared.Next(longRoutes.Length)];
            destination = selected.Value.LastStep;
            _autoPlayDiagnostics.Record(
                "roam.destination-selected",
                $"destination={destination.X},{destination.Y} " +
                $"routeSteps={selected.Value.Steps} " +
                $"region={selected.Key.X},{selected.Key.Y} " +
                $"lastObserved={oldestObservation} observation={_autoRoamObservationSequence} " +
                $"componentCells={reachable.Count} candidateRegions={regions.Count}");
            return true;
        }

        /// <summary>
        /// Standing still does not advance the counter. Otherwise every region overlapping a square
        /// of radius MaximumRemotePlayerSoundDistance around the user is stamped with the new
        /// value. Bounds are clamped to the map before dividing, so an X of 5 with a larger radius
        /// starts at region column 0 rather than a negative index.
        /// </summary>
        private void RecordAutoRoamObservation(Point location)
        {
            if (_autoRoamLastObservedLocation == location)
            {
                return;
            }

            _autoRoamLastObservedLocation = location;
            var observation = ++_autoRoamObservationSequence;
            var firstRegionX = Math.Max(0, location.X - MaximumRemotePlayerSoundDistance) / 8;
            var lastRegionX = Math.Min(
                _map.Width - 1,
                location.X + MaximumRemotePlayerSoundDistance) / 8;
            var firstRegionY = Math.Max(0, location.Y - MaximumRemotePlayerSoundDistance) / 8;
            var lastRegionY = Math.Min(
                _map.Height - 1,
                location.Y + MaximumRemotePlayerSoundDistance) / 8;

            for (var y = firstRegionY; y <= lastRegionY; y++)
            {
                for (var x = firstRegionX; x <= lastRegionX; x++)
                {
                    _autoRoamRegionObservations[new Point(x, y)] = observation;
                }
            }
        }

        /// <summary>
        /// Integer division groups cells into 8x8 regions, so (17,9) falls in region (2,1).
        /// </summary>
        private static Point GetAutoRoamCoverageRegion(Point location) =>
            new(location.X / 8, location.Y / 8);

        /// <summary>
        /// Regions never observed return 0, which is below any stamped value since stamps start at
        /// 1. Unseen regions therefore rank as oldest.
        /// </summary>
        private long GetAutoRoamRegionObservation(Point region) =>
            _autoRoamRegionObservations.GetValueOrDefault(region);

        /// <summary>
        /// Keeps a FIFO of the last eight destination regions, and the same region may appear more
        /// than once.
        /// </summary>
        private void RememberAutoRoamDestination(Point destination)
        {
            _autoRoamRecentDestinationRegions.Enqueue(
                GetAutoRoamCoverageRegion(destination));
            while (_autoRoamRecentDestinationRegions.Count > 8)
            {
                _autoRoamRecentDestinationRegions.Dequeue();
            }
        }

        /// <summary>
        /// Clearing the last observed location makes the next RecordAutoRoamObservation stamp
        /// regions even if the user has not moved.
        /// </summary>
        private void ResetAutoRoamExploration()
        {
            _autoRoamRegionObservations.Clear();
            _autoRoamRecentDestinationRegions.Clear();
            _autoRoamLastObservedLocation = null;
            _autoRoamObservationSequence = 0;
        }

        /// <summary>
        /// Drops both the current roam intent and all exploration memory, so roaming restarts as if
        /// the map were unseen.
        /// </summary>
        private void ResetAutoRoamState()
        {
            ClearAutoRoamIntent();
            ResetAutoRoamExploration();
        }

        /// <summary>
        /// A cell is usable only if it is in bounds, unblocked, not a portal, not
        /// movement-occupied, and inside the follow leash.
        /// </summary>
        private bool IsAutoPositionAvailable(Point cell)
        {
            return
                cell.X >= 0 &&
                cell.Y >= 0 &&
                cell.X < _map.Width &&
                cell.Y < _map.Height &&
                !_map.IsBlocked(cell.X, cell.Y) &&
                !IsPortalCell(cell.X, cell.Y) &&
                !IsMovementOccupied(cell.X, cell.Y) &&
                IsWithinAutoFollowLeash(cell);
        }

        /// <summary>
        /// The leash applies only when auto-follow combat is active and an online leader is on this
        /// map; otherwise every cell passes. The roster position is replaced by the visible
        /// leader's final location when the leader is in view, and cells within 10 by the follow
        /// policy's distance are allowed.
        /// </summary>
        private bool IsWithinAutoFollowLeash(Point cell)
        {
            if (!IsAutoFollowCombatActive() ||
                _groupState.Leader is not { } leader ||
                !leader.IsOnline ||
                leader.MapId != _mapId)
            {
                return true;
            }

            var leaderLocation = new Point(leader.X, leader.Y);

            if (leader.PlayerObjectId != 0 &&
                _objects
                    .OfType<RemotePlayerObject>()
                    .SingleOrDefault(player => player.ObjectId == leader.PlayerObjectId) is { } visibleLeader)
            {
                leaderLocation = visibleLeader.FinalLocation;
            }

            return GroupFollowPositionPolicy.GetDistance(leaderLocation, cell) <= 10;
        }

        /// <summary>
        /// Uses Chebyshev distance, where diagonal steps count as one: (0,0) to (3,-5) gives 5.
        /// </summary>
        private static int GetCellDistance(Point left, Point right)
        {
            return Math.Max(
                Math.Abs(left.X - right.X),
                Math.Abs(left.Y - right.Y));
        }

        private void PlayPlayerSound(PlayerObject source, RuntimeAudio audio)
        {
            if (IsPlayerSoundAudible(source))
            {
                _audioDevice.PlayPlayerEffect(audio);
            }
        }

        /// <summary>
        /// The user's own sounds always play, while other players are heard within
        /// MaximumRemotePlayerSoundDistance cells of the user's current location.
        /// </summary>
        private bool IsPlayerSoundAudible(PlayerObject source)
        {
            return
                source is UserObject ||
                GetCellDistance(_user.Location, source.Location) <=
                    MaximumRemotePlayerSoundDistance;
        }

        /// <summary>
        /// With no button held, this falls through to the target action. Otherwise checks run in
        /// order: Left+Shift attacks in place with no target id, and Left+Alt harvests. Left then
        /// tries mining, routed through auto play when enabled, and Right within one cell turns. A
        /// Left press on the user's own cell does nothing, and anything else moves, with the move
        /// flag set only for the right button.
        /// </summary>
        private GameActionRequest CreateMovement(
            long timestamp,
            bool shiftHeld,
            bool altHeld)
        {
            if (_activeMovementButton == MouseButtons.None)
            {
                return CreateTargetAction(timestamp, shiftHeld);
            }

            var screen = Viewport.Scale.ToLogical(_pointer);

            if (!Viewport.Bounds.Contains(screen))
            {
                return null;
            }

            var user = _user;
            var cell = _renderer.ScreenToCell(screen);
            var deltaX = cell.X - user.Location.X;
            var deltaY = cell.Y - user.Location.Y;

            // When the pointer lies in the user's own cell, the offset from the viewport centre
            // sets the direction. A pointer right of and below centre gives (1,1), and a pointer
            // exactly at centre gives no action.
            if (deltaX == 0 && deltaY == 0)
            {
                deltaX = Math.Sign(
                    screen.X - (Viewport.Bounds.Left + Viewport.Bounds.Width / 2f));
                deltaY = Math.Sign(
                    screen.Y - (Viewport.Bounds.Top + Viewport.Bounds.Height / 2f));

                if (deltaX == 0 && deltaY == 0)
                {
                    return null;
                }
            }

            var direction = MovementRules.GetDirection(deltaX, deltaY);

            if (_activeMovementButton == MouseButtons.Left && shiftHeld)
            {
                _targetedMonster = null;
                var magic = SelectAttackMagic(
                    direction,
                    timestamp,
                    HasLivingMonsterAtOffset(MovementRules.GetOffset(direction)));
                return user.TryAttack(direction, magic, 0, timestamp, out var request)
                    ? new AttackGameActionRequest(request)
                    : null;
            }

            if (_activeMovementButton == MouseButtons.Left && altHeld)
            {
                _targetedMonster = null;
                return user.TryHarvest(direction, timestamp, out var request)
                    ? new HarvestGameActionRequest(request)
                    : null;
            }

            if (_activeMovementButton == MouseButtons.Left &&
                TryStartMining(direction))
            {
                return _autoPlayEnabled
                    ? CreateAutoPlayAction(timestamp)
                    : CreateMiningAction(timestamp);
            }

            // Turning and moving use this initial mouse direction, while the attack, harvest and
            // mining branches above use the direction from MovementRules.
            var turnDirection = GetInitialMouseMovementDirection(deltaX, deltaY);

            if (_activeMovementButton == MouseButtons.Right &&
                Math.Max(
                    Math.Abs(cell.X - user.Location.X),
                    Math.Abs(cell.Y - user.Location.Y)) <= 1)
            {
                return user.TryTurn(turnDirection, timestamp, out var turnRequest)
                    ? new MovementGameActionRequest(turnRequest)
                    : null;
            }

            // The cell comparison, not the adjusted deltas, decides this, so a left press on the
            // user's own cell never moves even though a direction was derived.
            if (_activeMovementButton == MouseButtons.Left && cell == user.Location)
            {
                return null;
            }

            return user.TryMove(
                _map,
                IsMovementOccupiedOrProtectedDoor,
                turnDirection,
                _activeMovementButton == MouseButtons.Right,
                timestamp,
                out var movementRequest)
                ? new MovementGameActionRequest(movementRequest)
                : null;
        }
    }
}
