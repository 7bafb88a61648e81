/*
 * Holds the client's preloaded magic and monster effect animations, keyed by magic, direction,
 * role, image or frame, and turns local and remote attack and cast notifications into timed
 * effects in _activeEffects and sounds in _pendingAudio. The constructor loads the presentation
 * sets, and if any load throws it calls Dispose and rethrows. CompleteLoads then drains texture
 * work in bounded batches. A local attack can be started as a prediction and later confirmed,
 * replaced or cancelled. Remote entry points raise the shared audio-suppression flag only for the
 * length of one call and restore the earlier value in finally blocks.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
  private const float BlendOpacity = .7f;

  /// <summary>
  /// Keyed by magic and facing. BeginRemotePlayerAttack adds nothing when a pair is absent, and
  /// BeginMagicAttack reads it only for Explosion.
  /// </summary>
  private readonly Dictionary<(MagicType Magic, MapDirection Direction), Animation> _attackAnimations = [];

  /// <summary>
  /// Second attack layer, which BeginRemotePlayerAttack starts 300 ms after the primary layer for
  /// the same magic and direction.
  /// </summary>
  private readonly Dictionary<(MagicType Magic, MapDirection Direction), Animation> _secondaryAttackAnimations = [];

  /// <summary>
  /// BeginMagicCast's fallback switch indexes this directly, so a missing entry for TwinDrakeBlade,
  /// Entrapment, HellFire, CatTongue or PoisonFog throws KeyNotFoundException instead of skipping
  /// the effect.
  /// </summary>
  private readonly Dictionary<MagicType, Animation> _selfAnimations = [];

  private readonly Dictionary<MagicType, Animation> _secondarySelfAnimations = [];

  private readonly Dictionary<MagicType, Animation> _targetAnimations = [];

  /// <summary>
  /// Indexed directly by direction in BeginMagicCast, so each direction a BladeAvalanche cast can
  /// face needs an entry.
  /// </summary>
  private readonly Dictionary<MapDirection, Animation> _bladeAvalancheAnimations = [];
  private Animation? _mir2GuardBolt; // M26, image 1137, object-aligned.
  private Animation? _mir2GuardFireBallImpact; // M26, image 1147.
  private Animation? _mir2WhiteFoxSlash; // M50, image 1040, top-right-origin rgb(255,0,255).
  private Animation?[]? _archLichRangeCasts; // M98, images 824-831.
  private Animation?[]? _archLichRangeProjectiles; // M98, images 832-839.
  private Animation?[]? _archLichSummons; // M27/M98, images 890-893.

  /// <summary>
  /// BeginRemoteMagicCastCore reads only the Target role here to find the impact shown on the
  /// struck object or cell.
  /// </summary>
  private readonly Dictionary<(MagicType Magic, EffectRole Role), Animation> _effects = [];

  private readonly Dictionary<(MagicType Magic, EffectRole Role), Animation> _secondaryEffects = [];

  private readonly Dictionary<(MagicType Magic, byte Variant), Animation> _variantEffects = [];

  private readonly Dictionary<(MagicType Magic, MapDirection Direction), Animation> _projectiles = [];

  private readonly Dictionary<(MagicType Magic, int Frame), Animation> _projectiles16 = [];

  private readonly Dictionary<int, Animation> _frostTigerProjectiles = [];
  private Animation? _entrapmentImpact;
  private Animation? _hellFireEffect;
  private Animation? _dragonRepulseGround;
  private Animation? _dragonRepulseSpike;
  private Animation? _dragonRepulseSpikeBackground;
  private Animation? _frostTigerImpact;
  private Animation? _redFoxTeleportOut;
  private Animation? _redFoxTeleportIn;
  private Animation? _werewolfFrozenEarthCast;
  private Animation? _werewolfFrozenEarth;
  private Animation? _werewolfFrozenEarthFloor;
  private Animation? _ferociousIceTigerSweep;
  private Animation? _ferociousIceTigerSpin;
  private readonly List<Animation> _redThunderZumaBolts = [];

  private readonly Dictionary<int, Animation> _mir2GuardFireBallProjectiles = [];

  private readonly Dictionary<(Mir2MonsterImage Image, MapDirection Direction), Animation> _mir2MonsterProjectiles =
    [];

  private readonly Dictionary<(Mir2MonsterImage Image, int Frame), Animation> _mir2ProjectileBanks = [];

  private readonly Dictionary<(Mir2MonsterImage Image, MapDirection Direction), Animation>
    _mir2MonsterDirectionalEffects = [];

  private readonly Dictionary<Mir2MonsterImage, Animation> _mir2MonsterEffects = [];

  private readonly Dictionary<(Mir2MonsterImage Image, MagicType Magic), Animation> _mir2MonsterMagicEffects = [];

  private readonly Dictionary<(Mir3MonsterImage Image, int Frame), Animation> _monsterProjectiles = [];
  private readonly Dictionary<Mir2MonsterImage, int> _mir2ProjectileDirectionCounts = [];
  private readonly Dictionary<Mir3MonsterImage, int> _monsterProjectileDirectionCounts = [];

  private readonly Dictionary<Mir3MonsterImage, Animation> _monsterSelfEffects = [];

  private readonly Dictionary<(Mir3MonsterImage Image, MapDirection Direction), Animation> _monsterDirectionalSelfEffects =
    [];

  private readonly Dictionary<(Mir3MonsterImage Image, MapDirection Direction), Animation>
    _monsterDirectionalCastSelfEffects = [];

  private readonly Dictionary<Mir3MonsterImage, Animation> _monsterCastSelfEffects = [];

  private readonly Dictionary<Mir3MonsterImage, Animation> _monsterTargetEffects = [];

  private readonly Dictionary<Mir3MonsterImage, Animation> _monsterImpactEffects = [];

  private readonly Dictionary<Mir3MonsterImage, Animation> _monsterAppearGroundEffects = [];
  private readonly Dictionary<Mir2MonsterImage, Animation> _mir2AppearGroundEffects = [];

  private readonly Dictionary<(MagicType Magic, MapDirection Direction), Animation> _directionalEffects = [];
  private readonly Dictionary<(MagicType Magic, MapDirection Direction), Animation> _lineEffects = [];

  private readonly Dictionary<MagicType, Animation[]> _randomWorldAnimations = [];

  /// <summary>
  /// Effects are removed by reference, which is how CancelPredictedMagicAttack withdraws a
  /// predicted attack effect.
  /// </summary>
  private readonly List<ActiveEffect> _activeEffects = [];
  private readonly List<PendingMir3MeteorTarget> _pendingMir3MeteorTargets = [];
  /// <summary>
  /// Sounds waiting for their due timestamp; a predicted attack's secondary cue is removed from
  /// here by reference when the prediction is cancelled.
  /// </summary>
  private readonly List<PendingAudioCue> _pendingAudio = [];
  private readonly MagicTextureCache _textures;
  /// <summary>
  /// Not readonly because ApplyAudio swaps the set. Cues already queued keep the RuntimeAudio they
  /// were created with.
  /// </summary>
  private MagicAudioSet _audio;
  private readonly Action<RuntimeAudio> _playSound;
  private const int Mir2GroundResidueMilliseconds = 60_000;
  // MAGIC_RED_THUNDER_ZUMA loads five imports and arms one delayed strike per
  // onsmd<Len>; complete() calls stop_sound() after the strike delay.
  private const int RedThunderZumaStrikeMilliseconds = 400;
  private const int MinotaurKingBlastMilliseconds = 400;
  // N2 owns each detached M26/M52/M72 chain at the 400 ms dwSOEndFrame point.
  private const int LeftGuardFireBallLaunchMilliseconds = 400;
  private const int LeftGuardFireBallPerCellMilliseconds = 50;
  /// <summary>
  /// Magic and start timestamp of the latest local attack; CancelPredictedMagicAttack resets them
  /// to None and 0.
  /// </summary>
  private MagicType _attackMagic;
  private long _attackStartedAt;
  /// <summary>
  /// Set only while an attack is an unconfirmed prediction. Confirm or Cancel clears it, and Cancel
  /// also removes the effect.
  /// </summary>
  private ActiveEffect? _predictedAttackEffect;
  private PendingAudioCue? _predictedAttackSecondaryCue;
  private long _lastMir3MeteorTravelAt;
  private readonly Dictionary<EffectKey, long> _loopPlaybackStarts = [];
  private readonly Dictionary<EffectKey, DragonRepulseField> _dragonRepulseFields = [];
  private readonly Dictionary<(MirProfile Profile, MapDirection Direction), Animation> _miningImpacts = [];
  private readonly Dictionary<MirProfile, Animation[]> _miningRubbleStages = [];
  private readonly Dictionary<(MirProfile Profile, Point Cell), (int Swings, ActiveEffect Effect)>
    _miningRubble = [];
  /// <summary>
  /// OR-ed with !playAudio by the remote entry points and restored afterwards, so a nested call can
  /// add suppression but never lift an outer one.
  /// </summary>
  private bool _suppressAudio;
  /// <summary>
  /// Nonzero only while BeginRemotePlayerCast is inside BeginMagicCast; the finally block resets it
  /// to 0 even when the cast throws.
  /// </summary>
  private long _remoteCastCasterObjectId;

  public MagicEffectCatalog(GraphicsDevice graphicsDevice, string dataDirectory, MagicAudioSet audio,
    Action<RuntimeAudio> playSound)
  {
    // The cache turns prepared images into textures through this device callback.
    _textures = new MagicTextureCache(prepared => graphicsDevice.CreateTexture(prepared));
    _audio = audio;
    _playSound = playSound;
    try
    {
      LoadMir2Presentation(graphicsDevice, dataDirectory);
      LoadMir3Presentation(graphicsDevice, dataDirectory);
      LoadMiningPresentation(dataDirectory);
    }
    catch
    {
      // Dispose runs before the rethrow, so the caller never receives a half-built catalog it
      // would have to dispose itself; throw; keeps the original stack trace.
      Dispose();
      throw;
    }
  }

  public void ApplyAudio(MagicAudioSet audio)
  {
    _audio = audio;
  }

  /// <summary>
  /// Returns true when the cache reports that it completed at least one load during this call, with
  /// at most four results and a 2 ms budget.
  /// </summary>
  public bool CompleteLoads()
  {
    // Each 8 MiB result callback may decode several 1024x768 frames. Four
    // results bound concurrent decoded frames to roughly 96 MiB per observed
    // script tick, including transferred MP3/M2/M3 textures before upload.
    return _textures.CompleteLoads(4, TimeSpan.FromMilliseconds(2)) > 0;
  }

  /// <summary>
  /// Cancelling first ensures at most one predicted effect and one predicted secondary cue exist at
  /// a time.
  /// </summary>
  public void BeginPredictedMagicAttack(MagicType magic, MapDirection direction, long timestamp)
  {
    CancelPredictedMagicAttack();
    BeginMagicAttack(magic, direction, timestamp, true);
  }

  /// <summary>
  /// Only the references are dropped: the effect and the queued cue keep playing, and a later
  /// Cancel can no longer remove them.
  /// </summary>
  public void ConfirmPredictedMagicAttack()
  {
    _predictedAttackEffect = null;
    _predictedAttackSecondaryCue = null;
  }

  /// <summary>
  /// The replacement starts as not predicted, so it is never tracked and a later Cancel will not
  /// withdraw it.
  /// </summary>
  public void ReplacePredictedMagicAttack(MagicType magic, MapDirection direction, long timestamp)
  {
    CancelPredictedMagicAttack();
    BeginMagicAttack(magic, direction, timestamp, false);
  }

  public void CancelPredictedMagicAttack()
  {
    if (_predictedAttackEffect is not null) _activeEffects.Remove(_predictedAttackEffect);
    if (_predictedAttackSecondaryCue is not null) _pendingAudio.Remove(_predictedAttackSecondaryCue);
    _predictedAttackEffect = null;
    _predictedAttackSecondaryCue = null;
    _attackMagic = MagicType.None;
    _attackStartedAt = 0;
  }

  private void BeginMagicAttack(MagicType magic, MapDirection direction, long timestamp, bool predicted)
  {
    _attackMagic = magic;
    _attackStartedAt = timestamp;
    ActiveEffect? attack = null;
    // Only Milkyway and Explosion get a local attack visual. For any other magic, or a missing
    // animation, attack stays null and only the audio below is started.
    if (magic == MagicType.Milkyway && _selfAnimations.TryGetValue(magic, out Animation? rain))
      attack = Add(rain, EffectAnchor.User, 0, default, default, timestamp);
    if (magic == MagicType.Explosion && _attackAnimations.TryGetValue((magic, direction), out Animation? fire))
      attack = Add(fire, EffectAnchor.User, 0, default, default, timestamp);
    if (predicted) _predictedAttackEffect = attack;
    PlayPrimaryCue(magic, timestamp);
    if (_audio.TryGet(magic, Audio.MagicAudioCue.Secondary, out RuntimeAudio secondary))
    {
      // Due at timestamp plus ToStopwatchTicks(300). For a prediction the same cue object is
      // remembered so Cancel can remove it from _pendingAudio.
      PendingAudioCue cue = new(secondary, timestamp + ToStopwatchTicks(300));
      _pendingAudio.Add(cue);
      if (predicted) _predictedAttackSecondaryCue = cue;
    }
  }

  public void BeginRemotePlayerAttack(MagicType magic, long attackerObjectId, Point attackerLocation,
    MapDirection direction, long timestamp, bool playAudio)
  {
    // None returns before the id check, so a None attack from an invalid attacker id is ignored
    // rather than rejected.
    if (magic == MagicType.None) return;
    if (attackerObjectId <= 0) throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
    // Example: an outer call already suppressing and playAudio true gives true | false, so the
    // sound stays muted; the finally block restores the saved value.
    bool suppressed = _suppressAudio;
    _suppressAudio |= !playAudio;
    try
    {
      if (_attackAnimations.TryGetValue((magic, direction), out Animation? fire))
        Add(fire, EffectAnchor.Object, attackerObjectId, attackerLocation, default, timestamp);
      // The secondary layer is added now with a start timestamp 300 ms later, rather than queued
      // separately.
      if (_secondaryAttackAnimations.TryGetValue((magic, direction), out Animation? secondaryFire))
        Add(secondaryFire, EffectAnchor.Object, attackerObjectId, attackerLocation, default,
          timestamp + ToStopwatchTicks(300));
      if (magic == MagicType.Milkyway && _selfAnimations.TryGetValue(magic, out Animation? rain))
        Add(rain, EffectAnchor.Object, attackerObjectId, attackerLocation, default, timestamp);
      PlayPrimaryCue(magic, timestamp);
      if (_audio.TryGet(magic, Audio.MagicAudioCue.Secondary, out RuntimeAudio secondary))
        QueueAudio(secondary, timestamp + ToStopwatchTicks(300));
    }
    finally { _suppressAudio = suppressed; }
  }

  /// <summary>
  /// Plays at once when dueAt is at or before the current Stopwatch timestamp; otherwise it is
  /// queued. For example, a cue due 300 ms ahead waits in _pendingAudio.
  /// </summary>
  public void PlayPrimaryCue(MagicType magic, long dueAt)
  {
    // None, or a magic with no primary cue in the current audio set, produces no sound and no
    // queue entry.
    if (magic == MagicType.None ||
        !_audio.TryGetPrimary(magic, out RuntimeAudio primary)) return;
    if (dueAt <= Stopwatch.GetTimestamp())
    {
      PlaySound(primary);
      return;
    }
    QueueAudio(primary, dueAt);
  }

  public void BeginRemotePlayerCast(MagicType magic, long casterObjectId, Point casterLocation,
    MapDirection direction, long targetObjectId, Point targetLocation, long timestamp, bool playAudio)
  {
    // Validated before any state changes, so a bad id leaves the suppression flag and the caster
    // id untouched.
    if (casterObjectId <= 0) throw new ArgumentOutOfRangeException(nameof(casterObjectId));
    bool suppressed = _suppressAudio;
    _suppressAudio |= !playAudio;
    _remoteCastCasterObjectId = casterObjectId;
    try { BeginMagicCast(magic, targetObjectId, targetLocation, direction, casterLocation, timestamp, casterObjectId); }
    finally
    {
      _remoteCastCasterObjectId = 0;
      _suppressAudio = suppressed;
    }
  }

  public void BeginMagicCast(MagicType magic, long targetObjectId, Point targetLocation, MapDirection direction,
    Point userLocation, long timestamp, long casterObjectId = 0)
  {
    // Computed once and shared by every branch below, so the class casts and the fallback switch
    // agree on the release time.
    long releaseAt = GetCastReleaseAt(timestamp);
    // Classifies the magic by profile and class. The else-if chain runs at most one class branch,
    // and everything unmatched, such as Mir2 warrior skills, falls through to the switch.
    bool playsPrimaryAudio = MagicTypeRules.GetProfile(magic) == MirProfile.Mir2 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Wizard;
    bool mir2Taoist = MagicTypeRules.GetProfile(magic) == MirProfile.Mir2 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Taoist;
    bool mir2Assassin = MagicTypeRules.GetProfile(magic) == MirProfile.Mir2 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Assassin;
    bool mir3Warrior = MagicTypeRules.GetProfile(magic) == MirProfile.Mir3 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Warrior;
    bool mir3Wizard = MagicTypeRules.GetProfile(magic) == MirProfile.Mir3 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Wizard;
    bool mir3Taoist = MagicTypeRules.GetProfile(magic) == MirProfile.Mir3 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Taoist;
    bool mir3Assassin = MagicTypeRules.GetProfile(magic) == MirProfile.Mir3 &&
      MagicTypeRules.GetClass(magic) == CharacterClass.Assassin;
    // The primary sound plays immediately, not through PlayPrimaryCue, for every class branch and
    // the five named magics; other magics get no primary sound here.
    if (playsPrimaryAudio || mir2Taoist || mir2Assassin || mir3Warrior || mir3Wizard || mir3Taoist || mir3Assassin ||
        magic is MagicType.Entrapment or MagicType.HellFire or MagicType.BladeAvalanche or MagicType.CatTongue
          or MagicType.PoisonFog)
    {
      if (_audio.TryGetPrimary(magic, out RuntimeAudio primary)) PlaySound(primary);
    }
    if (playsPrimaryAudio)
      BeginWizardCast(magic, targetObjectId, targetLocation, direction, userLocation, timestamp, releaseAt);
    else if (mir2Taoist)
      BeginTaoistCast(magic, targetObjectId, targetLocation, direction, userLocation, timestamp, releaseAt);
    else if (mir2Assassin)
      BeginAssassinCast(magic, direction, timestamp);
    else if (mir3Warrior)
      BeginMir3WarriorCast(magic, direction, timestamp);
    else if (mir3Wizard)
      BeginMir3WizardCast(magic, targetObjectId, targetLocation, direction, userLocation, timestamp, releaseAt,
        casterObjectId);
    else if (mir3Taoist)
      BeginMir3TaoistCast(magic, targetObjectId, targetLocation, direction, userLocation, timestamp, releaseAt);
    else if (mir3Assassin)
      BeginMir3AssassinCast(magic, targetObjectId, targetLocation, direction, timestamp, releaseAt);
    else switch (magic)
    {
      // Magics outside these cases produce no visual and, unless listed above, no sound.
      case MagicType.TwinDrakeBlade:
        Add(_selfAnimations[magic], EffectAnchor.User, 0, default, default, timestamp);
        break;
      case MagicType.Entrapment:
        Add(_selfAnimations[magic], EffectAnchor.User, 0, default, default, timestamp);
        // The impact follows the target object from releaseAt, and its sound is queued for the
        // same moment so the image and the sound line up.
        Add(_entrapmentImpact, EffectAnchor.Object, targetObjectId, targetLocation, default, releaseAt);
        if (_audio.TryGetEntrapmentImpact(out RuntimeAudio impact)) QueueAudio(impact, releaseAt);
        break;
      case MagicType.HellFire:
        // GSC_756138 opens Mag177-1 (Pro17) with FireBoom1
        // (Sound.cs:3761) and gives it a caster-local,
        // animation-driven VANISH lifetime.
        Add(_selfAnimations[magic], EffectAnchor.Location, 0, userLocation, default, timestamp);
        break;
      case MagicType.CatTongue:
      case MagicType.PoisonFog:
        Add(_selfAnimations[magic], EffectAnchor.User, 0, default, default, timestamp);
        break;
      case MagicType.BladeAvalanche:
        // Anchored to the caster's cell at cast time rather than to the caster.
        Add(_bladeAvalancheAnimations[direction], EffectAnchor.Location, 0, userLocation, default, timestamp);
        break;
    }
  }

  public void BeginRemoteMagicCast(MagicType magic, long sourceObjectId, long targetObjectId,
    Point targetLocation, long timestamp, bool playAudio = true)
  {
    // Same save, OR and restore pattern as the other remote entry points.
    bool suppressed = _suppressAudio;
    _suppressAudio |= !playAudio;
    try { BeginRemoteMagicCastCore(magic, sourceObjectId, targetObjectId, targetLocation, timestamp); }
    finally { _suppressAudio = suppressed; }
  }

  private void BeginRemoteMagicCastCore(MagicType magic, long sourceObjectId, long targetObjectId,
    Point targetLocation, long timestamp)
  {
    long releaseAt = GetCastReleaseAt(timestamp);
    // The primary sound plays immediately, and the source's self animation starts at timestamp,
    // before the magic is checked below.
    if (_audio.TryGetPrimary(magic, out RuntimeAudio primary)) PlaySound(primary);
    if (_selfAnimations.TryGetValue(magic, out Animation? self))
      Add(self, EffectAnchor.Object, sourceObjectId, default, default, timestamp);
    // Only three magics are handled. SuperShot lands at releaseAt, and FrostTiger and Ogre derive
    // it through Later with 600 and 500. Any other magic throws ArgumentOutOfRangeException after
    // the sound and self animation have already started.
    long impactAt = magic switch
    {
      MagicType.SuperShot => releaseAt,
      MagicType.FrostTiger => Later(timestamp, 600, releaseAt),
      MagicType.Ogre => Later(timestamp, 500, releaseAt),
      _ => throw new ArgumentOutOfRangeException(nameof(magic)),
    };
    // No target id or no Target-role animation means neither an impact effect nor an impact cue.
    if (targetObjectId == 0 ||
        !_effects.TryGetValue((magic, EffectRole.Target), out Animation? impact)) return;
    // Ogre's impact is pinned to targetLocation with object id 0, while SuperShot and FrostTiger
    // impacts follow the target object.
    Add(impact, magic == MagicType.Ogre ? EffectAnchor.Location : EffectAnchor.Object,
      magic == MagicType.Ogre ? 0 : targetObjectId, targetLocation, default, impactAt);
    PlayCue(magic, Audio.MagicAudioCue.Impact, impactAt);
  }
}
