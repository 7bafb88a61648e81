/*
 * Chooses the next automatic spell for a wizard in the game scene's auto-play, given a retained
 * monster target and a stopwatch timestamp. TryCreateAutoWizardMagic gathers the affordable
 * auto-use spells. It builds at most one damage choice per call through a WizardAutoPlaySelector,
 * then tries, in a fixed priority, a certain kill, the profile's upkeep and summon spells,
 * Vampirism, Frost Crunch, close-area damage, ground hazards and finally the best damage cast.
 * Selectors are cached in _autoWizardSelectors per magic control percent, and the Renounce check
 * builds a second one with its bonus to compare against the first. Choices are written to
 * _autoPlayDiagnostics when a sample is due.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Diagnostics;
using System.Windows.Forms;

namespace PrivoRa.Client.Scenes
{
    /// <summary>
    /// Controls the map-rendered play experience.
    /// </summary>
    internal sealed partial class GameScene : IDisposable
    {
        /// <summary>
        /// Returns whatever the chosen TryCreate call returns, or false when the user is not an
        /// acting Mir2/Mir3 wizard, the target lies beyond maximumDamageTargetDistance once upkeep
        /// has been tried, or no candidate exists. closeAreaOnly skips upkeep, Vampirism, Frost
        /// Crunch and hazards and takes only the retained target's damage cast.
        /// prioritizeGuaranteedKill lets a certain kill come before upkeep.
        /// </summary>
        private bool TryCreateAutoWizardMagic(
            MonsterObject target,
            long timestamp,
            out GameActionRequest? request,
            bool closeAreaOnly = false,
            bool prioritizeGuaranteedKill = false,
            int? maximumDamageTargetDistance = null)
        {
            request = null;
            // _user must be set before any auto-play call; the null-forgiving operator assumes it.
            var user = _user!;
            // The profile and class pattern also requires Appearance to be non-null, so a missing
            // appearance returns false too.
            if (user.Appearance is not { Profile: MirProfile.Mir2 or MirProfile.Mir3, Class: CharacterClass.Wizard } || !user.CanAct(timestamp))
            {
                return false;
            }

            var location = target.FinalLocation;
            int distance = GetCellDistance(user.Location, location);
            // At distance 0 the user stands on the target's cell, so there is no offset to turn
            // into a direction and the current facing is kept.
            var direction = distance == 0 ? user.Direction : MovementRules.GetDirection(location.X - user.Location.X, location.Y - user.Location.Y);
            // Only learned entries flagged AutoUse that can be afforded and cast at this
            // timestamp; with no magic state the list is empty, and later selection works on
            // nothing.
            MagicWindowEntry[] availableDamage = _magicState?.Entries.Where(entry => entry.Learned is { AutoUse: true } && CanAffordAndCast(entry, timestamp)).ToArray() ?? [];
            WizardAutoPlaySelector? selector = null;
            WizardCastDecision? bestDamage = null;
            WizardCastDecision? bestImmediateDamage = null;
            double selectionElapsedMilliseconds = 0;

            // Runs the damage selection once per call; later calls return at once because selector
            // is set. The first SelectBestDamage keeps only its out value as the immediate best,
            // and the second keeps its return value as bestDamage. The stopwatch starts after the
            // selector is fetched, so the recorded time covers the two selections but not building
            // or looking up the selector.
            void SelectBestDamage()
            {
                if (selector is not null)
                {
                    return;
                }

                selector = GetAutoWizardSelector(timestamp);
                var selectionStopwatch = Stopwatch.StartNew();
                _ = selector.SelectBestDamage(availableDamage, target, out bestImmediateDamage);
                bestDamage = selector.SelectBestDamage(availableDamage, target, out WizardCastDecision? controlledDamage);
                selectionStopwatch.Stop();
                selectionElapsedMilliseconds = selectionStopwatch.Elapsed.TotalMilliseconds;
            }

            // With no tactical distance given, the certain-kill shortcut applies at any range;
            // with one, only within it.
            if (prioritizeGuaranteedKill
                && (maximumDamageTargetDistance is not { } tacticalDistance || distance <= tacticalDistance))
            {
                // Take a cast that is certain to kill the retained target
                // before any upkeep spell.
                SelectBestDamage();
                // A one-cast kill chance of at least 1 means the cast is expected to kill the
                // retained target outright.
                if (bestDamage is { IncludesRetainedTarget: true, PrimaryOneCastKillChance: >= 1 } guaranteedDamage)
                {
                    RecordWizardSelection(timestamp, target, closeAreaOnly, availableDamage, selector!, bestDamage, bestImmediateDamage, null, selectionElapsedMilliseconds);
                    return TryCreateAutoMagicCast(guaranteedDamage.Entry, guaranteedDamage.TargetObjectId, guaranteedDamage.Target, guaranteedDamage.Direction, timestamp, out request);
                }
            }

            if (!closeAreaOnly)
            {
                // Mir3 needs bestDamage before upkeep because TryCreateAutoRenounce uses it as the
                // baseline; Mir2 upkeep never reads it, so selection is put off.
                if (user.Appearance.Profile == MirProfile.Mir3)
                {
                    SelectBestDamage();
                }

                // The || chain stops at the first spell that builds a request, so Magic Shield
                // outranks Judgement of Heaven, Renounce and Mirror Image in that order.
                if (user.Appearance.Profile == MirProfile.Mir3 && (
                    TryCreateAutoWizardUpkeep(MagicType.Mir3MagicShield, timestamp, out request)
                    || TryCreateAutoWizardUpkeep(MagicType.Mir3JudgementOfHeaven, timestamp, out request)
                    || TryCreateAutoRenounce(target, availableDamage, bestDamage, timestamp, out request)
                    || TryCreateAutoMirrorImage(timestamp, out request)))
                {
                    return true;
                }

                if (user.Appearance.Profile == MirProfile.Mir2 && (
                    TryCreateAutoWizardUpkeep(MagicType.Mir2MagicShield, timestamp, out request)
                    || TryCreateAutoMagicBooster(timestamp, out request)
                    || TryCreateAutoMirroring(timestamp, out request)))
                {
                    return true;
                }
            }

            // The range limit is checked only after upkeep, so buffs are still cast while the
            // target is too far for damage.
            if (maximumDamageTargetDistance is { } tacticalTargetDistance && distance > tacticalTargetDistance)
            {
                return false;
            }

            // Vampirism is cast when health is at or below the trigger percent; multiplying in
            // long avoids overflow and integer rounding. Example: Health 300, MaxHealth 1000,
            // trigger 30 gives 30000 <= 30000, so it casts; Health 301 does not.
            if (!closeAreaOnly && distance <= 10 && TryGetAutoUseMagic(MagicType.Mir2Vampirism, out MagicWindowEntry vampirism) && CanAffordAndCast(vampirism, timestamp)
                && user.Health * 100L <= (long)user.MaxHealth * vampirism.Learned!.Value.AutoUseTriggerPercent)
            {
                return TryCreateAutoMagicCast(vampirism, target.ObjectId, location, direction, timestamp, out request);
            }

            // Frost Crunch is considered only for a moving target (move delay above 0 and below
            // 900 ms) that is not already cold, within 10 cells and below the spell's level cap at
            // the learned level.
            if (!closeAreaOnly && !target.IsTrainer && distance <= 10
                && target.Definition.Basic is { MoveDelayMilliseconds: > 0 and < 900 } basic
                && !target.IsCold(timestamp)
                && TryGetAutoUseMagic(MagicType.Mir2FrostCrunch, out MagicWindowEntry frostCrunch)
                && basic.Level < frostCrunch.Definition.GetParameter(MagicParameterType.TargetLevelCap, frostCrunch.Learned!.Value.Level)
                && CanAffordAndCast(frostCrunch, timestamp))
            {
                SelectBestDamage();
                // Slowing is skipped when a damage cast already kills the retained target for
                // certain.
                if (bestDamage is not { IncludesRetainedTarget: true, PrimaryOneCastKillChance: >= 1 })
                {
                    return TryCreateAutoMagicCast(frostCrunch, target.ObjectId, location, direction, timestamp, out request);
                }
            }

            SelectBestDamage();
            if (selector is null)
            {
                return false;
            }

            // In close-area mode only the retained target's damage cast is
            // taken: a certain kill or a storm spell is cast as it is;
            // otherwise a swarm-clearing cast is tried.
            if (closeAreaOnly)
            {
                RecordWizardSelection(
                    timestamp,
                    target,
                    closeAreaOnly,
                    availableDamage,
                    selector,
                    bestDamage,
                    bestImmediateDamage,
                    null,
                    selectionElapsedMilliseconds);

                // If the best damage cast does not hit the retained target, close-area mode casts
                // nothing, even when a swarm cast might exist.
                if (bestDamage is not { IncludesRetainedTarget: true } closeAreaDamage)
                {
                    return false;
                }

                bool closeAreaIsGuaranteed = closeAreaDamage.PrimaryOneCastKillChance >= 1;
                // Thunder Storm and Flame Field are cast as chosen even without a certain kill;
                // any other non-lethal choice gives way to the swarm cast below.
                bool closeAreaSpellIsNeeded = closeAreaDamage.Entry.Definition.Type is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField;
                if (!closeAreaIsGuaranteed && !closeAreaSpellIsNeeded)
                {
                    var swarmClearance = selector.SelectCloseAreaSwarmCast(2);
                    // No swarm cast means no request and false.
                    return swarmClearance is not null
                        ? TryCreateAutoMagicCast(swarmClearance.Value.Entry, swarmClearance.Value.TargetObjectId, swarmClearance.Value.Target, swarmClearance.Value.Direction, timestamp, out request)
                        : false;
                }

                return TryCreateAutoMagicCast(closeAreaDamage.Entry, closeAreaDamage.TargetObjectId, closeAreaDamage.Target, closeAreaDamage.Direction, timestamp, out request);
            }

            // Mir3 compares Fire Wall with Tempest, and Mir2 has only Fire Wall. Only Mir2 Fire
            // Wall is given the user's active owned fire walls, so the selector can weigh cells
            // already covered; the Mir3 types get an empty list.
            WizardCastDecision? hazard = null;
            foreach (var type in user.Appearance.Profile == MirProfile.Mir3
                ? (IEnumerable<MagicType>)[MagicType.Mir3FireWall, MagicType.Mir3Tempest]
                : [MagicType.Mir2FireWall])
            {
                // A hazard spell that is not auto-use, or not castable now, is passed over without
                // touching the current best.
                if (!TryGetAutoUseMagic(type, out MagicWindowEntry candidateHazard) || !CanAffordAndCast(candidateHazard, timestamp))
                {
                    continue;
                }

                var candidate = selector.SelectHazard(
                    candidateHazard,
                    availableDamage,
                    bestImmediateDamage,
                    target,
                    type == MagicType.Mir2FireWall ? GetActiveOwnedFireWalls(timestamp) : [],
                    coveringFireWall => IsWizardHazardActive(coveringFireWall, timestamp));
                if (candidate is null)
                {
                    continue;
                }

                // Prefer the hazard with the higher expected return; on a
                // near tie, prefer the one that hits first.
                if (hazard is null
                    || candidate.Value.ExpectedReturn > hazard.Value.ExpectedReturn + .001
                    || (Math.Abs(candidate.Value.ExpectedReturn - hazard.Value.ExpectedReturn) <= .001
                        && candidate.Value.FirstImpactMilliseconds < hazard.Value.FirstImpactMilliseconds))
                {
                    // Example: returns 5.0004 and 5.0000 differ by no more than .001, so the one
                    // with the earlier first impact wins; 5.002 beats 5.000 outright whatever its
                    // timing.
                    hazard = candidate;
                }
            }

            // Record the selection, including the chosen hazard, before casting.
            RecordWizardSelection(timestamp, target, closeAreaOnly, availableDamage, selector, bestDamage, bestImmediateDamage, hazard, selectionElapsedMilliseconds);

            // Any hazard found outranks the best damage cast.
            if (hazard is not null)
            {
                WizardCastDecision bestHazard = hazard.Value;
                return TryCreateAutoMagicCast(bestHazard.Entry, bestHazard.TargetObjectId, bestHazard.Target, bestHazard.Direction, timestamp, out request);
            }

            // No hazard is worth casting; fall back to the best damage cast.
            return bestDamage is not WizardCastDecision bestCandidate
                ? false
                : TryCreateAutoMagicCast(bestCandidate.Entry, bestCandidate.TargetObjectId, bestCandidate.Target, bestCandidate.Direction, timestamp, out request);
        }

        /// <summary>
        /// Writes one sampled line describing a damage/hazard choice. The sampling check comes
        /// first, so the strings are built only when a sample under this key is due.
        /// </summary>
        private void RecordWizardSelection(
            long timestamp,
            MonsterObject target,
            bool closeAreaOnly,
            IReadOnlyList<MagicWindowEntry> availableDamage,
            WizardAutoPlaySelector selector,
            WizardCastDecision? bestDamage,
            WizardCastDecision? bestImmediateDamage,
            WizardCastDecision? bestHazard,
            double selectionElapsedMilliseconds)
        {
            if (!_autoPlayDiagnostics.ShouldRecordSample("wizard.selection", timestamp))
            {
                return;
            }

            // Sorting by type keeps the available list in the same order from sample to sample, so
            // lines can be compared.
            string available = string.Join(
                ",",
                availableDamage.OrderBy(static entry => entry.Definition.Type)
                    .Select(static entry => entry.Definition.Type));
            string candidates = string.Join("|", selector.BestDiagnosticCandidates.Select(FormatWizardCandidate));
            // The reported selection is the hazard when there is one, else the damage cast,
            // matching the order in which TryCreateAutoWizardMagic casts them.
            var selected = bestHazard?.Entry.Definition.Type ?? bestDamage?.Entry.Definition.Type;
            var immediate = bestImmediateDamage?.Entry.Definition.Type;
            _autoPlayDiagnostics.Record(
                "wizard.selection",
                $"profile={_user!.Appearance.Profile} closeAreaOnly={closeAreaOnly} "
                + $"selectionElapsedMs={selectionElapsedMilliseconds:F3} "
                + $"evaluated={selector.EvaluatedCandidateCount} "
                + $"eligible={selector.EligibleCandidateCount} available=[{available}] "
                + $"selected={selected?.ToString() ?? "none"} "
                + $"bestImmediate={immediate?.ToString() ?? "none"} "
                + $"hazard={bestHazard?.Entry.Definition.Type.ToString() ?? "none"} "
                + $"candidates=[{candidates}] "
                + $"{DescribeAutoPlayTarget(_user!, target)}");
        }

        /// <summary>
        /// Formats one candidate for the diagnostics line; the entry must be learned, since mana is
        /// computed at the learned level.
        /// </summary>
        private static string FormatWizardCandidate(WizardCastDecision candidate)
        {
            int mana = candidate.Entry.Definition.GetManaCost(candidate.Entry.Learned!.Value.Level);
            return
                $"{candidate.Entry.Definition.Type}:target={candidate.Target.X},{candidate.Target.Y},"
                + $"object={candidate.TargetObjectId},includes={candidate.IncludesRetainedTarget},"
                + $"casts={candidate.PrimaryExpectedCasts:F3},min={candidate.PrimaryMinimumDamage},"
                + $"primaryKill={candidate.PrimaryOneCastKillChance:F3},"
                + $"expectedKills={candidate.ExpectedKills:F3},affected={candidate.AffectedTargetCount},"
                + $"return={candidate.ExpectedReturn:F3},collateral={candidate.CollateralExpectedReturn:F3},"
                + $"impactMs={candidate.FirstImpactMilliseconds},"
                + $"ttkMs={candidate.PrimaryTimeToKillMilliseconds:F3},mana={mana},"
                + $"hazardCells={candidate.UsableHazardCells}/{candidate.RequestedHazardCells}";
        }

        /// <summary>
        /// Casts a self-buff only when its effect is not already active and it is auto-use and
        /// castable; the target is the user's own object, cell and facing.
        /// </summary>
        private bool TryCreateAutoWizardUpkeep(MagicType magic, long timestamp, out GameActionRequest? request)
        {
            request = null;
            if (IsMagicEffectActive(magic, timestamp) || !TryGetAutoUseMagic(magic, out MagicWindowEntry entry) || !CanAffordAndCast(entry, timestamp))
            {
                return false;
            }

            _autoPlayDiagnostics.Record("wizard.upkeep", $"selected={magic} profile={_user!.Appearance.Profile}");
            return TryCreateAutoMagicCast(entry, _user!.ObjectId, _user.Location, _user.Direction, timestamp, out request);
        }

        /// <summary>
        /// Decides whether Renounce pays. range.Maximum, clamped to 0–100, is taken as the cut to
        /// maximum health, and range.Minimum, clamped likewise, is the magic control percent of a
        /// second selector. Example: MaxHealth 1000 and Maximum 30 give maximumHealth 700, and
        /// Health 850 projects to 700; the Max(1, …) floor keeps it positive at 100.
        /// </summary>
        private bool TryCreateAutoRenounce(
            MonsterObject retainedTarget,
            IReadOnlyList<MagicWindowEntry> availableDamage,
            WizardCastDecision? baselineDamage,
            long timestamp,
            out GameActionRequest? request)
        {
            request = null;
            var user = _user!;
            if (IsMagicEffectActive(MagicType.Mir3Renounce, timestamp)
                || !TryGetAutoUseMagic(MagicType.Mir3Renounce, out MagicWindowEntry entry)
                || !CanAffordAndCast(entry, timestamp)
                || baselineDamage is not { IncludesRetainedTarget: true } baseline)
            {
                return false;
            }

            var learned = entry.Learned!.Value;
            var range = entry.Definition.GetPowerRange(learned.Level);
            int minimumDamageBonus = range.Minimum;
            int damageBonusPercent = Math.Clamp(range.Maximum, 0, 100);
            int maximumHealth = Math.Max(1, checked((int)((long)user.MaxHealth * (100 - damageBonusPercent) / 100)));
            int projectedHealth = Math.Min(user.Health, maximumHealth);

            // Keep enough health for the two hardest expected hits from the
            // threats focused on the user.
            long projectedReserve = GetFocusedPositiveDamageThreats(user)
                .Select(GetExpectedIncomingMaximumDamage)
                .OrderByDescending(static damage => damage)
                .Take(2)
                .Sum(static damage => (long)damage);

            // Renounce is refused when projected health would not exceed the reserve, so the
            // projected loss cannot leave the user below it.
            if (projectedHealth <= projectedReserve)
            {
                _autoPlayDiagnostics.Record(
                    "wizard.mir3-renounce",
                    $"selected=false reason=health-reserve projected={projectedHealth}/{maximumHealth} "
                    + $"reserve={projectedReserve}");
                return false;
            }

            int damageBonus = Math.Clamp(minimumDamageBonus, 0, 100);

            // The bonus selector is cached under its own percent, apart from the percent-0
            // selector that gave the baseline.
            var projectedSelector = GetAutoWizardSelector(timestamp, damageBonus);
            WizardCastDecision? projected = projectedSelector.SelectBestDamage(
                availableDamage,
                retainedTarget,
                out _);

            // The bonus pays only if, on the retained target, it shortens the
            // time to kill, needs fewer casts, raises the one-cast kill chance
            // or raises the expected return.
            bool profitable = projected is { IncludesRetainedTarget: true } candidate
                && (candidate.PrimaryTimeToKillMilliseconds + .001 < baseline.PrimaryTimeToKillMilliseconds
                    || candidate.PrimaryExpectedCasts + .001 < baseline.PrimaryExpectedCasts
                    || candidate.PrimaryOneCastKillChance > baseline.PrimaryOneCastKillChance + .001
                    || candidate.ExpectedReturn > baseline.ExpectedReturn + .001);

            _autoPlayDiagnostics.Record(
                "wizard.mir3-renounce",
                $"selected={profitable} projected={projectedHealth}/{maximumHealth} reserve={projectedReserve} bonus={damageBonus}% "
                + $"casts={baseline.PrimaryExpectedCasts:F3}->{projected?.PrimaryExpectedCasts.ToString("F3") ?? "none"} "
                + $"ttkMs={baseline.PrimaryTimeToKillMilliseconds:F3}->{projected?.PrimaryTimeToKillMilliseconds.ToString("F3") ?? "none"}");
            return profitable
                && TryCreateAutoMagicCast(entry, user.ObjectId, user.Location, user.Direction, timestamp, out request);
        }

        /// <summary>
        /// Returns a cached selector while timestamp is below its expiry, else builds a new one and
        /// overwrites that percent's entry, so the dictionary keeps one entry per percent used.
        /// Timestamps are stopwatch ticks, hence ToStopwatchTicks for the window.
        /// </summary>
        private WizardAutoPlaySelector GetAutoWizardSelector(long timestamp, int magicControlPercent = 0)
        {
            var user = _user!;
            if (_autoWizardSelectors.TryGetValue(magicControlPercent, out var cached) && timestamp < cached.ValidUntil)
            {
                return cached.Selector;
            }

            // A selector is reused for 100 ms per magic control percent.
            var selector = new WizardAutoPlaySelector(
                user,
                GetAutoPlayStatsAffinity(),
                timestamp,
                _objects.OfType<MonsterObject>().Where(static monster => !monster.IsDead),
                IsEligibleAutomaticReasoningTarget,
                TryGetLocalPursuitTargetLocation,
                _map!,
                point => IsPortalCell(point.X, point.Y),
                IsWizardProjectionCellAvailable,
                magicControlPercent);
            _autoWizardSelectors[magicControlPercent] = (selector, timestamp + ToStopwatchTicks(100));
            return selector;
        }

        /// <summary>
        /// Magic Booster is gated by its cooldown, not CanAffordAndCast, and by health. It is cast
        /// only while health stays above HealthCostPercent of maximum; example: MaxHealth 800 and
        /// 10 percent give threshold 80, so health 80 refuses and 81 casts.
        /// </summary>
        private bool TryCreateAutoMagicBooster(long timestamp, out GameActionRequest? request)
        {
            request = null;
            if (IsMagicEffectActive(MagicType.Mir2MagicBooster, timestamp) || !TryGetAutoUseMagic(MagicType.Mir2MagicBooster, out MagicWindowEntry entry)
                || _user!.IsMagicOnCooldown(MagicType.Mir2MagicBooster, timestamp, targetsSelf: true))
            {
                return false;
            }

            var learned = entry.Learned!.Value;
            int percent = entry.Definition.GetParameter(MagicParameterType.HealthCostPercent, learned.Level);
            int threshold = checked((int)((long)_user.MaxHealth * percent / 100));
            if (_user.Health <= threshold)
            {
                return false;
            }

            return TryCreateAutoMagicCast(entry, _user.ObjectId, _user.Location, _user.Direction, timestamp, out request);
        }

        /// <summary>
        /// Mirroring is cast only while no owned summon is active, with target object 0 at the
        /// user's own cell and facing.
        /// </summary>
        private bool TryCreateAutoMirroring(long timestamp, out GameActionRequest? request)
        {
            request = null;
            if (_hasActiveOwnedSummon || !TryGetAutoUseMagic(MagicType.Mir2Mirroring, out MagicWindowEntry entry) || !CanAffordAndCast(entry, timestamp))
            {
                return false;
            }

            return TryCreateAutoMagicCast(entry, 0, _user!.Location, _user.Direction, timestamp, out request);
        }
    }
}
