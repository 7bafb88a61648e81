using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// The controller pointer acts as a mouse over a modal dialog and over any floating window,
    /// including one that holds the pointer's capture; elsewhere the controller plays the world.
    /// </summary>
    public bool ControllerPointerOverInterface =>
        _itemDropDialog?.IsOpen == true || _confirmationDialog?.IsOpen == true ||
        _capturedFloatingWindow is not null ||
        GetTopFloatingWindow(Viewport.Scale.ToLogical(_pointer)) is not null;

    /// <summary>
    /// Takes the next step along the route to the current travel goal. While the route is being
    /// planned in the background, while a step or a map change is awaited, or while the user
    /// cannot act, no request is made. A route the user has left is dropped and planned again.
    /// Before each step a monster on the route may start travel combat, and the mount, defensive
    /// upkeep and route cloak get their turn.
    /// </summary>
    private GameActionRequest? CreateMapTravel(long timestamp)
    {
        var user = _user;
        if (_mapTravelGoal is not { } goal || _mapTravelStepPending || _mapTravelAwaitingTransition)
            return null;
        if (_mapTravelRoute is { } current &&
            (_mapTravelRouteIndex >= current.Count || current[_mapTravelRouteIndex] != user.Location))
            InvalidateMapTravelRoute();
        if (_mapTravelRoute is null && !TryCompleteBackgroundMapTravelPlan(timestamp))
            return null;

        var route = _mapTravelRoute!;
        // The last point is the destination, or the portal cell whose map change is awaited.
        if (_mapTravelRouteIndex >= route.Count - 1)
        {
            if (_mapTravelPortal is null && goal.MapId == _mapId) CompleteMapTravelAtDestination();
            return null;
        }
        if (TryBeginTravelBlockerCombat()) return CreateAutoPlayAction(timestamp);
        if (TryCreateTravelMount(timestamp, out var mount)) return mount;
        if (TryCreateTravelDefensiveUpkeep(user, goal.Source, timestamp, out var upkeep)) return upkeep;
        if (TryCreateRouteCloak(user, route.Count - _mapTravelRouteIndex - 1, timestamp, out var cloak)) return cloak;

        var next = route[_mapTravelRouteIndex + 1];
        var direction = MovementRules.GetDirection(next.X - user.Location.X, next.Y - user.Location.Y);
        var offset = MovementRules.GetOffset(direction);
        // A run needs the route to carry on straight for the whole run: 3 cells mounted, 2 on
        // foot.
        var runSteps = user.IsMounted ? 3 : 2;
        var run = _mapTravelRouteIndex + runSteps < route.Count &&
            Enumerable.Range(1, runSteps).All(step => route[_mapTravelRouteIndex + step] ==
                new Point(user.Location.X + offset.X * step, user.Location.Y + offset.Y * step));
        if (!user.TryMove(_map, (x, y) => !IsMapTravelCellOpen(new Point(x, y)), direction, run, timestamp,
                out var movement))
            return null;

        _mapTravelStepPending = true;
        // The index follows the cell the user moved to. A step off the route leaves it behind,
        // so the route is planned again once the step is answered.
        for (var index = _mapTravelRouteIndex + 1; index < route.Count && index <= _mapTravelRouteIndex + runSteps; index++)
        {
            if (route[index] != user.Location) continue;
            _mapTravelRouteIndex = index;
            break;
        }
        if (!_mapTravelPlanMovementStarted)
        {
            _mapTravelPlanMovementStarted = true;
            _mapTravelDiagnostics.Record(
                _activeMapTravelPlanDiagnosticId,
                "route.movement-started",
                $"map={_mapId} first={user.Location.X},{user.Location.Y} steps={movement.Distance}");
        }
        return new MovementGameActionRequest(movement);
    }

    /// <summary>
    /// A monster on the route cell at startIndex that automatic targeting passes over (a low-level
    /// town monster, or one whose target mode keeps it out) blocks the journey while auto play
    /// runs. It is fought as travel combat from that cell, and travel resumes once it is gone.
    /// </summary>
    private bool TryBeginIgnoredMonsterBlockerCombat(MapTravelGoal goal, IReadOnlyList<Point> route, int startIndex)
    {
        if (!_autoPlayEnabled || _travelCombatContext is not null || startIndex >= route.Count)
            return false;
        var cell = route[startIndex];
        var blocker = _objects.OfType<MonsterObject>().FirstOrDefault(monster =>
            monster.FinalLocation == cell &&
            IsEligiblePhysicalAttackTarget(monster) &&
            !IsEligibleAutoCombatAcquisitionTarget(monster));
        if (blocker is null)
            return false;

        // The goal is saved in the context before map travel is cleared, so it can be restored.
        _travelCombatContext = new TravelCombatContext(goal, _mapTravelGoalDiagnosticId, _mapId, cell, blocker.ObjectId);
        _autoCombatTarget = blocker;
        _autoCombatTargetPreferenceOverride = true;
        ClearMapTravel();
        _autoPlayDiagnostics.Record(
            "travel.blocker-combat",
            $"blocker={blocker.ObjectId} entrance={cell.X},{cell.Y} goalMap={goal.MapId}");
        return true;
    }

    private bool IsAutomaticMountTransitionPending() => _automaticMountTransition is not null;

    /// <summary>
    /// A held movement button, a manual target, a queued manual cast, a manual journey or travel
    /// combat keeps automatic play off for the frame, even when it produced no request.
    /// </summary>
    private bool HasPendingManualWorldIntent() =>
        _activeMovementButton != System.Windows.Forms.MouseButtons.None ||
        _pendingMagicCast is not null ||
        _targetedMonster is not null ||
        _targetedPlayer is not null ||
        _manualTravelIntent is not null ||
        _travelCombatContext is not null;

    /// <summary>
    /// While following a group leader the hunting map is the leader's map; a leader who is offline
    /// or whose map is unknown (map id 0) leaves it unchanged and fails the refresh. Returns
    /// whether a hunting map is known afterwards.
    /// </summary>
    private bool TryRefreshAutoHuntingMapFromLeader()
    {
        if (IsAutoFollowExpected())
        {
            if (_groupState.Leader is not { IsOnline: true, MapId: not 0 } leader)
                return false;
            _autoHuntingMapId = leader.MapId;
        }
        return _autoHuntingMapId is not null;
    }

    /// <summary>
    /// The longer of the shared and the magic's own cooldown, in milliseconds; an unlearned magic
    /// has no readable cooldown and reports long.MaxValue.
    /// </summary>
    private bool TryGetMagicCooldown(MagicWindowEntry entry, long timestamp, out long cooldown)
    {
        if (entry.Learned is null)
        {
            cooldown = long.MaxValue;
            return false;
        }
        cooldown = _user.GetMagicCooldownRemaining(entry.Definition.Type, timestamp).MaximumMilliseconds;
        return true;
    }

    private bool CanAffordCast(MagicWindowEntry entry) =>
        entry.Learned is { } learned && _user.Mana >= entry.Definition.GetManaCost(learned.Level);

    /// <summary>
    /// How many casts the equipped materials pay for: int.MaxValue for a magic without materials,
    /// and -1 when a required material is missing or short.
    /// </summary>
    private int GetAutoMagicBagSpace(MagicWindowEntry entry)
    {
        var casts = int.MaxValue;
        foreach (var requirement in MagicMaterialRules.GetRequirements(entry.Definition.Type))
        {
            if (!TryGetAutoMagicEquipment(requirement.EquipmentSlot, out var item) ||
                item.Amount < requirement.Amount)
                return -1;
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            if (definition.Type != requirement.Type || requirement.Shape >= 0 && definition.Shape != requirement.Shape)
                return -1;
            casts = Math.Min(casts, item.Amount / Math.Max(1, requirement.Amount));
        }
        return casts;
    }

    /// <summary>
    /// A default entry has Id 0, which means the magic is not in the available list.
    /// </summary>
    private static bool TryGetTaoistEntry(IReadOnlyList<MagicWindowEntry> available, MagicType magic, out MagicWindowEntry entry)
    {
        entry = available.SingleOrDefault(candidate => candidate.Definition.Type == magic);
        return entry.Definition.Id != 0;
    }

    /// <summary>
    /// The statuses on a healing recipient: the user, an owned pet or a visible friendly player.
    /// </summary>
    private IReadOnlyList<MonsterStatusState> GetTaoistRecipientStatuses(TaoistHealingRecipient recipient, long timestamp) =>
        recipient.ObjectId == _user.ObjectId ? _user.GetStatuses(timestamp)
        : _ownedPets.TryGetValue(recipient.ObjectId, out var pet) ? pet.Statuses
        : _objects.OfType<PlayerObject>().FirstOrDefault(player => player.ObjectId == recipient.ObjectId)?.GetStatuses(timestamp)
            ?? [];

    /// <summary>
    /// A secondary monster is worth the largest hit it could land on the user.
    /// </summary>
    private double GetTaoistBackgroundTargetPriority(MonsterObject monster) => GetExpectedIncomingMaximumDamage(monster);

    /// <summary>
    /// Offers Poison Cloud centred on the retained target or on a hostile within 2 cells of it,
    /// when the 3x3 cloud covers at least two monsters that poison hurts and no live cloud is
    /// already centred there. The centre that scores best wins.
    /// </summary>
    private void AddTaoistAreaOffenseCandidates(
        MonsterObject retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        IReadOnlyList<MonsterObject> monsterTargets,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        if (!TryGetTaoistEntry(available, MagicType.Mir2PoisonCloud, out var cloud)) return;
        var user = _user;
        TaoistActionCandidate? best = null;
        foreach (var centre in monsterTargets
                     .Where(monster => monster == retainedTarget ||
                         GetCellDistance(monster.FinalLocation, retainedTarget.FinalLocation) <= 2)
                     .Select(monster => monster.FinalLocation)
                     .Distinct())
        {
            if (GetCellDistance(user.Location, centre) > 10 || IsPoisonCloudCentreOccupied(centre, timestamp)) continue;
            var covered = monsterTargets
                .Where(monster => GetCellDistance(monster.FinalLocation, centre) <= 1 && !monster.RequiresPushDamage)
                .ToArray();
            if (covered.Length < 2) continue;
            if (!HasAutoMagicMaterials(MagicType.Mir2PoisonCloud, covered.Length))
            {
                rejected.Add($"PoisonCloud:materials:targets={covered.Length}");
                continue;
            }
            var primary = covered.Contains(retainedTarget) ? GetExpectedTaoistDamage(cloud, retainedTarget) : 0;
            var collateral = covered.Where(monster => monster != retainedTarget)
                .Sum(monster => GetExpectedTaoistDamage(cloud, monster));
            var candidate = CreateTaoistCandidate(cloud, 0, centre, GetTaoistDirection(user, centre),
                0, 0, 0, 0, 0, primary, collateral,
                $"area:poison-cloud:targets={covered.Length}:primary={primary:F1}:collateral={collateral:F1}",
                GetAutoMagicResourceCost(cloud, covered.Length));
            if (best is null || IsBetterTaoistCandidate(candidate, best.Value)) best = candidate;
        }
        if (best is { } value) candidates.Add(value);
        else rejected.Add("PoisonCloud:requires-two-covered-targets");
    }
}
