/*
 * Chooses the next automatic action while the local character fights another player, trying the
 * helpers in a fixed priority order: escape, ranged retreat, defensive upkeep, player upkeep,
 * poison, Mir3 assassin magic, wizard vampirism, melee opening, kiting retreat, area attack, then
 * positioning or melee. The first helper that produces an action wins, and a null result means
 * nothing is sent this tick. Melee builds a WarriorAutoPlaySelector that may queue a charge
 * instead of attacking. Every movement target is filtered to exclude safe-zone cells, and
 * CanUsePlayerDamageMagic adds per-spell PvP conditions on top of cost and cooldown checks.
 */
using System.Text.Json;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Mathematics;
using System.Drawing;
using System.Security.Cryptography;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private GameActionRequest? CreateAutoPlayerCombatAction(
        UserObject user, RemotePlayerObject target, long timestamp)
    {
        if (TryCreateAutoPlayerEscape(user, timestamp, out GameActionRequest? escapeAction))
            return escapeAction;
        if (TryCreateAutoRangedRetreat(user, target, timestamp, out GameActionRequest? retreatAction))
            return retreatAction;
        if (TryCreateTravelDefensiveUpkeep(user, MapTravelGoalSource.AutoCombat, timestamp, out GameActionRequest? upkeepAction))
            return upkeepAction;
        if (TryCreateAutoPlayerUpkeep(user, target, timestamp, out upkeepAction))
            return upkeepAction;
        bool kiting = IsAutoKitingEnabled();
        int distance = GetCellDistance(user.Location, target.FinalLocation);
        MapDirection direction = MovementRules.GetDirection(
            target.FinalLocation.X - user.Location.X,
            target.FinalLocation.Y - user.Location.Y);
        // Melee is off while kiting. When no auto-return settings are loaded it defaults to on.
        bool meleeEnabled = !kiting && (_autoReturnSettings?.AutoMeleeAttackEnabled ?? true);
        if (distance <= 10
            && TryCreateAutoPlayerPoison(user, target, timestamp, out GameActionRequest? poisonAction))
        {
            return poisonAction;
        }
        if (user.Appearance.Profile == MirProfile.Mir3
            && user.Appearance.Class is CharacterClass.Assassin
            && TryCreateAutoPlayerAssassinMagic(user, target, meleeEnabled, timestamp, out GameActionRequest? assassinAction))
        {
            return assassinAction;
        }
        if (user.Appearance.Class == CharacterClass.Wizard
            && distance <= 10
            && TryGetAutoUseMagic(MagicType.Mir2Vampirism, out MagicWindowEntry vampirism)
            && user.Health * 100L <= user.MaxHealth * vampirism.Learned!.Value.AutoUseTriggerPercent
            && CanAffordAndCast(vampirism, timestamp))
        {
            // Any route in progress is dropped so the character casts from where it stands.
            ClearAutoCombatTravel();
            TryCreateAutoMagicCast(
                vampirism,
                target.ObjectId,
                target.FinalLocation,
                direction,
                timestamp,
                out GameActionRequest? vampirismAction);
            return vampirismAction;
        }
        // Only adjacent warriors and assassins open with melee, and they still prefer an area
        // attack when one is available.
        bool meleeOpening = meleeEnabled && distance == 1 && user.Appearance.Class is CharacterClass.Warrior or CharacterClass.Assassin;
        if (meleeOpening)
        {
            if (TryCreateAutoPlayerAreaAttack(user, target, direction, timestamp, out GameActionRequest? immediateAreaAction))
                return immediateAreaAction;
            ClearAutoCombatTravel();
            return CreateAutoPlayerMeleeAction(user, target, direction, timestamp);
        }
        if (kiting)
        {
            // Threats are every eligible player, the current target included, plus monsters that
            // qualify as kiting threats.
            Point[] safetyCells = _objects
                .OfType<RemoteMapObject>()
                .Where(value => value is RemotePlayerObject
                    ? IsEligibleAutoCombatTarget(value)
                    : value is MonsterObject monster && IsAutoKitingSafetyThreat(monster, timestamp))
                .Select(value => value.FinalLocation)
                .ToArray();
            int nearestThreat = safetyCells.Min(cell => GetCellDistance(user.Location, cell));
            // Hysteresis: retreating starts when a threat is closer than 4 cells but, once
            // started, continues until the nearest threat is 6 or more away. A threat at 5 cells
            // therefore leaves the previous state unchanged.
            _autoKitingRetreating = nearestThreat
                < (_autoKitingRetreating
                    ? 6
                    : 4);
            // Even while in retreat mode, the character only moves away when a threat is within 2
            // cells. Otherwise it keeps attacking from its current cell.
            if (_autoKitingRetreating
                && nearestThreat < 3
                && _wizardKitingPositionPolicy.TrySelectRetreatCell(
                    user.Location,
                    target.FinalLocation,
                    safetyCells,
                    GetAutoCombatRouteDistances(),
                    IsAutoPlayerCombatPositionAvailable,
                    out Point retreatCell))
            {
                return CreateAutoCombatApproach(retreatCell, timestamp);
            }
        }
        if (TryCreateAutoPlayerAreaAttack(user, target, direction, timestamp, out GameActionRequest? areaAction))
            return areaAction;
        // Non-melee path: pick a reachable cell, within AutoCombatMaximumRouteSteps, from which
        // the target can be damaged. While kiting, that cell must also be at least 4 cells from
        // the target. If no such cell exists, travel stops and no action is sent.
        if (kiting || !(_autoReturnSettings?.AutoMeleeAttackEnabled ?? true))
        {
            if (_wizardKitingPositionPolicy.TrySelectApproachCell(
                user.Location,
                target.FinalLocation,
                GetAutoCombatRouteDistances(),
                AutoCombatMaximumRouteSteps,
                origin => CanAutoPlayerDamageTargetFrom(target, origin)
                    && (!kiting || GetCellDistance(origin, target.FinalLocation) >= 4),
                IsAutoPlayerCombatPositionAvailable,
                out Point damageCell))
            {
                return CreateAutoCombatApproach(damageCell, timestamp);
            }
            ClearAutoCombatTravel();
            return null;
        }
        // Melee path: without a usable cell next to the target, travel stops and nothing is sent.
        if (!_combatPositionPolicy.TrySelectDesiredCell(
            user.Location,
            target.FinalLocation,
            IsAutoPlayerCombatPositionAvailable,
            out Point approachCell))
        {
            ClearAutoCombatTravel();
            return null;
        }
        // When already adjacent, the character attacks in place instead of walking to the chosen
        // cell.
        if (distance == 1)
        {
            ClearAutoCombatTravel();
            MapDirection meleeDirection = MovementRules.GetDirection(
                target.FinalLocation.X - user.Location.X,
                target.FinalLocation.Y - user.Location.Y);
            return CreateAutoPlayerMeleeAction(user, target, meleeDirection, timestamp);
        }
        return CreateAutoCombatApproach(approachCell, timestamp);
    }

    private GameActionRequest? CreateAutoPlayerMeleeAction(
        UserObject user, RemotePlayerObject target, MapDirection direction, long timestamp)
    {
        // No attack while the attack cooldown runs or while any magic charge is pending or
        // submitted, so a swing cannot overlap a charge.
        if (!user.CanAttack(timestamp) || _pendingMagicCharges.Count > 0 || _submittedMagicCharges.Count > 0)
            return null;
        WarriorAutoPlaySelector selector = new(
            user,
            GetAutoPlayStatsAffinity(),
            timestamp,
            _objects.OfType<RemoteMapObject>(),
            IsEligibleAutoCombatTarget,
            _magicState?.Entries ?? Array.Empty<MagicWindowEntry>(),
            _activeAttackMagics);
        WarriorChargeDecision? charge = selector.SelectCharge(direction, target);
        // A charge decision queues the charge magic and returns null, so the charge replaces the
        // attack this tick.
        if (charge is WarriorChargeDecision decision)
        {
            QueueAutoWarriorCharge(decision.Magic);
            return null;
        }
        // Mir3 assassins use their own skill selection, and every other class uses the general
        // one.
        WarriorAttackDecision decisionForAttack = user.Appearance.Profile == MirProfile.Mir3
            && user.Appearance.Class is CharacterClass.Assassin
                ? selector.SelectMir3Assassin(direction, target)
                : selector.Select(direction, target);
        return user.TryAttack(direction, decisionForAttack.Magic, target.ObjectId, timestamp, out AttackRequestMessage request)
            ? new AttackGameActionRequest(request)
            : null;
    }

    private bool IsAutoPlayerCombatPositionAvailable(Point cell)
    {
        // Safe-zone cells are excluded, so combat movement never ends inside one.
        return IsAutoPositionAvailable(cell) && !IsAutoCombatSafeZone(cell);
    }

    private bool CanUsePlayerDamageMagic(
        MagicWindowEntry entry,
        RemotePlayerObject target,
        long timestamp)
    {
        if (!CanAffordAndCast(entry, timestamp))
            return false;
        // Fire wall needs fewer than 3 owned casts and no wizard hazard already on the target's
        // cell. Tempest needs only the free cell. Poisoning is skipped if the target already has
        // green poison, and Curse if a Curse is already on it. Any other spell is allowed once it
        // is affordable and castable.
        return entry.Definition.Type switch
        {
            MagicType.Mir2FireWall or MagicType.Mir3FireWall =>
                (_playerPvpState?.OwnedFireWallCasts ?? 0) < 3
                    && !IsWizardHazardActive(target.FinalLocation, timestamp),
            MagicType.Mir3Tempest => !IsWizardHazardActive(target.FinalLocation, timestamp),
            MagicType.Mir2Poisoning => !target.GetStatuses(timestamp)
                .Any(status => status.Kind == MonsterStatusKind.GreenPoison),
            MagicType.Mir2Curse => !target.GetStatuses(timestamp)
                .Any(status => status.SourceMagic == MagicType.Mir2Curse),
            _ => true,
        };
    }
}
