/*
 * Connects controller input to the game scene and automates two side tasks: swapping amulet-slot
 * items and mounting or dismounting during travel. The controller path stores held direction, run
 * and attack flags, cycles a locked monster target, and turns that state into a movement or attack
 * request. The amulet and dark stone pickers set _autoAmuletPreview to each candidate in turn,
 * rescore, and clear it in a finally block; the winning item is queued as an equipment move. The
 * automatic mount path sends a toggle and records its sequence in _automaticMountTransition, which
 * is cleared only after both the server result and the matching appearance change arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Lists only spells that have a Learned entry; when no magic state exists it returns an empty
    /// array rather than null.
    /// </summary>
    public IReadOnlyList<(MagicType Type, string Name)> ControllerSpells => _magicState?.Entries.Where(entry => entry.Learned is not null).Select(entry => (entry.Definition.Type, entry.Definition.Name)).ToArray() ?? Array.Empty<(MagicType, string)>();
    /// <summary>
    /// Returns early when the same array instance and the same modifiers are passed again, so HUD
    /// widgets are refreshed only on a real change.
    /// </summary>
    public void SetControllerPresentation(ControllerBinding[]? bindings, ControllerButtons modifiers) { if (ReferenceEquals(bindings, _controllerDisplayBindings) && modifiers == _controllerDisplayModifiers) return; _controllerDisplayBindings = bindings; _controllerDisplayModifiers = modifiers; _magicBar?.SetControllerBindings(bindings, modifiers); _beltWindow?.SetShortcutLabels(GetDisplayedBeltLabels()); }
    /// <summary>
    /// Belt slots 0–9 map to shortcut actions 23–32 (slot 3 looks up action 26). A slot with no
    /// binding, or an unbound chord, shows "—"; with no controller bindings the keyboard labels are
    /// used.
    /// </summary>
    private string[] GetDisplayedBeltLabels() => _controllerDisplayBindings == null ? _beltShortcutLabels : Enumerable.Range(0, 10).Select(slot => { var binding = _controllerDisplayBindings.FirstOrDefault(binding => binding.Target == new ControllerTarget(ControllerCommand.Shortcut, (ClientShortcutAction)(23 + slot), default)); return binding is { Chord.IsUnbound: false } ? ControllerBindingCatalog.FormatHud(binding.Chord) : "—"; }).ToArray();
    public bool ControllerInputBlocked => _user is null || _map is null || _renderer is null || _user.IsDead || HasTextInputFocus || IsCapturingMagicShortcut || _confirmationDialog?.IsOpen == true || _itemDropDialog?.IsOpen == true || _deathWindow?.IsOpen == true;
    public void SetControllerWorldInput(MapDirection? direction, bool run, bool attack)
    {
        // Captured before the fields are overwritten so that only a change from idle to holding
        // triggers the reset below.
        var wasHolding = _controllerDirection.HasValue || _controllerAttack;
        _controllerDirection = direction; _controllerRun = run; _controllerAttack = attack;
        // If input was already held, or nothing is being pressed now, only the stored flags change
        // and autoplay, travel and mouse state are left alone.
        if (wasHolding || (!direction.HasValue && !attack)) return;
        InterruptAutoPlayRun();
        ClearMapTravel();
        _leftDown = _rightDown = _autoRunEnabled = false;
        _activeMovementButton = MouseButtons.None;
        _targetedMonster = null; _targetedPlayer = null;
    }
    public void CycleControllerTarget(int step)
    {
        // Candidates are unowned, non-guard, attackable monsters whose overlay anchor is on
        // screen. They are ordered by Chebyshev tile distance, with ties broken by object id, so
        // the cycle order stays stable.
        var targets = _objects.OfType<MonsterObject>().Where(monster => monster.OwnerObjectId == 0 && !IsGuardMonster(monster) && IsEligiblePhysicalAttackTarget(monster) && Viewport.Bounds.Contains(_renderer!.GetObjectOverlayAnchor(monster))).OrderBy(monster => Math.Max(Math.Abs(monster.FinalLocation.X - _user!.Location.X), Math.Abs(monster.FinalLocation.Y - _user.Location.Y))).ThenBy(monster => monster.ObjectId).ToArray();
        var index = Array.IndexOf(targets, _magicTargetedMonster);
        // With no current target in the list, a forward step picks the nearest and a backward step
        // picks the farthest. Otherwise the index wraps, e.g. 3 targets, index 0, step -1 gives
        // (0-1+3)%3 = 2.
        _magicTargetedMonster = targets.Length == 0 ? null : targets[index < 0 ? (step > 0 ? 0 : targets.Length - 1) : (index + step + targets.Length) % targets.Length];
        _targetedMonster = null; _targetedPlayer = null;
        // The lock is held only while a target exists; mouse targets are cleared so the controller
        // target takes precedence.
        _controllerTargetLock = _magicTargetedMonster is not null;
        UpdateHover();
        UpdateMonsterTargetWindow();
    }
    private GameActionRequest? CreateControllerAction(long timestamp)
    {
        // A held direction always wins over attacking; a blocked move yields no request at all
        // rather than falling back to an attack.
        if (_controllerDirection is { } direction)
        {
            if (!_user!.TryMove(_map!, IsMovementOccupiedOrProtectedDoor, direction, wantsToRun: _controllerRun, timestamp, out var movement)) return null; return new MovementGameActionRequest(movement);
        }
        var target = _magicTargetedMonster;
        if (target is not null && IsEligiblePhysicalAttackTarget(target)) return CreateMonsterTargetAction(timestamp, target);
        // A target that is no longer attackable is dropped, and the attack goes in the facing
        // direction instead.
        _magicTargetedMonster = null;
        return _user!.TryAttack(_user.Direction, SelectAttackMagic(_user.Direction, timestamp, false, true), 0, timestamp, out var attackRequest) ? new AttackGameActionRequest(attackRequest) : null;
    }
    private bool TryCreateAutoTaoistAction(Func<TaoistActionCandidate?> select, long timestamp, out GameActionRequest? request)
    {
        request = null;
        // Returning true with a null request uses up this action slot while an earlier equipment
        // move is still in flight.
        if (_pendingItemMove != null) return true;
        var candidate = select();
        EquipmentItemSnapshot? selectedAmulet = null;
        if (CanSelectAutoAmulet) try
        {
            foreach (var amulet in GetAutoAmuletCandidates(ItemType.Amulet))
            {
                _autoAmuletPreview = new(amulet, GetAutoAmuletStats(amulet));
                var previewed = select();
                // A candidate replaces the current best only if CompareOutcome ranks it strictly
                // higher, so ties keep the currently worn amulet.
                if (previewed is not { } next || candidate is { } current && TaoistAutoPlaySelector.CompareOutcome(next, current) <= 0) continue;
                candidate = next;
                selectedAmulet = amulet;
            }
        }
        finally { _autoAmuletPreview = null; }
        // Equipping the better amulet takes this turn; no spell is cast alongside the move.
        if (selectedAmulet is { } replacement) { QueueItemMove(new(replacement.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Amulet)); return true; }
        return candidate is { } chosen && TryCreateAutoMagicCast(chosen.Entry, chosen.TargetObjectId, chosen.Target, chosen.Direction, timestamp, out request, false);
    }
    private bool TryQueueAutoDarkStone(MonsterObject target, long timestamp)
    {
        if (_user!.Appearance.Class is not (CharacterClass.Wizard or CharacterClass.Assassin)) return false;
        if (_pendingItemMove != null) return true;
        if (!CanSelectAutoAmulet || !_user.CanAct(timestamp)) return false;
        // The baseline uses the current equipment, so a stone is swapped in only when its score is
        // strictly higher.
        var bestScore = ScoreAutoDarkStone(target);
        EquipmentItemSnapshot? selectedStone = null;
        try
        {
            foreach (var stone in GetAutoAmuletCandidates(ItemType.DarkStone))
            {
                _autoAmuletPreview = new(stone, GetAutoAmuletStats(stone));
                var score = ScoreAutoDarkStone(target);
                if (score > bestScore) { bestScore = score; selectedStone = stone; }
            }
        }
        finally { _autoAmuletPreview = null; }
        if (selectedStone is not { } replacement) return false;
        QueueItemMove(new(replacement.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Amulet));
        return true;
    }
    private double ScoreAutoDarkStone(MonsterObject target) => AutoPlayElementalDamage.EstimatePhysical(0, default(CombatElement), GetAutoPlayStatsAffinity(), GetAutoPlayStats(), target.Definition.Basic?.Stats);
    private Stats GetAutoAmuletStats(EquipmentItemSnapshot replacement)
    {
        // A broken item contributes no stats, both for the item being removed and for the
        // candidate.
        Stats Contribution(EquipmentItemSnapshot item) => EquipmentRules.IsBroken(_inventory.GetDefinition(item.ItemDefinitionId), item.CurrentDurability) ? new() : Stats.Combine(_inventory.GetDefinition(item.ItemDefinitionId).Stats, item.AddedStats, item.EnhancementStats);
        var existing = _inventory.TryGetEquipment(EquipmentSlot.Amulet, out var item) ? Contribution(item) : new();
        // Gives the character's stats with the amulet swapped: replacement added, worn amulet
        // subtracted. E.g. worn +5 and candidate +8 on the same stat gives a net +3.
        return Stats.Combine(_user!.Stats, Contribution(replacement), new(existing.Entries.Select(stat => new ItemStat(stat.Type, -stat.Amount))));
    }
    /// <summary>
    /// Equipping a different mount clears any earlier map denial so mounting can be tried again.
    /// </summary>
    private void ApplyAutoMountEquipment(long mountId) { if (_equippedOwnedMountId != mountId) _autoMountDenied = null; _equippedOwnedMountId = mountId; }
    /// <summary>
    /// Priority order is the manual travel intent, then the return to the hunting map, then a
    /// destination travel goal. Follow goals are normalised to AutoFollow with no location so that
    /// a moving target still counts as one journey.
    /// </summary>
    private MapTravelGoal? GetAutoMountJourney() => _manualTravelIntent is { } manual ? manual.Goal : _returningToHuntingMap && _autoHuntingMapId is { } homeMapId ? new(homeMapId, default, false, MapTravelGoalSource.AutoReturn) : _mapTravelGoal is { Source: var source } goal && IsDestinationTravelSource(source) ? source is MapTravelGoalSource.CameraFollow or MapTravelGoalSource.SpectatorFollow ? goal with { Source = MapTravelGoalSource.AutoFollow, RequestedLocation = default } : goal : null;
    private bool TryCreateTravelMount(long timestamp, out GameActionRequest? request)
    {
        request = null;
        if (IsAutomaticMountTransitionPending()) return true;
        // Skips auto-mounting if the player dismounted manually on this same journey, if mounting
        // was denied for this map and mount, or during the retry delay.
        if (_user!.IsMounted || _equippedOwnedMountId == 0 || _mapTravelGoal is not { } goal || !IsDestinationTravelSource(goal.Source) || _autoMountManualOverride is { } manualOverride && GetAutoMountJourney() == manualOverride || _autoMountDenied == (_mapId, _equippedOwnedMountId) || timestamp < _autoMountRetryAt) return false;
        var remainingSteps = _mapTravelRoute.Count - _mapTravelRouteIndex - 1;
        // Projected segments add their point count minus one. E.g. route of 20 at index 4 gives
        // 15, plus a projected 18-point segment gives 32, which is above 30, so the character
        // mounts.
        foreach (var segment in _mapTravelSegments) if (segment.Projected) remainingSteps += Math.Max(0, segment.Points.Count - 1);
        return remainingSteps > 30 && TryCreateAutomaticMountToggle(true, timestamp, out request);
    }
    private bool TryDismountForAction(long timestamp, out GameActionRequest? request) { request = null; return IsAutomaticMountTransitionPending() || _user!.IsMounted && TryCreateAutomaticMountToggle(false, timestamp, out request); }
    private bool TryCreateAutomaticMountToggle(bool mounted, long timestamp, out GameActionRequest? request)
    {
        request = null;
        // A refused local toggle still returns true with no request, which holds off other actions
        // this tick.
        if (!_user!.TryToggleMount(timestamp, out var packet)) return true;
        // A dismount while a manual toggle request is flagged records the current journey as an
        // override, which stops TryCreateTravelMount from remounting for it.
        if (!mounted && _mountToggleRequested) { _mountToggleRequested = false; _autoMountManualOverride = GetAutoMountJourney(); }
        _automaticMountTransition = new(packet.Sequence, mounted, false, false);
        request = new MountToggleGameActionRequest(packet);
        return true;
    }
    private void ApplyAutomaticMountResult(MountToggleResultMessage result, long timestamp)
    {
        if (_automaticMountTransition is not { } transition || transition.Sequence != result.Sequence) return;
        // On success the transition is kept as Confirmed until the appearance matching the result
        // is seen; it is cleared at once only if that appearance was already seen.
        if (result.Result == MountToggleResult.Success) { _automaticMountTransition = !transition.AppearanceObserved || _user!.IsMounted != result.Mounted ? transition with { Confirmed = true } : null; return; }
        _automaticMountTransition = null;
        // Only a failed mount caused by map restriction or a missing mount marks this map and
        // mount as denied.
        if (transition.Mounted && result.Result is MountToggleResult.MapRestricted or MountToggleResult.NoMountEquipped) _autoMountDenied = (_mapId, _equippedOwnedMountId);
        // Stopwatch.Frequency ticks equal one second, so any failure waits one second before
        // retrying.
        _autoMountRetryAt = timestamp + Stopwatch.Frequency;
    }
    private void ObserveAutomaticMountAppearance(long timestamp)
    {
        // An appearance change that arrives after the result has been confirmed ends the
        // transition; one arriving earlier waits for the result.
        if (_automaticMountTransition is { } transition) _automaticMountTransition = !transition.Confirmed ? transition with { AppearanceObserved = true } : null;
        // Any appearance update that leaves the character unmounted delays the next automatic
        // attempt by five seconds.
        if (!_user!.IsMounted) _autoMountRetryAt = timestamp + 5 * Stopwatch.Frequency;
    }
    private void ResetAutomaticMountTransition() { _automaticMountTransition = null; _autoMountDenied = null; _autoMountRetryAt = 0; }
}
