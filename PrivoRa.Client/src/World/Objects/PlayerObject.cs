/*
 * Presents a player character on the client map: it holds the player's appearance, statuses, audio
 * and combat presentation state, and turns remote presentations and combat messages into queued or
 * started actions. Each Update lets the base advance the action and frame, then picks the
 * CharacterSpriteAction and sprite frame to draw, taking into account mounts, creep modes, combat
 * stance and the two-part double slash. PresentedMagic, Appearance and the dragon repulse style
 * together feed Mir3CombatStyle, which in turn chooses frame counts, frame timings and dash
 * frames. Sounds are played through the injected callback when presentations start and on specific
 * frames.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Audio;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World.Objects;

internal class PlayerObject : RemoteMapObject
{
    /// <summary>
    /// How long the combat stance lasts after an attack or cast returns to Standing; converted to
    /// Stopwatch ticks in BeginCombatStance.
    /// </summary>
    private const int CombatStanceMilliseconds = 3000;
    /// <summary>
    /// Time each of the three Mir3 combat stance frames is shown before GetCombatStanceFrame moves
    /// to the next one.
    /// </summary>
    private const int Mir3CombatStanceFrameMilliseconds = 500;
    /// <summary>
    /// All status queries go through this collection and are evaluated against the caller's
    /// timestamp, so the results depend on the time passed in.
    /// </summary>
    private readonly MapStatusCollection _statuses = new();
    /// <summary>
    /// Stopwatch timestamps; the stance is drawn while the current timestamp is below
    /// _combatStanceUntil, and its frames count from _combatStanceStartedAt.
    /// </summary>
    private long _combatStanceStartedAt;
    private long _combatStanceUntil;
    private bool _moonLightPresentation;
    private bool _cloakPresentation;
    private bool _ghostWalkPresentation;
    /// <summary>
    /// 0 when inactive, 101 while active and 102 for the short release phase that Update clears
    /// after 200 ms.
    /// </summary>
    private int _dragonRepulsePresentationStyle;
    private long _dragonRepulsePresentationStartedAt;
    private readonly bool _playFootsteps;
    /// <summary>
    /// Invoked with this player and the sound to play; the object itself never plays audio
    /// directly.
    /// </summary>
    private readonly Action<PlayerObject, RuntimeAudio> _playSound;
    /// <summary>
    /// Set while a mining swing is being presented; cleared by EndMining and at the start of every
    /// presentation in OnPresentationStarted.
    /// </summary>
    private int? _miningToolShape;
    public string GuildName { get; set; } = string.Empty;

    protected PlayerObject(
        long objectId,
        long characterId,
        string name,
        CharacterAppearance appearance,
        PlayerAudioSet audio,
        bool playFootsteps,
        Action<PlayerObject, RuntimeAudio> playSound,
        Point location,
        MapDirection direction)
        : base(objectId, location, direction)
    {
        CharacterId = characterId;
        Name = name;
        Appearance = appearance;
        Audio = audio;
        _playFootsteps = playFootsteps;
        _playSound = playSound;
    }

    public long CharacterId { get; }
    public string Name { get; private set; }
    public PlayerCriminality Criminality { get; set; }
    public bool IsTopRanked { get; set; }
    public CharacterAppearance Appearance { get; private set; }
    /// <summary>
    /// Exposed only while Standing or Attacking, so a stored tool shape is hidden while walking,
    /// casting and so on.
    /// </summary>
    public int? MiningToolShape =>
        Action is MapObjectAction.Standing or MapObjectAction.Attacking
            ? _miningToolShape
            : null;
    /// <summary>
    /// The tool is set after BeginAttack because OnPresentationStarted resets _miningToolShape to
    /// null at the start of a presentation.
    /// </summary>
    public void BeginMining(MapDirection direction, int toolShape, long timestamp)
    {
        BeginAttack(direction, timestamp);
        HoldMiningTool(toolShape);
    }

    public void HoldMiningTool(int toolShape)
    {
        // Cancels any running combat stance so the character holds the tool instead of switching
        // to the stance sprite.
        _combatStanceUntil = 0;
        _miningToolShape = toolShape;
    }

    public void EndMining()
    {
        _miningToolShape = null;
    }

    public void ApplyMining(MiningSwingMessage message, long timestamp)
    {
        QueueMining(new Point(message.X, message.Y), message.Direction, message.ToolShape, timestamp);
    }
    public override int Light => Appearance.Light;
    /// <summary>
    /// A negative MountShape means no mount; zero or above counts as mounted and changes sprites
    /// and footstep sounds.
    /// </summary>
    public bool IsMounted => Appearance.MountShape >= 0;
    public PlayerAudioSet Audio { get; private set; }
    public CombatElement AttackElement { get; private set; }

    public void Apply(PlayerStatusSnapshotMessage message, long timestamp) =>
        ApplyStatuses(message.Statuses, timestamp);

    protected void ApplyStatuses(IReadOnlyList<MonsterStatusState> statuses, long timestamp) =>
        _statuses.Apply(statuses, timestamp);

    public bool TryGetStatus(MonsterStatusKind kind, long timestamp, out MonsterStatusState status) =>
        _statuses.TryGet(kind, timestamp, out status);

    public IReadOnlyList<MonsterStatusState> GetStatuses(long timestamp) =>
        _statuses.GetActive(timestamp);

    protected void ClearStatuses() => _statuses.Clear();

    protected bool HasActionRestriction(long timestamp) =>
        _statuses.HasActionRestriction(timestamp);
    public MagicType PresentedMagic { get; private set; }
    public CharacterSpriteAction SpriteAction { get; private set; }
    public int SpriteFrame { get; private set; }

    /// <summary>
    /// Style number used by Mir3CombatPresentation for frame counts and timings; 0 means the
    /// classic CharacterSpriteLayout animation is used instead.
    /// </summary>
    public int Mir3CombatStyle
    {
        get
        {
            // Only the Mir3 profile has combat styles, so every other profile always gets 0.
            if (Appearance.Profile != MirProfile.Mir3) return 0;
            // While standing, an active or releasing dragon repulse overrides everything else and
            // returns 101 or 102.
            if (Action == MapObjectAction.Standing &&
                _dragonRepulsePresentationStyle != 0)
                return _dragonRepulsePresentationStyle;
            // Dashing only gets style 8 for StepBack and Dashing; other dash magics fall back to
            // the classic dash frames.
            if (Action == MapObjectAction.Dashing)
                return PresentedMagic is MagicType.StepBack or MagicType.Dashing ? 8 : 0;
            if (Action is not (MapObjectAction.Attacking
                or MapObjectAction.HeavyAttacking or MapObjectAction.Casting))
                return 0;
            // Only attack, heavy attack and cast actions reach this point; any magic not listed,
            // including None, gives 0.
            return PresentedMagic switch
            {
                MagicType.Poison => 1,
                MagicType.PoisonFog => 2,
                MagicType.Missile or MagicType.LightBody => 4,
                MagicType.Meditation => 5,
                MagicType.Distance => 6,
                MagicType.StepBack or MagicType.Dashing => 8,
                MagicType.GreenPoisonCloud or MagicType.Parasite or MagicType.GreenPoison or
                    MagicType.Paralysis =>
                    15,
                MagicType.FierySword or MagicType.DragonScale or MagicType.RedMist or
                    MagicType.Yoke or MagicType.DragonRepulse or MagicType.Timestop or
                    MagicType.SpiritSword or MagicType.HalfMoon or MagicType.CrossHalfMoon or
                    MagicType.TwinDrakeBlade or MagicType.ShoulderDash or MagicType.BladeAvalanche or
                    MagicType.SlashingBurst or MagicType.CounterAttack or MagicType.Fury or
                    MagicType.FlameSlash or MagicType.DragonBlast or MagicType.ThunderSlash or
                    MagicType.IceSlash or MagicType.WindCutter or MagicType.EarthShaker =>
                    1,
                MagicType.Blasting or MagicType.Shield or MagicType.Trap or MagicType.MagicBooster or
                    MagicType.Repulsion or MagicType.ReflectDamage or MagicType.HolyShield or
                    MagicType.HolyShieldStrike or MagicType.HolyShacklesStrike or
                    MagicType.FierySwordStrike or MagicType.PowerStrike or MagicType.Refresh or
                    MagicType.LightBodyStrike or MagicType.ProtectionField or MagicType.ImmortalSkin or
                    MagicType.Entrapment or MagicType.SoulShield or MagicType.BlessedArmour or
                    MagicType.Hiding or MagicType.Healing or MagicType.MassHealing or
                    MagicType.Purification or MagicType.Resurrection or MagicType.Curse or
                    MagicType.Vampirism or MagicType.FrostCrunch or MagicType.ElectricShock or
                    MagicType.Mirroring or MagicType.Reincarnation =>
                    2,
                MagicType.HeavenlySword => 7,
                MagicType.Cross => 14,
                MagicType.MassHiding or MagicType.FireCloak or MagicType.DualSwordBlock or
                    MagicType.SwordMastery or MagicType.DragonRise or MagicType.SwordBlock or
                    MagicType.Evasion => 9,
                MagicType.FireCloakRelease => 5,
                MagicType.DragonWhirl => 10,
                MagicType.Rage => 100,
                MagicType.Mir3FullBloom or MagicType.Mir3WhiteLotus or MagicType.Mir3RedLotus or
                    MagicType.Mir3SweetBrier =>
                    GetMir3AssassinAttackStyle(false),
                MagicType.LungeStrikeLH or MagicType.RapidRush => GetMir3AssassinAttackStyle(true),
                _ => 0
            };
        }
    }

    /// <summary>
    /// Picks a style from the weapon shape band, for example a WeaponShape of 1150 gives 10 when
    /// alternate and 5 otherwise; below 1100 both cases give 3.
    /// </summary>
    private int GetMir3AssassinAttackStyle(bool alternate)
    {
        if (Appearance.WeaponShape >= 1200) return alternate ? 12 : 13;
        if (Appearance.WeaponShape >= 1100) return alternate ? 10 : 5;
        return 3;
    }

    public void ApplyAudio(PlayerAudioSet audio) => Audio = audio;

    /// <summary>
    /// The location is applied before the action is queued, so the queued action starts from the
    /// position the message reports.
    /// </summary>
    protected void ApplyRemoteCombatAction(ObjectCombatActionMessage message, long timestamp)
    {
        SetRemoteActionLocation(message);
        switch (message.Action)
        {
            case ObjectCombatAction.Attack:
                QueueAttack(message.Direction, message.Element, message.Magic, timestamp);
                break;
            case ObjectCombatAction.Cast:
                QueueMagicCast(message.Magic, message.Direction, timestamp);
                break;
            case ObjectCombatAction.Struck:
                QueueStruck(message.Direction, message.Element, timestamp);
                break;
            case ObjectCombatAction.Die:
                QueuePresentation(MapObjectAction.Dying, message.Direction, timestamp);
                break;
            case ObjectCombatAction.Harvest:
                QueuePresentation(MapObjectAction.Harvesting, message.Direction, timestamp);
                break;
            default:
                // Any combat action not handled above is rejected instead of being ignored.
                throw new ArgumentOutOfRangeException(nameof(message));
        }
    }
    public void SetMoonLightPresentation(bool active) => _moonLightPresentation = active;
    /// <summary>
    /// Turning the cloak off also clears ghost walk, because the ghost walk frame timing is read
    /// only while the cloak is on.
    /// </summary>
    public void SetCloakPresentation(bool active)
    {
        _cloakPresentation = active;
        if (!active) _ghostWalkPresentation = false;
    }
    public void SetGhostWalkPresentation(bool active) => _ghostWalkPresentation = active;
    public void SetDragonRepulsePresentation(bool active, long timestamp)
    {
        // Deactivating does not clear the style at once; 102 starts a release phase that Update
        // removes 200 ms after this timestamp.
        _dragonRepulsePresentationStyle = active ? 101 : 102;
        _dragonRepulsePresentationStartedAt = timestamp;
    }
    protected void ClearDragonRepulsePresentation()
    {
        _dragonRepulsePresentationStyle = 0;
        _dragonRepulsePresentationStartedAt = 0;
    }
    /// <summary>
    /// Ignored unless the current action is Attacking, so an element arriving for any other action
    /// is dropped.
    /// </summary>
    protected void ApplyAttackElement(CombatElement element)
    {
        if (Action == MapObjectAction.Attacking) AttackElement = element;
    }

    protected void BeginMagicAttack(MagicType magic, MapDirection direction, long timestamp)
    {
        BeginAttack(direction, timestamp);
        PresentedMagic = magic;
    }

    protected void BeginMagicHeavyAttack(MagicType magic, MapDirection direction, long timestamp)
    {
        BeginHeavyAttack(direction, timestamp);
        PresentedMagic = magic;
    }

    /// <summary>
    /// Fire is shown with the heavy attack animation and FireBall2 with the normal attack; all
    /// other magics use the casting animation.
    /// </summary>
    protected void BeginMagicCast(MagicType magic, MapDirection direction, long timestamp)
    {
        switch (magic)
        {
            case MagicType.Fire:
                BeginHeavyAttack(direction, timestamp);
                break;
            case MagicType.FireBall2:
                BeginAttack(direction, timestamp);
                break;
            default:
                BeginMagic(direction, timestamp);
                break;
        }

        // Assigned after the action begins because OnPresentationStarted resets PresentedMagic to
        // None.
        PresentedMagic = magic;
    }

    /// <summary>
    /// Only actions whose frames depend on the magic accept it; for other actions the call does
    /// nothing.
    /// </summary>
    protected void ApplyPresentedMagic(MagicType magic)
    {
        if (Action is MapObjectAction.Dashing or MapObjectAction.Attacking or
            MapObjectAction.HeavyAttacking or MapObjectAction.Casting)
            PresentedMagic = magic;
    }

    /// <summary>
    /// Attacks are split into mining, plain and magic attacks, and casts go through BeginMagicCast
    /// so PresentedMagic is set; every other action is handled by the base class.
    /// </summary>
    protected override void BeginRemotePresentation(
        RemotePresentationAction presentation,
        long timestamp)
    {
        if (presentation.Action == MapObjectAction.Attacking)
        {
            if (presentation.ToolShape is { } toolShape) BeginMining(presentation.Direction, toolShape, timestamp);
            else if (presentation.Magic == MagicType.None) BeginAttack(presentation.Direction, timestamp);
            else BeginMagicAttack(presentation.Magic, presentation.Direction, timestamp);
            // Applied after the attack begins so that Action is already Attacking and the element
            // is not dropped.
            ApplyAttackElement(presentation.HitElement);
        }
        else if (presentation.Action == MapObjectAction.Casting)
        {
            BeginMagicCast(presentation.Magic, presentation.Direction, timestamp);
        }
        else
        {
            base.BeginRemotePresentation(presentation, timestamp);
        }
    }

    public void ApplyIdentity(string name, int hair, int colour)
    {
        Name = name;
        // Changes are made on a local copy of Appearance and then assigned back through the
        // private setter; the same pattern is used in the two methods below.
        var appearance = Appearance;
        appearance.Hair = hair;
        appearance.HairColour = colour;
        Appearance = appearance;
    }

    public void ApplyEquipmentAppearance(
        int weaponShape,
        int weaponColour,
        int armourShape,
        int armourColour,
        int armourImage,
        int light)
    {
        var appearance = Appearance;
        appearance.WeaponShape = weaponShape;
        appearance.WeaponColour = weaponColour;
        appearance.ArmourShape = armourShape;
        appearance.ArmourColour = armourColour;
        appearance.ArmourImage = armourImage;
        appearance.Light = light;
        Appearance = appearance;
    }

    public void ApplyMountAppearance(int mountShape)
    {
        var appearance = Appearance;
        appearance.MountShape = mountShape;
        Appearance = appearance;
    }

    /// <summary>
    /// Mir3 players with a non-zero combat style take frame counts from Mir3CombatPresentation; the
    /// Mir2 double slash counts the Attack and DoubleSlashSecondAttack frames together so both
    /// halves play as a single Attacking action.
    /// </summary>
    protected override int GetFrameCount(MapObjectAction action) =>
        action switch
        {
            MapObjectAction.Attacking when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameCount(Mir3CombatStyle),
            MapObjectAction.Attacking when PresentedMagic == MagicType.Mir2DoubleSlash =>
                CharacterSpriteLayout.GetFrameCount(Appearance.SpriteGroup, CharacterSpriteAction.Attack) +
                CharacterSpriteLayout.GetFrameCount(Appearance.SpriteGroup, CharacterSpriteAction.DoubleSlashSecondAttack),
            MapObjectAction.HeavyAttacking when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameCount(Mir3CombatStyle),
            MapObjectAction.HeavyAttacking =>
                CharacterSpriteLayout.GetFrameCount(
                    Appearance.SpriteGroup,
                    CharacterSpriteAction.HeavyAttack),
            MapObjectAction.Dashing when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameCount(Mir3CombatStyle),
            MapObjectAction.Casting when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameCount(Mir3CombatStyle),
            MapObjectAction.Casting =>
                CharacterSpriteLayout.GetFrameCount(Appearance.SpriteGroup, CharacterSpriteAction.Magic),
            MapObjectAction.Struck => 3,
            MapObjectAction.Dying or MapObjectAction.Reviving =>
                CharacterSpriteLayout.GetFrameCount(Appearance.SpriteGroup, CharacterSpriteAction.Die),
            MapObjectAction.Dead => 1,
            _ => base.GetFrameCount(action)
        };

    /// <summary>
    /// Most classic actions divide 600 ms by their frame count, so for example a 6-frame heavy
    /// attack shows each frame for 100 ms; cloaked walking uses 200 ms per frame, or 100 ms with
    /// ghost walk.
    /// </summary>
    protected override int GetFrameMilliseconds(MapObjectAction action) =>
        action switch
        {
            MapObjectAction.Walking when _cloakPresentation =>
                _ghostWalkPresentation ? 100 : 200,
            MapObjectAction.Attacking when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameMilliseconds(Mir3CombatStyle),
            MapObjectAction.Attacking when PresentedMagic == MagicType.Mir2DoubleSlash =>
                600 / GetFrameCount(MapObjectAction.Attacking),
            MapObjectAction.HeavyAttacking when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameMilliseconds(Mir3CombatStyle),
            MapObjectAction.HeavyAttacking =>
                600 / CharacterSpriteLayout.GetFrameCount(
                    Appearance.SpriteGroup,
                    CharacterSpriteAction.HeavyAttack),
            MapObjectAction.Dashing when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameMilliseconds(Mir3CombatStyle),
            MapObjectAction.Casting when Appearance.Profile == MirProfile.Mir3 && Mir3CombatStyle != 0 =>
                Mir3CombatPresentation.GetFrameMilliseconds(Mir3CombatStyle),
            MapObjectAction.Casting =>
                600 / CharacterSpriteLayout.GetFrameCount(
                    Appearance.SpriteGroup,
                    CharacterSpriteAction.Magic),
            MapObjectAction.Struck => 100,
            MapObjectAction.Dying or MapObjectAction.Reviving =>
                CharacterSpriteLayout.GetDeathFrameMilliseconds(Appearance.SpriteGroup),
            MapObjectAction.Dead => 1000,
            _ => base.GetFrameMilliseconds(action)
        };
    /// <summary>
    /// For style 8 the frame cycles with elapsed time, for example 250 ms at 100 ms per frame over
    /// 6 frames gives frame 2; other styles use the base dash frame.
    /// </summary>
    protected override int GetDashFrame(double elapsedMilliseconds)
    {
        int style = Mir3CombatStyle;
        return style == 8 ?
            (int)(elapsedMilliseconds / Mir3CombatPresentation.GetFrameMilliseconds(style)) %
                Mir3CombatPresentation.GetFrameCount(style) :
            base.GetDashFrame(elapsedMilliseconds);
    }

    protected override int GetClassicDashFrame(int frame, int frameCount)
    {
        int style = Mir3CombatStyle;
        // Style 8 maps the position within a three-step movement cycle onto the style's frame
        // count through MapMovementFrame.
        return style == 8 ?
            MapMovementFrame(frame % 3, 3, Mir3CombatPresentation.GetFrameCount(style)) :
            base.GetClassicDashFrame(frame, frameCount);
    }

    protected override int GetSmoothDashMovementFrameCount()
    {
        // Style 8 moves over as many frames as its Mir3 animation has; otherwise the base count is
        // kept.
        int style = Mir3CombatStyle;
        return style == 8 ?
            Mir3CombatPresentation.GetFrameCount(style) :
            base.GetSmoothDashMovementFrameCount();
    }

    /// <summary>
    /// Returns true when the base reports a change, when the dragon repulse release ends, or when
    /// the sprite action or frame chosen here differs from the last one.
    /// </summary>
    public override bool Update(ClientFrameTime frameTime, bool smoothMovement)
    {
        long timestamp = frameTime.Timestamp;
        MapObjectAction previousAction = Action;
        // The base runs first so that Action and Frame already hold this frame's values when the
        // sprite is chosen below.
        bool updated = base.Update(frameTime, smoothMovement);
        // Ends the release phase 200 ms after it began, so Mir3CombatStyle goes back to 0.
        if (_dragonRepulsePresentationStyle == 102 &&
            Stopwatch.GetElapsedTime(_dragonRepulsePresentationStartedAt, timestamp).TotalMilliseconds >= 200)
        {
            _dragonRepulsePresentationStyle = 0;
            updated = true;
        }
        // A finished attack, heavy attack or cast that returns to Standing starts the follow-up
        // presentation, except while a mining tool is held.
        if (previousAction is MapObjectAction.Attacking or
                MapObjectAction.HeavyAttacking or MapObjectAction.Casting &&
            Action == MapObjectAction.Standing &&
            _miningToolShape == null)
            OnAttackPresentationCompleted(timestamp);
        // While standing in dragon repulse the Standing sprite action is used, and its frame
        // advances once every 100 ms and then stays on the last frame of the style.
        bool dragonRepulseStance =
            Action == MapObjectAction.Standing && _dragonRepulsePresentationStyle != 0;
        var spriteAction = dragonRepulseStance ?
            CharacterSpriteAction.Standing :
            GetSpriteAction(timestamp);
        int spriteFrame = dragonRepulseStance ?
            Math.Min(
                Mir3CombatPresentation.GetFrameCount(_dragonRepulsePresentationStyle) - 1,
                (int)(Stopwatch.GetElapsedTime(_dragonRepulsePresentationStartedAt, timestamp).TotalMilliseconds / 100)) :
            spriteAction == CharacterSpriteAction.CombatStance ?
                GetCombatStanceFrame(timestamp) :
                GetSpriteFrame(spriteAction);
        // SpriteAction and SpriteFrame change only when they differ, and updated is set so the
        // caller knows to redraw.
        if (spriteAction != SpriteAction || spriteFrame != SpriteFrame)
        {
            SpriteAction = spriteAction;
            SpriteFrame = spriteFrame;
            updated = true;
        }
        return updated;
    }

    /// <summary>
    /// By default a finished attack starts the combat stance; derived classes can replace this.
    /// </summary>
    protected virtual void OnAttackPresentationCompleted(long timestamp)
    {
        BeginCombatStance(timestamp);
    }

    protected void BeginCombatStance(long timestamp)
    {
        _combatStanceStartedAt = timestamp;
        // For example, with a Stopwatch.Frequency of 10,000,000, the 3000 ms stance adds
        // 30,000,000 ticks to the timestamp.
        _combatStanceUntil = timestamp + ToStopwatchTicks(CombatStanceMilliseconds);
    }

    /// <summary>
    /// Every new presentation clears the mining tool, attack element and presented magic, so
    /// callers must set these after starting the action.
    /// </summary>
    protected override void OnPresentationStarted(MapObjectAction action)
    {
        _miningToolShape = null;
        AttackElement = CombatElement.None;
        PresentedMagic = MagicType.None;
        switch (action)
        {
            case MapObjectAction.Struck:
                // Each struck sound in the set is played; the death sound plays only when the set
                // has one.
                foreach (var sound in Audio.Struck)
                    _playSound(this, sound);
                break;
            case MapObjectAction.Dying:
                if (Audio.TryGetDeath(out var death))
                    _playSound(this, death);
                break;
        }
    }

    protected override void OnFrameChanged(MapObjectAction action, int frame)
    {
        // Footsteps play on frames 1 and 4 of walking and running; frame 4 picks the second step
        // sound.
        if (_playFootsteps &&
            action is MapObjectAction.Walking or MapObjectAction.Running &&
            frame is 1 or 4)
        {
            PlayStep(action, frame);
        }
        else if (
            action == MapObjectAction.Attacking &&
            frame == 1 &&
            Audio.TryGetAttack(
                MiningToolShape ?? Appearance.WeaponShape,
                out var attack))
        {
            _playSound(this, attack);
        }
    }

    /// <summary>
    /// Mounted players use mount step sounds; nothing plays when the set has no matching sound.
    /// </summary>
    private void PlayStep(MapObjectAction action, int frame)
    {
        if (IsMounted
            ? Audio.TryGetMountStep(action == MapObjectAction.Running, frame == 4, out var sound)
            : Audio.TryGetStep(action == MapObjectAction.Running, frame == 4, out sound))
            _playSound(this, sound);
    }

    /// <summary>
    /// Checks run in priority order: mounted sprites, Mir2 assassin moonlight creep, cloak creep,
    /// combat stance, the second half of a double slash, and finally the plain action mapping.
    /// While mounted, actions other than standing, walking, running and dashing are shown as
    /// Standing.
    /// </summary>
    private CharacterSpriteAction GetSpriteAction(long timestamp) =>
        IsMounted
            ? Action switch
            {
                MapObjectAction.Standing => CharacterSpriteAction.MountedStanding,
                MapObjectAction.Walking => CharacterSpriteAction.MountedWalking,
                MapObjectAction.Running or MapObjectAction.Dashing =>
                    CharacterSpriteAction.MountedRunning,
                _ => CharacterSpriteAction.Standing
            }
            : _moonLightPresentation &&
                Appearance.Profile == MirProfile.Mir2 &&
                Appearance.Class == CharacterClass.Assassin &&
                Action == MapObjectAction.Walking
                ? CharacterSpriteAction.CreepWalking
            : _cloakPresentation && Action == MapObjectAction.Standing
                ? CharacterSpriteAction.CreepStanding
            : _cloakPresentation && Action == MapObjectAction.Walking
                ? CharacterSpriteAction.CreepWalking
            : Action == MapObjectAction.Standing &&
              timestamp < _combatStanceUntil
                ? CharacterSpriteAction.CombatStance
            : Action == MapObjectAction.Attacking &&
              PresentedMagic == MagicType.Mir2DoubleSlash &&
              Frame >= CharacterSpriteLayout.GetFrameCount(
                  Appearance.SpriteGroup,
                  CharacterSpriteAction.Attack)
                ? CharacterSpriteAction.DoubleSlashSecondAttack
                : Action switch
                {
                    MapObjectAction.Standing => CharacterSpriteAction.Standing,
                    MapObjectAction.Walking => CharacterSpriteAction.Walking,
                    MapObjectAction.Running => CharacterSpriteAction.Running,
                    MapObjectAction.Dashing => CharacterSpriteAction.Running,
                    MapObjectAction.Harvesting => CharacterSpriteAction.Harvest,
                    MapObjectAction.Attacking => CharacterSpriteAction.Attack,
                    MapObjectAction.HeavyAttacking => CharacterSpriteAction.HeavyAttack,
                    MapObjectAction.Casting => CharacterSpriteAction.Magic,
                    MapObjectAction.Struck => CharacterSpriteAction.Struck,
                    MapObjectAction.Dying => CharacterSpriteAction.Die,
                    MapObjectAction.Dead => CharacterSpriteAction.Dead,
                    MapObjectAction.Reviving => CharacterSpriteAction.Revive,
                    _ => throw new ArgumentOutOfRangeException(nameof(Action))
                };

    /// <summary>
    /// During the second half of a double slash the frame is counted from the start of that half,
    /// for example Frame 8 after a 6-frame Attack gives frame 2.
    /// </summary>
    private int GetSpriteFrame(CharacterSpriteAction action) =>
        PresentedMagic == MagicType.Mir2DoubleSlash &&
        Action == MapObjectAction.Attacking &&
        action == CharacterSpriteAction.DoubleSlashSecondAttack
            ? Frame -
                CharacterSpriteLayout.GetFrameCount(
                    Appearance.SpriteGroup,
                    CharacterSpriteAction.Attack)
            : Frame;

    /// <summary>
    /// Mir3 cycles through three stance frames every 500 ms, for example 1700 ms elapsed gives 3,
    /// which wraps to frame 0; other profiles always show frame 0.
    /// </summary>
    private int GetCombatStanceFrame(long timestamp) =>
        Appearance.Profile == MirProfile.Mir3
            ? (int)(Stopwatch.GetElapsedTime(_combatStanceStartedAt, timestamp).TotalMilliseconds /
                Mir3CombatStanceFrameMilliseconds) % 3
            : 0;

    private static long ToStopwatchTicks(int milliseconds)
    {
        // Converts through seconds using Stopwatch.Frequency; checked throws OverflowException
        // when the result does not fit in a long.
        return checked((long)(milliseconds / 1000d * Stopwatch.Frequency));
    }
}
