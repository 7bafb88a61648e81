/*
 * Keeps the client-side state of one monster on the map. It is built from a spawn message, after
 * which its Apply overloads take server messages for owner, target, form, health, statuses,
 * movement, combat actions and harvest manifests. Most of its behaviour hinges on
 * Definition.Basic: when it is null the monster is unknown, so it has no name and no light, and
 * its own health is cleared on a knowledge update. Its texture effect switches to an
 * unknown-monster variant, and only health revealed for a time through RevealHealth is shown.
 * Presentation actions of the base class are mapped to sprite animations and audio cues, with the
 * sitting and dormant flags changing which animation follows or stands in for Standing. Times are
 * Stopwatch timestamps, and millisecond durations are turned into ticks with Stopwatch.Frequency.
 */
using System.Diagnostics;
using System.IO;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World.Objects;

sealed class MonsterObject : RemoteMapObject
{
    /// <summary>
    /// How long a known monster's overhead health bar stays visible after it loses health;
    /// ShowKnownHealth turns it into Stopwatch ticks.
    /// </summary>
    const int KnownHealthBarDurationMilliseconds = 5000;

    /// <summary>
    /// Callback given each audio cue that PlaySound finds in the current audio set.
    /// </summary>
    readonly Action<RuntimeAudio> _playSound;
    /// <summary>
    /// Set by a Sitting spawn pose or a Sit action, and cleared by movement and by attack, range
    /// attack, cast and stand actions; while set, GetNextAction returns Sitting instead of
    /// Standing.
    /// </summary>
    bool _sitting;
    /// <summary>
    /// Set only by a Dormant spawn pose and cleared by a Show action; while set, any Standing
    /// action is drawn with the Dormant animation.
    /// </summary>
    bool _dormant;
    /// <summary>
    /// Armed by a Show action and consumed once by TakeSummonCry when an Appearing presentation
    /// starts.
    /// </summary>
    bool _summonCryPending;
    /// <summary>
    /// Inventory revision at which harvesting was deferred, or null when it is not deferred.
    /// </summary>
    long? _harvestDeferredInventoryRevision;
    /// <summary>
    /// Stopwatch timestamp until which revealed health counts as shown; zero until RevealHealth
    /// runs.
    /// </summary>
    long _healthRevealedUntil;
    /// <summary>
    /// True once real health came from the spawn or a health message; ApplyKnowledge resets it when
    /// the definition loses Basic.
    /// </summary>
    bool _knownHealthInitialized;
    /// <summary>
    /// Stopwatch timestamp until which the known health bar is shown; ShowKnownHealth pushes it
    /// forward.
    /// </summary>
    long _knownHealthVisibleUntil;
    readonly MapStatusCollection _statuses = new();

    public MonsterObject(
        MonsterSpawnMessage spawn, SubscribedMonsterDefinition definition,
        MonsterTextureCatalog.MonsterSpriteSet sprites,
        MonsterAudioSet audio, Action<RuntimeAudio> playSound)
        : base(spawn.ObjectId, new(spawn.X, spawn.Y), spawn.Direction)
    {
        // A known monster must arrive with a max health, while an unknown one may spawn with zero,
        // which leaves its known health uninitialised.
        if (definition.Basic is not null && spawn.MaxHealth == 0)
            throw new InvalidDataException(
                "Known monster health is missing from its spawn.");
        Definition = definition;
        // Both flags come from the profile and AI and are recomputed in ApplyKnowledge whenever
        // the definition is replaced.
        RequiresPushDamage = MonsterAIRules.RequiresPushDamage(
            definition.Profile, definition.AI);
        IsTrainer = MonsterAIRules.IsTrainer(definition.Profile, definition.AI);
        OwnerObjectId = spawn.OwnerObjectId;
        OwnerName = spawn.OwnerName;
        TargetObjectId = spawn.TargetObjectId;
        Form = spawn.Form;
        CanSeeHidden = spawn.CanSeeHidden;
        ViewRange = spawn.ViewRange;
        AttackDefences = spawn.AttackDefences;
        MoveDelayMilliseconds = spawn.MoveDelayMilliseconds;
        AttackRange = spawn.AttackRange;
        Sprites = sprites;
        Audio = audio;
        _playSound = playSound;
        // The effect depends on whether the definition is known; see SelectEffect.
        Effect = SelectEffect(definition, sprites.Effect);
        // Only a positive max health counts as known health; zero leaves both values at 0 and
        // TryGetKnownHealth false.
        if (spawn.MaxHealth > 0)
        {
            CurrentHealth = spawn.CurrentHealth;
            MaxHealth = spawn.MaxHealth;
            _knownHealthInitialized = true;
        }
        long? timestamp = Stopwatch.GetTimestamp();
        // Death is checked before the pose, so a dead monster starts on the Dead presentation
        // whatever its pose and plays no Appear cue here.
        if (spawn.Dead)
        {
            IsDead = true;
            BeginPresentation(MapObjectAction.Dead, spawn.Direction, timestamp.Value);
        }
        else if (spawn.Pose == MonsterPose.Appearing)
        {
            BeginPresentation(MapObjectAction.Appearing, spawn.Direction, timestamp.Value);
        }
        else if (spawn.Pose == MonsterPose.Sitting)
        {
            _sitting = true;
            BeginPresentation(MapObjectAction.Sitting, spawn.Direction, timestamp.Value);
        }
        else if (spawn.Pose == MonsterPose.Dormant)
        {
            // No presentation is begun and no sound plays; the dormant flag alone changes how
            // Standing is drawn.
            _dormant = true;
        }
        else
        {
            // Only the plain pose plays the Appear cue here; the other branches leave any cue to
            // the presentation they begin.
            PlaySound(MonsterAudioAction.Appear);
        }
    }

    public bool IsDormant => _dormant;
    public SubscribedMonsterDefinition Definition { get; private set; }
    public long MonsterId => Definition.Id;
    public bool RequiresPushDamage { get; private set; }
    public bool IsTrainer { get; private set; }
    /// <summary>
    /// Unknown monsters give no light.
    /// </summary>
    public override int Light => Definition.Basic?.Stats[StatType.Light] ?? 0;
    public long OwnerObjectId { get; private set; }
    public string? OwnerName { get; private set; }
    public long TargetObjectId { get; private set; }
    public MonsterForm Form { get; private set; }
    public bool CanSeeHidden { get; }
    public int ViewRange { get; }
    public MonsterAttackDefences AttackDefences { get; }

    /// <summary>
    /// A known monster that is not undead carries a living soul.
    /// </summary>
    public bool IsLifeSoul => Definition.Basic is { } basic && (basic.Flags & MonsterFlags.Undead) == 0;

    /// <summary>
    /// An amulet of an element counters a monster whose magic attacks, checked against AMC, are of
    /// that element.
    /// </summary>
    public bool IsAmuletCounterThreatTo(CombatElement affinity)
        => (AttackDefences & MonsterAttackDefences.AMC) != 0
            && Definition.Basic is { } basic
            && basic.AttackElement == affinity;
    public int MoveDelayMilliseconds { get; }
    public int AttackRange { get; }

    /// <summary>
    /// Like every Apply overload here that checks an object id, this one throws on a message meant
    /// for another object before changing any state.
    /// </summary>
    public void Apply(MonsterOwnerChangedMessage message)
    {
        if (message.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The owner change does not match the monster.");
        // A nonzero owner id makes GetDisplayName append the owner name.
        OwnerObjectId = message.OwnerObjectId;
        OwnerName = message.OwnerName;
    }

    public void Apply(MonsterTargetChangedMessage message)
    {
        if (message.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The target change does not match the monster.");
        TargetObjectId = message.TargetObjectId;
    }

    /// <summary>
    /// The form is validated and stored, but true is returned only when a different sprite set
    /// instance arrives, and only then are Sprites and Effect replaced.
    /// </summary>
    public bool Apply(MonsterFormChangedMessage message,
        MonsterTextureCatalog.MonsterSpriteSet sprites)
    {
        if (message.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The form change does not match the monster.");
        if (!MonsterPresentationRules.IsValidForm(
            Definition.Profile, Definition.Image, message.Form))
            throw new InvalidDataException(
                "The monster form does not match its presentation.");
        Form = message.Form;
        if (ReferenceEquals(sprites, Sprites)) return false;
        Sprites = sprites;
        Effect = SelectEffect(Definition, sprites.Effect);
        return true;
    }

    public MonsterTextureCatalog.MonsterSpriteSet Sprites { get; private set; }
    public MonsterAudioSet Audio { get; private set; }
    public TextureEffect Effect { get; private set; }

    /// <summary>
    /// Compares by reference and, on a new set, recomputes Effect so the known or unknown variant
    /// still matches the definition.
    /// </summary>
    public bool ApplySprites(MonsterTextureCatalog.MonsterSpriteSet sprites)
    {
        if (ReferenceEquals(sprites, Sprites))
            return false;
        Sprites = sprites;
        Effect = SelectEffect(Definition, sprites.Effect);
        return true;
    }

    /// <summary>
    /// Returns whether a different audio set instance replaced the current one.
    /// </summary>
    public bool ApplyAudio(MonsterAudioSet audio)
    {
        if (ReferenceEquals(audio, Audio))
            return false;
        Audio = audio;
        return true;
    }

    public string? KnownName => Definition.Basic?.Name;

    /// <summary>
    /// For a name N and owner name O on a monster with a nonzero owner id the result is "N (O)"; an
    /// unknown monster uses unknownName in place of N.
    /// </summary>
    public string GetDisplayName(string unknownName)
    {
        string name = KnownName ?? unknownName;
        return OwnerObjectId == 0 ? name : $"{name} ({OwnerName})";
    }

    public bool IsDead { get; private set; }
    public HarvestManifestMessage? HarvestManifest { get; private set; }
    /// <summary>
    /// Revealed health, used for unknown monsters and lowered by ApplyVisibleDamage and a Die
    /// action.
    /// </summary>
    public int RevealedHealth { get; private set; }
    public int RevealedMaxHealth { get; private set; }
    /// <summary>
    /// Known health from the spawn or health messages; zero while unknown.
    /// </summary>
    public int CurrentHealth { get; private set; }
    public int MaxHealth { get; private set; }

    /// <summary>
    /// A manifest with no actions left and no items means nothing is left to harvest, so it is
    /// dropped and any deferral cleared; otherwise the newest manifest replaces the old one and the
    /// deferral is kept.
    /// </summary>
    public void Apply(HarvestManifestMessage manifest)
    {
        if (manifest.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The harvest manifest does not match the monster.");
        if (manifest.ActionsRemaining == 0 && manifest.Items.Count == 0)
        {
            HarvestManifest = null;
            _harvestDeferredInventoryRevision = null;
        }
        else
            HarvestManifest = manifest;
    }

    /// <summary>
    /// IsHarvestDeferred holds only while the caller's revision equals the recorded one, so any
    /// later inventory revision ends the deferral without another call here.
    /// </summary>
    public void DeferHarvest(long inventoryRevision)
        => _harvestDeferredInventoryRevision = inventoryRevision;
    public bool IsHarvestDeferred(long inventoryRevision)
        => _harvestDeferredInventoryRevision == inventoryRevision;
    /// <summary>
    /// Set when a Struck presentation begins and cleared by CompleteHitEffect.
    /// </summary>
    public MonsterHitEffectPresentation? HitEffect { get; private set; }

    public void CompleteHitEffect() => HitEffect = null;
    /// <summary>
    /// Revealed health applies only to unknown monsters, only before the expiry timestamp, and only
    /// when a positive max was revealed.
    /// </summary>
    public bool IsHealthRevealed(long timestamp)
        => Definition.Basic is null && timestamp < _healthRevealedUntil
           && RevealedMaxHealth > 0;
    /// <summary>
    /// Both outputs are filled even when false is returned.
    /// </summary>
    public bool TryGetKnownHealth(out int health, out int maxHealth)
    {
        health = CurrentHealth;
        maxHealth = MaxHealth;
        return _knownHealthInitialized && MaxHealth > 0;
    }
    /// <summary>
    /// Trainers report no finite combat health even when their health is known.
    /// </summary>
    public bool TryGetFiniteCombatHealth(out int health, out int maxHealth)
        => TryGetKnownHealth(out health, out maxHealth) && !IsTrainer;
    /// <summary>
    /// Needs the bar window opened by ShowKnownHealth and health above zero, so a monster at zero
    /// health shows no bar; outputs are zeroed when false.
    /// </summary>
    public bool TryGetKnownOverheadHealth(long timestamp, out int health,
        out int maxHealth)
    {
        if (timestamp < _knownHealthVisibleUntil
            && TryGetKnownHealth(out health, out maxHealth) && health > 0)
            return true;
        health = 0;
        maxHealth = 0;
        return false;
    }

    public void Apply(MonsterHealthMessage message, long timestamp)
    {
        if (message.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The health update does not match the monster.");
        // The bar appears only on a drop from already known health: CurrentHealth 50 and a message
        // with 40 shows it, while 60, an equal value or a first message update silently.
        if (_knownHealthInitialized && message.CurrentHealth < CurrentHealth)
            ShowKnownHealth(timestamp);
        CurrentHealth = message.CurrentHealth;
        MaxHealth = message.MaxHealth;
        _knownHealthInitialized = true;
    }

    public void Apply(MonsterStatusSnapshotMessage message, long timestamp)
    {
        if (message.ObjectId != ObjectId)
            throw new InvalidOperationException(
                "The status snapshot does not match the monster.");
        // The timestamp is passed to the collection so it can tell when the snapshot's statuses
        // become inactive.
        _statuses.Apply(message.Statuses, timestamp);
    }

    public bool TryGetStatus(MonsterStatusKind kind, long timestamp,
        out MonsterStatusState status) => _statuses.TryGet(kind, timestamp,
        out status);

    public IReadOnlyList<MonsterStatusState> GetStatuses(long timestamp)
        => _statuses.GetActive(timestamp);

    /// <summary>
    /// Natural regeneration is blocked only for as long as green poison remains; 0 means not
    /// blocked.
    /// </summary>
    public int GetNaturalRegenerationBlockedMilliseconds(long timestamp)
    {
        // Returns the active green poison's remaining time directly, or 0 without it.
        if (!TryGetStatus(MonsterStatusKind.GreenPoison, timestamp, out MonsterStatusState status))
            return 0;
        return status.RemainingMilliseconds;
    }

    /// <summary>
    /// Frozen counts as cold as well.
    /// </summary>
    public bool IsCold(long timestamp)
        => TryGetStatus(MonsterStatusKind.Cold, timestamp, out _)
           || TryGetStatus(MonsterStatusKind.Frozen, timestamp, out _);

    public bool IsHidden(long timestamp)
        => TryGetStatus(MonsterStatusKind.Hiding, timestamp, out _)
           || TryGetStatus(MonsterStatusKind.MassHiding, timestamp, out _);

    /// <summary>
    /// Frozen wins over Cold even when Cold has more time left; 0 means neither is active.
    /// </summary>
    public int GetColdRemainingMilliseconds(long timestamp)
    {
        if (TryGetStatus(MonsterStatusKind.Frozen, timestamp,
            out MonsterStatusState frozen))
            return frozen.RemainingMilliseconds;
        return TryGetStatus(MonsterStatusKind.Cold, timestamp,
            out MonsterStatusState cold) ? cold.RemainingMilliseconds : 0;
    }

    /// <summary>
    /// Health and max are stored as given, without clamping to each other.
    /// </summary>
    public void RevealHealth(int health, int maxHealth, int durationMilliseconds,
        long timestamp)
    {
        RevealedHealth = health;
        RevealedMaxHealth = maxHealth;
        // Milliseconds become ticks, e.g. 3000 ms at a frequency of 10,000,000 adds 30,000,000
        // ticks; the checked cast throws if the product is outside the long range.
        _healthRevealedUntil = timestamp + checked((long)
            (durationMilliseconds / 1000.0 * Stopwatch.Frequency));
    }

    /// <summary>
    /// Negative damage throws, and each health clamps at 0, e.g. 30 known health minus 45 damage
    /// leaves 0.
    /// </summary>
    public void ApplyVisibleDamage(int damage, long timestamp)
    {
        if (damage < 0)
            throw new ArgumentOutOfRangeException(nameof(damage));
        // Known health is lowered and its bar shown only for a known monster with initialised
        // health.
        if (_knownHealthInitialized && Definition.Basic is not null)
        {
            CurrentHealth = Math.Max(0, CurrentHealth - damage);
            ShowKnownHealth(timestamp);
        }
        // Revealed health is lowered on its own path, whenever a reveal with a positive max is
        // present.
        if (RevealedMaxHealth > 0)
            RevealedHealth = Math.Max(0, RevealedHealth - damage);
    }

    /// <summary>
    /// Opens the bar for 5000 ms, i.e. five times Stopwatch.Frequency ticks from the timestamp.
    /// </summary>
    void ShowKnownHealth(long timestamp)
    {
        _knownHealthVisibleUntil = timestamp + checked((long)
            (KnownHealthBarDurationMilliseconds /
                1000.0 * Stopwatch.Frequency));
    }

    public MonsterSpriteAction SpriteAction => GetSpriteAction(Action);
    public int PresentationFrame => Frame;

    /// <summary>
    /// Standing goes through GetSpriteAction, so a dormant monster takes its frame count and timing
    /// from the Dormant animation.
    /// </summary>
    protected override int StandingFrameCount
        => Sprites.GetAnimation(GetSpriteAction(MapObjectAction.Standing)).FrameCount;

    protected override int StandingFrameMilliseconds
        => Sprites.GetAnimation(GetSpriteAction(MapObjectAction.Standing)).FrameMilliseconds;

    protected override int WalkingFrameCount
        => Sprites.GetAnimation(MonsterSpriteAction.Walking).FrameCount;

    protected override int GetFrameCount(MapObjectAction action)
        => Sprites.GetAnimation(GetSpriteAction(action)).FrameCount;

    /// <summary>
    /// Pushed plays the walking frames at half their time, at least 1 ms: 100 ms becomes 50, and 1
    /// ms becomes 0, which is raised to 1.
    /// </summary>
    protected override int GetFrameMilliseconds(MapObjectAction action)
        => action == MapObjectAction.Pushed
            ? Math.Max(1, Sprites.GetAnimation(MonsterSpriteAction.Walking)
                .FrameMilliseconds / 2)
            : Sprites.GetAnimation(GetSpriteAction(action)).FrameMilliseconds;

    /// <summary>
    /// Picks the audio cue for a starting presentation; for Appearing, TakeSummonCry runs first and
    /// clears the pending cry even when the set has no Summon sound.
    /// </summary>
    protected override void OnPresentationStarted(MapObjectAction action)
    {
        // Casting and ranged attacks fall back to the plain attack cue; ranged attacks fall back
        // only for Mir 2 monsters, otherwise they play nothing.
        MonsterAudioAction? cue = action switch
        {
            MapObjectAction.Attacking => MonsterAudioAction.Attack,
            MapObjectAction.Casting =>
                Audio.TryGet(MonsterAudioAction.SpecialAttack, out _)
                    ? MonsterAudioAction.SpecialAttack
                    : MonsterAudioAction.Attack,
            MapObjectAction.RangedAttacking =>
                Audio.TryGet(MonsterAudioAction.RangeAttack, out _)
                    ? MonsterAudioAction.RangeAttack
                    : Definition.Profile == MirProfile.Mir2
                        ? MonsterAudioAction.Attack : null,
            MapObjectAction.Appearing =>
                TakeSummonCry() && Audio.TryGet(
                    MonsterAudioAction.Summon, out _)
                    ? MonsterAudioAction.Summon : MonsterAudioAction.Appear,
            MapObjectAction.Disappearing => MonsterAudioAction.Disappear,
            MapObjectAction.Struck => MonsterAudioAction.Struck,
            MapObjectAction.Dying => MonsterAudioAction.Die,
            _ => null
        };
        // A null cue plays nothing, and PlaySound also skips cues the audio set lacks.
        if (cue is MonsterAudioAction value)
            PlaySound(value);
        // Attacking adds the Swing cue after the Attack cue.
        if (action == MapObjectAction.Attacking)
            PlaySound(MonsterAudioAction.Swing);
    }

    /// <summary>
    /// A sitting monster is first turned toward the move direction, so movement also ends sitting.
    /// </summary>
    public void Apply(ObjectMovementMessage movement, long timestamp)
    {
        if (_sitting)
        {
            _sitting = false;
            InterruptWithTurn(movement.Direction, timestamp);
        }
        // Distances 0 and 255 leave hiding in place; any other distance removes both hiding
        // statuses.
        if (movement.Distance is not 0 and not 255)
        {
            _statuses.Remove(MonsterStatusKind.Hiding);
            _statuses.Remove(MonsterStatusKind.MassHiding);
        }
        ApplyRemoteMovement(movement, timestamp, false);
    }

    public void Apply(ObjectCombatActionMessage message, long timestamp)
    {
        // The reported location is applied before the action is queued.
        SetRemoteActionLocation(message);
        switch (message.Action)
        {
            case ObjectCombatAction.Attack:
                _sitting = false;
                QueueAttack(message.Direction, message.Element,
                    message.Magic, timestamp);
                break;
            case ObjectCombatAction.RangeAttack:
                _sitting = false;
                QueuePresentation(MapObjectAction.RangedAttacking,
                    message.Direction, timestamp);
                break;
            case ObjectCombatAction.Cast:
                _sitting = false;
                QueuePresentation(MapObjectAction.Casting,
                    message.Direction, timestamp);
                break;
            case ObjectCombatAction.Sit:
                _sitting = true;
                QueuePresentation(MapObjectAction.Sitting,
                    message.Direction, timestamp);
                break;
            case ObjectCombatAction.Stand:
                _sitting = false;
                // With a location a turn is queued; without one, the monster is corrected in place
                // at FinalLocation facing the new direction.
                if (message.Location is not null)
                    QueueTurn(message.Direction, timestamp);
                else
                    CorrectRemote(FinalLocation, message.Direction, timestamp);
                break;
            case ObjectCombatAction.Disappear:
                QueuePresentation(MapObjectAction.Disappearing,
                    message.Direction, timestamp);
                break;
            case ObjectCombatAction.Struck:
                QueueStruck(message.Direction, message.Element, timestamp);
                break;
            case ObjectCombatAction.Die:
                // Health and revealed health drop to 0 at once while Dying is queued;
                // GetNextAction then moves Dying to Dead.
                IsDead = true;
                CurrentHealth = 0;
                RevealedHealth = 0;
                QueuePresentation(MapObjectAction.Dying,
                    message.Direction, timestamp);
                break;
            // Revive corrects the position and begins Appearing at once instead of queuing it;
            // health is not restored here.
            case ObjectCombatAction.Revive:
                IsDead = false;
                CorrectRemote(FinalLocation, message.Direction, timestamp);
                BeginPresentation(MapObjectAction.Appearing,
                    message.Direction, timestamp);
                break;
            case ObjectCombatAction.Show:
                // The cry is armed only when the monster was neither dormant nor dead beforehand,
                // so this must run before _dormant is cleared.
                _summonCryPending = !_dormant && !IsDead;
                _dormant = false;
                QueuePresentation(MapObjectAction.Appearing,
                    message.Direction, timestamp);
                break;
            // TargetEffect changes nothing here; any other unlisted action throws.
            case ObjectCombatAction.TargetEffect:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(message));
        }
    }

    /// <summary>
    /// The definition and derived AI flags are replaced in every case; true is returned only when
    /// sprites, audio, effect or known name differ.
    /// </summary>
    public bool ApplyKnowledge(SubscribedMonsterDefinition definition,
        MonsterTextureCatalog.MonsterSpriteSet sprites, MonsterAudioSet audio)
    {
        if (definition.Id != MonsterId)
            throw new InvalidOperationException(
                "Monster knowledge does not match the world object.");
        TextureEffect effect = SelectEffect(definition, sprites.Effect);
        string? name = definition.Basic?.Name;
        // Must run before Definition is replaced, since KnownName and Effect still reflect the old
        // definition.
        bool changed = !ReferenceEquals(sprites, Sprites)
            || !ReferenceEquals(audio, Audio)
            || effect != Effect || name != KnownName;
        Definition = definition;
        RequiresPushDamage = MonsterAIRules.RequiresPushDamage(
            definition.Profile, definition.AI);
        IsTrainer = MonsterAIRules.IsTrainer(definition.Profile, definition.AI);
        // Losing Basic clears known health and closes the health bar, so nothing of the old known
        // state shows.
        if (definition.Basic is null)
        {
            CurrentHealth = 0;
            MaxHealth = 0;
            _knownHealthInitialized = false;
            _knownHealthVisibleUntil = 0;
        }
        // Sprites, audio and effect are replaced only when something differed.
        if (!changed) return false;
        Sprites = sprites;
        Audio = audio;
        Effect = effect;
        return true;
    }

    /// <summary>
    /// Read-and-clear, so at most one Appearing presentation uses each armed summon cry.
    /// </summary>
    bool TakeSummonCry()
    {
        bool value = _summonCryPending;
        _summonCryPending = false;
        return value;
    }

    void PlaySound(MonsterAudioAction action)
    {
        if (Audio.TryGet(action, out RuntimeAudio? sound))
            _playSound(sound);
    }

    /// <summary>
    /// Records the hit effect with its start timestamp before the base class begins the Struck
    /// presentation.
    /// </summary>
    protected override void BeginRemotePresentation(
        RemotePresentationAction presentation, long timestamp)
    {
        if (presentation.Action == MapObjectAction.Struck)
            HitEffect = new(presentation.HitElement, timestamp);
        base.BeginRemotePresentation(presentation, timestamp);
    }

    /// <summary>
    /// Dying is followed by Dead; any other finished action returns to Sitting or Standing
    /// according to _sitting.
    /// </summary>
    protected override MapObjectAction GetNextAction(MapObjectAction completed)
        => completed switch
        {
            MapObjectAction.Dying => MapObjectAction.Dead,
            _ => _sitting ? MapObjectAction.Sitting : MapObjectAction.Standing
        };

    /// <summary>
    /// Only Standing is replaced while dormant; every other action maps as usual.
    /// </summary>
    MonsterSpriteAction GetSpriteAction(MapObjectAction action)
        => _dormant && action == MapObjectAction.Standing
            ? MonsterSpriteAction.Dormant : ToSpriteAction(action);

    /// <summary>
    /// Pushed reuses the walking animation, and an action with no mapping throws.
    /// </summary>
    static MonsterSpriteAction ToSpriteAction(MapObjectAction action)
        => action switch
        {
            MapObjectAction.Standing => MonsterSpriteAction.Standing,
            MapObjectAction.Walking or MapObjectAction.Pushed
                => MonsterSpriteAction.Walking,
            MapObjectAction.Attacking => MonsterSpriteAction.Attack,
            MapObjectAction.Casting => MonsterSpriteAction.Cast,
            MapObjectAction.RangedAttacking => MonsterSpriteAction.RangeAttack,
            MapObjectAction.Appearing => MonsterSpriteAction.Appear,
            MapObjectAction.Disappearing => MonsterSpriteAction.Disappear,
            MapObjectAction.Sitting => MonsterSpriteAction.Sitting,
            MapObjectAction.Struck => MonsterSpriteAction.Struck,
            MapObjectAction.Dying => MonsterSpriteAction.Die,
            MapObjectAction.Dead => MonsterSpriteAction.Dead,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

    /// <summary>
    /// A known definition keeps the sprite set's effect, while an unknown one turns None and
    /// DitheredShadowFill into their unknown-monster variants and throws for any other effect.
    /// </summary>
    static TextureEffect SelectEffect(SubscribedMonsterDefinition definition,
        TextureEffect knownEffect) => definition.Basic is not null ? knownEffect
        : knownEffect switch
        {
            TextureEffect.None => TextureEffect.UnknownMonster,
            TextureEffect.DitheredShadowFill =>
                TextureEffect.UnknownMonsterDitheredShadowFill,
            _ => throw new InvalidOperationException(
                "The monster presentation has an unsupported base effect.")
        };
}
