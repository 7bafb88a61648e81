/*
 * Applies the server's authoritative results for the local player's actions (movement, attack,
 * Magic charge, Magic cast, harvest) and its snapshots (harvest manifest, vitals, Auto Potion and
 * Auto Return settings) to the game scene. Most action handlers first drop results for sequences
 * the user cancelled and check the reported location against the map size. Attack, cast and charge
 * results must also match a request recorded when it was submitted, or InvalidDataException is
 * thrown. The result then goes to the user object, and predicted rendering, Magic window toggles
 * and auto-play intents are reconciled. Settings snapshots compare old and new values so only the
 * auto-play state tied to a changed option is reset.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns false while an automatic mount transition is pending or when the user declines the
    /// toggle. On success it clears the manual request flag, stores the current auto-mount journey
    /// as a manual override, and tracks the transition by the message's sequence and the negation
    /// of IsMounted as read after TryToggleMount.
    /// </summary>
    private bool TakeMountToggleRequest(out MountToggleMessage message)
    {
        // The out parameter must be assigned here because a pending automatic transition
        // short-circuits the condition before TryToggleMount can set it.
        message = default;
        if (IsAutomaticMountTransitionPending()
            || !_user.TryToggleMount(Stopwatch.GetTimestamp(), out message))
        {
            return false;
        }

        _mountToggleRequested = false;
        _autoMountManualOverride = GetAutoMountJourney();
        _automaticMountTransition = new AutomaticMountTransition(
            message.Sequence,
            !_user.IsMounted,
            false,
            false);
        return true;
    }

    public void Apply(MovementResultMessage result)
    {
        // A result for a sequence the user cancelled is ignored before any validation, so a stale
        // result cannot move the user.
        if (_user.IsCancelledActionResult(result.Sequence))
        {
            return;
        }

        // A location past the map's width or height is treated as corrupt data and throws; it is
        // not clamped.
        if (result.X >= _map.Width || result.Y >= _map.Height)
        {
            throw new InvalidDataException(
                "The authoritative movement location is outside the current map.");
        }

        _user.Apply(result, Stopwatch.GetTimestamp());
        // Door re-entry protection counts down by cells moved. With 3 steps remaining, a 2-cell
        // move leaves 1; a further 2-cell move reaches -1 and clears the protection.
        if (_protectedDoorCells.Count > 0 && result.Distance > 0)
        {
            _doorReentryStepsRemaining -= result.Distance;
            if (_doorReentryStepsRemaining <= 0)
            {
                ClearDoorReentryProtection();
            }
        }
        // When protection is on and the server expects a portal transition, this finds the portal
        // on this map whose source points include the result cell. Single throws if no portal or
        // more than one portal matches.
        _pendingDoorTransitionPortal = _doorReentryProtectionEnabled && result.PortalTransitionExpected
            ? _worldKnowledge.Portals
                .Where(portal => portal.SourceMapId == _mapId)
                .Where(portal => portal.SourcePoints.Any(point =>
                    point.X == result.X && point.Y == result.Y))
                .Select(portal => (MovementPortalKey?)portal.Key)
                .Single()
            : null;
        _mapTravelStepPending = false;
        // Auto-follow counts as transitioning only if its goal is on this map and its requested
        // location is where the user now stands after applying the result.
        bool autoFollowTransition = _mapTravelGoal is { Source: MapTravelGoalSource.AutoFollowPortal } auto &&
            auto.MapId == _mapId &&
            auto.RequestedLocation == _user.Location;
        // Because && binds tighter than ||, the flag is set when a transition is expected and
        // either auto-follow reached its portal cell or a manual portal route ends at the user's
        // new location.
        _mapTravelAwaitingTransition = result.PortalTransitionExpected
            ? autoFollowTransition
            || _mapTravelPortal is not null
               && _mapTravelRoute is { Count: > 0 }
               && _user.Location == _mapTravelRoute[^1]
            : false;
        if (autoFollowTransition && result.PortalTransitionExpected &&
            _autoFollowPortalBreadcrumb is { } committedPortal)
        {
            _autoPlayDiagnostics.Record(
                "follow.portal-traversal",
                $"status=committed leader={committedPortal.LeaderCharacterId} " +
                $"map={committedPortal.SourceMapId} " +
                $"source={committedPortal.SourceLocation.X},{committedPortal.SourceLocation.Y}");
        }
        // Auto-follow reached its portal cell but the server reported no transition. The
        // breadcrumb is marked failed, and the client falls back to hunting if a follow context
        // exists; otherwise follow travel is cleared.
        if (autoFollowTransition && !result.PortalTransitionExpected &&
            _autoFollowPortalBreadcrumb is { } failedPortal)
        {
            _autoFollowPortalBreadcrumb = failedPortal with
            {
                TraversalFailed = true
            };
            if (TryGetAutoFollowContext(out AutoFollowContext recoveryContext))
            {
                BeginAutoFollowHuntingFallback(
                    recoveryContext,
                    "portal-traversal-failed");
            }
            else
            {
                ClearAutoFollowTravel();
            }

            _autoPlayDiagnostics.Record(
                "follow.portal-failed",
                $"leader={failedPortal.LeaderCharacterId} map={failedPortal.SourceMapId} " +
                $"source={failedPortal.SourceLocation.X},{failedPortal.SourceLocation.Y}");
        }
        // The user stands on the last cell of a portal route, yet no transition came, so the
        // manual travel intent and the route are dropped.
        if (!result.PortalTransitionExpected &&
            _mapTravelPortal is not null &&
            _mapTravelRoute is { Count: > 0 } portalRoute &&
            _user.Location == portalRoute[^1])
        {
            _manualTravelIntent = null;
            ClearMapTravel();
        }
        // Travel completes only when the goal is on the current map, the resolved destination is
        // reached and no portal transition is pending.
        if (_mapTravelGoal is { } goal && goal.MapId == _mapId &&
            _mapTravelResolvedDestination is { } destination &&
            _user.Location == destination && !result.PortalTransitionExpected)
        {
            CompleteMapTravelAtDestination();
        }
    }

    public UserMovementDiagnosticState
        CaptureUserMovementDiagnosticState(long timestamp)
    {
        return _user.CaptureMovementDiagnosticState(timestamp);
    }

    public void Apply(AttackResultMessage result)
    {
        if (_user.IsCancelledActionResult(result.Sequence))
        {
            return;
        }

        if (result.X >= _map.Width || result.Y >= _map.Height)
        {
            throw new InvalidDataException(
                "The authoritative attack location is outside the current map.");
        }

        // Besides matching the sequence, this pattern binds the pending presentation as submitted;
        // without a pending presentation the result is rejected.
        if (_submittedAttackPresentation is not { } submitted ||
            submitted.Request.Sequence != result.Sequence)
        {
            throw new InvalidDataException(
                "The attack result does not match the submitted presentation.");
        }

        long completedAt = Stopwatch.GetTimestamp();
        MagicType submittedMagic = submitted.Request.Magic;
        // The logged acknowledgement time is measured from when the presentation started, in
        // milliseconds with three decimals.
        if (_autoPlayEnabled)
        {
            _autoPlayDiagnostics.Record(
                "action.attack-result",
                $"result={result.Result} submitted={submittedMagic} actual={result.Magic} " +
                $"slayingReady={result.SlayingReady} " +
                $"acknowledgementMs={Stopwatch.GetElapsedTime(submitted.StartedAt, completedAt).TotalMilliseconds:F3}");
        }
        // Read from the user's location and direction before _user.Apply runs. Any server-side
        // position or facing change, or an explicit Corrected result, counts as a correction.
        bool corrected = result.Result ==
                AttackResult.Corrected ||
            result.X != _user.Location.X || result.Y != _user.Location.Y ||
            result.Direction != _user.Direction;
        _user.Apply(result, completedAt);
        _submittedAttackPresentation = null;
        // The Slaying flag maps to a class-dependent magic: Entrapment for wizards and
        // TwinDrakeBlade for every other class.
        MagicType assassinAttack = _user.Appearance.Class ==
            CharacterClass.Wizard ? MagicType.Mir3Slaying : MagicType.Mir2Slaying;
        // The Add or Remove call is the condition, so the Magic window is updated only when the
        // call reports that the active set changed.
        if (result.SlayingReady
                ? _activeAttackMagics.Add(assassinAttack)
                : _activeAttackMagics.Remove(assassinAttack))
        {
            _magicWindow?.SetAttackMagicEnabled(assassinAttack, result.SlayingReady);
        }
        // A correction cancels the predicted animation. A different Magic or direction replaces
        // it, keeping the original start time. An exact match confirms it.
        if (corrected)
        {
            _renderer?.CancelPredictedMagicAttack();
        }
        else if (result.Magic != submitted.Request.Magic ||
            result.Direction != submitted.Request.Direction)
        {
            _renderer?.ReplacePredictedMagicAttack(
                result.Magic, result.Direction, submitted.StartedAt);
        }
        else
        {
            _renderer?.ConfirmPredictedMagicAttack();
        }

        // On acceptance one-shot assassin Magics are consumed; a Lotus attack is consumed only if
        // the server performed that same Magic. The charge of the Magic actually used is consumed
        // too.
        if (result.Result == AttackResult.Accepted)
        {
            if (AssassinOneShotAttackMagics.Contains(submittedMagic) &&
                (!LotusChainRules.IsLotusAttack(submittedMagic) ||
                 result.Magic == submittedMagic) &&
                _activeAttackMagics.Remove(submittedMagic))
            {
                _magicWindow?.SetAttackMagicEnabled(submittedMagic, false);
            }

            if (MagicChargeRules.IsChargeMagic(result.Magic) &&
                _activeAttackMagics.Remove(result.Magic))
            {
                _chargedAttackExpiries.Remove(result.Magic);
                _magicWindow?.SetAttackMagicEnabled(result.Magic, false);
            }

            // If the server substituted another Magic for a submitted charge Magic, that submitted
            // charge is consumed as well. For example, submitting charge A and resolving as charge
            // B removes both.
            if (submittedMagic != result.Magic &&
                MagicChargeRules.IsChargeMagic(submittedMagic) &&
                _activeAttackMagics.Remove(submittedMagic))
            {
                _chargedAttackExpiries.Remove(submittedMagic);
                _magicWindow?.SetAttackMagicEnabled(submittedMagic, false);
            }
        }
    }

    public void Apply(MagicChargeResultMessage result)
    {
        // Remove both takes the pending request and reads its Magic, so a result is accepted only
        // once. An unknown request id or a different Magic throws. No cancelled-sequence check
        // applies to charges.
        if (!_submittedMagicCharges.Remove(
                result.RequestId,
                out MagicType submittedMagic) ||
            submittedMagic != result.Magic)
        {
            throw new InvalidDataException(
                "The Magic charge result has no matching submitted request.");
        }

        long completedAt = Stopwatch.GetTimestamp();
        _user.Apply(result, completedAt);
        if (result.Result == MagicChargeResult.Accepted)
        {
            // The cast to a nullable entry makes SingleOrDefault return null when the Magic is
            // absent. A null Magic state also yields null and throws, and duplicate entries make
            // SingleOrDefault throw.
            if (_magicState?.Entries.Cast<MagicWindowEntry?>()
                    .SingleOrDefault(entry =>
                        entry?.Definition.Type == result.Magic) is null)
            {
                throw new InvalidDataException(
                    "Accepted Magic charge is not learned in the client Magic state.");
            }
            _activeAttackMagics.Add(result.Magic);
            // A positive lifetime sets an expiry: for 5000 ms it is completedAt plus
            // ToStopwatchTicks(5000). Zero or less removes any stored expiry for this Magic.
            int lifetimeMilliseconds = MagicChargeRules.GetLifetimeMilliseconds(result.Magic);
            if (lifetimeMilliseconds > 0)
            {
                _chargedAttackExpiries[result.Magic] = completedAt +
                    ToStopwatchTicks(lifetimeMilliseconds);
            }
            else
            {
                _chargedAttackExpiries.Remove(result.Magic);
            }
            _magicWindow?.SetAttackMagicEnabled(result.Magic, true);
            // The charge animation is drawn on the user's own object, location and facing, not on
            // a target.
            if (MagicChargeRules.HasChargePresentation(result.Magic))
            {
                _renderer?.BeginMagicCast(
                    result.Magic,
                    _user.ObjectId,
                    _user.Location,
                    _user.Direction,
                    completedAt);
            }
            return;
        }

        // Rejections are mapped to localized text; any other result shows no message.
        string? error = result.Result switch
        {
            MagicChargeResult.Unavailable => _language.MagicUnavailable,
            MagicChargeResult.InsufficientMana => _language.MagicInsufficientMana,
            MagicChargeResult.OnCooldown => _language.MagicOnCooldown(
                result.CooldownMilliseconds),
            _ => null
        };
        if (error is not null)
        {
            ShowTravelMessage(error);
        }
    }

    public void Apply(MagicCastResultMessage result)
    {
        if (_user.IsCancelledActionResult(result.Sequence))
        {
            return;
        }

        if (result.X >= _map.Width || result.Y >= _map.Height)
        {
            throw new InvalidDataException(
                "The authoritative Magic location is outside the current map.");
        }

        long completedAt = Stopwatch.GetTimestamp();
        // The cast result must match the pending cast by sequence. The pending cast is cleared
        // right after, so a duplicate result throws.
        if (_submittedMagicCast is not { } pending ||
            pending.Request.Sequence != result.Sequence)
        {
            throw new InvalidDataException(
                "The Magic cast result has no matching submitted presentation.");
        }

        _submittedMagicCast = null;
        MagicCastRequestMessage submitted = pending.Request;
        // Any rejection of a poisoning Magic discards the pending player poison.
        if ((result.Magic == MagicType.Mir2Poisoning ||
            result.Magic == MagicType.Mir3PoisonDust) &&
            result.Result != MagicCastResult.Accepted)
        {
            _pendingPlayerPoison = null;
        }
        // An automatic Cloak attempt rejected as Unavailable starts a retry backoff. An accepted
        // Cloak clears it, so automatic casting can resume at once.
        bool automaticCloakUnavailable = pending.Automatic &&
            result.Magic == MagicType.Mir3Cloak &&
            result.Result == MagicCastResult.Unavailable;
        if (automaticCloakUnavailable)
        {
            _automaticCloakUnavailableUntil = completedAt +
                ToStopwatchTicks(
                    AutoPlayCloakUnavailableRetryMilliseconds);
            _autoPlayDiagnostics.Record(
                "assassin.cloak-rejected",
                $"retryMilliseconds={AutoPlayCloakUnavailableRetryMilliseconds}");
        }
        else if (result.Magic == MagicType.Mir3Cloak &&
            result.Result == MagicCastResult.Accepted)
        {
            _automaticCloakUnavailableUntil = 0;
        }
        // The learned entry is looked up only on acceptance. Later steps use it as proof that the
        // cast was applied, and Fury relies on it being non-null.
        var appliedMagic = result.Result == MagicCastResult.Accepted
            ? _magicState?.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(
                entry => entry?.Definition.Type == result.Magic)
            : null;
        if (result.Result == MagicCastResult.Accepted && appliedMagic is null)
        {
            throw new InvalidDataException(
                "Accepted Magic is not present in the client Magic state.");
        }
        // Captured before _user.Apply so Dance of Swallow can tell whether the cast moved the
        // user.
        Point previousLocation = _user.Location;
        _user.Apply(result, completedAt);
        if (result.Result == MagicCastResult.Accepted &&
            (IsMonsterTargetMagic(result.Magic) ||
             IsScarecrowTargetMagic(result.Magic)))
        {
            // The target is set only for a positive submitted id. A missing or dead monster makes
            // SingleOrDefault return null, which also clears the previous target.
            if (submitted.TargetObjectId > 0)
            {
                _magicTargetedMonster = _objects.OfType<MonsterObject>()
                    .SingleOrDefault(monster =>
                        monster.ObjectId == submitted.TargetObjectId &&
                        !monster.IsDead);
            }
        }
        if (appliedMagic is not null)
        {
            // Dance of Swallow plays only its primary cue, and only when the server names a
            // presentation target. The cue is delayed by the map-transition input delay if the
            // user moved.
            if (result.Magic == MagicType.Mir3DanceOfSwallow)
            {
                if (result.PresentationTargetObjectId > 0)
                {
                    long delay = previousLocation == _user.Location
                        ? 0
                        : ToStopwatchTicks(MapTransitionInputDelayMilliseconds);
                    _renderer?.PlayMagicPrimaryCue(
                        result.Magic,
                        completedAt + delay);
                }
            }
            else
            {
                // Other Magics start at the submitted target and use the server's direction, timed
                // from when the cast was first presented.
                _renderer?.BeginMagicCast(
                    result.Magic,
                    submitted.TargetObjectId,
                    new Point(submitted.TargetX, submitted.TargetY),
                    result.Direction,
                    pending.StartedAt);
            }
        }

        if (result.Result == MagicCastResult.Accepted &&
            result.Magic == MagicType.Mir2Fury)
        {
            // Fury uses the duration and maximum power for the learned level; an accepted Fury
            // without learned data throws.
            MagicWindowEntry furyEntry = appliedMagic!.Value;
            LearnedMagic learned = furyEntry.Learned ??
                throw new InvalidDataException(
                    "Accepted Fury is not learned in the client Magic state.");
            (int minimumPower, int maximumPower) =
                furyEntry.Definition.GetPowerRange(learned.Level);
            _user.ActivateFury(
                completedAt,
                furyEntry.Definition.GetDurationMilliseconds(learned.Level),
                maximumPower);
        }

        // An automatic Cloak rejection stays silent because the retry backoff already handles it.
        // A manual Cloak rejection gets the Cloak-specific combat text.
        string? error = result.Result switch
        {
            MagicCastResult.Unavailable => automaticCloakUnavailable
                ? null
                : result.Magic == MagicType.Mir3Cloak
                    ? _language.MagicCloakCombatUnavailable
                    : _language.MagicUnavailable,
            MagicCastResult.InvalidTarget => _language.MagicInvalidTarget,
            MagicCastResult.InsufficientMana => _language.MagicInsufficientMana,
            MagicCastResult.InsufficientHealth => _language.MagicInsufficientHealth,
            MagicCastResult.OnCooldown => _language.MagicOnCooldown(
                result.CooldownRemainingMilliseconds),
            MagicCastResult.MissingMaterial => _language.MagicMissingMaterial,
            _ => null
        };
        if (error is not null)
        {
            ShowTravelMessage(error);
        }
    }

    public void Apply(HarvestResultMessage result)
    {
        if (_user.IsCancelledActionResult(result.Sequence))
        {
            return;
        }

        if (result.X >= _map.Width || result.Y >= _map.Height)
        {
            throw new InvalidDataException(
                "The authoritative harvest location is outside the current map.");
        }

        _user.Apply(result, Stopwatch.GetTimestamp());
        // Only auto-harvest submissions continue past this point; manual harvests end once the
        // user has the result.
        if (_submittedAutoHarvestObjectId is not { } submittedObjectId)
        {
            return;
        }

        _submittedAutoHarvestObjectId = null;
        if (result.Result == HarvestResult.Accepted)
        {
            // The accepted object id is kept so the next manifest for that monster can defer
            // further harvesting.
            _acceptedAutoHarvestObjectId = submittedObjectId;
        }
        // If the auto-harvest target changed since submission, the current intent is left alone.
        if (_autoHarvestTarget?.ObjectId != submittedObjectId)
        {
            return;
        }

        if (result.Result == HarvestResult.Corrected)
        {
            ClearAutoHarvestIntent();
        }
    }

    public void Apply(HarvestManifestMessage manifest)
    {
        // The monster must exist and every item must have a known definition. Both are checked
        // before monster.Apply, so a bad manifest changes nothing.
        MonsterObject monster = _objects.OfType<MonsterObject>()
            .SingleOrDefault(candidate => candidate.ObjectId == manifest.ObjectId) ??
            throw new InvalidDataException("The harvest manifest monster is not present.");
        foreach (HarvestManifestItem item in manifest.Items)
        {
            if (!_inventory.TryGetDefinition(item.ItemDefinitionId, out _))
            {
                throw new InvalidDataException(
                    "The harvest manifest references an unsubscribed item definition.");
            }
        }

        monster.Apply(manifest);
        if (_acceptedAutoHarvestObjectId == manifest.ObjectId)
        {
            // An accepted auto-harvest that leaves items but no remaining actions defers the
            // monster until the inventory revision changes.
            if (manifest.ActionsRemaining == 0 && manifest.Items.Count > 0)
            {
                monster.DeferHarvest(_inventory.Revision);
            }

            _acceptedAutoHarvestObjectId = null;
        }
        // A manifest the auto-play loop was waiting for can switch it from combat or roaming to
        // harvesting this monster, if the monster is eligible and can be attempted.
        if (_pendingAutoHarvestManifestObjectId == manifest.ObjectId)
        {
            _pendingAutoHarvestManifestObjectId = null;
            if (_autoPlayEnabled && IsEligibleAutoHarvestTarget(monster) &&
                CanAttemptAutoHarvest(monster))
            {
                ClearAutoCombatTravel();
                ClearAutoRoamTravel();
                _autoCombatTarget = null;
                _autoCombatTargetPreferenceOverride = false;
                _autoHarvestTarget = monster;
            }
        }

        // The harvest intent is dropped as soon as the current target stops being eligible or
        // attemptable.
        if (ReferenceEquals(_autoHarvestTarget, monster) &&
            (!IsEligibleAutoHarvestTarget(monster) ||
            !CanAttemptAutoHarvest(monster)))
        {
            ClearAutoHarvestIntent();
        }
    }

    public void Apply(PlayerVitalsMessage message)
    {
        _user.ApplyVitals(
            message.CurrentHealth,
            message.MaxHealth,
            message.CurrentMana,
            message.MaxMana,
            Stopwatch.GetTimestamp());
        // The revision increases on every vitals message, even if the values are unchanged.
        _vitalsRevision++;
        _autoSettingsWindow?.SetVitals(
            message.MaxHealth,
            message.MaxMana);
    }

    public void Apply(AutoPotionSettingsSnapshotMessage message)
    {
        // A zero inventory character id means no character is known yet, so the snapshot is
        // accepted.
        if (_inventory.CharacterId != 0 &&
            message.CharacterId != _inventory.CharacterId)
        {
            throw new InvalidDataException(
                "The Auto Potion settings do not belong to the active character.");
        }

        _autoPotionSettings = message.Settings;
        _autoPotionSettingsChangeAwaitingSnapshot = false;
        _autoSettingsWindow?.Apply(message.Settings);
    }

    public void Apply(AutoReturnSettingsSnapshotMessage message)
    {
        if (_user is not null && message.CharacterId != _user.CharacterId)
        {
            throw new InvalidDataException(
                "The Auto Return settings belong to another character.");
        }

        // Each change flag is false when there were no previous settings, so the first snapshot
        // resets no auto-play state.
        bool enableChanged = _autoReturnSettings is { } previous &&
            previous.Enabled != message.Settings.Enabled;
        bool kitingChanged = _autoReturnSettings is { } previousMode &&
            previousMode.KitingEnabled != message.Settings.KitingEnabled;
        bool meleeChanged = _autoReturnSettings is { } previousMelee &&
            previousMelee.AutoMeleeAttackEnabled !=
                message.Settings.AutoMeleeAttackEnabled;
        bool harvestChanged = _autoReturnSettings is { } previousHarvest &&
            previousHarvest.IgnoreHarvest != message.Settings.IgnoreHarvest;
        bool groupFollowChanged = _autoReturnSettings is { } previousGroupFollow &&
            previousGroupFollow.FollowGroupLeader !=
                message.Settings.FollowGroupLeader;
        bool lowLevelFilterChanged = _autoReturnSettings is { } previousFilter &&
            previousFilter.IgnoreLowLevelTownMonsters !=
                message.Settings.IgnoreLowLevelTownMonsters;
        // The range-conflict warning is evaluated before the new settings are stored. It is
        // suppressed when kiting or auto-melee changed, since those changes reset kiting.
        bool warnRangeConflict = HasAutoCombatRangeConflict() &&
            !kitingChanged && !meleeChanged;
        _autoReturnSettings = message.Settings;
        // Changing the low-level town filter clears the combat target only outside a travel-combat
        // context.
        if (lowLevelFilterChanged && _travelCombatContext is null)
        {
            ClearAutoCombatTargetIntent();
        }
        WarnAutoCombatRangeConflict(warnRangeConflict);
        _autoReturnSettingsChangeAwaitingSnapshot = false;
        _autoSettingsWindow?.Apply(message.Settings);
        // Toggling Auto Return restarts its progress; other option changes keep it.
        if (enableChanged)
        {
            ResetAutoReturnProgress();
        }

        if (kitingChanged || meleeChanged)
        {
            _autoPlayDiagnostics.Record(
                "settings.combat-movement",
                $"kiting={message.Settings.KitingEnabled} " +
                $"autoMelee={message.Settings.AutoMeleeAttackEnabled} " +
                $"character={message.CharacterId}");
            ResetAutoKitingIntent();
        }

        if (harvestChanged)
        {
            ClearAutoHarvestIntent();
        }

        // Changing group following resets follow, combat and roam state and recomputes the hunting
        // map: the manual travel goal's map, else the current map. It stays null when auto-play is
        // off, no map is loaded, or the user is dead or missing.
        if (groupFollowChanged)
        {
            _autoPlayDiagnostics.Record(
                "settings.group-follow",
                $"enabled={message.Settings.FollowGroupLeader} character={message.CharacterId}");
            ClearAutoFollowIntent();
            ClearAutoCombatIntent();
            ResetAutoRoamState();
            _autoHuntingMapId = _autoPlayEnabled && _mapId != 0 && _user?.IsDead == false
                ? _manualTravelIntent?.Goal.MapId ?? _mapId
                : null;
            // When following is expected but the leader's map cannot be refreshed, the hunting map
            // is left unset.
            if (_autoPlayEnabled && IsAutoFollowExpected() &&
                !TryRefreshAutoHuntingMapFromLeader())
            {
                _autoHuntingMapId = null;
            }
        }
    }
}
