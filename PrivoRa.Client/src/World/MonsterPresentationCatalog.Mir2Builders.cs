/*
 * Builds the Mir2 monster presentations: for each monster image it picks the sprite library, a
 * base image offset, a layout per action, shadow and texture settings, and optional death,
 * action-overlay and triggered effects. Standard, Orb and Dynamic are shorthand builders that fix
 * the key's profile to Mir2 and its form to Normal. Standard and Dynamic go through Presentation,
 * which asks ActionEffectPolicy for the effects of each image, while Orb builds its result
 * directly and skips the policy. The Presentations table is built once from CreatePresentations
 * and then only read.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Library = PrivoRa.Shared.World.MirImageLibrary;

namespace PrivoRa.Client.World;

internal static partial class MonsterPresentationCatalog
{
    /// <summary>
    /// Filled once when the type is initialized and only read after that; entries are keyed by
    /// profile, image number and form.
    /// </summary>
    private static readonly IReadOnlyDictionary<MonsterPresentationKey, MonsterPresentation> Presentations = CreatePresentations();

    /// <summary>
    /// Default Mir2 body layout with 8 directions at a stride of 10 frames. Each action's block
    /// ends where the next begins: Standing covers 0..79 (8 x 10), Walking starts at 80, and Attack
    /// covers 160..239. Struck packs 2 frames at stride 2 into 240..255. Dead reuses frame 269, the
    /// last of Die's first direction (260 + 9), and loops it. Attack and RangeAttack share frames.
    /// A death effect given here is shifted by imageOffset through OffsetDeathEffect; without one,
    /// Presentation falls back to the policy's death effect.
    /// </summary>
    internal static MonsterPresentation Standard(
        Mir2MonsterImage image,
        Library library,
        int imageOffset,
        MonsterAnimationLayout? deathEffect = null)
        => Presentation(
            new MonsterPresentationKey(MirProfile.Mir2, (ushort)image, MonsterForm.Normal),
            library,
            imageOffset,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.StandStrike,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack] = new(160, 6, 10, 100, Loop: false),
                [MonsterSpriteAction.RangeAttack] = new(160, 6, 10, 100, Loop: false),
                [MonsterSpriteAction.Struck] = new(240, 2, 2, 100, Loop: false),
                [MonsterSpriteAction.Die] = new(260, 10, 10, 100, Loop: false),
                [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true),
                [MonsterSpriteAction.Appear] = new(340, 10, 10, 100, Loop: false),
            },
            deathEffect is { } effect ? OffsetDeathEffect(imageOffset, effect) : null);

    /// <summary>
    /// Orb bodies always use Mon6 and a stride of 8. Standing fills 0..63, so Walking starts at 64,
    /// and the default attackOffset of 128 follows Walking's 64 frames (8 x 8). Because the policy
    /// is not consulted, orbs get no death or triggered effects.
    /// </summary>
    internal static MonsterPresentation Orb(
        Mir2MonsterImage image,
        int imageOffset,
        int attackOffset = 128)
    {
        var animations = new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 8, 500, Loop: true),
            [MonsterSpriteAction.Attack] = new(attackOffset, 6, 8, 100, Loop: false),
        };
        // Only DarkDevilOrb has a walk cycle; other orbs have no Walking layout.
        if (image == Mir2MonsterImage.DarkDevilOrb)
            animations[MonsterSpriteAction.Walking] = new(64, 6, 8, 100, Loop: true);
        // Only Mage gets an attack overlay, at Mon6 760 with the same 8-frame stride. The set
        // holds the 5th and 6th overlay frames of each direction, 764 + d*8 and 765 + d*8;
        // direction 0 gives 764 and 765, and direction 7 gives 820 and 821.
        var orbEffect = image == Mir2MonsterImage.Mage ? new MonsterActionEffectPresentation(
            Library.Mon6,
            new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
            {
                [MonsterSpriteAction.Attack] = new(
                    new MonsterAnimationLayout(760, 6, 8, 100, Loop: false),
                    TextureBlend.ScaledAdditive,
                    0.7f)
            },
            Enumerable.Range(0, 8).SelectMany(direction => new[] { 764 + direction * 8, 765 + direction * 8 }).ToHashSet()) : null;
        return new MonsterPresentation(new MonsterPresentationKey(MirProfile.Mir2, (ushort)image, MonsterForm.Normal), Library.Mon6, imageOffset, TextureEffect.DitheredShadowFill, MonsterShadowPresentation.StandStrike, animations, null, actionEffect: orbEffect);
    }

    /// <summary>
    /// The caller supplies the whole animation map. No explicit death effect is passed, so any
    /// death effect comes from ActionEffectPolicy.
    /// </summary>
    internal static MonsterPresentation Dynamic(
        Mir2MonsterImage image,
        Library library,
        int offset,
        IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> animations,
        Point? drawOffset = null)
        => Presentation(new MonsterPresentationKey(MirProfile.Mir2, (ushort)image, MonsterForm.Normal), library, offset, TextureEffect.DitheredShadowFill, MonsterShadowPresentation.StandStrike, animations, drawOffset: drawOffset);

    /// <summary>
    /// Central builder. It adds the effects that ActionEffectPolicy returns for the key's image,
    /// and a deathEffect given by the caller takes precedence over the policy's.
    /// </summary>
    internal static MonsterPresentation Presentation(
        MonsterPresentationKey key,
        Library library,
        int imageOffset,
        TextureEffect effect,
        MonsterShadowPresentation shadowPresentation,
        IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> animations,
        MonsterDeathEffectPresentation? deathEffect = null,
        Point? drawOffset = null)
    {
        // The key's image number is cast back to a Mir2 image. Overlays are computed from the same
        // library, offset and animations as the body, so their frame indices line up with it.
        var abilityPresentation = ActionEffectPolicy((Mir2MonsterImage)key.Image, library, imageOffset, animations);
        return new MonsterPresentation(
            key,
            library,
            imageOffset,
            effect,
            shadowPresentation,
            animations,
            deathEffect ?? abilityPresentation.DeathEffect,
            actionEffect: abilityPresentation.ActionEffects,
            drawOffset: drawOffset,
            triggeredEffects: abilityPresentation.TriggeredEffects);
    }

    /// <summary>
    /// Maps a Mir2 image to its effect set. It returns a death effect (null for most images), an
    /// action-overlay presentation (null when no layouts were added) and a triggered-effect list
    /// that is never null.
    /// </summary>
    internal static (MonsterDeathEffectPresentation? DeathEffect, MonsterActionEffectPresentation? ActionEffects, IReadOnlyList<MonsterTriggeredEffectPresentation> TriggeredEffects)
        ActionEffectPolicy(
            Mir2MonsterImage image,
            Library library,
            int imageOffset,
            IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> animations)
    {
        // Death effects use fixed absolute indices in named libraries. They do not depend on
        // imageOffset or on the library argument, so the same image always gets the same death
        // effect.
        MonsterDeathEffectPresentation? deathEffect = image switch
        {
            Mir2MonsterImage.SkeletonMonument or
            Mir2MonsterImage.BlackRat or
            Mir2MonsterImage.BigRat or
            Mir2MonsterImage.TreeMonster or
            Mir2MonsterImage.EyeofDarkness =>
                DeathEffect(Library.Mon4, 340, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.WheelMonster =>
                DeathEffect(Library.Mon11, 340, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.DarkCrab or
            Mir2MonsterImage.MineGuard or
            Mir2MonsterImage.MineShell =>
                DeathEffect(Library.Mon1, 1606, 8, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.SpittingSpider =>
                DeathEffect(Library.Mon9, 1420, 20, 0, TextureBlend.ScaledAdditive, 0.7f, 50),
            Mir2MonsterImage.RedBoar =>
                DeathEffect(Library.Mon1, 350, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.KingScorpion =>
                DeathEffect(Library.Mon1, 1160, 10, 10, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.EvilCentipede =>
                DeathEffect(Library.Mon5, 2320, 6, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.Yimoogi =>
                DeathEffect(Library.Mon5, 2870, 6, 10, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.LizardArcherRed =>
                DeathEffect(Library.Mon3, 1470, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.FrostTiger or
            Mir2MonsterImage.GiantFrost or
            Mir2MonsterImage.HellCannon =>
                DeathEffect(Library.Mon8, 340, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.ZumaTaurus =>
                DeathEffect(Library.Mon2, 1860, 10, 0, TextureBlend.ScaledAdditive, 0.7f, 100),
            Mir2MonsterImage.DarkDevil =>
                DeathEffect(Library.Mon2, 3420, 10, 10, TextureBlend.ScaledAdditive, 0.7f, 150),
            Mir2MonsterImage.DarkDevilStatue =>
                DeathEffect(Library.Mon7, 2560, 10, 10, TextureBlend.ScaledAdditive, 0.7f, 150),
            _ => null,
        };

        // Accumulators filled by the local functions below. The two switches may both add entries
        // for one image, as CastleBridgeArcher does, but an action may enter actionLayouts only
        // once because Dictionary.Add throws on a duplicate key.
        var actionLayouts = new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>();
        var actionChainFrames = new HashSet<int>();
        var triggeredEffects = new List<MonsterTriggeredEffectPresentation>();
        // First pass: projectiles from fixed libraries, plus overlays that shadow the body's own
        // layouts at a fixed distance from them.
        switch (image)
        {
            // DarkCrab and GoldenMage share one single-frame projectile, drawn in 16 directions.
            case Mir2MonsterImage.DarkCrab:
            case Mir2MonsterImage.GoldenMage:
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon11, 2609, 1, 10, 50, TextureBlend.Alpha, opacity: 1, directionCount: 16);
                break;
            case Mir2MonsterImage.HellSlasher:
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon12, 447, 3, 10, 50, TextureBlend.Alpha, opacity: 1, directionCount: 16);
                break;
            case Mir2MonsterImage.BlackRat:
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon4, 447, 3, 10, 50, TextureBlend.Alpha, opacity: 1, directionCount: 16);
                break;
            case Mir2MonsterImage.WhiteBuffaloWoman:
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon4, 2967, 3, 10, 50, TextureBlend.Alpha, opacity: 1, directionCount: 16);
                break;
            case Mir2MonsterImage.FrostiteCaptain:
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon10, 350, 6, 10, 50, TextureBlend.Alpha, opacity: 1, directionCount: 8);
                break;
            case Mir2MonsterImage.DarkSoulPrison:
                // Here the overlay sits 360 frames before the body and is fully opaque. With the
                // Standard map and imageOffset X, Standing's overlay starts at X - 360.
                AddDynamicWithOpacity(-360, 1f, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.RangeAttack, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                break;
            case Mir2MonsterImage.BoneMagician:
                // Overlays for every listed action sit 590 frames after the body, plus a separate
                // additive projectile in 8 directions.
                AddDynamic(590, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.RangeAttack, MonsterSpriteAction.Appear, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.Mon1, 3573, 6, 10, 50, TextureBlend.ScaledAdditive, opacity: 0.7f);
                break;
            case Mir2MonsterImage.SoulPrisonGate:
                // The gate's RangeAttack overlay uses a different distance (430) from its other
                // actions (510).
                AddDynamic(510, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.Struck);
                AddDynamic(430, MonsterSpriteAction.RangeAttack);
                break;
            case Mir2MonsterImage.BlueSorceror:
            case Mir2MonsterImage.BlueSorcerorFang:
                AddDynamic(50, MonsterSpriteAction.Standing);
                break;
            case Mir2MonsterImage.ZumaTaurus:
                AddDynamic(340, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.RangeAttack, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                break;
            case Mir2MonsterImage.RightGuard:
            case Mir2MonsterImage.LeftGuard:
                AddDynamic(50, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                break;
            case Mir2MonsterImage.CastleBridgeArcher:
                AddDynamic(40, MonsterSpriteAction.Standing, MonsterSpriteAction.Attack, MonsterSpriteAction.RangeAttack, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                break;
            case Mir2MonsterImage.DarkDevilStatue:
                AddDynamic(420, MonsterSpriteAction.Standing, MonsterSpriteAction.Walking, MonsterSpriteAction.Attack, MonsterSpriteAction.RangeAttack, MonsterSpriteAction.Struck, MonsterSpriteAction.Die);
                break;
            // Walking and Attack take overlays at different distances.
            case Mir2MonsterImage.KingHidden:
                AddDynamic(580, MonsterSpriteAction.Walking);
                AddDynamic(760, MonsterSpriteAction.Attack);
                break;
        }

        // Second pass: overlays and triggered effects at absolute positions measured from
        // imageOffset rather than from the start of each animation. Unless a library is named,
        // they draw from the same library as the body.
        switch (image)
        {
            case Mir2MonsterImage.ArrowKeeper:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 4, 6, 10);
                break;
            case Mir2MonsterImage.WheelMonster:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 350, 6, 20);
                break;
            case Mir2MonsterImage.Suppressor:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 1440, 6, 10);
                break;
            case Mir2MonsterImage.OmaBlacksmith:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 350, 5, 10);
                break;
            case Mir2MonsterImage.FanPigMan:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 460, 6, 10);
                break;
            case Mir2MonsterImage.IcePhantomKnight:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 350, 6, 10);
                break;
            case Mir2MonsterImage.EvilCentipede:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 430, 6, 10);
                break;
            case Mir2MonsterImage.EbonyAssassin:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 430, 6, 10);
                // Attack overlay plus a 20-frame primary-magic effect. Its stride is 0, so each
                // direction starts on the same frame.
                AddTriggered(MonsterTriggeredEffectRole.PrimaryMagic, library, imageOffset + 520, 20, 0, 60);
                break;
            case Mir2MonsterImage.Yimoogi:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 430, 6, 10);
                // Yimoogi is the only image here with a Cast overlay, next to its Attack overlay.
                AddAction(MonsterSpriteAction.Cast, imageOffset + 610, 6, 10);
                break;
            case Mir2MonsterImage.ViperArcher:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 340, 10, 10, 100);
                break;
            case Mir2MonsterImage.LizardArcherRed:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 540, 6, 10);
                AddTriggered(MonsterTriggeredEffectRole.PrimaryMagic, library, imageOffset + 430, 8, 10, 100);
                break;
            case Mir2MonsterImage.LizardArcherGreen:
                AddTriggered(MonsterTriggeredEffectRole.PrimaryMagic, library, imageOffset + 430, 8, 10, 100);
                break;
            case Mir2MonsterImage.CastleBridgeArcher:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 470, 20, 0, 50);
                break;
            case Mir2MonsterImage.SnowBuffalo:
                // Opaque alpha-blended attack effect instead of the default 0.7 additive blend.
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 50, 6, 0, 100, blend: TextureBlend.Alpha, opacity: 1);
                break;
            case Mir2MonsterImage.KekTal:
                AddAction(MonsterSpriteAction.Attack, imageOffset + 740, 6, 10);
                break;
            case Mir2MonsterImage.CharmedSnakeTaoist:
                // Stride 0, so all directions share one 6-frame overlay.
                AddAction(MonsterSpriteAction.Attack, imageOffset + 180, 6, 0);
                break;
            case Mir2MonsterImage.CowKing:
                // The RangeAttack overlay sits 90 frames before imageOffset.
                AddAction(MonsterSpriteAction.RangeAttack, imageOffset - 90, 6, 10);
                break;
            case Mir2MonsterImage.ViperRanger:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 350, 10, 10, 100);
                break;
            case Mir2MonsterImage.ViperPrince:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 100, 10, 0, 100);
                break;
            case Mir2MonsterImage.ViperSoldier:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 50, 10, 0, 100);
                break;
            case Mir2MonsterImage.FrostTiger:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 350, 10, 10, 100);
                break;
            case Mir2MonsterImage.GateGuard:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 360, 8, 10, 100);
                break;
            case Mir2MonsterImage.HellBlade:
                AddTriggered(MonsterTriggeredEffectRole.Attack, library, imageOffset + 420, 10, 10, 100);
                break;
            case Mir2MonsterImage.BlackShaman:
            case Mir2MonsterImage.Dragon:
                // Projectile taken from the body's own library at imageOffset + 86.
                AddTriggered(MonsterTriggeredEffectRole.Projectile, library, imageOffset + 86, 4, 10, 50, TextureBlend.Alpha, opacity: 1);
                break;
            // GiantFrost registers four roles, two magic stages and a teleport out/in pair, at
            // successive 10-frame blocks from imageOffset + 340.
            case Mir2MonsterImage.GiantFrost:
                AddTriggered(MonsterTriggeredEffectRole.PrimaryMagic, library, imageOffset + 340, 9, 0, 80);
                AddTriggered(MonsterTriggeredEffectRole.SecondaryMagic, library, imageOffset + 350, 10, 0, 80);
                AddTriggered(MonsterTriggeredEffectRole.TeleportOut, library, imageOffset + 360, 10, 0, 60);
                AddTriggered(MonsterTriggeredEffectRole.TeleportIn, library, imageOffset + 370, 10, 0, 60);
                break;
            case Mir2MonsterImage.HellCannon:
                // The projectile comes from the shared MonMagic library at a fixed index, while
                // both impact effects come from the body's library.
                AddTriggered(MonsterTriggeredEffectRole.Projectile, Library.MonMagic, 1160, 3, 20, 50, TextureBlend.Alpha, opacity: 1);
                AddTriggered(MonsterTriggeredEffectRole.PrimaryImpact, library, imageOffset + 500, 10, 0, 60);
                AddTriggered(MonsterTriggeredEffectRole.SecondaryImpact, library, imageOffset + 510, 20, 0, 100);
                break;
        }

        // A presentation is built only when at least one overlay was added. It is tied to the
        // body's library, so fixed-library overlays such as the Mage orb's cannot be expressed
        // through this path.
        return (
            deathEffect,
            actionLayouts.Count == 0 ? null : new MonsterActionEffectPresentation(library, actionLayouts, actionChainFrames),
            triggeredEffects);

        // Overlay that copies a body layout at the default 0.7 opacity.
        void AddDynamic(int indexDelta, params MonsterSpriteAction[] actions)
            => AddDynamicWithOpacity(indexDelta, 0.7f, actions);

        void AddDynamicWithOpacity(int indexDelta, float opacity, params MonsterSpriteAction[] actions)
        {
            foreach (var action in actions)
            {
                // Actions missing from the caller's map are skipped quietly, so one list of
                // actions can serve monsters with partial layouts.
                if (!animations.TryGetValue(action, out var animation)) continue;
                // Copies the body layout's frame count, stride, timing and looping, and moves only
                // the start. With Standard layouts and imageOffset 100, ZumaTaurus's Walking
                // overlay starts at 100 + 80 + 340 = 520. checked makes an overflowing index throw
                // instead of wrapping.
                actionLayouts.Add(action, ActionLayout(animation with
                {
                    StartIndex = checked(imageOffset + animation.StartIndex + indexDelta),
                }, opacity));
            }
        }

        // Fixed-position overlay with 100 ms frames and no looping.
        void AddAction(MonsterSpriteAction action, int startIndex, int frameCount, int directionStride)
            => actionLayouts.Add(action, ActionLayout(new(startIndex, frameCount, directionStride, 100, Loop: false)));

        // Adds one non-looping triggered effect. Defaults are a 0.7 scaled-additive blend in 8
        // directions, and callers override them for opaque projectiles or 16-direction art.
        void AddTriggered(
            MonsterTriggeredEffectRole role,
            Library effectLibrary,
            int startIndex,
            int frameCount,
            int directionStride,
            int frameMilliseconds,
            TextureBlend blend = TextureBlend.ScaledAdditive,
            float opacity = .7f,
            int directionCount = 8)
            => triggeredEffects.Add(new(
                role,
                effectLibrary,
                new(startIndex, frameCount, directionStride, frameMilliseconds, Loop: false),
                blend,
                opacity,
                DirectionCount: directionCount));
    }

    /// <summary>
    /// Overlay layouts are always scaled-additive; only opacity varies, 0.7 unless given.
    /// </summary>
    internal static MonsterActionEffectLayout ActionLayout(MonsterAnimationLayout animation, float opacity = .7f)
        => new(animation, TextureBlend.ScaledAdditive, opacity);
}
