/*
 * Builds the client-side animations for monster skills and stores them in the catalog's
 * collections, keyed by magic type and role, by monster image, by monster image plus direction, or
 * in single named fields. Some libraries come from the caller and others are fetched by numeric
 * index from the shared library set. Most entries go through helper loaders that take a library,
 * its display name, a starting image index and frame or timing figures. Others take the result of
 * Load and use a `with` expression to override blend, opacity, light or colour. Every entry reads
 * from the libraries during this one call, so the libraries must be ready before it runs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Registers every Mir3 monster effect in one pass. The four libraries passed in are used next
    /// to the four fetched from `libraries` inside, so the caller must supply those already loaded.
    /// The method returns nothing. Its results live only in the catalog's fields and collections.
    /// </summary>
    private void RegisterMir3MonsterEffects(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries,
        EffectImageLibrary monMagicEx2, EffectImageLibrary monMagicEx3, EffectImageLibrary monMagicEx7,
        EffectImageLibrary progUse)
    {
        // MonsterLightning gets two entries built from the same number, 11, but from different
        // sections. The caster's self animation comes from Spell and the target effect from Magic,
        // and the trailing boolean differs between them.
        _selfAnimations.Add(MagicType.MonsterLightning, LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Spell, 11, false));
        _effects.Add((MagicType.MonsterLightning, EffectRole.Target),
            LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 11, true));
        // Only the first element of each tuple returned by `Get` is kept. The rest of the tuple is
        // ignored in this method.
        EffectImageLibrary monMagic = libraries.Get(129).Item1, monMagicEx = libraries.Get(138).Item1;
        EffectImageLibrary monMagicEx4 = libraries.Get(148).Item1, monMagicEx5 = libraries.Get(158).Item1;
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx, "MonMagicEx",
            Mir3MonsterImage.Ogre, 310, 6, 10, 100, ElementLight(20, 40, CombatElement.Lightning));
        // The two trailing booleans here are set the opposite way to the defaults the Ogre call
        // above leaves unset. That makes this the only self-directional monster call in this group
        // that changes them.
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx2, "MonMagicEx2",
            Mir3MonsterImage.FrostMonster, 560, 9, 10, 100, ElementLight(20, 60, CombatElement.Fire), null, false, true);
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.WingedOrder, 900, 1, 8, 10,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.WingedOrder2, 0, 1, 8, 10,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BoneArcher, 960, 1, 1, 0,
            TextureBlend.ScaledAdditive, 1f);
        // BoneElite uses plain Additive with BlendOpacity, where most projectiles here use
        // ScaledAdditive at full opacity 1f. The two blend settings are chosen per monster, not
        // shared.
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx3, "MonMagicEx3", Mir3MonsterImage.BoneElite, 6200, 5, 1, 0, TextureBlend.Additive,
            BlendOpacity);
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BoneFighter, 800, 6, 8, 10,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BonewitchTrap, 80, 6, 1, 0,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BonewitchHp, 1240, 1, 16, 10,
            TextureBlend.ScaledAdditive, 1f);
        // BonewitchMp and BonewitchHpAlt both start at image 1070 with the same counts. They draw
        // identical frames under separate monster keys.
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BonewitchMp, 1070, 1, 16, 10,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BonewitchHpAlt, 1070, 1, 16, 10,
            TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.UnstableFoulRat, 1080, 6, 16, 10, TextureBlend.Additive,
            BlendOpacity);
        // UnstableFoulRat2 repeats the UnstableFoulRat frames at 1080. It differs only in the
        // extra RGBA tint passed as the last argument.
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.UnstableFoulRat2, 1080, 6, 16, 10, TextureBlend.Additive,
            BlendOpacity, null, new Color4(1f, 0.64705884f, 0f, 1f));
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx4, "MonMagicEx4", Mir3MonsterImage.WickedBladeRat, 0, 4, 8, 10, TextureBlend.ScaledAdditive, 1f);
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx3, "MonMagicEx3", Mir3MonsterImage.WickedBladeRat2, 0, 4, 8, 10, TextureBlend.ScaledAdditive, 1f);
        // A `with` expression yields a copy of the loaded animation with Blend, Opacity and Light
        // replaced. The value Load returned is not changed, whatever defaults it carried.
        _monsterImpactEffects.Add(Mir3MonsterImage.WickedBladeRat2, Load(graphicsDevice, monMagicEx3, "MonMagicEx3", 80, 10, 1000, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = BlendOpacity,
            Light = ElementLight(10, 35, CombatElement.Holy)
        });
        _monsterSelfEffects.Add(Mir3MonsterImage.WickedBladeRat3, Load(graphicsDevice, monMagicEx4, "MonMagicEx4", 1440, 10, 1000, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = BlendOpacity,
            Light = ElementLight(20, 60, CombatElement.Fire)
        });
        // BlackishWickedBladeRat needs one animation per direction, so each value of MapDirection
        // gets its own entry. Each one is keyed by the pair of monster and direction.
        foreach (MapDirection direction in Enum.GetValues<MapDirection>())
        {
            // Each direction's frames start 10 images after the previous one, and 6 frames are
            // read from each block. For example, a direction whose byte value is 2 starts at 1444
            // + 2 × 10 = 1464 and uses 1464 to 1469. The cast to byte is what makes the arithmetic
            // use the enum's underlying number.
            Animation animation = Load(graphicsDevice, monMagicEx4, "MonMagicEx4", 1444 + ((byte)direction * 10), 6, 600, false) with
            {
                Blend = TextureBlend.ScaledAdditive,
                Opacity = BlendOpacity,
                Light = ElementLight(20, 60, CombatElement.Fire)
            };
            _monsterDirectionalSelfEffects.Add((Mir3MonsterImage.BlackishWickedBladeRat, direction), animation);
        }
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx4, "MonMagicEx4", Mir3MonsterImage.BlackishWickedBladeRat3, 5830, 3, 8, 10, TextureBlend.Additive,
            BlendOpacity);
        // Light is set to null explicitly, and blend is set to Alpha at full opacity. So this
        // target effect casts no light even if Load gave the animation one.
        _monsterTargetEffects.Add(Mir3MonsterImage.BlackishWickedBladeRat2, Load(graphicsDevice, monMagicEx4, "MonMagicEx4", 5930, 4, 400, false) with
        {
            Blend = TextureBlend.Alpha,
            Opacity = 1f,
            Light = null
        });
        LoadZirconMonsterProjectile(graphicsDevice, monMagicEx3, "MonMagicEx3", Mir3MonsterImage.KingScorpion, 190, 1, 8, 10,
            TextureBlend.ScaledAdditive, 1f);
        // SpittingSpider and BlackSpittingSpider load the same range, 580 with 7 frames. Each key
        // still receives its own Load result.
        _monsterTargetEffects.Add(Mir3MonsterImage.SpittingSpider, Load(graphicsDevice, monMagicEx3, "MonMagicEx3", 580, 7, 700, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = BlendOpacity,
            Light = null
        });
        _monsterTargetEffects.Add(Mir3MonsterImage.BlackSpittingSpider, Load(graphicsDevice, monMagicEx3, "MonMagicEx3", 580, 7, 700, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = BlendOpacity,
            Light = null
        });
        _monsterTargetEffects.Add(Mir3MonsterImage.CrystalBeast, LoadZirconMonsterEffect(graphicsDevice, monMagicEx, "MonMagicEx", 600, 10, 100,
            ElementLight(60, 60, CombatElement.Dark), null, TextureBlend.ScaledAdditive, BlendOpacity));
        // Guard has both a self effect at 570 and a cast-self effect at 620 from MonMagicEx5. The
        // two sit in different collections, so the same monster key appears in each without
        // conflict.
        _monsterSelfEffects.Add(Mir3MonsterImage.Guard, LoadZirconMonsterEffect(graphicsDevice, monMagicEx5, "MonMagicEx5", 570, 10, 100,
            ElementLight(10, 35, CombatElement.Fire), null, TextureBlend.ScaledAdditive, BlendOpacity));
        _monsterCastSelfEffects.Add(Mir3MonsterImage.Guard, LoadZirconMonsterEffect(graphicsDevice, monMagicEx5, "MonMagicEx5", 620, 10, 100,
            ElementLight(10, 35, CombatElement.Fire), null, TextureBlend.ScaledAdditive, BlendOpacity));
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx5, "MonMagicEx5", Mir3MonsterImage.ArcherGuard, 290, 20, 20, 100,
            ElementLight(10, 35, CombatElement.Wind), null);
        // The trailing `true` is the only difference in argument shape from the Guard cast-self
        // call. It is passed only for ArcherGuard and RedPoisonedZuma in this method.
        _monsterCastSelfEffects.Add(Mir3MonsterImage.ArcherGuard, LoadZirconMonsterEffect(graphicsDevice, monMagicEx5, "MonMagicEx5", 540, 20, 100,
            ElementLight(10, 35, CombatElement.Wind), null, TextureBlend.ScaledAdditive, BlendOpacity, true));
        _monsterSelfEffects.Add(Mir3MonsterImage.BloodBat, LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 1779, 8, 100, null,
            null, TextureBlend.ScaledAdditive, BlendOpacity));
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.BlueGhost, 1800, 10, 10, 100, null,
            null);
        // This entry is keyed by magic type plus a variant byte, not by monster. HolyStrike
        // variant 5 gets its own animation, separate from any default HolyStrike effect.
        _variantEffects.Add((MagicType.HolyStrike, (byte)5), LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 588, false));
        _monsterSelfEffects.Add(Mir3MonsterImage.Yob, LoadZirconMonsterEffect(graphicsDevice, monMagicEx, "MonMagicEx", 1800, 6, 100,
            ElementLight(20, 40, CombatElement.Fire), null, TextureBlend.ScaledAdditive, BlendOpacity));
        _monsterSelfEffects.Add(Mir3MonsterImage.BlackFoxman, LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 361, 9, 100, null,
            null, TextureBlend.ScaledAdditive, BlendOpacity));
        _monsterTargetEffects.Add(Mir3MonsterImage.Yob, LoadZirconMonsterEffect(graphicsDevice, monMagicEx, "MonMagicEx", 1890, 6, 100,
            ElementLight(30, 50, CombatElement.Dark), null, TextureBlend.ScaledAdditive, BlendOpacity));
        _monsterTargetEffects.Add(Mir3MonsterImage.CarnivalBoss, LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 2230, 6, 100,
            null, null, TextureBlend.Alpha, 1f));
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx, "MonMagicEx", Mir3MonsterImage.ZumaArcherFlag, 0, 6, 10, 100,
            null, null, false, true);
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx, "MonMagicEx", Mir3MonsterImage.ZumaArcherFlag3, 110, 6, 10, 100,
            null, null, false, true);
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.Oma, 720, 8, 10, 100,
            null, null);
        _monsterTargetEffects.Add(Mir3MonsterImage.OmaArcher, LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 100, 10, 100,
            ElementLight(20, 40, CombatElement.Phantom), null, TextureBlend.ScaledAdditive, BlendOpacity));
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.OmaMage, 520, 7, 10, 100,
            ElementLight(20, 40, CombatElement.Fire), null);
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagic, "MonMagic", Mir3MonsterImage.OmaFighter, 440, 6, 10, 100,
            ElementLight(50, 80, CombatElement.Lightning), null);
        // OmaFighter2 is registered twice under the same monster key. The second call uses start
        // index 760 instead of 990 and adds a trailing `true`, and both use the shorter timing of
        // 70.
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.OmaFighter2, 990, 9, 10, 70,
            ElementLight(10, 35, CombatElement.Wind), null);
        LoadZirconMonsterSelfDirectional(graphicsDevice, monMagicEx2, "MonMagicEx2", Mir3MonsterImage.OmaFighter2, 760, 9, 10, 70,
            ElementLight(10, 35, CombatElement.Wind), null, true);
        // The ArchLich casts, projectiles and summons are kept in dedicated fields, not keyed
        // collections. The projectiles alone come from the general Magic library and carry a fire
        // light.
        _archLichRangeCasts = LoadZirconDirectionalEffect(graphicsDevice, monMagicEx, "MonMagicEx", 1470, 6, 8, 10, TextureBlend.Additive, BlendOpacity);
        _archLichRangeProjectiles = LoadZirconDirectionalEffect(graphicsDevice, libraries.Magic, "Magic", 420, 5, 16, 10, TextureBlend.Additive, BlendOpacity,
            ElementLight(30, 50, CombatElement.Fire));
        _archLichSummons = LoadZirconDirectionalEffect(graphicsDevice, monMagicEx, "MonMagicEx", 1390, 6, 8, 10, TextureBlend.Additive, BlendOpacity);
        // The directional frames for SummonLesserDeath are written into `_projectiles16`. The
        // matching target effect below comes from the Explosion section under the same number, 41.
        LoadMir3Directional(graphicsDevice, libraries, MagicType.SummonLesserDeath, Mir3MagicPresentationSection.Magic, 41, 10, _projectiles16);
        _effects.Add((MagicType.SummonLesserDeath, EffectRole.Target),
            LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Explosion, 41, false));
        // Appear-ground effects are single frames held for Mir2GroundResidueMilliseconds with
        // plain alpha blending. Only the fields named in the `with` block differ from what Load
        // produced.
        _monsterAppearGroundEffects.Add(Mir3MonsterImage.DragonSpirit, Load(graphicsDevice, progUse, "ProgUse", 200, 1, Mir2GroundResidueMilliseconds, false) with
        {
            Blend = TextureBlend.Alpha
        });
        _monsterAppearGroundEffects.Add(Mir3MonsterImage.DragonStatue, Load(graphicsDevice, progUse, "ProgUse", 240, 1, Mir2GroundResidueMilliseconds, false) with
        {
            Blend = TextureBlend.Alpha
        });
        _monsterAppearGroundEffects.Add(Mir3MonsterImage.Oma, Load(graphicsDevice, progUse, "ProgUse", 210, 1, Mir2GroundResidueMilliseconds, false) with
        {
            Blend = TextureBlend.Alpha
        });
        // One Wind colour is computed once and reused in three places. It fills both colour slots
        // of the light and is also passed as the tint for the three Zuma self effects below.
        Color4 colour = CombatEffectCatalog.GetElementLightColour(CombatElement.Wind);
        _monsterSelfEffects.Add(Mir3MonsterImage.ZumaTaurus,
            LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 320, 10, 80,
                new AnimationLight(10, 35, colour, colour), colour, TextureBlend.ScaledAdditive, BlendOpacity));
        // RedThunderZuma repeats ZumaTaurus exactly, from MonMagic starting at 320 with 10 frames.
        // RedPoisonedZuma draws from a different library at 6350.
        _monsterSelfEffects.Add(Mir3MonsterImage.RedThunderZuma,
            LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 320, 10, 80,
                new AnimationLight(10, 35, colour, colour), colour, TextureBlend.ScaledAdditive, BlendOpacity));
        _monsterSelfEffects.Add(Mir3MonsterImage.RedPoisonedZuma,
            LoadZirconMonsterEffect(graphicsDevice, monMagicEx3, "MonMagicEx3", 6350, 10, 80,
                new AnimationLight(10, 35, colour, colour), colour, TextureBlend.ScaledAdditive, BlendOpacity, true));
        Color4 darkColour = CombatEffectCatalog.GetElementLightColour(CombatElement.Dark);
        _monsterTargetEffects.Add(Mir3MonsterImage.WhiteMammoth,
            LoadZirconMonsterEffect(graphicsDevice, monMagic, "MonMagic", 1570, 10, 100,
                new AnimationLight(20, 60, darkColour, darkColour), darkColour, TextureBlend.ScaledAdditive, BlendOpacity));
        // The ice colour tints the frozen-earth effect and its cast animation. The floor decal
        // that follows keeps its own colours and only changes blend and opacity.
        Color4 ice = CombatEffectCatalog.GetElementLightColour(CombatElement.Ice);
        // The frozen-earth effect reads 20 frames and is drawn at half opacity (0.5). The cast
        // reads 10 frames and uses BlendOpacity, so the two layers blend differently even though
        // they share the tint.
        _werewolfFrozenEarth = Load(graphicsDevice, libraries.MagicEx, "MagicEx", 90, 20, 1000, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = 0.5f,
            Colour = ice
        };
        _werewolfFrozenEarthCast = Load(graphicsDevice, libraries.MagicEx, "MagicEx", 0, 10, 500, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Opacity = BlendOpacity,
            Colour = ice
        };
        // The floor is a single ProgUse image whose timing argument is 2500. That is longer than
        // any other Load call in this method, and the image is drawn with alpha at 0.8 opacity.
        _werewolfFrozenEarthFloor = Load(graphicsDevice, progUse, "ProgUse", 260, 1, 2500, false) with
        {
            Blend = TextureBlend.Alpha,
            Opacity = 0.8f
        };
        _ferociousIceTigerSweep = Load(graphicsDevice, monMagicEx7, "MonMagicEx7", 700, 7, 100, false) with
        {
            Blend = TextureBlend.Additive
        };
        // The spin reads 16 frames with a timing of 40, the smallest in this method. The sweep
        // before it reads 7 frames at 100. Both only override Blend, keeping whatever opacity and
        // light Load set.
        _ferociousIceTigerSpin = Load(graphicsDevice, monMagicEx7, "MonMagicEx7", 800, 16, 40, false) with
        {
            Blend = TextureBlend.Additive
        };
    }
}
