/*
 * Fills the catalogue's lookup tables with Mir 2 effect animations cut from image libraries, and
 * adds a few helpers used when those effects play. Each entry comes from Load, which takes a
 * library, a first image, a frame count and a duration. A with-expression sometimes follows it to
 * change the blend mode or attach a light. LoadMir2WorldEffects ends by calling
 * LoadMir2MonsterEffects, which loads a monster effect only where MonsterPresentationCatalog
 * declares the matching role for that image. GetProjectileDirection and BeginMir2MonsterProjectile
 * work at play time: the first turns a cell offset into a direction index in the range the
 * projectile banks use, and the second schedules a projectile's flight from attacker to target.
 */
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Registers the animations keyed by monster image or magic type that are not
    /// monster-triggered, then passes the monster libraries on to LoadMir2MonsterEffects. Each
    /// registration adds under a fixed key, so running this twice on the same catalogue would try
    /// to add every key again.
    /// </summary>
    private void LoadMir2WorldEffects(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2,
        EffectImageLibrary dragon,
        EffectImageLibrary mon3,
        EffectImageLibrary mon5,
        EffectImageLibrary mon6,
        EffectImageLibrary mon7,
        EffectImageLibrary mon8,
        EffectImageLibrary mon12,
        EffectImageLibrary mon14,
        EffectImageLibrary mon15,
        EffectImageLibrary mon19,
        EffectImageLibrary mon20,
        EffectImageLibrary mon21,
        EffectImageLibrary mon22,
        EffectImageLibrary mon23,
        EffectImageLibrary mon24)
    {
        // Single-frame ground effect held for Mir2GroundResidueMilliseconds. The with-expression
        // copies the loaded animation and switches it to alpha blending, leaving everything else
        // Load set.
        _mir2AppearGroundEffects.Add(
            (Mir2MonsterImage)206,
            Load(graphicsDevice, mon6, "Mon6", 420, 1, Mir2GroundResidueMilliseconds, false) with
            {
                Blend = TextureBlend.Alpha
            });
        // Image 258 also gets per-direction Appear effects in LoadMir2MonsterEffects when its
        // presentation declares that role. This ground entry goes into a separate table and is
        // added unconditionally.
        _mir2AppearGroundEffects.Add(
            (Mir2MonsterImage)258,
            Load(graphicsDevice, mon7, "Mon7", 1349, 1, Mir2GroundResidueMilliseconds, false) with
            {
                Blend = TextureBlend.Alpha
            });
        // Magic-type effects are keyed by the pair of type and role, so one type can carry several
        // animations, as ProtectionField below does with World and Return.
        _effects.Add((MagicType.GreatFoxSpirit, EffectRole.Loop), Load(graphicsDevice, magic, "Magic", 1630, 6, 700, false));
        _effects.Add((MagicType.PhantomShadow, EffectRole.World), Load(graphicsDevice, magic, "Magic", 1600, 10, 500, false));
        // Renounce World runs 30 frames from 1610 over 3000. LoadWizard adds a separate Renounce
        // Target entry from the ten images just before it, 1600 to 1609.
        _effects.Add((MagicType.Renounce, EffectRole.World), Load(graphicsDevice, magic2, "Magic2", 1610, 30, 3000, false));

        // MagicShield has both a self animation and a Target effect. The Target frames (Magic2
        // from 10, five frames, 500) are loaded again as _mir2GuardBolt in LoadMir2MonsterEffects.
        _selfAnimations.Add(
            MagicType.MagicShield,
            Load(graphicsDevice, magic2, "Magic2", 20, 3, 300, false));
        _effects.Add(
            (MagicType.MagicShield, EffectRole.Target),
            Load(graphicsDevice, magic2, "Magic2", 10, 5, 500, false));
        // ProtectionField uses scaled additive blending for its World and Return entries, and in
        // LoadWizard for its self animation too, unlike most magic entries here.
        _effects.Add(
            (MagicType.ProtectionField, EffectRole.World),
            Load(graphicsDevice, magic2, "Magic2", 670, 10, 1000, false) with
            {
                Blend = TextureBlend.ScaledAdditive
            });
        _effects.Add(
            (MagicType.ProtectionField, EffectRole.Return),
            Load(graphicsDevice, magic2, "Magic2", 690, 10, 1000, false) with
            {
                Blend = TextureBlend.ScaledAdditive
            });

        // Every library except mon6 is passed on, because mon6 is read only by the first ground
        // effect above.
        LoadMir2MonsterEffects(
            graphicsDevice,
            magic,
            magic2,
            dragon,
            mon3,
            mon5,
            mon7,
            mon8,
            mon12,
            mon14,
            mon15,
            mon19,
            mon20,
            mon21,
            mon22,
            mon23,
            mon24);
    }

    /// <summary>
    /// Loads the monster-side animations. The fixed FrostTiger, thunder-bolt and guard animations
    /// come first. After them come entries for each monster image whose presentation declares the
    /// role asked for. Single entries go into _mir2MonsterEffects, per-MapDirection ones into
    /// _mir2MonsterDirectionalEffects or _mir2MonsterProjectiles, and numbered banks into
    /// _mir2ProjectileBanks. Magic-keyed ones go into _mir2MonsterMagicEffects or two teleport
    /// fields. Magic, Magic2 and Dragon are read here directly, while the monster libraries reach
    /// Load only through the two local helpers at the end.
    /// </summary>
    private void LoadMir2MonsterEffects(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2,
        EffectImageLibrary dragon,
        EffectImageLibrary mon3,
        EffectImageLibrary mon5,
        EffectImageLibrary mon7,
        EffectImageLibrary mon8,
        EffectImageLibrary mon12,
        EffectImageLibrary mon14,
        EffectImageLibrary mon15,
        EffectImageLibrary mon19,
        EffectImageLibrary mon20,
        EffectImageLibrary mon21,
        EffectImageLibrary mon22,
        EffectImageLibrary mon23,
        EffectImageLibrary mon24)
    {
        // Sixteen FrostTiger projectile banks, each starting ten images after the last and using
        // four frames, so bank 3 starts at 410 + 3 * 10 = 440. LoadWizard passes 410, 10, 4 and
        // 600 to LoadDirectionalProjectile16 for FrostTiger, without this blend and light.
        for (var directory = 0; directory < 16; directory++)
        {
            _frostTigerProjectiles.Add(
                directory,
                Load(graphicsDevice, magic2, "Magic2", 410 + directory * 10, 4, 600, false) with
                {
                    Blend = TextureBlend.ScaledAdditive,
                    Light = Mir2Light(MagicType.FrostTiger, Mir2MagicLightRole.Projectile)
                });
        }

        // Same Load arguments as the FrostTiger Target effect in LoadWizard (Magic2 from 570, ten
        // frames, 500). This copy is kept in its own field with additive blending and the impact
        // light.
        _frostTigerImpact = Load(graphicsDevice, magic2, "Magic2", 570, 10, 500, false) with
        {
            Blend = TextureBlend.ScaledAdditive,
            Light = Mir2Light(MagicType.FrostTiger, Mir2MagicLightRole.Impact)
        };

        // Single entries pass MapDirection.Up and a null bank, so one animation per image is
        // stored. When the presentation lacks the role, the guard skips the load and no entry is
        // added.
        if (Presents((Mir2MonsterImage)252, MonsterTriggeredEffectRole.Appear)) _mir2MonsterEffects.Add(
            (Mir2MonsterImage)252,
            LoadMonsterEffect(
                (Mir2MonsterImage)252,
                MonsterTriggeredEffectRole.Appear,
                MapDirection.Up,
                null,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        if (Presents((Mir2MonsterImage)225, MonsterTriggeredEffectRole.Appear)) _mir2MonsterEffects.Add(
            (Mir2MonsterImage)225,
            LoadMonsterEffect(
                (Mir2MonsterImage)225,
                MonsterTriggeredEffectRole.Appear,
                MapDirection.Up,
                null,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        if (Presents((Mir2MonsterImage)254, MonsterTriggeredEffectRole.Appear)) _mir2MonsterEffects.Add(
            (Mir2MonsterImage)254,
            LoadMonsterEffect(
                (Mir2MonsterImage)254,
                MonsterTriggeredEffectRole.Appear,
                MapDirection.Up,
                null,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        // Image 260 is checked and loaded with BallLightning rather than Appear. The role in the
        // guard and the role passed to the load are always the same, so the guard checks for
        // exactly the effect that is then loaded.
        if (Presents((Mir2MonsterImage)260, MonsterTriggeredEffectRole.BallLightning)) _mir2MonsterEffects.Add(
            (Mir2MonsterImage)260,
            LoadMonsterEffect(
                (Mir2MonsterImage)260,
                MonsterTriggeredEffectRole.BallLightning,
                MapDirection.Up,
                null,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        if (Presents((Mir2MonsterImage)263, MonsterTriggeredEffectRole.Appear)) _mir2MonsterEffects.Add(
            (Mir2MonsterImage)263,
            LoadMonsterEffect(
                (Mir2MonsterImage)263,
                MonsterTriggeredEffectRole.Appear,
                MapDirection.Up,
                null,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        // Three lightning bolt variants from the Dragon library, starting at 400, 410 and 420,
        // each five frames over 500. They go into a list, so they are addressed by position 0 to 2
        // rather than by key.
        for (var variant = 0; variant < 3; variant++)
        {
            _redThunderZumaBolts.Add(
                Load(graphicsDevice, dragon, "Dragon", 400 + variant * 10, 5, 500, false) with
                {
                    Blend = TextureBlend.ScaledAdditive,
                    Light = ElementLight(10, 35, CombatElement.Lightning)
                });
        }

        // Lit with the MagicShield impact light although it is stored as a monster bolt. It is
        // loaded separately, so changing the MagicShield Target entry in LoadMir2WorldEffects does
        // not change this copy.
        _mir2GuardBolt =
            Load(graphicsDevice, magic2, "Magic2", 10, 5, 500, false) with
            {
                Blend = TextureBlend.ScaledAdditive,
                Light = Mir2Light(MagicType.MagicShield, Mir2MagicLightRole.Impact)
            };
        // GetMir2MonsterLight with Attack takes the non-projectile branch, so this slash gets
        // ElementLight(10, 35, Fire).
        _mir2WhiteFoxSlash =
            Load(graphicsDevice, magic2, "Magic2", 0, 10, 600, false) with
            {
                Blend = TextureBlend.ScaledAdditive,
                Light = GetMir2MonsterLight(MonsterTriggeredEffectRole.Attack)
            };
        // Same Load arguments as the Mir2FireBall Target effect in LoadWizard, but lit with the
        // FireBall impact light and blended additively.
        _mir2GuardFireBallImpact =
            Load(graphicsDevice, magic, "Magic", 170, 10, 500, false) with
            {
                Blend = TextureBlend.ScaledAdditive,
                Light = Mir2Light(MagicType.FireBall, Mir2MagicLightRole.Impact)
            };

        // Sixteen fireball variants from Magic, each starting ten images after the last with five
        // frames: variant 0 starts at 10 and variant 15 at 160. LoadWizard passes 10, 10, 5 and
        // 600 to LoadDirectionalProjectile16 for Mir2FireBall, which uses a 600 duration instead
        // of 500.
        for (var variant = 0; variant < 16; variant++)
        {
            _mir2GuardFireBallProjectiles.Add(
                variant,
                Load(graphicsDevice, magic, "Magic", 10 + variant * 10, 5, 500, false) with
                {
                    Blend = TextureBlend.ScaledAdditive,
                    Light = Mir2Light(MagicType.FireBall, Mir2MagicLightRole.Projectile)
                });
        }

        // Presents does not depend on direction, so for each image below the guard gives the same
        // answer on every pass. Either every MapDirection value gets an entry for that image or
        // none does.
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            if (Presents((Mir2MonsterImage)175, MonsterTriggeredEffectRole.Appear)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)175, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)175,
                    MonsterTriggeredEffectRole.Appear,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)258, MonsterTriggeredEffectRole.Appear)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)258, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)258,
                    MonsterTriggeredEffectRole.Appear,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)189, MonsterTriggeredEffectRole.Appear)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)189, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)189,
                    MonsterTriggeredEffectRole.Appear,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            // Images 256 and 261 are checked for BallLightning and the others in this loop for
            // Appear. The role is passed to Load together with the current direction.
            if (Presents((Mir2MonsterImage)256, MonsterTriggeredEffectRole.BallLightning)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)256, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)256,
                    MonsterTriggeredEffectRole.BallLightning,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)224, MonsterTriggeredEffectRole.Appear)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)224, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)224,
                    MonsterTriggeredEffectRole.Appear,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)259, MonsterTriggeredEffectRole.Appear)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)259, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)259,
                    MonsterTriggeredEffectRole.Appear,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)261, MonsterTriggeredEffectRole.BallLightning)) _mir2MonsterDirectionalEffects.Add(
                ((Mir2MonsterImage)261, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)261,
                    MonsterTriggeredEffectRole.BallLightning,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            // The Projectile role for images 205, 173 and 231 is stored per MapDirection in
            // _mir2MonsterProjectiles. This is separate from the numbered banks filled below from
            // Mir2ProjectileMonsters.
            if (Presents((Mir2MonsterImage)205, MonsterTriggeredEffectRole.Projectile)) _mir2MonsterProjectiles.Add(
                ((Mir2MonsterImage)205, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)205,
                    MonsterTriggeredEffectRole.Projectile,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)173, MonsterTriggeredEffectRole.Projectile)) _mir2MonsterProjectiles.Add(
                ((Mir2MonsterImage)173, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)173,
                    MonsterTriggeredEffectRole.Projectile,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
            if (Presents((Mir2MonsterImage)231, MonsterTriggeredEffectRole.Projectile)) _mir2MonsterProjectiles.Add(
                ((Mir2MonsterImage)231, direction),
                LoadMonsterEffect(
                    (Mir2MonsterImage)231,
                    MonsterTriggeredEffectRole.Projectile,
                    direction,
                    null,
                    graphicsDevice,
                    mon3,
                    magic2,
                    mon5,
                    mon7,
                    mon8,
                    mon12,
                    mon14,
                    mon15,
                    mon19,
                    mon20,
                    mon21,
                    mon22,
                    mon23,
                    mon24));
        }

        // Monsters listed in Mir2ProjectileMonsters get numbered projectile banks whose count
        // comes from their presentation rather than from the MapDirection values.
        foreach (var monster in Mir2ProjectileMonsters)
        {
            // A monster that the catalogue does not present with a Projectile gets no bank. Single
            // still throws when its presentation declares two, which fails the whole load.
            if (!Presents(monster, MonsterTriggeredEffectRole.Projectile))
                continue;
            // Presents has already matched the same profile, image and Normal form through TryGet,
            // so this Get targets an existing presentation. DirectionCount fixes how many banks
            // are loaded.
            var directionCount = MonsterPresentationCatalog.Get(MirProfile.Mir2, (ushort)monster, MonsterForm.Normal)
                .TriggeredEffects.Single(candidate => candidate.Role == MonsterTriggeredEffectRole.Projectile)
                .DirectionCount;
            // The count is recorded before any bank is loaded, even when it is zero, in which case
            // the loop adds nothing. GetProjectileDirection takes a count like this and returns
            // indices 0 to count - 1, the same range as the bank keys.
            _mir2ProjectileDirectionCounts[monster] = directionCount;
            for (var direction = 0; direction < directionCount; direction++)
            {
                // The integer bank argument selects the frames and MapDirection.Up is fixed, so a
                // monster with 16 directions gets keys (monster, 0) to (monster, 15).
                _mir2ProjectileBanks.Add(
                    (monster, direction),
                    LoadMonsterEffect(
                        monster,
                        MonsterTriggeredEffectRole.Projectile,
                        MapDirection.Up,
                        direction,
                        graphicsDevice,
                        mon3,
                        magic2,
                        mon5,
                        mon7,
                        mon8,
                        mon12,
                        mon14,
                        mon15,
                        mon19,
                        mon20,
                        mon21,
                        mon22,
                        mon23,
                        mon24));
            }
        }

        // Image 213 contributes up to four effects: primary and secondary magic keyed by
        // MagicShield and TaoistCompanion, and teleport out and in kept in fields. In each call,
        // the MagicType passed to Load is the same one used in the key.
        if (Presents((Mir2MonsterImage)213, MonsterTriggeredEffectRole.PrimaryMagic)) _mir2MonsterMagicEffects.Add(
            ((Mir2MonsterImage)213, MagicType.MagicShield),
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)213,
                MonsterTriggeredEffectRole.PrimaryMagic,
                MagicType.MagicShield,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        if (Presents((Mir2MonsterImage)213, MonsterTriggeredEffectRole.SecondaryMagic)) _mir2MonsterMagicEffects.Add(
            ((Mir2MonsterImage)213, MagicType.TaoistCompanion),
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)213,
                MonsterTriggeredEffectRole.SecondaryMagic,
                MagicType.TaoistCompanion,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        // Teleport effects go to fields rather than a table. When the role is not presented, the
        // assignment is skipped and the field keeps whatever it held before. Both teleport
        // directions pass PhantomShadow as the magic type.
        if (Presents((Mir2MonsterImage)213, MonsterTriggeredEffectRole.TeleportOut)) _redFoxTeleportOut =
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)213,
                MonsterTriggeredEffectRole.TeleportOut,
                MagicType.PhantomShadow,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24);
        if (Presents((Mir2MonsterImage)213, MonsterTriggeredEffectRole.TeleportIn)) _redFoxTeleportIn =
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)213,
                MonsterTriggeredEffectRole.TeleportIn,
                MagicType.PhantomShadow,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24);
        // Image 231 also has per-direction projectiles above. Its two impacts are stored under
        // SoulFireBall and Curse, in the same table as image 213's magic effects.
        if (Presents((Mir2MonsterImage)231, MonsterTriggeredEffectRole.PrimaryImpact)) _mir2MonsterMagicEffects.Add(
            ((Mir2MonsterImage)231, MagicType.SoulFireBall),
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)231,
                MonsterTriggeredEffectRole.PrimaryImpact,
                MagicType.SoulFireBall,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));
        if (Presents((Mir2MonsterImage)231, MonsterTriggeredEffectRole.SecondaryImpact)) _mir2MonsterMagicEffects.Add(
            ((Mir2MonsterImage)231, MagicType.Curse),
            LoadTeleportMonsterEffect(
                (Mir2MonsterImage)231,
                MonsterTriggeredEffectRole.SecondaryImpact,
                MagicType.Curse,
                graphicsDevice,
                mon3,
                magic2,
                mon5,
                mon7,
                mon8,
                mon12,
                mon14,
                mon15,
                mon19,
                mon20,
                mon21,
                mon22,
                mon23,
                mon24));

        // The catalogue presents only part of the Mir 2 monsters, so an effect is loaded only for
        // a monster whose presentation declares it; a monster without a presentation is never drawn.
        static bool Presents(Mir2MonsterImage image, MonsterTriggeredEffectRole role) =>
            MonsterPresentationCatalog.TryGet(MirProfile.Mir2, (ushort)image, MonsterForm.Normal, out MonsterPresentation presentation) &&
            presentation.TriggeredEffects.Any(candidate => candidate.Role == role);

        // Both helpers take every library but Magic, which they read from this method.
        Animation LoadMonsterEffect(
            Mir2MonsterImage image,
            MonsterTriggeredEffectRole role,
            MapDirection direction,
            int? bank,
            GraphicsDevice device,
            EffectImageLibrary mon3Library,
            EffectImageLibrary magic2Library,
            EffectImageLibrary mon5Library,
            EffectImageLibrary mon7Library,
            EffectImageLibrary mon8Library,
            EffectImageLibrary mon12Library,
            EffectImageLibrary mon14Library,
            EffectImageLibrary mon15Library,
            EffectImageLibrary mon19Library,
            EffectImageLibrary mon20Library,
            EffectImageLibrary mon21Library,
            EffectImageLibrary mon22Library,
            EffectImageLibrary mon23Library,
            EffectImageLibrary mon24Library) =>
            Load(device, magic, magic2Library, mon3Library, mon5Library, mon7Library, mon8Library,
                mon12Library, mon14Library, mon15Library, mon19Library, mon20Library, mon21Library,
                mon22Library, mon23Library, mon24Library, image, role, direction, bank);

        // Forwards the libraries just as LoadMonsterEffect does, but calls the Load overload that
        // takes a MagicType in place of a direction and bank.
        Animation LoadTeleportMonsterEffect(
            Mir2MonsterImage image,
            MonsterTriggeredEffectRole role,
            MagicType magicType,
            GraphicsDevice device,
            EffectImageLibrary mon3Library,
            EffectImageLibrary magic2Library,
            EffectImageLibrary mon5Library,
            EffectImageLibrary mon7Library,
            EffectImageLibrary mon8Library,
            EffectImageLibrary mon12Library,
            EffectImageLibrary mon14Library,
            EffectImageLibrary mon15Library,
            EffectImageLibrary mon19Library,
            EffectImageLibrary mon20Library,
            EffectImageLibrary mon21Library,
            EffectImageLibrary mon22Library,
            EffectImageLibrary mon23Library,
            EffectImageLibrary mon24Library) =>
            Load(device, magic, magic2Library, mon3Library, mon5Library, mon7Library, mon8Library,
                mon12Library, mon14Library, mon15Library, mon19Library, mon20Library, mon21Library,
                mon22Library, mon23Library, mon24Library, image, role, magicType);
    }

    /// <summary>
    /// Projectile effects get ElementLight(35, 35, Fire), and every other role, Attack included,
    /// gets ElementLight(10, 35, Fire).
    /// </summary>
    private static AnimationLight GetMir2MonsterLight(MonsterTriggeredEffectRole role) =>
        role == MonsterTriggeredEffectRole.Projectile
            ? ElementLight(35, 35, CombatElement.Fire)
            : ElementLight(10, 35, CombatElement.Fire);

    /// <summary>
    /// Maps the cell offset from one point to another onto one of directionCount equal sectors,
    /// numbered clockwise from straight up (negative Y). X offsets are weighted by 48 and Y offsets
    /// by 32 before the angle is taken, so a one-cell diagonal lies at about 56 degrees from up
    /// rather than 45.
    /// </summary>
    internal static int GetProjectileDirection(Point from, Point to, int directionCount)
    {
        var x = (to.X - from.X) * 48d;
        var y = (to.Y - from.Y) * 32d;
        // A count of zero or one allows only index 0, and equal points have no angle. Both cases
        // return 0 instead of dividing by the count or taking Atan2 of zero offsets.
        if (directionCount <= 1 || x == 0 && y == 0)
        {
            return 0;
        }

        // Atan2(x, -y) measures from up. One cell right gives x = 48, y = 0 and angle π/2, which
        // with 16 directions is π/2 ÷ π/8 = 4. One cell down gives π, which is index 8.
        var angle = Math.Atan2(x, -y);
        var directionAngle = 2d * Math.PI / directionCount;
        // Math.Round picks the nearest sector and by default sends exact halves to the even
        // number. One cell up-right gives atan(48/32) ≈ 0.983, and dividing by π/8 ≈ 0.393 gives
        // about 2.50, which rounds to 3.
        var direction = (int)Math.Round(angle / directionAngle) % directionCount;
        // C# % keeps the sign of the left operand, so a leftward offset yields a negative index.
        // Adding the count and taking % again folds it into range: one cell left gives -π/2, then
        // -4, then (-4 + 16) % 16 = 12.
        return (direction + directionCount) % directionCount;
    }

    /// <summary>
    /// Starts a projectile from attackerLocation toward the target, 400 ms after timestamp, with a
    /// flight time proportional to the cell distance.
    /// </summary>
    private void BeginMir2MonsterProjectile(
        Animation projectile,
        Point attackerLocation,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        // Distance counts cells as the larger of the X and Y gaps, so a diagonal step is one cell:
        // from (10, 10) to (13, 11) gives 3.
        var distance = Math.Max(
            Math.Abs(targetLocation.X - attackerLocation.X),
            Math.Abs(targetLocation.Y - attackerLocation.Y));
        // Flight time is distance times LeftGuardFireBallPerCellMilliseconds, with a floor of 1 so
        // an attacker on the target's own cell still gets a non-zero duration. The 400 ms delay
        // goes through ToStopwatchTicks so it is in the same unit as timestamp.
        Add(
            projectile,
            EffectAnchor.Projectile,
            targetObjectId,
            targetLocation,
            attackerLocation,
            timestamp + ToStopwatchTicks(400),
            Math.Max(1, distance * LeftGuardFireBallPerCellMilliseconds),
            true,
            true);
    }

    /// <summary>
    /// An action with no sound in the set is skipped silently; otherwise the sound goes to
    /// PlayAudio with dueAt.
    /// </summary>
    private void PlayMonsterAudio(MonsterAudioSet audio, MonsterAudioAction action, long dueAt)
    {
        if (audio.TryGet(action, out var soundEffect))
        {
            PlayAudio(soundEffect, dueAt);
        }
    }

    /// <summary>
    /// Returns the neighbouring cell one step in direction, using the offset from
    /// MovementRules.GetOffset. No map bounds are checked here.
    /// </summary>
    private static Point Move(Point location, MapDirection direction)
    {
        var offset = MovementRules.GetOffset(direction);
        return new Point(location.X + offset.X, location.Y + offset.Y);
    }

    /// <summary>
    /// Loads Mir 2 player attack effects: directional attacks through LoadDirectionalAttack, plus a
    /// few magic-type effects keyed by World or Return.
    /// </summary>
    private void LoadMir2PlayerAttackEffects(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2,
        EffectImageLibrary magic3)
    {
        LoadDirectionalAttack(graphicsDevice, magic, "Magic", MagicType.Fencing, 1820, 10, 6, 600);
        LoadDirectionalAttack(graphicsDevice, magic, "Magic", MagicType.Slaying, 2190, 10, 6, 600);
        LoadDirectionalAttack(graphicsDevice, magic, "Magic", MagicType.Mir2Thrusting, 2560, 10, 6, 600);
        LoadDirectionalAttack(graphicsDevice, magic2, "Magic2", MagicType.HalfMoon, 220, 20, 6, 600);
        LoadDirectionalAttack(graphicsDevice, magic, "Magic", MagicType.DestructiveBlow, 3480, 10, 6, 600);
        LoadDirectionalAttack(graphicsDevice, magic2, "Magic2", MagicType.Backstab, 40, 10, 6, 600);
        // SurprisingAttack is loaded twice. One set is a 300 attack from 1960 through
        // LoadDirectionalAttack. The other is a directional set from 2050, loaded into
        // _secondaryAttackAnimations through LoadDirectionalWizard.
        LoadDirectionalAttack(graphicsDevice, magic2, "Magic2", MagicType.SurprisingAttack, 1960, 10, 6, 300);
        LoadDirectionalWizard(graphicsDevice, magic2, "Magic2", MagicType.SurprisingAttack, 2050, 10, 6, 300, _secondaryAttackAnimations);

        _effects.Add((MagicType.CreateJadeFeather, EffectRole.World), Load(graphicsDevice, magic2, "Magic2", 1940, 4, 400, false));
        _effects.Add((MagicType.SnowWind, EffectRole.World), Load(graphicsDevice, magic2, "Magic2", 2400, 8, 600, false));
        _effects.Add((MagicType.SnowWind, EffectRole.Return), Load(graphicsDevice, magic2, "Magic2", 2420, 10, 600, false));
        // Revelation keeps six animations as an array in _randomWorldAnimations. They come from
        // Magic3 at 0, 10, 20, 30, 40 and 50, each four frames over 400.
        _randomWorldAnimations.Add(
            MagicType.Revelation,
            Enumerable.Range(0, 6)
                .Select(index => Load(graphicsDevice, magic3, "Magic3", index * 10, 4, 400, false))
                .ToArray());
    }

    /// <summary>
    /// Loads warrior self and target animations from Magic2, the Entrapment impact, and one
    /// BladeAvalanche animation per direction.
    /// </summary>
    private void LoadWarrior(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2)
    {
        _selfAnimations.Add(
            MagicType.HalfMoon,
            Load(graphicsDevice, magic2, "Magic2", 210, 6, 500, false));
        _targetAnimations.Add(
            MagicType.HalfMoon,
            Load(graphicsDevice, magic2, "Magic2", 380, 6, 800, false));
        _selfAnimations.Add(
            MagicType.KillingSpell,
            Load(graphicsDevice, magic2, "Magic2", 990, 10, 600, false));
        _selfAnimations.Add(
            MagicType.AbsoluteCrushing,
            Load(graphicsDevice, magic2, "Magic2", 710, 20, 1500, false));
        _selfAnimations.Add(
            MagicType.IllusionShield,
            Load(graphicsDevice, magic2, "Magic2", 1520, 20, 1600, false));
        _selfAnimations.Add(
            MagicType.Mir2FireBurst,
            Load(graphicsDevice, magic2, "Magic2", 1510, 10, 800, false));
        _entrapmentImpact = Load(graphicsDevice, magic2, "Magic2", 1010, 20, 1500, false);
        // Each direction starts 20 images after the one before, using the enum's numeric value: a
        // direction whose value is 3 starts at 740 + 3 * 20 = 800 and runs 15 frames.
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            _bladeAvalancheAnimations.Add(
                direction,
                Load(graphicsDevice, magic2, "Magic2", 740 + (byte)direction * 20, 15, 1500, false));
        }
    }

    /// <summary>
    /// Registers self animations, directional effects, 16-way projectiles and Target, Return and
    /// Loop effects for the spell types listed here, plus the HellFire effect.
    /// </summary>
    private void LoadWizard(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2,
        EffectImageLibrary magic3)
    {
        // Both helpers pass false as Load's last argument and add no blend or light, so any entry
        // that needs those is written out in full.
        void AddSelf(MagicType type, EffectImageLibrary library, string libraryName, int start, int frames, int duration) =>
            _selfAnimations.Add(type, Load(graphicsDevice, library, libraryName, start, frames, duration, false));
        void AddEffect(MagicType type, EffectRole role, EffectImageLibrary library, string libraryName, int start, int frames, int duration) =>
            _effects.Add((type, role), Load(graphicsDevice, library, libraryName, start, frames, duration, false));

        AddSelf(MagicType.Mir2FireBall, magic, "Magic", 0, 10, 600);
        AddSelf(MagicType.Repulsion, magic, "Magic", 900, 6, 600);
        AddSelf(MagicType.Thunderbolt, magic, "Magic", 1560, 10, 1000);
        AddSelf(MagicType.ElectricShock, magic, "Magic", 400, 10, 600);
        AddSelf(MagicType.Rouse, magic, "Magic", 920, 10, 600);
        AddSelf(MagicType.PhantomShadow, magic, "Magic", 1590, 10, 600);
        AddSelf(MagicType.TaoistCompanion, magic, "Magic", 1650, 10, 600);
        AddSelf(MagicType.GreatFoxSpirit, magic, "Magic", 1620, 10, 600);
        AddSelf(MagicType.FrostTiger, magic2, "Magic2", 400, 6, 600);
        AddSelf(MagicType.FireWind, magic, "Magic", 1680, 10, 600);
        AddSelf(MagicType.BladeAvalanche, magic, "Magic", 3880, 10, 600);
        AddSelf(MagicType.FireBang, magic, "Magic", 3920, 10, 600);
        AddSelf(MagicType.FireCharm, magic2, "Magic2", 1040, 7, 600);
        AddSelf(MagicType.Entrapment, magic, "Magic", 3840, 10, 600);
        AddSelf(MagicType.MapLightning, magic2, "Magic2", 130, 6, 600);
        AddSelf(MagicType.FrostCrunch, magic2, "Magic2", 910, 23, 1800);
        AddSelf(MagicType.Thunderstorm, magic2, "Magic2", 1540, 10, 600);
        AddSelf(MagicType.Renounce, magic2, "Magic2", 1590, 10, 600);
        AddSelf(MagicType.FirePunch, magic3, "Magic3", 80, 10, 600);
        // ProtectionField's self animation needs scaled additive blending, so it is added directly
        // instead of through AddSelf.
        _selfAnimations.Add(
            MagicType.ProtectionField,
            Load(graphicsDevice, magic2, "Magic2", 650, 10, 600, false) with
            {
                Blend = TextureBlend.ScaledAdditive
            });
        // FireStorm and the projectiles go through shared directional loaders, which take the
        // table to fill as their last argument.
        LoadDirectionalWizard(graphicsDevice, magic, "Magic", MagicType.FireStorm, 970, 20, 10, 600, _directionalEffects);
        LoadDirectionalProjectile16(graphicsDevice, magic, "Magic", MagicType.Mir2FireBall, 10, 10, 5, 600, _projectiles16);
        LoadDirectionalProjectile16(graphicsDevice, magic, "Magic", MagicType.ElectricShock, 410, 10, 5, 600, _projectiles16);
        // FrostTiger is also loaded into _frostTigerProjectiles in LoadMir2MonsterEffects from the
        // same 410 start with four frames, there with additive blend and a light.
        LoadDirectionalProjectile16(graphicsDevice, magic2, "Magic2", MagicType.FrostTiger, 410, 10, 4, 600, _projectiles16);
        AddEffect(MagicType.Mir2FireBall, EffectRole.Target, magic, "Magic", 170, 10, 500);
        AddEffect(MagicType.Thunderbolt, EffectRole.Target, magic, "Magic", 1570, 10, 1000);
        AddEffect(MagicType.ElectricShock, EffectRole.Target, magic, "Magic", 570, 10, 500);
        AddEffect(MagicType.FrostTiger, EffectRole.Target, magic2, "Magic2", 570, 10, 500);
        AddEffect(MagicType.TaoistCompanion, EffectRole.Target, magic, "Magic", 1660, 10, 1000);
        AddEffect(MagicType.FireBang, EffectRole.Target, magic, "Magic", 3930, 15, 1000);
        AddEffect(MagicType.FireCharm, EffectRole.Target, magic2, "Magic2", 1060, 20, 1000);
        AddEffect(MagicType.FireCharm, EffectRole.Return, magic2, "Magic2", 1090, 10, 500);
        AddEffect(MagicType.Entrapment, EffectRole.Target, magic, "Magic", 3850, 10, 800);
        AddEffect(MagicType.MapLightning, EffectRole.Target, magic2, "Magic2", 140, 10, 600);
        AddEffect(MagicType.Thunderstorm, EffectRole.Target, magic2, "Magic2", 1550, 30, 3000);
        AddEffect(MagicType.Renounce, EffectRole.Target, magic2, "Magic2", 1600, 10, 2000);
        // BladeAvalanche has a self animation, this three-frame Loop effect from 3890, and a
        // three-frame target animation from 3900 that runs in 300, half the Loop's 600.
        AddEffect(MagicType.BladeAvalanche, EffectRole.Loop, magic, "Magic", 3890, 3, 600);
        AddEffect(MagicType.FirePunch, EffectRole.Loop, magic3, "Magic3", 90, 6, 600);
        _targetAnimations.Add(
            MagicType.BladeAvalanche,
            Load(graphicsDevice, magic, "Magic", 3900, 3, 300, false));
        // HellFire is kept in its own field rather than keyed by type: six frames from 930 over
        // 550.
        _hellFireEffect = Load(graphicsDevice, magic, "Magic", 930, 6, 550, false);
    }
}
