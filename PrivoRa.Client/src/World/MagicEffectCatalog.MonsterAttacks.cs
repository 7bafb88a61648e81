/*
 * Turns monster attacks, spawns and a few special skills into timed visual effects, and often
 * sounds, by picking animations from lookup tables keyed by monster image, facing direction or
 * magic type and passing them to Add with a start timestamp. Delays are written in milliseconds
 * and added to the caller's timestamp after ToStopwatchTicks, so effects can start later than the
 * call. For projectiles, travel time comes from the Chebyshev cell distance between the two
 * points, and any impact effect or impact sound is scheduled at release time plus travel time so
 * it lines up with arrival. Tables read with an indexer must hold an entry for every case that
 * reaches them, while TryGetValue lookups and nullable fields make an effect optional.
 */
using System.Drawing;
using System.IO;
using PrivoRa.AssetLibrary;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Tries four kinds of effect in a fixed order and stops at the first one the image has: a self
    /// effect for the image and direction, a self effect for the image alone, an effect on the
    /// target, and then a projectile with an optional impact. The attacker id is checked first. The
    /// target id is checked only once both self-effect tables have missed, so monsters with self
    /// effects can be passed a target id of zero.
    /// </summary>
    public void BeginMir3MonsterSpecialAttack(
        Mir3MonsterImage image,
        long attackerObjectId,
        Point attackerLocation,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        long timestamp)
    {
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));

        if (_monsterDirectionalSelfEffects.TryGetValue((image, direction), out var directionalSelfAnimation))
        {
            // These two heads show their directional effect 400 ms after the attack timestamp;
            // every other directional self effect starts at once.
            long delay = image is Mir3MonsterImage.FrostyYoumaKingHead or Mir3MonsterImage.ManectricHead ? ToStopwatchTicks(400) : 0;
            Add(
                directionalSelfAnimation,
                EffectAnchor.Object,
                attackerObjectId,
                attackerLocation,
                default,
                timestamp + delay,
                null,
                false,
                false);
            return;
        }

        if (_monsterSelfEffects.TryGetValue(image, out var selfAnimation))
        {
            // BigBat waits 200 ms and HumanMaleMonster 400 ms; any other image with a self effect
            // starts at the attack timestamp.
            long delay = image switch
            {
                Mir3MonsterImage.BigBat => ToStopwatchTicks(200),
                Mir3MonsterImage.HumanMaleMonster => ToStopwatchTicks(400),
                _ => 0
            };
            Add(
                selfAnimation,
                EffectAnchor.Object,
                attackerObjectId,
                attackerLocation,
                default,
                timestamp + delay,
                null,
                false,
                false);
            return;
        }

        if (targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));

        // A target effect is placed straight on the target object with no travel time, so a match
        // here means no projectile is launched.
        if (_monsterTargetEffects.TryGetValue(image, out var targetAnimation))
        {
            Add(targetAnimation, EffectAnchor.Object, targetObjectId, targetLocation, default, timestamp, null, false, false);
            return;
        }

        // Chebyshev distance, so a diagonal step counts as one cell: attacker (10,10) and target
        // (13,12) give max(3,2) = 3.
        int distance = Math.Max(
            Math.Abs(targetLocation.X - attackerLocation.X),
            Math.Abs(targetLocation.Y - attackerLocation.Y));
        int travel = GetMir3MonsterProjectileTravelMilliseconds(image, distance);
        // Read with an indexer, so any image that gets this far must have a direction count entry
        // as well as projectile frames.
        int directionCount = _monsterProjectileDirectionCounts[image];
        // Eight-way banks use half of the 16-way index, with integer division, so 16-way direction
        // 5 picks frame set 2. Single-direction banks always use 0, and any other count is treated
        // as bad asset data.
        int runtimeDirection = directionCount switch
        {
            1 => 0,
            8 => GetProjectileDirection16(attackerLocation, targetLocation) / 2,
            16 => GetProjectileDirection16(attackerLocation, targetLocation),
            _ => throw new InvalidDataException(
                $"Monster projectile {image} has invalid direction count {directionCount}.")
        };
        // The projectile leaves 400 ms after the attack timestamp. Its travel time in milliseconds
        // is passed separately so the projectile can cover the path from attacker to target in
        // that time.
        long releaseTimestamp = timestamp + ToStopwatchTicks(400);
        Add(
            _monsterProjectiles[(image, runtimeDirection)],
            EffectAnchor.Projectile,
            targetObjectId,
            targetLocation,
            attackerLocation,
            releaseTimestamp,
            travel);

        // An impact effect is optional. When there is one, it starts on arrival: with a travel
        // time of 150 ms it begins 400 + 150 = 550 ms after the attack timestamp.
        if (!_monsterImpactEffects.TryGetValue(image, out var impactAnimation))
            return;

        Add(
            impactAnimation,
            EffectAnchor.Object,
            targetObjectId,
            targetLocation,
            default,
            releaseTimestamp + ToStopwatchTicks(travel),
            null,
            false,
            false);
    }

    /// <summary>
    /// Plays the image's general Mir2 effect on a target object at once. The image must have an
    /// entry in _mir2MonsterEffects.
    /// </summary>
    public void BeginMir2MonsterTargetEffect(
        Mir2MonsterImage image,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        if (targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));

        Add(
            _mir2MonsterEffects[image],
            EffectAnchor.Object,
            targetObjectId,
            targetLocation,
            default,
            timestamp,
            null,
            false,
            false);
    }

    /// <summary>
    /// Sends each supported Mir2 image to its own effect and sound rules. An image with no case in
    /// the switch gets no effect and raises no error. The two fox local functions use the method's
    /// parameters directly and run only after the attacker id has passed the check below.
    /// </summary>
    public void BeginMir2MonsterAttack(
        Mir2MonsterImage image,
        MagicType magic,
        long attackerObjectId,
        Point attackerLocation,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        MonsterAudioSet audio,
        long timestamp)
    {
        // ThunderBolt maps to the primary magic sound and ThunderStorm to the secondary one. Any
        // other magic throws before an effect is queued.
        void BeginRedFoxAttack(MagicType attackMagic)
        {
            var action = attackMagic switch
            {
                MagicType.ThunderBolt => MonsterAudioAction.PrimaryMagic,
                MagicType.ThunderStorm => MonsterAudioAction.SecondaryMagic,
                _ => throw new InvalidDataException("The Red FoxMan attack magic is invalid.")
            };
            // A ThunderBolt with a real target follows that object. Otherwise the effect sits on
            // the target cell with a location anchor, and ThunderStorm always passes object id 0.
            bool magicAtTarget = attackMagic == MagicType.ThunderBolt && targetObjectId > 0;
            Add(
                _mir2MonsterMagicEffects[(image, attackMagic)],
                magicAtTarget ? EffectAnchor.Object : EffectAnchor.Location,
                attackMagic == MagicType.ThunderBolt ? targetObjectId : 0,
                targetLocation,
                default,
                timestamp,
                null,
                false,
                true);
            PlayMonsterAudio(audio, action, timestamp);
        }

        // Uses the magic value to tell the White FoxMan's actions apart: 0 is a plain slash on the
        // attacker, FoxSummon plays only a sound, and any other value fires a projectile from the
        // attacker's facing-direction bank after 300 ms.
        void BeginWhiteFoxAttack(MagicType attackMagic)
        {
            if (attackMagic == 0)
            {
                // The slash animation may not have loaded; without it the plain attack shows
                // nothing.
                if (_mir2WhiteFoxSlash is { } slash)
                {
                    Add(
                        slash,
                        EffectAnchor.Object,
                        attackerObjectId,
                        attackerLocation,
                        default,
                        timestamp);
                }

                return;
            }

            if (attackMagic == MagicType.FoxSummon)
            {
                PlayMonsterAudio(audio, MonsterAudioAction.Summon, timestamp);
                return;
            }

            // Only projectile attacks need a target, so this check comes after the slash and
            // summon cases have returned.
            if (targetObjectId <= 0)
                throw new InvalidDataException("The White FoxMan attack target is missing.");

            long releaseTimestamp = timestamp + ToStopwatchTicks(300);
            int distance = Math.Max(
                Math.Abs(targetLocation.X - attackerLocation.X),
                Math.Abs(targetLocation.Y - attackerLocation.Y));
            int travel = distance * LeftGuardFireBallPerCellMilliseconds;
            // The clamp is applied after the multiplication, so a target on the attacker's own
            // cell (distance 0, travel 0) still gets 1 ms of travel.
            int travelMilliseconds = Math.Max(1, travel);
            // Only FoxFireBall follows the target object; the other projectile magics fly to the
            // target cell with object id 0. The impact below uses the same rule.
            Add(
                _mir2MonsterProjectiles[(image, direction)],
                EffectAnchor.Projectile,
                attackMagic == MagicType.FoxFireBall ? targetObjectId : 0,
                targetLocation,
                attackerLocation,
                releaseTimestamp,
                travelMilliseconds,
                true,
                attackMagic == MagicType.FoxIceBall,
                true);
            // Impact time is release plus the clamped travel time, so the impact effect and the
            // fireball's impact sound start when the projectile arrives.
            long impactTimestamp = releaseTimestamp + ToStopwatchTicks(travelMilliseconds);
            bool impactAtTarget = attackMagic == MagicType.FoxFireBall;
            Add(
                _mir2MonsterMagicEffects[(image, attackMagic)],
                impactAtTarget ? EffectAnchor.Object : EffectAnchor.Location,
                impactAtTarget ? targetObjectId : 0,
                targetLocation,
                default,
                impactTimestamp,
                null,
                false,
                true);
            // FoxFireBall reuses the right-guard fireball sound and every other projectile magic
            // the left-guard one, both at release; only FoxFireBall also plays a range impact
            // sound on arrival.
            PlayMonsterAudio(
                audio,
                attackMagic == MagicType.FoxFireBall ? MonsterAudioAction.RightGuardFireBall : MonsterAudioAction.LeftGuardFireBall,
                releaseTimestamp);
            if (attackMagic == MagicType.FoxFireBall)
                PlayMonsterAudio(audio, MonsterAudioAction.RangeImpact, impactTimestamp);
        }

        // Every case below needs a real attacker id, including those that place effects on the
        // ground or at the target.
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));

        switch (image)
        {
            // The directional effect is placed with a location anchor on the attacker's cell
            // rather than following the attacker object.
            case Mir2MonsterImage.StoneGolem:
            case Mir2MonsterImage.TornadoSpirit:
                Add(
                    _mir2MonsterDirectionalEffects[(image, direction)],
                    EffectAnchor.Location,
                    0,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    false);
                return;

            case Mir2MonsterImage.LavaBeast:
                // The effect appears one cell in front of the attacker, in its facing direction.
                var frontLocation = Move(attackerLocation, direction);
                Add(
                    _mir2MonsterEffects[image],
                    EffectAnchor.Location,
                    0,
                    frontLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    true);
                return;

            case Mir2MonsterImage.ManeatingFrog:
                Add(
                    _mir2MonsterDirectionalEffects[(image, direction)],
                    EffectAnchor.Object,
                    attackerObjectId,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    true);
                PlayMonsterAudio(audio, MonsterAudioAction.SecondaryMagic, timestamp);
                return;

            // The cast sound plays at once and the range impact sound 300 ms later. Neither
            // depends on a target.
            case Mir2MonsterImage.FlamingWooma:
                Add(
                    _mir2MonsterDirectionalEffects[(image, direction)],
                    EffectAnchor.Object,
                    attackerObjectId,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    false);
                PlayMonsterAudio(audio, MonsterAudioAction.PrimaryMagic, timestamp);
                PlayMonsterAudio(audio, MonsterAudioAction.RangeImpact, timestamp + ToStopwatchTicks(300));
                return;

            // Without a target these skeletons show and play nothing. Unlike the Mir3 path, no
            // exception is thrown. The projectile bank is chosen by the attacker's facing
            // direction, not by the line to the target.
            case Mir2MonsterImage.AxeSkeleton:
            case Mir2MonsterImage.SpearSkeleton:
                if (targetObjectId <= 0)
                    return;

                BeginMir2MonsterProjectile(
                    _mir2MonsterProjectiles[(image, direction)],
                    attackerLocation,
                    targetObjectId,
                    targetLocation,
                    timestamp);
                PlayMonsterAudio(audio, MonsterAudioAction.Attack, timestamp);
                return;

            // These projectiles pick their bank from the line between attacker and target, using
            // the direction count stored for each image. Both the count and the bank entry for the
            // resulting direction must exist.
            case Mir2MonsterImage.BoneArcher:
            case Mir2MonsterImage.SpittingSpider:
            case Mir2MonsterImage.WoomaArcher:
            case Mir2MonsterImage.IceArcher:
            case Mir2MonsterImage.FrostMage:
            case Mir2MonsterImage.Yimoogi:
            case Mir2MonsterImage.DragonArcher:
                if (targetObjectId <= 0)
                    return;

                BeginMir2MonsterProjectile(
                    _mir2ProjectileBanks[(image, GetProjectileDirection(
                        attackerLocation,
                        targetLocation,
                        _mir2ProjectileDirectionCounts[image]))],
                    attackerLocation,
                    targetObjectId,
                    targetLocation,
                    timestamp);
                PlayMonsterAudio(audio, MonsterAudioAction.Attack, timestamp);
                // Yimoogi also plays the fireball travel cue 400 ms into the attack.
                if (image == Mir2MonsterImage.Yimoogi)
                {
                    PlayCue(
                        MagicType.FireBall,
                        MagicAudioCue.Travel,
                        timestamp + ToStopwatchTicks(400));
                }

                return;

            case Mir2MonsterImage.LightningGuard:
                // The bolt and its thunder cue need both a target and a loaded bolt animation; if
                // either is missing, nothing plays.
                if (targetObjectId > 0
                    && _mir2GuardBolt is { } guardBolt)
                {
                    Add(
                        guardBolt,
                        EffectAnchor.Object,
                        targetObjectId,
                        targetLocation,
                        default,
                        timestamp,
                        null,
                        false,
                        false);
                    PlayCue(MagicType.ThunderBolt, MagicAudioCue.Impact, timestamp);
                }

                return;

            case Mir2MonsterImage.FireBallGuard:
                if (targetObjectId <= 0)
                    return;

                // The distance is clamped to at least one cell before the multiplication, so a
                // target on the same cell still takes one full cell of travel. The checked
                // multiplication throws OverflowException instead of wrapping.
                int guardDistance = Math.Max(
                    Math.Abs(targetLocation.X - attackerLocation.X),
                    Math.Abs(targetLocation.Y - attackerLocation.Y));
                long boltTimestamp = timestamp + ToStopwatchTicks(LeftGuardFireBallLaunchMilliseconds);
                int guardTravel = checked(Math.Max(1, guardDistance) * LeftGuardFireBallPerCellMilliseconds);
                long guardImpactTimestamp = boltTimestamp + ToStopwatchTicks(guardTravel);
                // The fireball frames come from the 16-way direction of the line between attacker
                // and target.
                Add(
                    _mir2GuardFireBallProjectiles[
                        GetProjectileDirection16(attackerLocation, targetLocation)],
                    EffectAnchor.Projectile,
                    targetObjectId,
                    targetLocation,
                    attackerLocation,
                    boltTimestamp,
                    guardTravel,
                    true,
                    false);
                // The impact animation is optional, but the travel and impact sounds below play at
                // release and arrival either way.
                if (_mir2GuardFireBallImpact is { } guardImpact)
                {
                    Add(
                        guardImpact,
                        EffectAnchor.Object,
                        targetObjectId,
                        targetLocation,
                        default,
                        guardImpactTimestamp,
                        null,
                        false,
                        false);
                }

                PlayCue(
                    MagicType.FireBall,
                    MagicAudioCue.Travel,
                    boltTimestamp);
                PlayCue(
                    MagicType.FireBall,
                    MagicAudioCue.Impact,
                    guardImpactTimestamp);
                return;

            // The fox cases choose their effects by the magic value rather than the image alone.
            case Mir2MonsterImage.RedFoxMan:
                BeginRedFoxAttack(magic);
                return;

            case Mir2MonsterImage.WhiteFoxMan:
                BeginWhiteFoxAttack(magic);
                return;

            case Mir2MonsterImage.QuakeDemon:
                Add(
                    _mir2MonsterEffects[image],
                    EffectAnchor.Location,
                    0,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    true);
                return;

            case Mir2MonsterImage.PoisonCloudSpirit:
                Add(
                    _mir2MonsterEffects[image],
                    EffectAnchor.Location,
                    0,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    false);
                return;

            case Mir2MonsterImage.SwordDancer:
            case Mir2MonsterImage.WhirlwindWarrior:
            case Mir2MonsterImage.BladeSpirit:
                Add(
                    _mir2MonsterDirectionalEffects[(image, direction)],
                    EffectAnchor.Object,
                    attackerObjectId,
                    attackerLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    false);
                PlayMonsterAudio(audio, MonsterAudioAction.Attack, timestamp);
                return;

            // The effect lands on the target cell 400 ms after the attack sound. The target id is
            // not checked, so only targetLocation matters here.
            case Mir2MonsterImage.MeteorCaller:
                Add(
                    _mir2MonsterEffects[image],
                    EffectAnchor.Location,
                    0,
                    targetLocation,
                    default,
                    timestamp + ToStopwatchTicks(400),
                    null,
                    false,
                    false);
                PlayMonsterAudio(audio, MonsterAudioAction.Attack, timestamp);
                return;

            // Without a target nothing is shown or played.
            case Mir2MonsterImage.RedThunderZuma:
                if (targetObjectId <= 0)
                    return;

                long strikeTimestamp = timestamp + ToStopwatchTicks(RedThunderZumaStrikeMilliseconds);
                // Each strike picks one bolt variant at random. Next(Count) returns 0 to Count -
                // 1, so the collection must hold at least one bolt.
                Add(
                    _redThunderZumaBolts[Random.Shared.Next(_redThunderZumaBolts.Count)],
                    EffectAnchor.Location,
                    0,
                    targetLocation,
                    default,
                    strikeTimestamp,
                    null,
                    false,
                    false);
                PlayCue(MagicType.ThunderBolt, MagicAudioCue.Impact, strikeTimestamp);
                return;
        }
    }

    /// <summary>
    /// Queues the vanish and arrive animations with the same timestamp, so they play together at
    /// the old and new cells.
    /// </summary>
    public void BeginMir2RedFoxTeleport(Point oldLocation, Point newLocation, long timestamp)
    {
        Add(
            _redFoxTeleportOut,
            EffectAnchor.Location,
            0,
            oldLocation,
            default,
            timestamp,
            null,
            false,
            true);
        Add(
            _redFoxTeleportIn,
            EffectAnchor.Location,
            0,
            newLocation,
            default,
            timestamp,
            null,
            false,
            true);
    }

    /// <summary>
    /// A range attack takes the directional cast-self table and a plain attack the directional self
    /// table, both for the attacker's facing. Any other action is rejected before anything is
    /// queued.
    /// </summary>
    public void BeginJinchonDevilAttack(
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        MapDirection direction,
        long timestamp)
    {
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        if (action is not (ObjectCombatAction.Attack or ObjectCombatAction.RangeAttack))
            throw new ArgumentOutOfRangeException(nameof(action));

        var animations = action == ObjectCombatAction.RangeAttack
            ? _monsterDirectionalCastSelfEffects
            : _monsterDirectionalSelfEffects;
        Add(
            animations[(Mir3MonsterImage.JinchonDevil, direction)],
            EffectAnchor.Object,
            attackerObjectId,
            attackerLocation,
            default,
            timestamp,
            null,
            false,
            false);
    }

    /// <summary>
    /// A range attack uses the image's cast-self effect. A plain attack uses a directional effect
    /// for the left maiden and a single non-directional effect for the right one, so each table
    /// needs the matching entry.
    /// </summary>
    public void BeginFrostHolyPalaceDancerAttack(
        Mir3MonsterImage image,
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        MapDirection direction,
        long timestamp)
    {
        if (image is not (Mir3MonsterImage.FrostyEmperorMaidenLeft or Mir3MonsterImage.FrostyEmperorMaidenRight))
            throw new ArgumentOutOfRangeException(nameof(image));
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        if (action is not (ObjectCombatAction.Attack or ObjectCombatAction.RangeAttack))
            throw new ArgumentOutOfRangeException(nameof(action));

        var animation = action == ObjectCombatAction.RangeAttack
            ? _monsterCastSelfEffects[image]
            : image == Mir3MonsterImage.FrostyEmperorMaidenLeft
                ? _monsterDirectionalSelfEffects[(image, direction)]
                : _monsterSelfEffects[image];
        Add(
            animation,
            EffectAnchor.Object,
            attackerObjectId,
            attackerLocation,
            default,
            timestamp,
            null,
            false,
            false);
    }

    /// <summary>
    /// Both attack kinds show the same self effect on the attacker. Only a range attack also puts
    /// an effect on the target, so a target id is required only in that case.
    /// </summary>
    public void BeginRazorTuskAttack(
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        if (action is not (ObjectCombatAction.Attack or ObjectCombatAction.RangeAttack))
            throw new ArgumentOutOfRangeException(nameof(action));

        Add(
            _monsterSelfEffects[Mir3MonsterImage.RazorTusk],
            EffectAnchor.Object,
            attackerObjectId,
            attackerLocation,
            default,
            timestamp,
            null,
            false,
            false);
        if (action != ObjectCombatAction.RangeAttack)
            return;
        if (targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));

        Add(
            _monsterTargetEffects[Mir3MonsterImage.RazorTusk],
            EffectAnchor.Object,
            targetObjectId,
            targetLocation,
            default,
            timestamp,
            null,
            false,
            false);
    }

    /// <summary>
    /// Both checks run even for a cast, but a cast then returns without queuing any effect; only a
    /// plain attack shows the directional self effect.
    /// </summary>
    public void BeginBanyaTempleGuardAttack(
        Mir3MonsterImage image,
        bool cast,
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        long timestamp)
    {
        if (image != Mir3MonsterImage.BanyaLeftGuard && image != Mir3MonsterImage.BanyaRightGuard)
            throw new ArgumentOutOfRangeException(nameof(image));
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        if (cast)
            return;

        Add(
            _monsterDirectionalSelfEffects[(image, direction)],
            EffectAnchor.Object,
            attackerObjectId,
            attackerLocation,
            default,
            timestamp,
            null,
            false,
            false);
    }

    /// <summary>
    /// Launches the fireball from the 16-way bank 500 ms after the timestamp. Travel is 48 ms per
    /// Chebyshev cell with a 1 ms floor, so a distance of 4 gives 192 ms and a distance of 0 gives
    /// 1 ms. BeginProjectile receives the magic type along with the frames.
    /// </summary>
    public void BeginBanyaLeftGuardFireBall(
        long sourceObjectId,
        Point sourceLocation,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        if (sourceObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceObjectId));
        if (targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));

        int runtimeDirection = GetProjectileDirection16(sourceLocation, targetLocation);
        int distance = Math.Max(
            Math.Abs(targetLocation.X - sourceLocation.X),
            Math.Abs(targetLocation.Y - sourceLocation.Y));
        BeginProjectile(
            MagicType.LeftGuardFireBall,
            _projectiles16[(MagicType.LeftGuardFireBall, runtimeDirection)],
            targetObjectId,
            targetLocation,
            sourceLocation,
            timestamp + ToStopwatchTicks(500),
            Math.Max(1, distance * 48),
            true);
    }

    /// <summary>
    /// A spawn effect is optional: an image with no entry shows nothing and does not throw.
    /// </summary>
    public void BeginMir2MonsterAppear(Mir2MonsterImage image, Point location, long timestamp)
    {
        if (!_mir2AppearGroundEffects.TryGetValue(image, out var animation))
            return;

        Add(animation, EffectAnchor.Location, 0, location, default, timestamp, null, true, false);
    }

    /// <summary>
    /// Uses the Mir3 ground-effect table with the same rules as the Mir2 version above.
    /// </summary>
    public void BeginMir3MonsterAppear(Mir3MonsterImage image, Point location, long timestamp)
    {
        if (!_monsterAppearGroundEffects.TryGetValue(image, out var animation))
            return;

        Add(animation, EffectAnchor.Location, 0, location, default, timestamp, null, true, false);
    }

    /// <summary>
    /// All three animations are read before anything is queued, so a missing one throws
    /// InvalidOperationException and leaves no partial effect behind.
    /// </summary>
    public void BeginWerewolfFrozenEarth(
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        long timestamp)
    {
        if (attackerObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        var cast = _werewolfFrozenEarthCast
            ?? throw new InvalidOperationException("Werewolf Frozen Earth cast is unavailable.");
        var effect = _werewolfFrozenEarth
            ?? throw new InvalidOperationException("Werewolf Frozen Earth effect is unavailable.");
        var floor = _werewolfFrozenEarthFloor
            ?? throw new InvalidOperationException("Werewolf Frozen Earth floor effect is unavailable.");

        Add(cast, EffectAnchor.Object, attackerObjectId, attackerLocation, default, timestamp, null, false, false);
        // Covers five directions, from two steps to each side of the facing through the facing
        // itself, and eight cells along each, for 5 × 8 = 40 cells in a fan.
        for (int side = -2; side <= 2; side++)
        {
            var sideDirection = RotateDirection(direction, side);
            for (int cell = 1; cell <= 8; cell++)
            {
                var location = Move(attackerLocation, sideDirection, cell);
                // Each cell starts one per-cell interval later than the cell before it, so the
                // wave spreads outward; cell 3 starts three intervals after the timestamp.
                long releaseTimestamp = timestamp + ToStopwatchTicks(cell * LeftGuardFireBallPerCellMilliseconds);
                Add(effect, EffectAnchor.Location, 0, location, default, releaseTimestamp, null, false, false);
                // The floor effect for a cell starts 1000 ms after that cell's burst.
                Add(
                    floor,
                    EffectAnchor.Location,
                    0,
                    location,
                    default,
                    releaseTimestamp + ToStopwatchTicks(1000),
                    null,
                    false,
                    true);
            }
        }

        // The primary Freezing Air sound plays immediately and only if one is loaded. The impact
        // cue is scheduled 800 ms in whether or not it is.
        if (_audio.TryGetPrimary(MagicType.FreezingAir, out var frozenEarth))
            PlaySound(frozenEarth);
        PlayCue(MagicType.FreezingAir, MagicAudioCue.Impact, timestamp + ToStopwatchTicks(800));
    }
}
