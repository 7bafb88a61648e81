/*
 * Tracks the local player's predicted state on the client and turns input into sequence-numbered
 * requests for the server. Each Try method checks CanAct, starts the animation at once, records
 * one outstanding sequence and sets deadlines in Stopwatch ticks. The matching Apply method clears
 * that sequence when the result arrives. If the server moved or turned the player, or rejected the
 * action, Correct snaps to the server's position and the locks are released. Death, revival and
 * being struck go through a queue of forced presentations that Update drains once the player is
 * idle. Relocate and forced movement reset all pending and timing state.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World.Objects;

internal sealed class UserObject : PlayerObject
{
    /// <summary>
    /// Each successful request takes the next number, starting at 1. Results are matched against
    /// it, so the number is never reused for two requests.
    /// </summary>
    private int _nextSequence = 1;
    private const int VitalsDisplayMilliseconds = 5000;
    /// <summary>
    /// Holds the one request still waiting for a result. While it is non-null, CanAct fails, so
    /// only one action can be in flight at a time.
    /// </summary>
    private int? _outstandingSequence;
    /// <summary>
    /// Keeps only the last cancelled sequence, set by death or a relocation cancel. Callers use
    /// IsCancelledActionResult to recognise a late result for that sequence.
    /// </summary>
    private int? _cancelledSequence;
    /// <summary>
    /// Checked together with the sequence when a magic cast result arrives. It is reset to None
    /// whenever the outstanding action is cleared.
    /// </summary>
    private MagicType _outstandingMagic;
    /// <summary>
    /// These deadlines are Stopwatch tick timestamps. Death sets them to long.MaxValue, which
    /// blocks every action until Relocate resets them to the current time.
    /// </summary>
    private long _actionAvailableAt;
    private long _attackAvailableAt;
    private long _magicAvailableAt;
    /// <summary>
    /// Per-magic caster cooldown deadlines. A missing key means the magic has no running cooldown.
    /// </summary>
    private readonly Dictionary<MagicType, long> _magicCastAvailableAt = [];
    private long _furyUntil;
    private int _furyPower;
    /// <summary>
    /// Running is only allowed up to this deadline. Each move sets it 800 ms ahead, so a run has to
    /// follow a recent move. Attacks, casts, damage and corrections set it to 0.
    /// </summary>
    private long _runAvailableUntil;
    /// <summary>
    /// Damage blocks running until this deadline, even inside the run window.
    /// </summary>
    private long _runBlockedUntil;
    private long _vitalsVisibleUntil;
    /// <summary>
    /// The server's acceptance and the end of the attack animation can arrive in either order. This
    /// flag records acceptance, and _completedAttackAt records an animation that finished first.
    /// Whichever arrives second begins the combat stance.
    /// </summary>
    private bool _attackAccepted;
    private bool _swiftFeetActive;
    private long? _completedAttackAt;
    private long _miningAvailableAt;
    /// <summary>
    /// Struck, dying, reviving and queued heavy-attack animations wait here. A non-empty queue
    /// makes CanAct fail.
    /// </summary>
    private readonly Queue<ForcedPresentationAction> _forcedPresentations = [];
    /// <summary>
    /// Holds each concealment magic currently active. IsHidden is derived from whether the set is
    /// empty.
    /// </summary>
    private readonly HashSet<MagicType> _concealments = [];
    /// <summary>
    /// Keyed by item and stat, so each item holds one entry per stat.
    /// </summary>
    private readonly Dictionary<(long ItemDefinitionId, StatType Stat), ActiveItemEffect> _activeItemEffects = [];

    public Stats Stats { get; private set; } = new();
    public Stats HermitStats { get; private set; } = new();
    public UserObject(
        long objectId,
        long characterId,
        string name,
        CharacterAppearance appearance,
        PlayerAudioSet audio,
        Action<PlayerObject, RuntimeAudio> playSound,
        Point location,
        MapDirection direction,
        int health,
        int maxHealth,
        int mana,
        int maxMana,
        int level,
        long experience,
        long requiredExperience,
        long timestamp)
        : base(objectId, characterId, name, appearance, audio, true, playSound, location, direction)
    {
        // Setting the vitals also opens the five-second vitals display window. A snapshot with
        // zero health starts in the Dead pose.
        ApplyVitals(health, maxHealth, mana, maxMana, timestamp);
        ApplyProgressionSnapshot(level, experience, requiredExperience);
        if (IsDead)
            BeginPresentation(MapObjectAction.Dead, direction, timestamp);
    }

    public int Health { get; private set; }
    public int MaxHealth { get; private set; }
    public int Mana { get; private set; }
    public int MaxMana { get; private set; }
    public int Level { get; private set; }
    public long Experience { get; private set; }
    public long RequiredExperience { get; private set; }
    public int HermitSpentPoints { get; private set; }
    public int HermitUnspentPoints { get; private set; }
    public bool IsDead => Health == 0;
    public bool IsCancelledActionResult(int sequence) => _cancelledSequence == sequence;
    public bool HasOutstandingAction => _outstandingSequence is not null;
    /// <summary>
    /// Remaining times are raw milliseconds clamped at zero and not rounded, for diagnostics only.
    /// </summary>
    public UserMovementDiagnosticState CaptureMovementDiagnosticState(long timestamp) => new(
        Location.X,
        Location.Y,
        Direction,
        Action,
        _outstandingSequence,
        RemainingMilliseconds(_actionAvailableAt, timestamp),
        RemainingMilliseconds(_runAvailableUntil, timestamp),
        RemainingMilliseconds(_runBlockedUntil, timestamp));
    public bool IsHidden { get; private set; }
    public bool IsTransparent => _concealments.Contains(MagicType.Mir3Transparency);
    /// <summary>
    /// Transparency hides the player from every monster. Other concealment hides the player only
    /// from monsters that cannot see hidden.
    /// </summary>
    public bool IsHiddenFromMonster(bool canSeeHidden)
        => IsTransparent || (IsHidden && !canSeeHidden);

    /// <summary>
    /// Replaces the whole set rather than merging. Dictionary.Add throws if the message repeats an
    /// item and stat pair. Expiry is stored as an absolute tick deadline, and the checked addition
    /// throws on overflow.
    /// </summary>
    public void Apply(ActiveItemEffectsMessage message, long timestamp)
    {
        _activeItemEffects.Clear();
        foreach (var effect in message.Effects)
        {
            _activeItemEffects.Add(
                (effect.ItemDefinitionId, effect.Stat),
                new ActiveItemEffect(
                    effect.ItemDefinitionId,
                    effect.Stat,
                    effect.Amount,
                    checked(timestamp + ToStopwatchTicks(effect.RemainingMilliseconds))));
        }
    }

    /// <summary>
    /// Expired entries are dropped without being removed from the dictionary. The rest are sorted
    /// by stat, and their remaining time is rounded up, so 1.2 ms left shows as 2.
    /// </summary>
    public IReadOnlyList<ActiveItemEffectState> GetActiveItemEffects(long timestamp)
        => [.. _activeItemEffects.Values
            .Where(effect => effect.ExpiresAt > timestamp)
            .OrderBy(effect => effect.Stat)
            .Select(effect => new ActiveItemEffectState(
                effect.ItemDefinitionId,
                effect.Stat,
                effect.Amount,
                ToRemainingMilliseconds(effect.ExpiresAt - timestamp)))];

    public bool VitalsVisible(long timestamp) => timestamp < _vitalsVisibleUntil;
    /// <summary>
    /// The shared interval blocks only the magics that use it. The per-magic deadline counts only
    /// when the rules apply a caster cooldown for this targeting.
    /// </summary>
    public bool IsMagicOnCooldown(MagicType magic, long timestamp, bool targetsSelf = true)
    {
        if (MagicTimingRules.UsesSharedCastInterval(magic) && timestamp < _magicAvailableAt)
            return true;

        return MagicTimingRules.UsesCasterCooldown(magic, targetsSelf)
            && _magicCastAvailableAt.TryGetValue(magic, out long availableAt)
            && timestamp < availableAt;
    }

    public MagicCooldownRemaining GetMagicCooldownRemaining(MagicType magic, long timestamp)
    {
        // After death the shared deadline is long.MaxValue. It is then reported as 0 instead of an
        // enormous wait.
        int shared = MagicTimingRules.UsesSharedCastInterval(magic) && _magicAvailableAt != long.MaxValue
            ? GetCooldownRemainingMilliseconds(_magicAvailableAt, timestamp)
            : 0;
        // The per-magic time is reported whenever an entry exists, whatever targeting the cast
        // would use.
        int self = _magicCastAvailableAt.TryGetValue(magic, out long availableAt)
            ? GetCooldownRemainingMilliseconds(availableAt, timestamp)
            : 0;
        return new MagicCooldownRemaining(shared, self);
    }

    public void Apply(MagicCooldownStateMessage message, long timestamp)
    {
        // Overwrites any predicted deadline with the server's remaining time, counted from the
        // local timestamp.
        _magicCastAvailableAt[message.Magic] = timestamp + ToStopwatchTicks(message.RemainingMilliseconds);
    }

    public void ApplyStats(PlayerStatsMessage message)
    {
        Stats = message.Stats;
        HermitStats = message.HermitStats;
    }

    public void ApplyHermitProgression(HermitProgressionMessage message)
    {
        HermitSpentPoints = message.SpentPoints;
        HermitUnspentPoints = message.UnspentPoints;
    }

    public void ApplyVitals(int health, int maxHealth, int mana, int maxMana, long timestamp)
    {
        Health = health; MaxHealth = maxHealth; Mana = mana; MaxMana = maxMana;
        // Every vitals update, including the one from the constructor, shows the vitals for 5000
        // ms from its timestamp.
        _vitalsVisibleUntil = timestamp + ToStopwatchTicks(VitalsDisplayMilliseconds);
    }
    /// <summary>
    /// Returns true only when levels were gained.
    /// </summary>
    public bool ApplyProgression(PlayerProgressionMessage message)
    {
        // The check runs only when levels or experience change. From Level 10, a message with
        // Level 12 must carry LevelsGained 2; LevelsGained 1 throws, and so does any lower level.
        bool changesProgression = message.LevelsGained != 0 || message.ExperienceGained != 0;
        if (changesProgression && (message.Level < Level || message.Level - Level != message.LevelsGained))
            throw new InvalidDataException("The progression update does not follow the active user state.");
        Level = message.Level; Experience = message.Experience;
        RequiredExperience = message.RequiredExperience;
        return message.LevelsGained > 0;
    }

    /// <summary>
    /// Used for snapshots with no continuity check, such as the initial state.
    /// </summary>
    public void ApplyProgressionSnapshot(int level, long experience, long requiredExperience)
    {
        Level = level;
        Experience = experience;
        RequiredExperience = requiredExperience;
    }

    public bool TryTurn(
        MapDirection direction,
        long timestamp,
        out MovementRequestMessage request)
    {
        // Facing the requested direction already is not an action, so no request is sent.
        if (!CanAct(timestamp) || direction == Direction)
        {
            request = default;
            return false;
        }

        int sequence = _nextSequence++;
        BeginTurn(direction, timestamp);
        _outstandingSequence = sequence;
        // A turn locks the body for 300 ms and goes out as a movement request of zero distance.
        _actionAvailableAt = timestamp + ToStopwatchTicks(300);
        request = new MovementRequestMessage(sequence, direction, Distance: 0);
        return true;
    }

    public bool TryMove(
        IMapCellSource map,
        Func<int, int, bool> isOccupied,
        MapDirection preferredDirection,
        bool wantsToRun,
        long timestamp,
        out MovementRequestMessage request)
    {
        if (!CanAct(timestamp))
        {
            request = default;
            return false;
        }

        // Running needs wantsToRun, no damage block, and a move within the last 800 ms. Mounted or
        // Swift Feet asks for 3 steps, otherwise 2. A first move is always a walk, and only a move
        // that follows it can run.
        byte requestedSteps = wantsToRun
            && timestamp >= _runBlockedUntil
            && timestamp <= _runAvailableUntil
            ? (IsMounted || _swiftFeetActive ? (byte)3 : (byte)2)
            : (byte)1;
        // The movement rules may choose a different direction or fewer steps. When no step is
        // possible, the method falls back to a turn, which fails if the player already faces that
        // way.
        if (!MovementRules.TryResolvePlayerInput(
            map,
            isOccupied,
            Location.X,
            Location.Y,
            preferredDirection,
            requestedSteps,
            out MapDirection direction,
            out byte steps,
            out Point destination))
        {
            return TryTurn(preferredDirection, timestamp, out request);
        }

        // CanAct has already made _actionAvailableAt no later than now. While a previous movement
        // is still animating, the new one starts at that earlier deadline, so steps chain end to
        // end without drift.
        long availableAt = Action == MapObjectAction.Standing ? timestamp : _actionAvailableAt;
        int sequence = _nextSequence++;
        BeginMovement(destination, direction, steps, availableAt);
        _outstandingSequence = sequence;
        // The 600 ms lock counts from the movement start, while the run window counts from now.
        _actionAvailableAt = availableAt + ToStopwatchTicks(600);
        _runAvailableUntil = timestamp + ToStopwatchTicks(800);
        request = new MovementRequestMessage(sequence, direction, steps);
        return true;
    }

    public bool TryToggleMount(long timestamp, out MountToggleMessage request)
    {
        if (!CanAct(timestamp))
        {
            request = default;
            return false;
        }

        // Mounting starts no animation. It only takes a sequence and a 300 ms lock.
        int sequence = _nextSequence++;
        _outstandingSequence = sequence;
        _actionAvailableAt = timestamp + ToStopwatchTicks(300);
        request = new MountToggleMessage(sequence);
        return true;
    }

    public void Apply(MountToggleResultMessage result, long timestamp)
    {
        // A result for any other sequence means client and server are out of step, so it throws.
        if (_outstandingSequence != result.Sequence)
            throw new InvalidDataException("The mount toggle result does not match the outstanding action.");

        _outstandingSequence = null;
        // A rejection releases the lock at once. A success keeps the 300 ms lock.
        if (result.Result != MountToggleResult.Success)
            _actionAvailableAt = timestamp;
    }

    public void Apply(MovementResultMessage result, long timestamp)
    {
        if (_outstandingSequence != result.Sequence)
            throw new InvalidDataException("The movement result does not match the outstanding action.");

        _outstandingSequence = null;

        var correctedLocation = new Point(result.X, result.Y);
        // Any mismatch from the predicted Location or Direction is treated as a correction. It
        // snaps to the server's position, frees the body lock and closes the run window.
        if (result.Result == MovementResult.Corrected ||
            correctedLocation != Location ||
            result.Direction != Direction)
        {
            Correct(correctedLocation, result.Direction, timestamp);
            _actionAvailableAt = timestamp;
            _runAvailableUntil = 0;
        }
    }

    public bool TryAttack(
        MapDirection direction,
        MagicType magic,
        long targetObjectId,
        long timestamp,
        out AttackRequestMessage request)
    {
        // The attack has its own interval, based on attack speed and any active fury, on top of the
        // 600 ms body action lock. Whichever ends later limits the next swing.
        if (IsMounted || !CanAct(timestamp) || timestamp < _attackAvailableAt) { request = default; return false; }
        // Clearing both flags starts a fresh pairing between this attack's acceptance and the end
        // of its animation.
        int sequence = _nextSequence++;
        BeginMagicAttack(magic, direction, timestamp);
        _attackAccepted = false;
        _completedAttackAt = null;
        _outstandingSequence = sequence;
        _actionAvailableAt = timestamp + ToStopwatchTicks(600);
        // The attack interval is computed at swing time, so fury that is active now shortens it.
        _attackAvailableAt = timestamp + ToStopwatchTicks(GetCurrentAttackIntervalMilliseconds(timestamp));
        _runAvailableUntil = 0;
        request = new AttackRequestMessage(sequence, direction, magic, targetObjectId);
        return true;
    }

    public bool TryMine(
        MapDirection direction,
        int speed,
        int toolShape,
        long timestamp,
        out MiningRequestMessage request)
    {
        // The request is defaulted up front because every failing path returns false here.
        request = default;
        if (IsMounted || !CanAct(timestamp) || timestamp < _miningAvailableAt)
            return false;

        int sequence = _nextSequence++;
        BeginMining(direction, toolShape, timestamp);
        _outstandingSequence = sequence;
        _actionAvailableAt = timestamp + ToStopwatchTicks(600);
        // The mining interval comes from the speed argument and is tracked apart from the 600 ms
        // body lock.
        _miningAvailableAt = timestamp + ToStopwatchTicks(MiningRules.SwingMilliseconds(speed));
        _runAvailableUntil = 0;
        request = new MiningRequestMessage(sequence, direction);
        return true;
    }

    public void Apply(MiningResultMessage result, long timestamp)
    {
        if (_outstandingSequence != result.Sequence)
            throw new InvalidDataException("The mining result does not match the outstanding action.");
        _outstandingSequence = null;
        // A correction or any position or direction mismatch snaps and frees the lock. Mining has
        // no run window to reset here.
        if (result.Result != MiningResult.Accepted || Location.X != result.X
            || Location.Y != result.Y || Direction != result.Direction)
        {
            Correct(new Point(result.X, result.Y), result.Direction, timestamp);
            _actionAvailableAt = timestamp;
        }
    }

    public bool TryHarvest(
        MapDirection direction,
        long timestamp,
        out HarvestRequestMessage request)
    {
        // Harvesting has no interval of its own beyond the 600 ms body lock.
        if (IsMounted || !CanAct(timestamp))
        {
            request = default;
            return false;
        }

        int sequence = _nextSequence++;
        BeginHarvest(direction, timestamp);
        _outstandingSequence = sequence;
        _actionAvailableAt = timestamp + ToStopwatchTicks(600);
        _runAvailableUntil = 0;
        request = new HarvestRequestMessage(sequence, direction);
        return true;
    }

    public bool TryCastMagic(
        MagicType magic,
        int magicLevel,
        int cooldownMilliseconds,
        long targetObjectId,
        Point target,
        MapDirection direction,
        long timestamp,
        out MagicCastRequestMessage request,
        bool ignoreCurrentCooldown = false)
    {
        // Only levels 0 to 3 are accepted. A negative cooldown also throws before any state
        // changes.
        if (magicLevel is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(magicLevel));
        if (cooldownMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(cooldownMilliseconds));

        // A cast counts as self-targeted when the target id is the player's own.
        // ignoreCurrentCooldown skips only the cooldown check, not CanAct or the mount check.
        if (IsMounted || !CanAct(timestamp)
            || (!ignoreCurrentCooldown && IsMagicOnCooldown(magic, timestamp, targetObjectId == ObjectId)))
        {
            request = default;
            return false;
        }

        int sequence = _nextSequence++;
        int actionMilliseconds = MagicTimingRules.GetActionMilliseconds(magic, magicLevel);
        // These teleport and dash magics start no cast animation here. Their motion is presented
        // when the result gives the new location.
        if (magic is not MagicType.Mir2Teleport and not MagicType.Mir2ShoulderDash
            and not MagicType.Mir2FlashDash and not MagicType.Mir3ShoulderDash and not MagicType.Mir3Teleportation)
            BeginMagicCast(magic, direction, timestamp);
        _attackAccepted = false;
        _completedAttackAt = null;
        _outstandingSequence = sequence;
        _outstandingMagic = magic;
        int bodyActionMilliseconds = MagicTimingRules.GetBodyActionMilliseconds(magic, magicLevel);
        _actionAvailableAt = timestamp + ToStopwatchTicks(bodyActionMilliseconds);
        // When the body frees up before the full action ends, the next attack is held until the
        // action ends. Math.Max keeps any later attack deadline already set.
        if (bodyActionMilliseconds < actionMilliseconds)
            _attackAvailableAt = Math.Max(_attackAvailableAt, timestamp + ToStopwatchTicks(actionMilliseconds));
        if (MagicTimingRules.UsesSharedCastInterval(magic))
            _magicAvailableAt = timestamp + ToStopwatchTicks(MagicTimingRules.GetSharedCastIntervalMilliseconds(magic, actionMilliseconds));
        // A zero from the rules records nothing and leaves any existing entry for this magic
        // unchanged.
        int selfCooldown = MagicTimingRules.GetCastCooldownMilliseconds(magic, cooldownMilliseconds);
        if (selfCooldown > 0)
            _magicCastAvailableAt[magic] = timestamp + ToStopwatchTicks(selfCooldown);
        _runAvailableUntil = 0;
        request = new MagicCastRequestMessage(
            sequence, magic, targetObjectId, target.X, target.Y, direction);
        return true;
    }
    /// <summary>
    /// On a correction, both body and attack locks are released. On acceptance, an animation that
    /// has already ended starts the stance at its end time; otherwise OnAttackPresentationCompleted
    /// will start it later.
    /// </summary>
    public void Apply(AttackResultMessage result, long timestamp)
    {
        if (_outstandingSequence != result.Sequence)
            throw new InvalidDataException("The attack result does not match the outstanding action.");
        _outstandingSequence = null;
        var location = new Point(result.X, result.Y);
        if (result.Result == AttackResult.Corrected || location != Location || result.Direction != Direction)
        {
            Correct(location, result.Direction, timestamp);
            _completedAttackAt = null;
            _actionAvailableAt = timestamp;
            _attackAvailableAt = timestamp;
            _runAvailableUntil = 0;
        }
        else
        {
            _attackAccepted = true;
            if (_completedAttackAt is long completedAt) { BeginCombatStance(completedAt); _completedAttackAt = null; }
            ApplyAttackElement(result.Element);
            ApplyPresentedMagic(result.Magic);
        }
    }
    public void Apply(MagicCastResultMessage result, long timestamp)
    {
        // Both the sequence and the magic must match the outstanding cast.
        if (_outstandingSequence != result.Sequence || _outstandingMagic != result.Magic)
            throw new InvalidDataException("The Magic cast result does not match the outstanding action.");
        _outstandingSequence = null;
        _outstandingMagic = MagicType.None;
        var location = new Point(result.X, result.Y);
        // A rejection frees the body and shared locks. OnCooldown takes the server's remaining
        // time. For other rejections, a magic that has a caster cooldown loses its predicted entry
        // so it can be cast again.
        if (result.Result != MagicCastResult.Accepted)
        {
            Correct(location, result.Direction, timestamp);
            _completedAttackAt = null;
            _actionAvailableAt = timestamp;
            _magicAvailableAt = timestamp;
            if (result.Result == MagicCastResult.OnCooldown)
                _magicCastAvailableAt[result.Magic] = timestamp + ToStopwatchTicks(result.CooldownRemainingMilliseconds);
            else if (MagicTimingRules.GetCastCooldownMilliseconds(result.Magic, 1) != 0)
                _magicCastAvailableAt.Remove(result.Magic);
            _runAvailableUntil = 0;
        }
        else if (result.Magic == MagicType.Mir2ShoulderDash && location == Location)
        {
            int delay = BeginFailedDash(result.Direction, timestamp);
            ApplyPresentedMagic(result.Magic);
            _actionAvailableAt = timestamp + ToStopwatchTicks(Math.Max(delay, MagicTimingRules.GetActionMilliseconds(result.Magic, 0)));
            _attackAccepted = false;
            _completedAttackAt = null;
        }
        else if (result.Magic == MagicType.Mir2FlashDash)
        {
            int dashMilliseconds = 0;
            if (location != Location)
            {
                dashMilliseconds = BeginDash(location, result.Direction, timestamp);
                ApplyPresentedMagic(result.Magic);
            }
            else if (result.Direction != Direction)
            {
                BeginTurn(result.Direction, timestamp);
            }
            bool struckTarget = result.PresentationTargetObjectId > 0;
            if (struckTarget)
            {
                if (dashMilliseconds > 0)
                    QueueForcedMagicHeavyAttack(result.Magic, result.Direction);
                else
                    BeginMagicHeavyAttack(result.Magic, result.Direction, timestamp);
            }
            // For example, a 400 ms dash that strikes holds the body for 1000 ms. Math.Max never
            // shortens a lock that is already longer.
            int occupiedMilliseconds = dashMilliseconds + (struckTarget ? 600 : 0);
            _actionAvailableAt = Math.Max(
                _actionAvailableAt,
                timestamp + ToStopwatchTicks(occupiedMilliseconds));
            _attackAccepted = struckTarget;
            _completedAttackAt = null;
        }
        else
        if (location != Location)
        {
            // Dance of Swallow snaps to the new cell and plays an attack rather than a dash.
            if (result.Magic == MagicType.Mir3DanceOfSwallow)
            {
                Correct(location, result.Direction, timestamp);
                BeginMagicAttack(result.Magic, result.Direction, timestamp);
                _actionAvailableAt = timestamp + ToStopwatchTicks(600);
                _attackAccepted = true;
                _completedAttackAt = null;
                return;
            }
            if (result.Magic == MagicType.Mir3DragonRepulse)
            {
                // `InAction` begins when the area appears, not when the button issues the spell.
                Correct(location, result.Direction, timestamp);
                _actionAvailableAt = timestamp;
                _attackAccepted = true;
                _completedAttackAt = null;
                return;
            }
            // Other relocating magics animate a dash to the server's cell. Shoulder dashes lock
            // for at least the level-0 action time, and the rest lock only for the dash.
            int dashMilliseconds = BeginDash(location, result.Direction, timestamp);
            if (result.Magic is MagicType.Mir2ShoulderDash or MagicType.Mir3ShoulderDash)
            {
                ApplyPresentedMagic(result.Magic);
                _actionAvailableAt = timestamp + ToStopwatchTicks(Math.Max(
                    dashMilliseconds,
                    MagicTimingRules.GetActionMilliseconds(result.Magic, 0)));
                _attackAccepted = false;
            }
            else
            {
                _actionAvailableAt = timestamp + ToStopwatchTicks(dashMilliseconds);
                _attackAccepted = false;
            }
            _completedAttackAt = null;
        }
        else
        {
            // Without relocation the cast is accepted in place, turning if the server reported a
            // new direction.
            if (result.Direction != Direction) BeginTurn(result.Direction, timestamp);
            ApplyPresentedMagic(result.Magic);
            _attackAccepted = true;
            if (_completedAttackAt is long completedAt)
            {
                BeginCombatStance(completedAt);
                _completedAttackAt = null;
            }
        }
    }

    public void ActivateFury(long timestamp, int durationMilliseconds, int power)
    {
        _furyUntil = timestamp + ToStopwatchTicks(durationMilliseconds);
        // Power is at least 1, so an active fury always counts.
        // GetCurrentAttackIntervalMilliseconds passes 0 only when fury has expired.
        _furyPower = Math.Max(1, power);
    }

    internal int GetCurrentAttackIntervalMilliseconds(long timestamp)
    {
        // Fury power is used only before its deadline; after that, attack speed alone sets the
        // interval.
        int furyPower = timestamp < _furyUntil ? _furyPower : 0;
        return CombatRules.GetPlayerAttackInterval(Stats[StatType.AttackSpeed], furyPower);
    }

    public void Apply(HarvestResultMessage result, long timestamp)
    {
        if (_outstandingSequence != result.Sequence)
            throw new InvalidDataException("The harvest result does not match the outstanding action.");
        _outstandingSequence = null;
        var correctedLocation = new Point(result.X, result.Y);
        // A corrected or mismatched harvest snaps, frees the lock and closes the run window.
        if (result.Result == HarvestResult.Corrected || correctedLocation != Location
            || result.Direction != Direction)
        {
            Correct(correctedLocation, result.Direction, timestamp);
            _actionAvailableAt = timestamp;
            _runAvailableUntil = 0;
        }
    }

    public void NoteDamage(long timestamp)
    {
        _runAvailableUntil = 0;
        // Each hit blocks running for at least 1 second from now. Math.Max keeps a later block
        // already set.
        _runBlockedUntil = Math.Max(_runBlockedUntil, timestamp + ToStopwatchTicks(1000));
    }

    public void Apply(MagicChargeResultMessage result, long timestamp)
    {
        // Results other than Accepted and OnCooldown leave cooldowns untouched. A zero cooldown
        // clears the entry.
        if (result.Result is not MagicChargeResult.Accepted and not MagicChargeResult.OnCooldown)
            return;
        if (result.CooldownMilliseconds > 0)
            _magicCastAvailableAt[result.Magic] = timestamp + ToStopwatchTicks(result.CooldownMilliseconds);
        else
            _magicCastAvailableAt.Remove(result.Magic);
    }

    public void ApplyConcealment(MagicType magic, bool active)
    {
        if (active)
            _concealments.Add(magic);
        else
            _concealments.Remove(magic);
        // Any concealment, transparency included, sets IsHidden.
        IsHidden = _concealments.Count != 0;
    }

    public void SetSwiftFeet(bool active) => _swiftFeetActive = active;

    public bool ApplyMagicRelocation(MagicEffectEventMessage message, long timestamp)
    {
        // Returns false when the event carries no cancelled sequence, and true otherwise, even
        // when the player does not move.
        if (message.RelocationCancelledSequence is not int cancelledSequence)
            return false;
        var destination = new Point(message.X, message.Y);
        // The cancel is recorded only if it matches the outstanding action, so a later result for
        // it can be recognised as cancelled.
        if (_outstandingSequence == cancelledSequence)
        {
            _cancelledSequence = cancelledSequence;
            _outstandingSequence = null;
            _outstandingMagic = MagicType.None;
        }
        if (destination == Location)
            return true;
        Correct(destination, Direction, timestamp);
        _runAvailableUntil = 0;
        _attackAccepted = false;
        _completedAttackAt = null;
        return true;
    }

    public void Apply(ObjectCombatActionMessage message, long timestamp)
    {
        switch (message.Action)
        {
            case ObjectCombatAction.Struck:
                // While a Mir2 shoulder dash is outstanding, the hit is only queued, without
                // starting it. Update plays it once the player is Standing or Dead.
                if (_outstandingMagic == MagicType.Mir2ShoulderDash)
                    _forcedPresentations.Enqueue(new ForcedPresentationAction(
                        MapObjectAction.Struck,
                        message.Direction));
                else
                    QueueForcedPresentation(
                        MapObjectAction.Struck,
                        message.Direction,
                        timestamp);
                break;
            case ObjectCombatAction.Die:
                // Health must already be zero, so the vitals update has to arrive before the death
                // action.
                if (!IsDead)
                    throw new InvalidDataException("The player death action preceded zero health.");
                if (_outstandingSequence is int cancelledSequence)
                    _cancelledSequence = cancelledSequence;
                _outstandingSequence = null;
                _outstandingMagic = MagicType.None;
                // Setting these deadlines to long.MaxValue keeps body, attack and shared magic
                // blocked until Relocate resets them.
                _actionAvailableAt = long.MaxValue;
                _attackAvailableAt = long.MaxValue;
                _magicAvailableAt = long.MaxValue;
                _runAvailableUntil = 0;
                _runBlockedUntil = 0;
                QueueForcedPresentation(
                    MapObjectAction.Dying,
                    message.Direction,
                    timestamp);
                break;
            case ObjectCombatAction.Revive:
                QueueForcedPresentation(
                    MapObjectAction.Reviving,
                    message.Direction,
                    timestamp);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(message));
        }
    }

    public void ApplyObserved(ObjectCombatActionMessage message, long timestamp)
    {
        // When this player is revived as an observed object, it is placed at the remote action
        // location before the reviving animation plays.
        if (message.Action == ObjectCombatAction.Revive)
        {
            SetRemoteActionLocation(message);
            CorrectRemote(FinalLocation, message.Direction, timestamp);
            QueuePresentation(MapObjectAction.Reviving, message.Direction, timestamp);
            return;
        }

        if (message.Action == ObjectCombatAction.Die && !IsDead)
            throw new InvalidDataException("The player death action preceded zero health.");

        ApplyRemoteCombatAction(message, timestamp);
    }

    public override bool Update(ClientFrameTime frameTime, bool smoothMovement)
    {
        long timestamp = frameTime.Timestamp;
        bool changed = base.Update(frameTime, smoothMovement);
        // Forced presentations start only when the player is idle or lying dead, so they never cut
        // into another animation.
        if (_forcedPresentations.Count != 0
            && Action is MapObjectAction.Standing or MapObjectAction.Dead)
        {
            StartNextForcedPresentation(timestamp);
            changed = true;
        }

        return changed;
    }

    public void Relocate(
        Point location,
        MapDirection direction,
        long timestamp,
        bool reviving,
        bool remainingDead)
    {
        Correct(location, direction, timestamp);
        // Reviving takes priority over the Dead pose. With neither flag set, the corrected pose
        // stays as it is.
        if (reviving)
            BeginPresentation(MapObjectAction.Reviving, direction, timestamp);
        else if (remainingDead)
            BeginPresentation(MapObjectAction.Dead, direction, timestamp);
        _outstandingSequence = null;
        _outstandingMagic = MagicType.None;
        _actionAvailableAt = timestamp;
        _attackAvailableAt = timestamp;
        _magicAvailableAt = timestamp;
        _runAvailableUntil = 0;
        _runBlockedUntil = 0;
        _attackAccepted = false;
        _completedAttackAt = null;
        // The queue, concealments, statuses, cooldowns and presentation effects are all cleared,
        // so nothing from before the relocation carries over.
        _forcedPresentations.Clear();
        _concealments.Clear();
        ClearStatuses();
        _magicCastAvailableAt.Clear();
        IsHidden = false;
        SetMoonLightPresentation(false);
        SetCloakPresentation(false);
        SetGhostWalkPresentation(false);
        ClearDragonRepulsePresentation();
        _swiftFeetActive = false;
    }

    public void Apply(ForcedPlayerMovementMessage movement, long timestamp)
    {
        // Forced movement drops any outstanding request without marking it cancelled, and starts
        // from the current time.
        _outstandingSequence = null;
        _outstandingMagic = MagicType.None;
        _runAvailableUntil = 0;
        _runBlockedUntil = 0;
        _attackAccepted = false;
        _completedAttackAt = null;
        _forcedPresentations.Clear();
        BeginMovement(
            new(movement.X, movement.Y),
            movement.Direction,
            movement.Distance,
            timestamp);
        _actionAvailableAt = timestamp + ToStopwatchTicks(300);
    }

    public void ApplyObservedMovement(ObjectMovementMessage movement, long timestamp)
        => ApplyRemoteMovement(movement, timestamp);
    /// <summary>
    /// Both server-driven presentations (struck, reviving) and queued ones block action, and so do
    /// a pending request, the body lock and any status restriction.
    /// </summary>
    public bool CanAct(long timestamp) => !IsDead
        && Action is not MapObjectAction.Struck and not MapObjectAction.Reviving
        && _forcedPresentations.Count == 0 && _outstandingSequence is null
        && timestamp >= _actionAvailableAt && !IsActionRestricted(timestamp);
    private bool IsActionRestricted(long timestamp) => HasActionRestriction(timestamp);

    /// <summary>
    /// Attacking also needs the separate attack interval to have ended.
    /// </summary>
    internal bool CanAttack(long timestamp) => CanAct(timestamp) && timestamp >= _attackAvailableAt;

    internal int GetRemainingAttackCooldownMilliseconds(long timestamp)
        => timestamp < _attackAvailableAt
            ? checked((int)ToRemainingMilliseconds(_attackAvailableAt - timestamp))
            : 0;

    /// <summary>
    /// True only while an attack is still on its interval and the magic's action ends by then. With
    /// 500 ms left on the attack, a 400 ms action fits, but a 600 ms action does not.
    /// </summary>
    internal bool CanFitMagicBeforeAttack(MagicType magic, int level, long timestamp)
        => CanAct(timestamp)
            && timestamp < _attackAvailableAt
            && timestamp + ToStopwatchTicks(MagicTimingRules.GetActionMilliseconds(magic, level))
                <= _attackAvailableAt;

    private void QueueForcedMagicHeavyAttack(MagicType magic, MapDirection direction)
        => _forcedPresentations.Enqueue(new ForcedPresentationAction(
            MapObjectAction.HeavyAttacking,
            direction,
            magic));

    /// <summary>
    /// Starts at once when the player is idle. Otherwise Update starts it once the current
    /// animation ends.
    /// </summary>
    private void QueueForcedPresentation(
        MapObjectAction action,
        MapDirection direction,
        long timestamp)
    {
        _forcedPresentations.Enqueue(new ForcedPresentationAction(action, direction));
        if (Action is MapObjectAction.Standing or MapObjectAction.Dead)
            StartNextForcedPresentation(timestamp);
    }

    private void StartNextForcedPresentation(long timestamp)
    {
        ForcedPresentationAction presentation = _forcedPresentations.Dequeue();
        // An entry that carries a magic plays as a heavy attack. Any other entry plays its plain
        // action.
        if (presentation.Magic != MagicType.None)
            BeginMagicHeavyAttack(presentation.Magic, presentation.Direction, timestamp);
        else
            BeginPresentation(
                presentation.Action,
                presentation.Direction,
                timestamp);
    }

    protected override void OnAttackPresentationCompleted(long timestamp)
    {
        // This is the animation side of the acceptance pairing: stance now if the server already
        // accepted, otherwise remember when the animation ended.
        if (_attackAccepted) BeginCombatStance(timestamp);
        else _completedAttackAt = timestamp;
    }

    private static long ToStopwatchTicks(int milliseconds)
        => ToStopwatchTicks((long)milliseconds);

    /// <summary>
    /// Rounds up, so a deadline is never shorter than asked. At 10,000,000 ticks per second, 1 ms
    /// becomes 10,000 ticks.
    /// </summary>
    private static long ToStopwatchTicks(long milliseconds)
        => checked((long)Math.Ceiling(
            milliseconds / 1000d * Stopwatch.Frequency));

    /// <summary>
    /// Rounds up, so a remaining time above zero never shows as 0 ms.
    /// </summary>
    private static long ToRemainingMilliseconds(long stopwatchTicks)
        => checked((long)Math.Ceiling(
            stopwatchTicks * 1000.0 / Stopwatch.Frequency));

    private readonly record struct ActiveItemEffect(
        long ItemDefinitionId,
        StatType Stat,
        int Amount,
        long ExpiresAt);

    /// <summary>
    /// Magic None marks a plain presentation.
    /// </summary>
    private readonly record struct ForcedPresentationAction(
        MapObjectAction Action,
        MapDirection Direction,
        MagicType Magic = MagicType.None);

    public readonly record struct MagicCooldownRemaining(int SharedMilliseconds, int MagicMilliseconds)
    {
        /// <summary>
        /// The longer of the two waits decides when the magic can be cast.
        /// </summary>
        public int MaximumMilliseconds => Math.Max(SharedMilliseconds, MagicMilliseconds);
    }

    private static double RemainingMilliseconds(long deadline, long timestamp)
        => Math.Max(0, (deadline - timestamp) * 1000.0 / Stopwatch.Frequency);

    /// <summary>
    /// Values are clamped to int.MaxValue before the checked cast.
    /// </summary>
    private static int GetCooldownRemainingMilliseconds(long availableAt, long timestamp)
        => availableAt <= timestamp
            ? 0
            : checked((int)Math.Min(
                int.MaxValue,
                ToRemainingMilliseconds(availableAt - timestamp)));
}
