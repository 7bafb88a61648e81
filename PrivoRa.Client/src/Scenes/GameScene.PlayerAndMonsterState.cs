/*
 * Applies server snapshot and event messages to the client game scene. The messages cover
 * auto-town settings, monster target preferences, player stats and progression, damage, monster
 * owner, target, form, health and status, magic effects, pets, attack and pet modes, friendly
 * health, reincarnation offers and death. Most handlers look up the referenced object or check map
 * bounds, throwing InvalidDataException when that fails, and then update fields shared with the
 * rest of the partial GameScene. Afterwards they refresh open windows or the renderer. Some
 * handlers also drop auto-combat or targeting intent when a change makes the current target
 * ineligible. Times come from Stopwatch.GetTimestamp, and millisecond durations become expiry
 * timestamps through ToStopwatchTicks.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.UserInterface;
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
    /// True only when auto settings exist with melee auto-attack disabled, the Magic state is
    /// loaded, and the selector finds only close-range damage among the magic entries.
    /// </summary>
    private bool HasAutoCombatRangeConflict()
    {
        // The property pattern fails when the settings are null or melee is enabled, so either
        // case means there is no conflict.
        if (_autoReturnSettings is not { AutoMeleeAttackEnabled: false } || _magicState is not { } magicState)
            return false;

        return WizardAutoPlaySelector.HasOnlyCloseRangeAutoDamage(magicState.Entries);
    }

    /// <summary>
    /// The caller passes the conflict state from before a change, so the warning is shown only when
    /// a conflict newly appears and is not repeated while it persists.
    /// </summary>
    private void WarnAutoCombatRangeConflict(bool hadRangeConflict)
    {
        if (hadRangeConflict || !HasAutoCombatRangeConflict())
            return;

        // The null-forgiving access holds because a true result from HasAutoCombatRangeConflict
        // requires the settings to be present.
        string style = _autoReturnSettings!.Value.KitingEnabled
            ? _language.AutoKiting
            : _language.AutoCombatStyleRangedOnly;
        ShowTravelMessage(_language.AutoCombatCloseRangeWarning(style));
    }

    public void Apply(AutoTownSettingsSnapshotMessage message)
    {
        // The character check runs only once a user exists; before that, any snapshot is accepted.
        if (_user is not null && message.CharacterId != _user.CharacterId)
            throw new InvalidDataException("The Auto Town settings belong to another character.");

        _autoTownSettings = message.Settings;
        _lastRecognizedTown = message.Town;
        _isInRecognizedTown = message.IsInTown;
        // Receiving the snapshot ends the wait for a settings change to be confirmed.
        _autoTownSettingsChangeAwaitingSnapshot = false;
        _autoSettingsWindow?.Apply(message.Settings);
    }

    public void Apply(MonsterTargetPreferencesSnapshotMessage message)
    {
        if (_user is not null && message.CharacterId != _user.CharacterId)
            throw new InvalidDataException("The monster target preferences belong to another character.");

        // The target's mode is read before and after the preference table is rebuilt, so the code
        // can tell whether this snapshot changed how the current auto-combat target is treated.
        var previousTarget = _autoCombatTarget as MonsterObject;
        var previousMode = previousTarget is null
            ? MonsterAutoTargetMode.Normal
            : GetMonsterAutoTargetMode(previousTarget.MonsterId);
        _monsterTargetPreferences.Clear();
        foreach (var preference in message.Preferences)
            _monsterTargetPreferences.Add(preference.MonsterId, preference.Mode);
        _bestiaryWindow?.ApplyMonsterTargetPreferences();

        var currentMode = previousTarget is null
            ? MonsterAutoTargetMode.Normal
            : GetMonsterAutoTargetMode(previousTarget.MonsterId);
        // Intent is cleared only when the target's mode changed to something other than Normal.
        // For example, Normal to a special mode clears the target, but a special mode back to
        // Normal keeps it.
        if (previousTarget is not null && currentMode != MonsterAutoTargetMode.Normal
            && currentMode != previousMode)
            ClearAutoCombatIntent();
    }

    public void Apply(PlayerStatsMessage message)
    {
        // _user is dereferenced without a check, so this message is expected only after the user
        // exists.
        _user.ApplyStats(message);
        _equipmentWindow?.Invalidate();
        _hermitWindow?.RefreshActiveStats();
    }

    public void Apply(HermitProgressionMessage message)
    {
        _user.ApplyHermitProgression(message);
        _equipmentWindow?.Invalidate();
        _hermitWindow?.RefreshActiveStats();
    }

    public void Apply(HermitAllocationResultMessage message)
    {
        _hermitWindow?.Apply(message);
    }

    public void Apply(PlayerProgressionMessage message)
    {
        // A default WeaponId means the message carries no weapon progress, so the inventory and
        // tooltip are left alone.
        if (message.WeaponId != default)
        {
            _inventory.ApplyItemProgress(message.WeaponId, message.Weapon);
            UpdateItemTooltip();
        }
        // Engagement routes are discarded on every progression message, whether or not anything
        // else changed.
        _autoCombatEngagementRoutes.Clear();
        // One timestamp is shared by the experience notice and the level-up effect so that both
        // start together.
        long now = Stopwatch.GetTimestamp();
        if (message.ExperienceGained > 0)
            _mainView.NotifyExperienceGained(message.ExperienceGained, now);

        // ApplyProgression returns true when the user levelled up, which starts the level-up
        // animation.
        if (_user.ApplyProgression(message))
            _renderer.BeginLevelUp(now);
        _equipmentWindow?.Invalidate();
    }

    public void Apply(DamageEventMessage message)
    {
        // Damage to the user with a responsible player attached starts travel player combat before
        // the target lookup.
        if (message.ObjectId == _user.ObjectId && message.ResponsiblePlayerId != default)
            TryBeginTravelPlayerCombat(message.ResponsiblePlayerId);

        // SingleOrDefault throws on duplicate object ids as well as failing on a missing target.
        MapObject target = _objects.SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The damage target is not present.");
        // Miss and Block only show feedback text and skip the damage number; any other non-damage
        // kind is rejected.
        if (message.Kind != DamageEventKind.Damage)
        {
            _damageNumbers.AddFeedback(target, message.Kind switch
            {
                DamageEventKind.Miss => _language.CombatMiss,
                DamageEventKind.Block => _language.CombatBlock,
                _ => throw new InvalidDataException("The combat feedback kind is invalid.")
            });
            return;
        }
        long now = Stopwatch.GetTimestamp();
        // The user records damage only when the hit interrupts movement, while monsters always
        // show the visible damage.
        if (ReferenceEquals(target, _user) && message.InterruptsMovement)
            _user.NoteDamage(now);
        else if (target is MonsterObject monster)
            monster.ApplyVisibleDamage(message.Damage, now);
        if (message.ImpactMagic != MagicType.None)
            _renderer.BeginMagicImpact(message.ImpactMagic, target.ObjectId, target.Location, now);
        // The final argument flags whether the number belongs to the local user.
        _damageNumbers.Add(target, message.Damage, ReferenceEquals(target, _user));
    }

    public void Apply(MonsterOwnerChangedMessage message)
    {
        MonsterObject monster = _objects.OfType<MonsterObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The changed monster owner is not present.");
        // After the owner changes, both the manual target and the auto-combat target are
        // rechecked, because ownership can make a monster ineligible.
        monster.Apply(message);
        if (ReferenceEquals(_targetedMonster, monster) && !IsEligiblePhysicalAttackTarget(monster))
            _targetedMonster = null;
        if (ReferenceEquals(_autoCombatTarget, monster) && !IsEligibleAutoCombatTarget(monster))
            ClearAutoCombatIntent();
    }

    public void Apply(MonsterTargetChangedMessage message)
    {
        MonsterObject monster = _objects.OfType<MonsterObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The changed monster target is not present.");
        // Engagement is sampled before and after the update so that the diagnostic records only
        // the moment a passive monster starts targeting a local combatant.
        bool wasEngaged = IsTargetingLocalCombatant(monster);
        monster.Apply(message);
        bool isEngaged = IsTargetingLocalCombatant(monster);
        if (!wasEngaged && isEngaged && IsPassiveAutoCombatMonster(monster.Definition))
            _autoPlayDiagnostics.Record("combat.passive-engaged",
                $"object={monster.ObjectId} ai={monster.Definition.AI} " +
                $"location={monster.FinalLocation.X},{monster.FinalLocation.Y}");
        // When the current auto target is now claimed by another combatant, the reason is logged
        // before the intent is cleared.
        if (ReferenceEquals(_autoCombatTarget, monster) && IsClaimedByAnotherCombatant(monster))
        {
            _autoPlayDiagnostics.Record("combat.target-cleared",
                "reason=claimed " + $"targetObject={monster.TargetObjectId} " + DescribeAutoPlayTarget(_user, monster));
            ClearAutoCombatIntent();
        }
    }

    public void Apply(MonsterFormChangedMessage message)
    {
        MonsterObject monster = _objects.OfType<MonsterObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The changed monster form is not present.");
        // The sprite set for the new form is looked up by the monster's profile and image, and
        // objects are redrawn only if Apply reports a change.
        MonsterTextureCatalog.MonsterSpriteSet textures = _monsterTextures.Get(monster.Definition.Profile,
            monster.Definition.Image, message.Form);
        if (monster.Apply(message, textures))
            _renderer.InvalidateObjects();
    }

    public void Apply(MagicEffectEventMessage message)
    {
        // A one-shot Flash Dash whose source object is not in the scene is dropped silently
        // instead of being rendered.
        if (message.Magic == MagicType.Mir2FlashDash
            && message.Kind == MagicEffectEventKind.OneShot
            && !_objects.Any(value => value.ObjectId == message.SourceObjectId))
        {
            return;
        }
        // Only the upper bounds against the map size are checked here.
        if (message.X >= _map.Width || message.Y >= _map.Height)
            throw new InvalidDataException("The Magic effect location is outside the current map.");
        long now = Stopwatch.GetTimestamp();
        // Impact presentations only start the impact animation and skip all tracking below.
        if (message.Presentation == MagicEffectPresentation.Impact)
        {
            _renderer.BeginMagicImpact(message.Magic, message.ObjectId, new Point(message.X, message.Y), now);
            return;
        }
        // Ground effects carry object id 0. Tempest tiles are tracked in their own table, and both
        // fire wall kinds share another.
        bool usesGroundEffect = message.ObjectId == 0
            && message.Magic is MagicType.Mir2FireWall or MagicType.Mir3FireWall or MagicType.Mir3Tempest;
        if (usesGroundEffect)
        {
            var tile = new Point(message.X, message.Y);
            var tiles = message.Magic == MagicType.Mir3Tempest
                ? _activeTempestExpiries
                : _activeFireWallExpiries;
            if (message.Kind == MagicEffectEventKind.Loop)
            {
                // A Loop stores an expiry equal to now plus the duration in stopwatch ticks,
                // replacing any earlier expiry for the same tile.
                long expires = now + ToStopwatchTicks(message.DurationMilliseconds);
                tiles[tile] = expires;
                // Only Mir2 fire walls cast by the user are also recorded as owned.
                if (message.Magic == MagicType.Mir2FireWall && message.SourceObjectId == _user.ObjectId)
                    _ownedFireWallExpiries[tile] = expires;
            }
            else if (message.Kind == MagicEffectEventKind.Stop)
            {
                // Stop removes the tile from the owned fire wall table as well, whichever ground
                // effect is being stopped.
                tiles.Remove(tile);
                _ownedFireWallExpiries.Remove(tile);
            }
        }
        // Poison clouds are tracked separately from the ground effects above. They need object id
        // 0 but are not tied to one magic family.
        bool usesCustomPoisonCloud = message.Magic is MagicType.Mir2PoisonCloud or MagicType.Mir3PoisonousCloud;
        if (usesCustomPoisonCloud && message.ObjectId == 0)
        {
            var tile = new Point(message.X, message.Y);
            if (message.Kind == MagicEffectEventKind.Loop)
                _activePoisonCloudExpiries[tile] = now + ToStopwatchTicks(message.DurationMilliseconds);
            else if (message.Kind == MagicEffectEventKind.Stop)
                _activePoisonCloudExpiries.Remove(tile);
        }
        bool isUserEffect = message.ObjectId == _user.ObjectId;
        if (isUserEffect)
        {
            // A relocation is applied before the buff and presentation state changes for the
            // user's own effect.
            ApplyUserMagicRelocation(message, now);
            // These self-cast buffs keep one expiry per magic type, so a new Loop renews the timer
            // and Stop removes it.
            bool usesDirectionalStart = message.Magic is MagicType.Mir2ProtectionField or MagicType.Mir2Rage
                or MagicType.Mir2Fury or MagicType.Mir2MagicShield or MagicType.Mir2Mirroring or MagicType.Mir2MagicBooster
                or MagicType.Mir2SoulShield or MagicType.Mir2BlessedArmour or MagicType.Mir2UltimateEnchancer
                or MagicType.Mir2EnergyShield or MagicType.Mir2CounterAttack or MagicType.Mir2Haste
                or MagicType.Mir2LightBody or MagicType.Mir2MoonLight or MagicType.Mir2SwiftFeet;
            if (usesDirectionalStart)
            {
                if (message.Kind == MagicEffectEventKind.Loop)
                {
                    _activeMagicEffectExpiries[message.Magic] = now + ToStopwatchTicks(message.DurationMilliseconds);
                    if (message.Magic == MagicType.Mir2Fury)
                    {
                        // Fury needs the Magic state and exactly one Fury entry; Single throws if
                        // there is none or more than one.
                        if (_magicState is not { } magicState)
                            throw new InvalidDataException("Active Fury is outside the client Magic state.");
                        MagicWindowEntry fury = magicState.Entries.Single(entry => entry.Definition.Type == MagicType.Mir2Fury);
                        LearnedMagic learned = fury.Learned
                            ?? throw new InvalidDataException("Active Fury has not been learned in the client Magic state.");
                        // Fury is activated with the top of the power range for the learned level.
                        _user.ActivateFury(now, message.DurationMilliseconds, fury.Definition.GetPowerRange(learned.Level).Maximum);
                    }
                }
                else if (message.Kind == MagicEffectEventKind.Stop)
                    _activeMagicEffectExpiries.Remove(message.Magic);
            }
            // Any kind other than Stop turns concealment on; Cloak and Moon Light also switch
            // their own presentation.
            bool usesConcealment = message.Magic is
                MagicType.Mir2Hiding or MagicType.Mir2MassHiding or MagicType.Mir2MoonLight
                or MagicType.Mir3Invisibility or MagicType.Mir3MassInvisibility or MagicType.Mir3Transparency or MagicType.Mir3Cloak;
            if (usesConcealment)
            {
                _user.ApplyConcealment(message.Magic, message.Kind != MagicEffectEventKind.Stop);
                if (message.Magic == MagicType.Mir3Cloak)
                    _user.SetCloakPresentation(message.Kind != MagicEffectEventKind.Stop);
                else if (message.Magic == MagicType.Mir2MoonLight)
                    _user.SetMoonLightPresentation(message.Kind != MagicEffectEventKind.Stop);
                _renderer.InvalidateObjects();
            }
            else if (message.Magic == MagicType.Mir3GhostWalk)
            {
                // Each presentation change forces an object redraw so the user sprite reflects it
                // at once.
                _user.SetGhostWalkPresentation(message.Kind != MagicEffectEventKind.Stop);
                _renderer.InvalidateObjects();
            }
            else if (message.Magic == MagicType.Mir3DragonRepulse)
            {
                _user.SetDragonRepulsePresentation(message.Kind != MagicEffectEventKind.Stop, now);
                _renderer.InvalidateObjects();
            }
            else if (message.Magic == MagicType.Mir2SwiftFeet)
                _user.SetSwiftFeet(message.Kind != MagicEffectEventKind.Stop);
        }
        // The cast animation uses the user's facing direction even when the effect belongs to
        // another object.
        if (message.Presentation == MagicEffectPresentation.CastAndEffect)
            _renderer.BeginMagicCast(message.Magic, message.ObjectId, new Point(message.X, message.Y),
                _user.Direction, now);
        // Every event that reaches this point is also forwarded to the renderer, including ground
        // and user events handled above.
        _renderer.ApplyMagicEffectEvent(message, now);
    }

    public void Apply(ObjectHealthRevealMessage message)
    {
        (_objects.OfType<MonsterObject>().SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The revealed monster is not present."))
            .RevealHealth(message.Health, message.MaxHealth, message.DurationMilliseconds,
                Stopwatch.GetTimestamp());
    }

    public void Apply(MonsterHealthMessage message)
    {
        (_objects.OfType<MonsterObject>().SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The monster health target is not present."))
            .Apply(message, Stopwatch.GetTimestamp());
    }

    public void Apply(MonsterStatusSnapshotMessage message)
    {
        // Status snapshots can target a monster or a temporary player; any other object, or none,
        // is rejected.
        long now = Stopwatch.GetTimestamp();
        MapObject? target = _objects.SingleOrDefault(value => value.ObjectId == message.ObjectId);
        if (target is MonsterObject targetMonster)
        {
            targetMonster.Apply(message, now);
            return;
        }
        if (target is not TemporaryPlayerObject temporaryPlayer)
            throw new InvalidDataException("The monster status target is not present.");
        temporaryPlayer.Apply(message, now);
    }

    public void Apply(OwnedSummonStateMessage message)
    {
        // Only the active flag is kept from this message.
        _hasActiveOwnedSummon = message.Active;
    }

    public void Apply(OwnedPetStateMessage message)
    {
        // The pet table is rebuilt from scratch, so pets missing from the message are forgotten.
        _ownedPets.Clear();
        foreach (var pet in message.Pets)
            _ownedPets.Add(pet.ObjectId, pet);
    }

    public void Apply(PetModeStateMessage message)
    {
        // The chat notice needs a known previous mode, so the first state received after entering
        // the scene is not announced.
        PetMode? previousMode = _petMode;
        _petMode = message.Mode;
        _pendingPetModeChange = null;
        _petModeChangeAwaitingState = false;
        if (previousMode is { } oldMode && oldMode != message.Mode)
            _chatWindow?.Receive(new ChatReceivedMessage(0, ChatMessageType.System, string.Empty,
                _language.PetModeChanged(message.Mode)));
    }

    public void Apply(ForcedPlayerMovementMessage movement)
    {
        // The target tile is checked against the map size before the user is moved, and map travel
        // is cancelled because the route no longer starts from the user's position.
        if (movement.X >= _map.Width || movement.Y >= _map.Height)
            throw new InvalidDataException("The forced player movement is outside the current map.");
        _user.Apply(movement, Stopwatch.GetTimestamp());
        ClearMapTravel();
        _renderer.InvalidateObjects();
    }

    public void Apply(MagicCooldownStateMessage message)
    {
        // Cooldown state is handed to the user with the current timestamp.
        _user.Apply(message, Stopwatch.GetTimestamp());
    }

    public void Apply(ActiveItemEffectsMessage message)
    {
        _user.Apply(message, Stopwatch.GetTimestamp());
    }

    public void Apply(AttackModeStateMessage message)
    {
        // Confirming the mode clears the pending request, then the manual target is rechecked
        // because the new mode can make it ineligible.
        AttackMode? previous = _attackMode;
        _attackMode = message.Mode;
        _pendingAttackModeChange = null;
        _attackModeChangeAwaitingState = false;
        if (_targetedMonster is { } target && !IsEligiblePhysicalAttackTarget(target))
            _targetedMonster = null;
        if (previous is { } oldMode && oldMode != message.Mode)
            _chatWindow?.Receive(new ChatReceivedMessage(0, ChatMessageType.System, string.Empty,
                _language.AttackModeChanged(message.Mode)));
    }

    public void Apply(FriendlyPlayerHealthMessage message)
    {
        // A zero maximum health means the player no longer reports health, so the entry is
        // removed.
        if (message.MaxHealth == 0)
        {
            _friendlyPlayerHealth.Remove(message.ObjectId);
            return;
        }
        _friendlyPlayerHealth[message.ObjectId] = message;
    }

    private IEnumerable<RemotePlayerObject> GetSupportPlayers()
    {
        // Support players are alive, not hostile, have a known health above zero, and are within
        // 10 cells of the user.
        return _objects.OfType<RemotePlayerObject>()
            .Where(player => !player.IsDead
                && !IsHostilePlayer(player)
                && _friendlyPlayerHealth.TryGetValue(player.ObjectId, out FriendlyPlayerHealthMessage health)
                && health.Health > 0
                && GetCellDistance(_user.Location, player.FinalLocation) <= 10);
    }

    public void Apply(PlayerStatusSnapshotMessage message)
    {
        long now = Stopwatch.GetTimestamp();
        // Snapshots for players not in the scene are ignored, unlike the monster handlers, which
        // throw.
        PlayerObject? player = _user?.ObjectId == message.ObjectId
            ? _user
            : _objects.OfType<RemotePlayerObject>()
                .SingleOrDefault(candidate => candidate.ObjectId == message.ObjectId);
        if (player is null)
            return;
        // For the user, a MagicEffect status that appears with this snapshot is treated as newly
        // applied wrath.
        bool userWasWrathful = ReferenceEquals(player, _user)
            && player.GetStatuses(now).Any(status => status.Kind == MonsterStatusKind.MagicEffect);
        player.Apply(message, now);
        // SingleOrDefault throws if the user has more than one MagicEffect status.
        MonsterStatusState? wrathApplication = ReferenceEquals(player, _user)
            ? player.GetStatuses(now)
                .Where(status => status.Kind == MonsterStatusKind.MagicEffect)
                .Select(status => new MonsterStatusState?(status))
                .SingleOrDefault()
            : null;
        // A Dark Flame loop is created locally for the status's remaining time, so the effect
        // shows only once when the status begins.
        if (!userWasWrathful && wrathApplication is { } wrath)
            _renderer?.ApplyMagicEffectEvent(new MagicEffectEventMessage(
                MagicEffectEventKind.Loop, MagicType.DarkFlame,
                player.ObjectId, player.Location.X, player.Location.Y,
                wrath.RemainingMilliseconds, SourceObjectId: wrath.SourceObjectId), now);
        // The user's statuses can change lighting, so it is rebuilt only for the user.
        if (ReferenceEquals(player, _user))
            _renderer?.InvalidateLighting();
    }

    public void Apply(ReincarnationOfferMessage message)
    {
        // Input is cleared before the dialog opens, and the expiry is stored as a stopwatch
        // timestamp.
        ClearInput();
        _reincarnationOfferId = message.OfferId;
        _reincarnationOfferExpiresAt = Stopwatch.GetTimestamp() + ToStopwatchTicks(message.ExpiresInMilliseconds);
        _confirmationDialog.OpenReincarnation(message.CasterName, Viewport);
    }

    public ReincarnationResponseMessage TakeReincarnationResponse(bool accepted)
    {
        // The response carries the stored offer id, then the offer is reset to zero, so a second
        // call before a new offer sends id zero.
        var response = new ReincarnationResponseMessage(_reincarnationOfferId, accepted);
        _reincarnationOfferId = 0;
        _reincarnationOfferExpiresAt = 0;
        _confirmationDialog.Close();
        return response;
    }

    public void Apply(PlayerDeathMessage message)
    {
        // Pending poison is cleared first, and then the death must follow the user's health
        // reaching zero.
        _pendingPlayerPoison = null;
        if (_user?.IsDead != true)
            throw new InvalidDataException("The player death message preceded zero health.");
        ClearInput();
        _submittedMagicCast = null;
        _submittedAttackPresentation = null;
        _autoCombatTarget = null;
        _autoCombatTargetPreferenceOverride = false;
        _autoKitingRetreating = false;
        _autoHarvestTarget = null;
        _submittedAutoHarvestObjectId = null;
        _acceptedAutoHarvestObjectId = null;
        _pendingAutoHarvestManifestObjectId = null;
        _autoLootTarget = null;
        _submittedAutoLootObjectId = null;
        ResetAutoRoamState();
        ClearAutoFollowIntent();
        _autoHarvestSuppressions.Clear();
        _autoLootSuppressions.Clear();
        _ignoredAutoLootObjectIds.Clear();
        // Town work is ended only when a phase is active.
        if (_townWorkPhase != TownWorkPhase.None)
            EndTownWork();
        _manualTravelIntent = null;
        ClearMapTravel();
        _deathWindow.Show(message.AutoRespawnMilliseconds, Stopwatch.GetTimestamp());
        // Auto-return after death is set up last, once all auto-combat, harvest, loot, roam and
        // follow state has been reset.
        ConfigureAutoReturnAfterDeath();
    }
}
