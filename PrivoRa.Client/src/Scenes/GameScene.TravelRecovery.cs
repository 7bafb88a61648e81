/*
 * Builds the action automatic travel takes when the route toward a travel goal is stuck next to
 * the player. CreateAutomaticTravelRecoveryAction first checks that the stored recovery plan still
 * matches the current goal, map and position, and that each neighbouring static exit holds an
 * eligible monster. It then walks a fixed ladder of options until one yields a request. The
 * helpers below decide whether a dash or push would leave a free, safe cell beyond the monsters
 * and pick the skill variant for the character's profile. Most branches that yield a magic cast
 * invalidate the map travel route so it is planned again.
 */
#nullable disable
namespace PrivoRa.Client.Scenes;

using Vortice.Direct2D1;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Drawing.Drawing2D;

/// <summary>
/// The in-game world scene - the main gameplay scene.
/// Manages the player's interactions with the world, other players, and monsters.
/// </summary>
internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns null when recovery does not apply or no option produces a request. The options are
    /// tried in priority order, and the first success wins: ignored-blocker combat, Mir3 warrior
    /// Interchange, shoulder dash along the route, shoulder dash toward another blocked exit, Mir3
    /// taoist recovery, Mir3 wizard kiting, repulsion skills, the dance move, and finally a
    /// physical attack on the monster in the next route cell.
    /// </summary>
    private GameActionRequest CreateAutomaticTravelRecoveryAction(
        UserObject user,
        long timestamp)
    {
        // The cached plan is only usable if it was made for this exact goal, on this map, from the
        // cell the user now stands on; any move or goal change makes the whole method return null.
        if (_mapTravelGoal is not { } goal
            || !IsAutomaticTravelRecoverySource(goal.Source)
            || _automaticTravelRecoveryPlan is not { } recovery
            || recovery.Request.Goal != goal
            || recovery.Request.SourceMapId != _mapId
            || recovery.Request.Origin != user.Location)
        {
            return null;
        }

        MapTravelPlan travelPlan = recovery.Plan;
        // At least two cells are needed because index 1 is the next step, and every later branch
        // reads it.
        if (travelPlan.CurrentRoute.Count < 2 ||
            travelPlan.CurrentRoute[0] != user.Location)
            return null;

        // Index 1 is passed so the blocker check looks at the next route cell rather than the
        // user's own.
        if (TryBeginIgnoredMonsterBlockerCombat(
                goal,
                travelPlan.CurrentRoute,
                1))
            return CreateAutoPlayAction(timestamp);

        // Every neighbouring cell that counts as a static exit must hold an eligible monster. A
        // single free exit, or no exit at all, ends recovery with null.
        bool permanentEgressBlocked = false;
        foreach (MapDirection blockedDirection in
                 Enum.GetValues<MapDirection>())
        {
            Point offset = MovementRules.GetOffset(blockedDirection);
            Point cell = new(user.Location.X + offset.X, user.Location.Y + offset.Y);
            if (!IsAutomaticTravelStaticExit(cell, travelPlan.CurrentPortal))
                continue;

            permanentEgressBlocked = true;
            if (!_objects.OfType<MonsterObject>().Any(monster =>
                IsEligiblePhysicalAttackTarget(monster) &&
                monster.FinalLocation == cell))
                return null;
        }
        if (!permanentEgressBlocked)
            return null;

        // For example, standing at (10,10) with route[1] at (11,10), the direction comes from the
        // offset (1,0).
        Point bestNext = travelPlan.CurrentRoute[1];
        MapDirection routeDirection = MovementRules.GetDirection(
            bestNext.X - user.Location.X,
            bestNext.Y - user.Location.Y);
        // Zero when a dash in the route direction is not possible. Otherwise it is an estimate of
        // how many cells the dash moves, compared against Interchange's route index.
        int dashProgress = GetAutomaticShoulderDashProgress(
            user,
            routeDirection,
            timestamp);
        // Interchange wins only when its target sits strictly further along the route than the
        // dash would reach, so a tie goes to shoulder dash.
        if (goal.Source == MapTravelGoalSource.AutoCombat &&
            user.Appearance.Profile == MirProfile.Mir3 &&
            user.Appearance.Class == CharacterClass.Warrior &&
            TrySelectBlockedInterchange(
                travelPlan,
                timestamp,
                out MonsterObject interchangeTarget,
                out int interchangeProgress,
                out MagicWindowEntry interchangeEntry) &&
            interchangeProgress > dashProgress)
        {
            MapDirection interchangeDirection =
                MovementRules.GetDirection(
                    interchangeTarget.FinalLocation.X - user.Location.X,
                    interchangeTarget.FinalLocation.Y -
                        user.Location.Y);
            _autoPlayDiagnostics.Record(
                "warrior.mir3-recovery",
                $"selected=Interchange interchangeProgress={interchangeProgress} " +
                $"dashProgress={dashProgress} target={interchangeTarget.ObjectId}");
            bool interchangeCreated = TryCreateAutoMagicCast(
                    interchangeEntry,
                    interchangeTarget.ObjectId,
                    interchangeTarget.FinalLocation,
                    interchangeDirection,
                    timestamp,
                    out GameActionRequest interchangeRequest);
            // The route is invalidated whenever the out request is a magic cast, even though the
            // result is then discarded if the create call reported failure.
            if (interchangeRequest is MagicCastGameActionRequest)
                InvalidateMapTravelRoute();
            if (!interchangeCreated)
                return null;
            return interchangeRequest;
        }
        // A dash that succeeds here may still return a request that is not a magic cast; that
        // request is returned without invalidating the route or recording diagnostics.
        if (TryCreateAutomaticTravelShoulderDash(
                user,
                routeDirection,
                timestamp,
                out GameActionRequest request))
        {
            if (request is MagicCastGameActionRequest)
            {
                if (user.Appearance.Profile == MirProfile.Mir3 &&
                    user.Appearance.Class == CharacterClass.Warrior)
                {
                    int reportedInterchangeProgress = 0;
                    // Only recomputed for the diagnostic entry, so the log shows both progress
                    // values that were compared.
                    if (goal.Source == MapTravelGoalSource.AutoCombat &&
                        TrySelectBlockedInterchange(
                            travelPlan,
                            timestamp,
                            out _,
                            out int candidateProgress,
                            out _))
                        reportedInterchangeProgress = candidateProgress;
                    _autoPlayDiagnostics.Record(
                        "warrior.mir3-recovery",
                        $"selected=ShoulderDash dashProgress={dashProgress} " +
                        $"interchangeProgress={reportedInterchangeProgress}");
                }
                InvalidateMapTravelRoute();
            }
            return request;
        }

        // Second dash attempt: toward any other static exit that a monster occupies, skipping the
        // route direction already tried above.
        foreach (MapDirection blockedDirection in
                 Enum.GetValues(typeof(MapDirection))
                     .Cast<MapDirection>())
        {
            if (blockedDirection == routeDirection)
                continue;
            Point offset = MovementRules.GetOffset(blockedDirection);
            Point cell = new(
                user.Location.X + offset.X,
                user.Location.Y + offset.Y);
            if (!IsAutomaticTravelStaticExit(cell, travelPlan.CurrentPortal) ||
                !_objects.OfType<MonsterObject>().Any(monster =>
                    IsEligiblePhysicalAttackTarget(monster) &&
                    monster.FinalLocation == cell))
                continue;
            if (!TryCreateAutomaticTravelShoulderDash(
                    user,
                    blockedDirection,
                    timestamp,
                    out request))
                continue;
            if (request is MagicCastGameActionRequest)
                InvalidateMapTravelRoute();
            return request;
        }

        if (TryCreateAutomaticTaoistBlockedTravelRecovery(
                user,
                travelPlan,
                routeDirection,
                timestamp,
                out request))
        {
            if (request is MagicCastGameActionRequest)
                InvalidateMapTravelRoute();
            return request;
        }

        if (goal.Source == MapTravelGoalSource.AutoCombat &&
            user.Appearance.Profile == MirProfile.Mir3 &&
            user.Appearance.Class == CharacterClass.Wizard &&
            _autoCombatTarget is MonsterObject kitingTarget)
        {
            // Wizard kiting gets every monster currently counted as a kiting safety threat, plus
            // the current retreat flag.
            MonsterObject[] attackers = _objects.OfType<MonsterObject>()
                .Where(monster => IsAutoKitingSafetyThreat(monster, timestamp))
                .ToArray();
            if (TryCreateAutoWizardKitingRecovery(
                    user,
                    kitingTarget,
                    attackers,
                    _autoKitingRetreating,
                    timestamp,
                    out GameActionRequest kitingRequest))
            {
                if (kitingRequest is MagicCastGameActionRequest)
                    InvalidateMapTravelRoute();
                return kitingRequest;
            }
        }
        if (TryCreateAutomaticTravelRepulsion(
                user,
                timestamp,
                out GameActionRequest repulsionRequest))
        {
            if (repulsionRequest is MagicCastGameActionRequest)
                InvalidateMapTravelRoute();
            return repulsionRequest;
        }
        if (TryCreateAutomaticTravelDance(
                user,
                travelPlan,
                timestamp,
                out GameActionRequest danceRequest))
        {
            if (danceRequest is MagicCastGameActionRequest)
                InvalidateMapTravelRoute();
            return danceRequest;
        }

        // Last resort: the lowest-id eligible monster on the next route cell. If that cell has no
        // such monster, nothing can be done and null is returned.
        MonsterObject blocker = _objects.OfType<MonsterObject>()
            .Where(monster =>
                IsEligiblePhysicalAttackTarget(monster) &&
                monster.FinalLocation == bestNext)
            .OrderBy(monster => monster.ObjectId)
            .FirstOrDefault();
        if (blocker is null)
            return null;

        // Dismounting takes priority over the attack, so the attack is issued on a later call.
        if (TryDismountForAction(timestamp, out GameActionRequest dismountRequest))
            return dismountRequest;

        // The attack always faces the route direction, so it hits the blocker on route[1].
        MagicType attackMagic =
            SelectAttackMagic(routeDirection, timestamp, true, true);
        if (!user.TryAttack(
                routeDirection,
                attackMagic,
                blocker.ObjectId,
                timestamp,
                out AttackRequestMessage attack))
            return null;

        InvalidateMapTravelRoute();
        return new AttackGameActionRequest(attack);
    }

    /// <summary>
    /// Mir3 taoist only. It first tries Combat Kick on a lower-level blocker in the next route
    /// cell. Otherwise it falls back to Transparency toward a free route cell further ahead. It
    /// relies on the caller having checked that the route has at least two cells.
    /// </summary>
    private bool TryCreateAutomaticTaoistBlockedTravelRecovery(
        UserObject user,
        MapTravelPlan staticPlan,
        MapDirection blockedDirection,
        long timestamp,
        out GameActionRequest request)
    {
        request = null;
        if (user.Appearance.Profile != MirProfile.Mir3 ||
            user.Appearance.Class != CharacterClass.Taoist)
            return false;

        // Index 1 is the next step; the blocked direction passed in is the direction from the user
        // to this cell.
        Point blockedCell = staticPlan.CurrentRoute[1];
        MonsterObject blocker = _objects.OfType<MonsterObject>()
            .Where(monster =>
                IsEligiblePhysicalAttackTarget(monster) &&
                monster.FinalLocation == blockedCell)
            .OrderBy(monster => monster.ObjectId)
            .FirstOrDefault();
        // The kick needs a blocker whose level is strictly below the user's, and a learned,
        // affordable kick.
        if (blocker?.Definition.Basic is
                { Level: var blockerLevel } &&
            blockerLevel < user.Level &&
            TryGetAutoUseMagic(MagicType.Mir3TaoistCombatKick, out MagicWindowEntry flameKickEntry) &&
            CanAffordAndCast(flameKickEntry, timestamp))
        {
            // The landing cell is one step beyond the blocker in the same direction. For example,
            // user (5,5), blocker (6,5), direction (1,0) gives (7,5).
            Point blockerOffset = MovementRules.GetOffset(blockedDirection);
            Point destination = new(
                blockedCell.X + blockerOffset.X,
                blockedCell.Y + blockerOffset.Y);
            // If the landing cell is off the map, blocked, a portal or occupied, the kick is
            // skipped and the Transparency fallback is tried instead.
            if (destination.X >= 0 &&
                destination.Y >= 0 &&
                destination.X < _map.Width &&
                destination.Y < _map.Height &&
                !_map.IsBlocked(destination.X, destination.Y) &&
                !IsPortalCell(destination.X, destination.Y) &&
                !IsMovementOccupied(destination.X, destination.Y))
            {
                _autoPlayDiagnostics.Record(
                    "taoist.travel-recovery",
                    $"selected=CombatKick blocker={blocker.ObjectId} " +
                    $"destination={destination.X},{destination.Y}");
                // Target id 0 and the user's own cell: the kick is aimed by direction, not by
                // object.
                return TryCreateAutoMagicCast(
                    flameKickEntry,
                    0,
                    user.Location,
                    blockedDirection,
                    timestamp,
                    out request);
            }
        }

        if (!TryGetAutoUseMagic(
                MagicType.Mir3Transparency,
                out MagicWindowEntry transparencyEntry) ||
            !CanAffordAndCast(transparencyEntry, timestamp))
            return false;

        // TakeWhile stops at the first route cell further than 10 from the user, even if later
        // cells come back within range. Among the cells before it, the last free one is chosen, so
        // the farthest usable point along the route wins.
        Point? destination2 = staticPlan.CurrentRoute
            .Skip(1)
            .TakeWhile(cell => GetCellDistance(user.Location, cell) <= 10)
            .Where(cell =>
                cell.X >= 0 &&
                cell.Y >= 0 &&
                cell.X < _map.Width &&
                cell.Y < _map.Height &&
                !_map.IsBlocked(cell.X, cell.Y) &&
                !IsPortalCell(cell.X, cell.Y) &&
                !IsMovementOccupied(cell.X, cell.Y))
            .Select(cell => (Point?)cell)
            .LastOrDefault();
        // No free in-range route cell means Transparency has nowhere to go.
        if (!destination2.HasValue)
            return false;

        _autoPlayDiagnostics.Record(
            "taoist.travel-recovery",
            $"selected=Transparency destination={destination2.Value.X}," +
            $"{destination2.Value.Y}");
        return TryCreateAutoMagicCast(
            transparencyEntry,
            0,
            destination2.Value,
            GetTaoistDirection(user, destination2.Value),
            timestamp,
            out request);
    }

    /// <summary>
    /// Picks the Mir3 or Mir2 dash by the character's profile. It casts only when the skill is
    /// usable and the dash would open a safe exit.
    /// </summary>
    private bool TryCreateAutomaticTravelShoulderDash(
        UserObject user,
        MapDirection direction,
        long timestamp,
        out GameActionRequest request)
    {
        request = null;
        MagicType skillType = user.Appearance.Profile == MirProfile.Mir3
            ? MagicType.Mir3ShoulderDash
            : MagicType.Mir2ShoulderDash;
        if (!TryGetAutoUseMagic(skillType, out MagicWindowEntry entry) ||
            !CanAffordAndCast(entry, timestamp) ||
            !CanShoulderDashCreateAutomaticEgress(user, entry, direction))
            return false;

        return TryCreateAutoMagicCast(
            entry,
            0,
            user.Location,
            direction,
            timestamp,
            out request);
    }

    /// <summary>
    /// True when dashing in the given direction pushes an acceptable set of monsters and the user
    /// ends next to a free cell. Every cell on the dash path must be safe and free of non-monster
    /// occupants.
    /// </summary>
    private bool CanShoulderDashCreateAutomaticEgress(
        UserObject user,
        MagicWindowEntry entry,
        MapDirection direction)
    {
        // Assumes the entry carries learned data, which the callers obtain through
        // TryGetAutoUseMagic before calling here.
        LearnedMagic learned = entry.Learned!.Value;
        MagicDefinition definition = entry.Definition;
        int dashDistance;
        // The Mir3 dash length is the upper bound of the power range at the learned level, but
        // never less than 1.
        if (definition.Type == MagicType.Mir3ShoulderDash)
        {
            (int, int) powerRange = definition.GetPowerRange(learned.Level);
            int maximumPower = powerRange.Item2;
            dashDistance = Math.Max(1, maximumPower);
        }
        else
        {
            int range = definition.GetParameter(
                MagicParameterType.MaximumDistance,
                learned.Level);
            int enhancedRange = definition.GetParameter(
                MagicParameterType.DistanceVariance,
                learned.Level);
            // The Mir2 dash length is maximum distance plus variance minus one. For example, 2 and
            // 1 give 2. checked makes an overflow throw rather than wrap. A length of zero or less
            // skips the loop and leaves no blockers, so the result is false.
            dashDistance = checked(range + enhancedRange - 1);
        }
        Point offset = MovementRules.GetOffset(direction);
        // At most one monster is recorded per path cell.
        List<MonsterObject> blockers = new(2);
        for (int distance = 1; distance <= dashDistance; distance++)
        {
            Point cell = new(
                user.Location.X + offset.X * distance,
                user.Location.Y + offset.Y * distance);
            if (!IsSafeAutomaticDashCell(cell))
                return false;
            // If two living monsters report the same cell, the lowest id is taken so repeated
            // calls pick the same one.
            MonsterObject blocker = _objects.OfType<MonsterObject>()
                .Where(candidate => !candidate.IsDead && candidate.FinalLocation == cell)
                .OrderBy(candidate => candidate.ObjectId)
                .FirstOrDefault();
            if (blocker is not null)
                blockers.Add(blocker);
            // Any non-monster object on a path cell stops the dash, because only monsters can be
            // pushed.
            if (_objects.Any(worldObject =>
                    worldObject is not MonsterObject &&
                    GetMovementOccupiedCell(worldObject) == cell))
                return false;
        }
        // The cell just past the dash length must be safe and unoccupied. For example, length 2
        // eastward from (5,5) checks (8,5).
        Point egress = new(
            user.Location.X + offset.X * (dashDistance + 1),
            user.Location.Y + offset.Y * (dashDistance + 1));
        if (!IsSafeAutomaticDashCell(egress) ||
            IsMovementOccupied(egress.X, egress.Y))
            return false;
        // Mir3 accepts several blockers only at level 3 or higher, and all of them must be
        // pushable. Mir2 checks the count rule and only whether the first blocker is pushable.
        // With no blockers the dash clears nothing and fails.
        return blockers.Count != 0 && (definition.Type == MagicType.Mir3ShoulderDash
            ? (blockers.Count <= 1 || learned.Level >= 3) &&
              !blockers.Any(blocker => !CanShoulderDashPush(
                  user,
                  blocker,
                  definition,
                  learned.Level))
            : HasPermittedAutomaticDashBlockers(
                  learned.Level,
                  blockers.Count) &&
              CanShoulderDashPush(user, blockers[0], definition, learned.Level));
    }

    /// <summary>
    /// At any level this accepts exactly one blocker: level 3 or higher allows counts above zero
    /// and below two.
    /// </summary>
    private static bool HasPermittedAutomaticDashBlockers(
        int magicLevel,
        int count) => magicLevel >= 3 ? count > 0 && count < 2 : count == 1;

    /// <summary>
    /// The figure is compared against Interchange's route index. It returns 0 whenever the dash
    /// cannot create an exit.
    /// </summary>
    private int GetAutomaticShoulderDashProgress(
        UserObject user,
        MapDirection direction,
        long timestamp)
    {
        MagicType skillType = user.Appearance.Profile == MirProfile.Mir3
            ? MagicType.Mir3ShoulderDash
            : MagicType.Mir2ShoulderDash;
        if (!TryGetAutoUseMagic(skillType, out MagicWindowEntry entry) ||
            !CanAffordAndCast(entry, timestamp) ||
            !CanShoulderDashCreateAutomaticEgress(user, entry, direction))
            return 0;

        LearnedMagic learned = entry.Learned!.Value;
        if (skillType == MagicType.Mir3ShoulderDash)
        {
            (int minimum, int maximum) =
                entry.Definition.GetPowerRange(learned.Level);
            // Mir3 uses the midpoint of the power range, floored at 1. For example, a range of
            // 2..5 gives 3.
            return Math.Max(1, (minimum + maximum) / 2);
        }

        int range = entry.Definition.GetParameter(
            MagicParameterType.MaximumDistance,
            learned.Level);
        int enhanced = entry.Definition.GetParameter(
            MagicParameterType.DistanceVariance,
            learned.Level);
        // Mir2 uses range plus half of variance minus one. For example, range 3 with variance 3
        // gives 4, and with variance 2 gives 3.
        return range + (enhanced - 1) / 2;
    }

    /// <summary>
    /// Chooses the Mir3 Interchange target that lies furthest along the current route. It reads the
    /// user from the field, not from the caller.
    /// </summary>
    private bool TrySelectBlockedInterchange(
        MapTravelPlan staticPlan,
        long timestamp,
        out MonsterObject selected,
        out int routeProgress,
        out MagicWindowEntry entry)
    {
        UserObject user = _user;
        // When the skill is missing or unaffordable, both out values are reset. The entry keeps
        // whatever the lookup produced.
        if (!TryGetAutoUseMagic(MagicType.Mir3Interchange, out entry) ||
            !CanAffordAndCast(entry, timestamp))
        {
            selected = null;
            routeProgress = 0;
            return false;
        }

        // Maps each route cell to its largest index, so a cell the route passes twice counts at
        // its later position.
        Dictionary<Point, int> routeIndexes = staticPlan.CurrentRoute
            .Select((cell, index) => (cell, index))
            .GroupBy(value => value.cell)
            .ToDictionary(group => group.Key, group => group.Max(value => value.index));
        // Candidates must be acquirable, have a basic definition, be lower level than the user, be
        // able to move, lie within distance 10, stand off portals and be on the route.
        var candidate = _objects.OfType<MonsterObject>().Where(monster =>
                IsEligibleAutoCombatAcquisitionTarget(monster) &&
                monster.Definition.Basic is
                    { Level: var level, Flags: var monsterFlags } &&
                level < user.Level &&
                (monsterFlags & MonsterFlags.CannotMove) == 0 &&
                GetCellDistance(user.Location, monster.FinalLocation) <= 10 &&
                !IsPortalCell(monster.FinalLocation.X, monster.FinalLocation.Y) &&
                routeIndexes.ContainsKey(monster.FinalLocation))
            .Select(monster => new
            {
                Monster = monster,
                Progress = routeIndexes[monster.FinalLocation],
                monster.Definition.Basic!.Value.Level
            })
            .Where(value => value.Progress > 0)
            .OrderByDescending(value => value.Progress)
            .ThenBy(value => value.Level)
            .ThenBy(value => value.Monster.ObjectId)
            .FirstOrDefault();
        if (candidate is null)
        {
            selected = null;
            routeProgress = 0;
            return false;
        }

        selected = candidate.Monster;
        routeProgress = candidate.Progress;
        return true;
    }

    /// <summary>
    /// Tries the repulsion-style skills in this fixed order. The first one that is learned,
    /// affordable and able to open an exit is cast, and later skills are not tried even if that
    /// cast fails.
    /// </summary>
    private bool TryCreateAutomaticTravelRepulsion(
        UserObject user,
        long timestamp,
        out GameActionRequest request)
    {
        request = null;
        foreach (MagicType skillType in new[]
        {
            MagicType.Mir3Repulsion,
            MagicType.Mir2EnergyRepulsor,
            MagicType.Mir2FireBurst,
            MagicType.Mir2Repulsion
        })
        {
            if (!TryGetAutoUseMagic(skillType, out MagicWindowEntry entry) ||
                !CanAffordAndCast(entry, timestamp) ||
                !CanRepulsionCreateAutomaticEgress(user, entry))
                continue;
            // Cast on the user's own cell, facing the user's current direction.
            return TryCreateAutoMagicCast(
                entry,
                0,
                user.Location,
                user.Direction,
                timestamp,
                out request);
        }
        return false;
    }

    /// <summary>
    /// True when some adjacent monster can be pushed one step outward into a safe, unoccupied cell.
    /// </summary>
    private bool CanRepulsionCreateAutomaticEgress(
        UserObject user,
        MagicWindowEntry entry)
    {
        MagicDefinition definition = entry.Definition;
        // For Mir2 Repulsion, an adjacent current auto-combat target that could be pushed rules
        // the skill out entirely.
        if (definition.Type == MagicType.Mir2Repulsion &&
            _autoCombatTarget is MonsterObject immediateTarget &&
            GetCellDistance(user.Location, immediateTarget.FinalLocation) == 1 &&
            CanAutomaticRepulsionPush(
                user,
                immediateTarget,
                definition,
                entry.Learned!.Value.Level))
            return false;

        foreach (MapDirection direction in
                 Enum.GetValues(typeof(MapDirection)).Cast<MapDirection>())
        {
            Point offset = MovementRules.GetOffset(direction);
            Point pushCell = new(
                user.Location.X + offset.X,
                user.Location.Y + offset.Y);
            // For each direction, the lowest-id eligible monster on the adjacent cell is the one
            // tested.
            MonsterObject target = _objects.OfType<MonsterObject>()
                .Where(monster =>
                    IsEligiblePhysicalAttackTarget(monster) &&
                    monster.FinalLocation == pushCell)
                .OrderBy(monster => monster.ObjectId)
                .FirstOrDefault();
            if (target is null ||
                !CanAutomaticRepulsionPush(
                    user,
                    target,
                    definition,
                    entry.Learned!.Value.Level))
                continue;

            // The pushed monster lands one further step out. For example, user (5,5) and monster
            // (5,4) give (5,3).
            Point destination = new(
                pushCell.X + offset.X,
                pushCell.Y + offset.Y);
            if (IsSafeAutomaticDashCell(destination) &&
                !IsMovementOccupied(destination.X, destination.Y))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a push is allowed. Summoned or owned monsters, monsters without a basic
    /// definition, higher-level monsters and immobile monsters never qualify.
    /// </summary>
    private static bool CanAutomaticRepulsionPush(
        UserObject user,
        MonsterObject monster,
        MagicDefinition definition,
        int magicLevel)
    {
        if (monster.OwnerObjectId != 0 ||
            monster.Definition.Basic is not { Level: var blockerLevel } blockerDefinition ||
            blockerLevel > user.Level ||
            (blockerDefinition.Flags & MonsterFlags.CannotMove) != 0)
            return false;
        // Mir3 needs a strictly lower-level monster and a positive margin. For example, magic
        // level 1 with monster level 20 and user level 25 gives 9 + 5 = 14. Other skills use the
        // success-chance numerator; equal levels are allowed, so numerator 2 at equal level gives
        // 2 > 0.
        return definition.Type == MagicType.Mir3Repulsion
            ? blockerLevel < user.Level &&
              (6 + magicLevel * 3) - (blockerLevel - user.Level) > 0
            : (definition.GetParameter(
                  MagicParameterType.SuccessChanceNumerator,
                  magicLevel) - (blockerLevel - user.Level) > 0);
    }
}
