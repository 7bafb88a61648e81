/*
 * Turns the current target into the next attack or movement request, chooses which attack magic a
 * melee swing carries, and keeps the client state those choices depend on. A retained player
 * target takes precedence over a monster target. When the target is adjacent, the user object is
 * asked to attack with a magic from SelectAttackMagic; otherwise it steps toward the target. The
 * auto-play selectors, used for warriors and assassins, are fed the living monsters, the magic
 * entries, the equipment affinities and the shared set of active attack magics. ExpireMagicCharges
 * trims that set as expiry timestamps pass, and movement checks treat the door cells filled by
 * BeginDoorReentryProtection as blocked until time or ClearDoorReentryProtection empties them. The
 * remaining members keep the game store window in step with the latest state message, and route
 * gem use through a review or confirmation dialog.
 */
namespace PrivoRa.Client.Scenes;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

internal sealed partial class GameScene
{
    /// <summary>
    /// Returns null when nothing should be sent this frame. The player branch acts only while shift
    /// is held, and it never falls back to the monster target, so a retained living player with
    /// shift released yields no request at all.
    /// </summary>
    private GameActionRequest CreateTargetAction(long timestamp, bool shiftHeld)
    {
        if (_targetedPlayer is not null)
        {
            if (_targetedPlayer.IsDead)
            {
                // Dropping a dead player here lets the next call reach the monster target instead.
                _targetedPlayer = null;
                return null;
            }

            if (!shiftHeld)
            {
                return null;
            }

            // Uses the target's FinalLocation, where its current movement ends, against the user's
            // present cell; a shared cell gives no direction, so nothing is sent.
            var dx = _targetedPlayer.FinalLocation.X - _user.Location.X;
            var dy = _targetedPlayer.FinalLocation.Y - _user.Location.Y;
            if (dx == 0 && dy == 0)
            {
                return null;
            }

            var direction = MovementRules.GetDirection(dx, dy);
            // Adjacency is the larger axis distance, so diagonals count: dx=1, dy=-1 gives 1 and
            // attacks, while dx=2, dy=1 gives 2 and steps toward the target.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == 1)
            {
                // Passing true for the retained target lets Slaying, Half Moon and Cross Half Moon
                // be chosen even without extra monsters around.
                var attackMagic = SelectAttackMagic(direction, timestamp, true);
                
                return _user.TryAttack(
                    direction,
                    attackMagic,
                    _targetedPlayer.ObjectId,
                    timestamp,
                    out var attack)
                    ? new AttackGameActionRequest(attack)
                    : null;
            }

            // Steps one cell toward the target; protected door cells and cells held by players
            // count as blocked, and a refused move sends nothing.
            return _user.TryMove(
                _map,
                IsMovementOccupiedOrProtectedDoor,
                direction,
                false,
                timestamp,
                out var movement)
                ? new MovementGameActionRequest(movement)
                : null;
        }

        // The pattern both checks for null and copies the field into a local, so later code uses
        // one stable reference.
        if (_targetedMonster is not { } target)
        {
            return null;
        }

        return CreateMonsterTargetAction(timestamp, target);
    }

    /// <summary>
    /// Mirrors the player path without the shift requirement, and forgets the target once it stops
    /// being a valid physical attack target.
    /// </summary>
    private GameActionRequest CreateMonsterTargetAction(
        long timestamp,
        MonsterObject target)
    {
        if (!IsEligiblePhysicalAttackTarget(target))
        {
            _targetedMonster = null;
            return null;
        }

        var dx = target.FinalLocation.X - _user.Location.X;
        var dy = target.FinalLocation.Y - _user.Location.Y;
        if (dx == 0 && dy == 0)
        {
            return null;
        }

        var direction = MovementRules.GetDirection(dx, dy);
        var distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A dormant monster is approached but never engaged: from distance 5 the user steps to 4,
        // then to 3, and from 3 on every call returns null until the monster stops being dormant.
        if (target.IsDormant && distance <= 3)
        {
            return null;
        }

        if (distance == 1)
        {
            var attackMagic = SelectAttackMagic(direction, timestamp, true);
            return _user.TryAttack(direction, attackMagic, target.ObjectId, timestamp, out var attack)
                ? new AttackGameActionRequest(attack)
                : null;
        }

        return _user.TryMove(_map, IsMovementOccupiedOrProtectedDoor, direction, false, timestamp, out var movement)
            ? new MovementGameActionRequest(movement)
            : null;
    }

    private MagicType SelectAutoAttackMagic(MonsterObject target, MapDirection direction, long timestamp)
    {
        // Assassins on either Mir2 or Mir3 go through the scoring selector; other classes or
        // profiles fall through to the warrior check below.
        if (_user.Appearance.Profile is MirProfile.Mir3 or MirProfile.Mir2 &&
            _user.Appearance.Class == CharacterClass.Assassin)
        {
            // The elapsed time is read while building the record, after the candidate list is
            // formatted, so this figure includes that formatting, unlike the warrior figure below.
            var diagnosticStopwatch = Stopwatch.GetTimestamp();
            var assassinSelector = CreateAutoAssassinSelector(timestamp);
            var assassinDecision = assassinSelector.SelectPhysical(direction, target);
            // Each candidate is written as magic:field=value pairs with three decimals, joined by
            // "|", so one record lists every physical option that was scored.
            var assassinCandidates = string.Join("|",
                assassinSelector.PhysicalCandidates.Select(candidate =>
                    $"{candidate.Magic}:attacks={candidate.PrimaryExpectedAttacks:F3}," +
                    $"damage={candidate.PrimaryExpectedDamage:F3}," +
                    $"minHit={candidate.PrimaryMinimumOnHitDamage}," +
                    $"kill={candidate.PrimaryOneAttackKillChance:F3}," +
                    $"mana={candidate.ManaCost}"));
            _autoPlayDiagnostics.Record(
                "assassin.physical",
                $"selected={assassinDecision.Magic} " +
                $"attacks={assassinDecision.PrimaryExpectedAttacks:F3} " +
                $"damage={assassinDecision.PrimaryExpectedDamage:F3} " +
                $"kill={assassinDecision.PrimaryOneAttackKillChance:F3} " +
                $"candidates=[{assassinCandidates}] " +
                $"selectionElapsedMs={Stopwatch.GetElapsedTime(diagnosticStopwatch).TotalMilliseconds:F3} " +
                $"{DescribeAutoPlayTarget(_user, target)}");
            return assassinDecision.Magic;
        }

        // Only warriors on Mir3 or Mir2 use the scoring selector; every other combination uses the
        // fixed priority in SelectAttackMagic.
        if (_user.Appearance.Class != CharacterClass.Warrior ||
            _user.Appearance.Profile is not (MirProfile.Mir3 or MirProfile.Mir2))
        {
            // A non-warrior, or a warrior on another profile, gets the fixed priority, with the
            // target treated as retained.
            return SelectAttackMagic(direction, timestamp, true);
        }

        var selectionTimestamp = Stopwatch.GetTimestamp();
        var selector = CreateAutoWarriorAttackSelector(timestamp);
        var decision = selector.Select(direction, target);
        // Timing stops before formatting, so this measures only the selector's evaluation.
        var selectionElapsedMilliseconds = Stopwatch.GetElapsedTime(selectionTimestamp).TotalMilliseconds;
        var candidates = string.Join("|", selector.EvaluatedCandidates.Select(candidate =>
            $"{candidate.Magic}:attacks={candidate.PrimaryExpectedAttacks:F3}," +
            $"damage={candidate.PrimaryExpectedDamage:F3}," +
            $"minHit={candidate.PrimaryMinimumOnHitDamage}," +
            $"primaryKill={candidate.PrimaryOneAttackKillChance:F3}," +
            $"collateral={candidate.CollateralExpectedReturn:F3}," +
            $"expectedKills={candidate.ExpectedKills:F3}," +
            $"affected={candidate.AffectedTargetCount},mana={candidate.ManaCost}"));
        _autoPlayDiagnostics.Record(
            "warrior.selection",
            $"selected={decision.Magic} selectionElapsedMs={selectionElapsedMilliseconds:F3} " +
            $"candidates=[{candidates}] {DescribeAutoPlayTarget(_user, target)}");
        return decision.Magic;
    }

    private WarriorAutoPlaySelector CreateAutoWarriorAttackSelector(long timestamp)
    {
        // The selector receives only living monsters, a snapshot array of magic entries (empty
        // when there is no magic state) and the live set of active attack magics.
        return new WarriorAutoPlaySelector(
            _user,
            GetAutoPlayStatsAffinity(),
            timestamp,
            _objects.OfType<MonsterObject>().Where(monster => !monster.IsDead),
            target => target is MonsterObject monster && IsEligibleAutomaticReasoningTarget(monster),
            _magicState?.Entries.ToArray() ?? [],
            _activeAttackMagics);
    }

    private AssassinAutoPlaySelector CreateAutoAssassinSelector(long timestamp)
    {
        // Besides the warrior inputs, the assassin selector gets the dark stone element and a
        // material check that asks for one unit with no element.
        return new AssassinAutoPlaySelector(
            _user,
            GetAutoPlayStatsAffinity(),
            GetAutoPlayDarkStoneAffinity(),
            timestamp,
            _objects.OfType<MonsterObject>().Where(monster => !monster.IsDead),
            IsEligibleAutomaticReasoningTarget,
            _magicState?.Entries.ToArray() ?? [],
            _activeAttackMagics,
            magic => HasAutoMagicMaterials(magic, 1, CombatElement.None));
    }

    /// <summary>
    /// The first unbroken dark stone carrying an element wins, so the order in which
    /// GetAutoPlayEquipment yields items decides between several stones.
    /// </summary>
    private CombatElement GetAutoPlayDarkStoneAffinity()
    {
        foreach (var item in GetAutoPlayEquipment())
        {
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            if (!EquipmentRules.IsBroken(definition, item.CurrentDurability) &&
                definition.Type == ItemType.DarkStone &&
                definition.Affinity != CombatElement.None)
            {
                return definition.Affinity;
            }
        }

        return CombatElement.None;
    }

    /// <summary>
    /// An unbroken elemental dark stone overrides the weapon's refined element: weapon A with stone
    /// B yields B, and weapon A with no stone yields A. Unlike GetAutoPlayDarkStoneAffinity, the
    /// last matching item wins here.
    /// </summary>
    private CombatElement GetAutoPlayStatsAffinity()
    {
        var weaponAffinity = CombatElement.None;
        var stoneAffinity = CombatElement.None;
        foreach (var item in GetAutoPlayEquipment())
        {
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            if (EquipmentRules.IsBroken(definition, item.CurrentDurability))
            {
                continue;
            }

            if (definition.Type == ItemType.Weapon)
            {
                weaponAffinity = WeaponRefineRules.Affinity(definition, item.EnhancementStats);
            }

            if (definition.Affinity != CombatElement.None && definition.Type == ItemType.DarkStone)
            {
                stoneAffinity = definition.Affinity;
            }
        }

        return stoneAffinity == CombatElement.None ? weaponAffinity : stoneAffinity;
    }

    private MagicType SelectAttackMagic(MapDirection direction, long timestamp, bool hasRetainedTarget, bool canSelectSlaying = true)
    {
        {
            // Any active magic listed in AttackPriority is returned at once, taking the first in
            // that list's order, ahead of every rule below.
            var immediate = MagicChargeRules.AttackPriority.FirstOrDefault(_activeAttackMagics.Contains);
            if (immediate != MagicType.None)
            {
                return immediate;
            }
        }

        // Only the Mir3 assassin uses this branch; a Mir2 assassin continues into the sword logic
        // below.
        if (_user.Appearance.Profile is MirProfile.Mir3 &&
            _user.Appearance.Class == CharacterClass.Assassin)
        {
            // The first active one-shot magic is chosen. If it is a lotus attack still on
            // cooldown, the result is None rather than another one-shot or Flame Splash.
            var cooldownReadyOneShot = AssassinOneShotAttackMagics.FirstOrDefault(_activeAttackMagics.Contains);
            if (cooldownReadyOneShot != MagicType.None)
            {
                return LotusChainRules.IsLotusAttack(cooldownReadyOneShot) &&
                       _user.IsMagicOnCooldown(cooldownReadyOneShot, timestamp, true)
                    ? MagicType.None
                    : cooldownReadyOneShot;
            }

            return _activeAttackMagics.Contains(MagicType.Mir3FlameSplash) ? MagicType.Mir3FlameSplash : MagicType.None;
        }

        // The Mir3 profile swaps each sword magic for its own counterpart; the selection rules below
        // are the same for both.
        var isMir3 = _user.Appearance.Profile == MirProfile.Mir3;
        var thrusting = isMir3 ? MagicType.Mir3Thrusting : MagicType.Mir2Thrusting;
        var crossHalfMoon = isMir3 ? MagicType.Mir3DestructiveSurge : MagicType.Mir2CrossHalfMoon;
        var halfMoon = isMir3 ? MagicType.Mir3HalfMoon : MagicType.Mir2HalfMoon;
        // The offset is the one-cell step in the facing direction; the front cell is the user's
        // location plus this offset.
        var offset = MovementRules.GetOffset(direction);
        var hasFrontTarget = HasLivingMonsterAtOffset(offset);
        var slayingMagic = isMir3 ? MagicType.Mir3Slaying : MagicType.Mir2Slaying;
        // Slaying is the base pick only when the caller allows it, a target is retained and a
        // monster stands directly ahead; the later checks can still replace it.
        var magic = CanSelectReadiedSlaying(
            slayingMagic,
            canSelectSlaying && hasRetainedTarget && hasFrontTarget) ? slayingMagic : MagicType.None;
        // Double Slash is not available on Mir3, so it is only preferred on the other profiles.
        if (!isMir3 && _activeAttackMagics.Contains(MagicType.Mir2DoubleSlash))
        {
            magic = MagicType.Mir2DoubleSlash;
        }
        // Thrusting is chosen only when a monster stands two cells ahead, at double the
        // direction offset.
        if (_activeAttackMagics.Contains(thrusting) &&
            HasLivingMonsterAtOffset(new Point(offset.X * 2, offset.Y * 2)))
        {
            magic = thrusting;
        }

        // Shifts -1, +1 and +2 test the two cells beside the front cell and the cell one step past
        // the second of them, giving Half Moon's sweep.
        var hasSideTarget = new[] { -1, 1, 2 }.Any(shift =>
            HasLivingMonsterAtOffset(MovementRules.GetOffset(Rotate(direction, shift))));
        if (_activeAttackMagics.Contains(halfMoon))
        {
            // Half Moon replaces a Thrusting pick only when a front target also
            // exists, unless a target is retained.
            if (hasRetainedTarget || (hasSideTarget && (hasFrontTarget || magic != thrusting)))
            {
                magic = halfMoon;
            }
        }
        // Shifts 1 through 7 cover all eight neighbours except the front cell, so any adjacent
        // monster off the facing line qualifies.
        var hasCompleteAreaTarget = Enumerable.Range(1, 7)
            .Any(shift => HasLivingMonsterAtOffset(MovementRules.GetOffset(Rotate(direction, shift))));
        // Cross Half Moon is checked last, so when allowed it overrides every earlier choice.
        if (crossHalfMoon != MagicType.None && _activeAttackMagics.Contains(crossHalfMoon))
        {
            if (hasRetainedTarget || (hasCompleteAreaTarget && (hasFrontTarget || magic != thrusting)))
            {
                magic = crossHalfMoon;
            }
        }

        return magic;
    }

    private bool CanSelectReadiedSlaying(MagicType slaying, bool hasFrontTarget)
    {
        // Entries are cast to a nullable type so SingleOrDefault yields null when no entry
        // matches, and the pattern then requires a learned entry marked for automatic use.
        if (!hasFrontTarget || !_activeAttackMagics.Contains(slaying) ||
            !(_magicState?.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(entry => entry.Value.Definition.Type == slaying) is { Learned.AutoUse: true } entry))
        {
            return false;
        }

        // Readiness is judged at the current Stopwatch time, not the caller's timestamp.
        var timestamp = Stopwatch.GetTimestamp();
        // The mana cost is read at the learned level, so a higher level can need more mana before
        // Slaying is readied.
        return _user.Mana >= entry.Definition.GetManaCost(entry.Learned.Value.Level) &&
               !_user.IsMagicOnCooldown(slaying, timestamp, true);
    }

    private bool HasLivingMonsterAtOffset(Point offset)
    {
        // Only monsters that pass the physical attack eligibility check count, and they are
        // matched by their FinalLocation against the user's cell plus the offset.
        return _objects.Any(worldObject =>
            worldObject is MonsterObject target && IsEligiblePhysicalAttackTarget(target) &&
            target.FinalLocation.X == _user.Location.X + offset.X &&
            target.FinalLocation.Y == _user.Location.Y + offset.Y);
    }

    private void ExpireMagicCharges(long timestamp)
    {
        // ToArray copies the due entries first so the dictionary can be changed inside the loop;
        // an expiry equal to the timestamp counts as expired.
        foreach (var (magic, _) in _chargedAttackExpiries.Where(entry => timestamp >= entry.Value).ToArray())
        {
            _chargedAttackExpiries.Remove(magic);
            // The window is only told to disable the magic when it was actually still active.
            if (_activeAttackMagics.Remove(magic))
            {
                _magicWindow?.SetAttackMagicEnabled(magic, false);
            }
        }
    }

    private static MapDirection Rotate(MapDirection direction, int amount)
    {
        // Adding 8 keeps the sum non-negative for shifts down to -8, and the mask wraps it into
        // 0-7: direction 0 with -1 gives (0-1+8)&7 = 7, and direction 7 with +2 gives 17&7 = 1.
        return (MapDirection)(((byte)direction + amount + 8) & 7);
    }

    private bool IsMovementOccupied(int x, int y)
    {
        return _objects.Any(worldObject =>
            GetMovementOccupiedCell(worldObject) is { } occupiedCell &&
            occupiedCell.X == x &&
            occupiedCell.Y == y);
    }

    /// <summary>
    /// Only player occupancy blocks here, unlike IsMovementOccupied, which considers every object
    /// that reports an occupied cell.
    /// </summary>
    private bool IsMovementOccupiedOrProtectedDoor(int x, int y)
    {
        return _protectedDoorCells.Contains(new Point(x, y)) || IsPlayerMovementOccupied(x, y);
    }

    private bool IsPlayerMovementOccupied(int x, int y)
    {
        return _objects.Any(worldObject =>
            GetPlayerMovementOccupiedCell(worldObject) is { } occupiedCell &&
            occupiedCell.X == x &&
            occupiedCell.Y == y);
    }

    private void BeginDoorReentryProtection(MovementPortalKey? transitionPortal, long timestamp)
    {
        // Clearing first means a disabled feature or a missing portal leaves no old protection in
        // place.
        ClearDoorReentryProtection();
        if (!_doorReentryProtectionEnabled || transitionPortal is not { } key)
        {
            return;
        }

        // Looks for the other side of the same movement on the current map; a MovementId of zero
        // in the result is taken as no match.
        var exitedPortal = _worldKnowledge.Portals.SingleOrDefault(portal => portal.Key.MovementId == key.MovementId &&
                                                                              portal.Key.Side != key.Side &&
                                                                              portal.SourceMapId == _mapId);
        if (exitedPortal.Key.MovementId == 0)
        {
            return;
        }

        foreach (var cell in exitedPortal.SourcePoints)
        {
            _protectedDoorCells.Add(new Point(cell.X, cell.Y));
        }

        // Protection ends after two steps or five seconds, whichever other code reaches first.
        _doorReentryStepsRemaining = 2;
        // ToStopwatchTicks(5000) is 5000/1000.0 times Stopwatch.Frequency, so the deadline is five
        // seconds of Stopwatch ticks after the transition.
        _doorReentryProtectionExpiresAt = timestamp + ToStopwatchTicks(5000);
    }

    private void ExpireDoorReentryProtection(long timestamp)
    {
        // The Count check avoids clearing again when nothing is protected.
        if (_protectedDoorCells.Count > 0 && timestamp >= _doorReentryProtectionExpiresAt)
        {
            ClearDoorReentryProtection();
        }
    }

    private void ClearDoorReentryProtection()
    {
        _protectedDoorCells.Clear();
        _doorReentryStepsRemaining = 0;
        _doorReentryProtectionExpiresAt = 0;
    }

    private static UiViewport CalculateViewport(Size clientSize)
    {
        // The scene is laid out at a fixed 1280x720 size and then fitted to the client size.
        return UiViewport.FromScene(BackgroundLayout.Calculate(
            1280,
            720,
            clientSize,
            true));
    }

    private static long ToStopwatchTicks(int milliseconds)
    {
        // The checked cast throws OverflowException when the tick count does not fit in a long,
        // instead of wrapping.
        return checked((long)(milliseconds / 1000.0 * Stopwatch.Frequency));
    }

    private void InitializeGameStore(UiRasterizer renderer)
    {
        // In observation mode the store window is never created, so ToggleGameStore later does
        // nothing.
        if (_observation)
        {
            return;
        }

        // The window is created once, and any state message received before it existed is applied
        // immediately.
        _gameStoreWindow ??= new GameStoreWindow(renderer, _language, _inventory, _itemTextures, _textInput);
        if (_gameStoreState is { } state)
        {
            _gameStoreWindow.Apply(state);
        }
    }

    private void ToggleGameStore()
    {
        if (_gameStoreWindow is null)
        {
            return;
        }

        if (_gameStoreWindow.IsOpen)
        {
            _gameStoreWindow.Close();
            return;
        }

        _gameStoreWindow.Open();
        BringToFront(FloatingWindow.GameStore);
    }

    public void Apply(GameStoreStateMessage message)
    {
        // The message is kept even without a window so InitializeGameStore can apply it later.
        _gameStoreState = message;
        _gameStoreWindow?.Apply(message);
    }
    private void UpdateGemming()
    {
        // Gemming waits while any item action is pending or a confirmation or drop dialog is open,
        // so only one item interaction runs at a time.
        if (_pendingGemUse is not null || _pendingItemMove is not null || _pendingItemDrop is not null ||
            _pendingItemUse is not null || _pendingBeltConfiguration is not null || _pendingBeltUse is not null ||
            _confirmationDialog?.IsOpen == true || _itemDropDialog?.IsOpen == true)
        {
            return;
        }

        // A pending review takes precedence; a gem use request is only taken on a later call that
        // finds no review.
        if (_upgradingWindow?.TakeGemmingReview() is { } plan)
        {
            var review = _upgradingWindow.GemmingReviewText(plan);
            ClearInput();
            _gemmingConfirmation = plan;
            _confirmationDialog.OpenGemUse(review, Viewport);
            return;
        }

        if (_upgradingWindow?.TakeGemUseRequest() is { } gemUse)
        {
            _pendingGemUse = new PendingGemUse(gemUse, false, true);
            SyncItemInteraction();
        }
    }
    /// <summary>
    /// Returns false only when no gem is held or no item lies at the placement; every other
    /// outcome, including refusals with a message, counts as handled.
    /// </summary>
    private bool TrySelectGemTarget(ItemPlacement placement, bool openWindow)
    {
        if (_heldItem is not { } gem || !GemRules.IsGem(GetItemDefinition(gem.ItemId)) ||
            !TryGetItemAt(placement, out var targetItemId))
        {
            return false;
        }

        var gemDefinition = GetItemDefinition(gem.ItemId);
        var target = GetItemDefinition(targetItemId);
        // The held gem is released before any validation, so each refusal below also drops it from
        // the cursor.
        _heldItem = null;
        SyncItemInteraction();
        // Both the gem and the target must be carried or in account storage, and the gem must be
        // able to upgrade that target.
        if (!ItemOwnerRules.IsCarried(gem.Source.OwnerType) && gem.Source.OwnerType != ItemOwnerType.AccountStorage ||
            (!ItemOwnerRules.IsCarried(placement.OwnerType) && placement.OwnerType != ItemOwnerType.AccountStorage) ||
            !GemRules.CanUpgrade(gemDefinition, target))
        {
            ShowTravelMessage("This gem cannot upgrade that item. Use a compatible Mir2 item in your bag or storage.");
            return true;
        }

        // Outside safe-zone services, storage may not be the source or the target of a gem.
        if (!_canUseSafeZoneServices &&
            (gem.Source.OwnerType == ItemOwnerType.AccountStorage || placement.OwnerType == ItemOwnerType.AccountStorage))
        {
            ShowTravelMessage("Stand in a safe zone to use gems from or on storage items.");
            return true;
        }

        if (_inventory.TryGetCarriedInventorySnapshot(targetItemId, out var inventorySnapshot) && inventorySnapshot.IsLocked ||
            _inventory.TryGetStorage(targetItemId, out var storageSnapshot) && storageSnapshot.IsLocked)
        {
            ShowTravelMessage("Unlock the item before using a gem or orb on it.");
            return true;
        }

        if (inventorySnapshot.Progress.GemmingBlocked || storageSnapshot.Progress.GemmingBlocked)
        {
            ShowTravelMessage("This item cannot receive any more gems or orbs after a critical failure.");
            return true;
        }

        // The window path only shows hints or opens the upgrading window and never sends a
        // request; the gemming shortcut works only when both items are in the character inventory.
        if (openWindow)
        {
            if (gemDefinition.Shape == 7)
            {
                ShowTravelMessage(_language.GemDurabilityHint);
            }
            else if (gem.Source.OwnerType != ItemOwnerType.CharacterInventory || placement.OwnerType != ItemOwnerType.CharacterInventory)
            {
                ShowTravelMessage(_language.GemShortcutBagOnly);
            }
            else if (_upgradingWindow.OpenGemming(targetItemId, gemDefinition.Id))
            {
                BringToFront(FloatingWindow.Upgrading);
            }

            return true;
        }

        // The request is held until the dialog is answered, so nothing is sent from here.
        _gemUseConfirmation = new PrivoRa.Shared.Networking.GemUseRequestMessage(gem.ItemId, targetItemId);
        // A zero GemDown stat selects the critical-failure warning, and any other value selects
        // the orb text.
        var consequence = gemDefinition.Stats[StatType.GemDown] == 0
            ? "A critical failure keeps the item but permanently prevents further gems or orbs. The gem will be consumed."
            : "The orb will be consumed. Failure keeps the item and allows further gems or orbs.";
        _confirmationDialog.OpenGemUse($"Use {gemDefinition.Name} on {target.Name}?\n{consequence}", Viewport);
        return true;
    }
}
