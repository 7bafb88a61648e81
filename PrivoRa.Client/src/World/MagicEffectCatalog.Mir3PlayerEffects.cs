/*
 * Fills the catalog's animation collections with Mir 3 player-skill and world effects, with one
 * loader per group of skills. Most entries are loaded by passing a presentation section and effect
 * id to LoadMir3. A few are built from raw frame ranges with Load and then paired with a
 * presentation entry through ApplyMir3Presentation. Results go into keyed collections: per-magic
 * self, secondary-self and target animations, (magic, role) effects and secondary effects, (magic,
 * direction or variant) directional, line, attack and projectile sets, SelphynesHammer variants,
 * and three dragon-repulse fields. Several steps read back what an earlier step stored, so the
 * order of calls inside a loader matters, and two ContainsKey guards keep an already present key
 * from being added again.
 */
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Registers directional attack sets for six spells from the Spell section and an Earthquake
    /// attack stored under every direction. It also registers a Protection self animation and five
    /// target animations, and every Magic-section entry here passes through PromoteAlphaToAdditive.
    /// </summary>
    private void LoadMir3PlayerAttackEffects(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        // Each call passes a magic, a Spell-section effect id, the value 10 and a flag. The flag
        // is false for Dragon and FireBang and true for the rest, so copy it along with the id
        // when editing an entry.
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.Dragon, Mir3MagicPresentationSection.Spell, 7, 10, false);
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.Flaming, Mir3MagicPresentationSection.Spell, 10012, 10, true);
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.Mir3Thrusting, Mir3MagicPresentationSection.Spell, 25, 10, true);
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.FireBang, Mir3MagicPresentationSection.Spell, 26, 10, false);
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.HellFire, Mir3MagicPresentationSection.Spell, 35, 10, true);
        LoadMir3DirectionalAttack(graphicsDevice, libraries, MagicType.Smiting, Mir3MagicPresentationSection.Spell, 34, 10, true);

        // Loaded once and then stored under every MapDirection value, so Earthquake gets the same
        // entry whichever direction is looked up.
        var earthquake = LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Spell, 103, false);
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            _attackAnimations.Add((MagicType.Earthquake, direction), earthquake);
        }

        // Protection is a self animation, while the five spells below are target animations; all
        // six come from the Magic section and pass through PromoteAlphaToAdditive.
        _selfAnimations.Add(MagicType.Protection, PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 1590, false)));
        AddTarget(MagicType.ElementalBarrier, 1680);
        AddTarget(MagicType.Repulsion, 1670);
        AddTarget(MagicType.TurnUndead, 1681);
        AddTarget(MagicType.Purification, 1700);
        AddTarget(MagicType.Jinsinjook, 1690);

        // Every target entry added by this helper uses the Magic section, no looping and
        // PromoteAlphaToAdditive, so only the magic and the effect id vary.
        void AddTarget(MagicType magic, int effectId) =>
            _targetAnimations.Add(magic, PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false)));
    }

    /// <summary>
    /// Warrior skills: five self animations with an explicit section each, a sparse world effect
    /// for DreamDevour, and two directional sets in _directionalEffects. Fury comes from Spell
    /// effect 108 and BladeAvalanche straight from MagicEx2 frames.
    /// </summary>
    private void LoadMir3Warrior(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        AddSelf(MagicType.WarriorEnergyShield, Mir3MagicPresentationSection.Spell, 107);
        AddSelf(MagicType.Shoulder, Mir3MagicPresentationSection.Magic, 102);
        AddSelf(MagicType.SlashingBurst, Mir3MagicPresentationSection.Magic, 106);
        AddSelf(MagicType.ImmortalSkin, Mir3MagicPresentationSection.Magic, 126);
        AddSelf(MagicType.Focus, Mir3MagicPresentationSection.Magic, 130);
        // DreamDevour is the only entry in this method loaded with sparse set to true, and it goes
        // to _effects under the World role rather than to the self animations.
        _effects.Add((MagicType.DreamDevour, EffectRole.World), LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 131, sparse: true));
        LoadMir3Directional(graphicsDevice, libraries, MagicType.Fury, Mir3MagicPresentationSection.Spell, 108, 10, _directionalEffects);
        // BladeAvalanche bypasses the presentation table: the MagicEx2 library and its numbers are
        // passed directly to LoadDirectionalWizard, so changing it means editing these literals
        // rather than a table entry.
        LoadDirectionalWizard(graphicsDevice, libraries.MagicEx2, "MagicEx2", MagicType.BladeAvalanche, 740, 10, 3, 300, _directionalEffects);

        void AddSelf(MagicType type, Mir3MagicPresentationSection section, int effectId) =>
            _selfAnimations.Add(type, LoadMir3(graphicsDevice, libraries, section, effectId, false));
    }

    /// <summary>
    /// Wizard skills, in stages: Magic-section self animations, Spell-section secondary self
    /// animations, single and directional projectiles, then target, return, loop and world effects
    /// in _effects. It also adds Stormwind's random world variants and Saber's line effects, and
    /// Lightning is the only secondary self animation that loops.
    /// </summary>
    private void LoadMir3Wizard(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        // AddSelf always reads the Magic section without looping. Several of these ids reappear
        // below as Spell-section projectiles and Explosion-section targets, as with Mir3FireBall
        // and id 1.
        AddSelf(MagicType.Mir3FireBall, 1);
        AddSelf(MagicType.SummonSkeleton, 41);
        AddSelf(MagicType.SummonSkeletonLord, 39);
        AddSelf(MagicType.PoisonCloud, 67);
        AddSelf(MagicType.IceBolt, 5);
        AddSelf(MagicType.TriangleBlast, 40);
        AddSelf(MagicType.Stormwind, 9);
        AddSelf(MagicType.Saber, 10);
        AddSelf(MagicType.FireBurst, 53);
        AddSelf(MagicType.WildBlaster, 113);
        AddSelf(MagicType.Asteroid, 110);

        AddSecondarySelf(MagicType.Lightning, Mir3MagicPresentationSection.Spell, 8, true);
        AddSecondarySelf(MagicType.IceStorm, Mir3MagicPresentationSection.Spell, 20, false);
        AddSecondarySelf(MagicType.StraightStormwind, Mir3MagicPresentationSection.Spell, 74, false);
        AddSecondarySelf(MagicType.SummonSuccubus, Mir3MagicPresentationSection.Spell, 73, false);
        AddSecondarySelf(MagicType.MeteorLine, Mir3MagicPresentationSection.Spell, 22, false);
        AddSecondarySelf(MagicType.FireCannon, Mir3MagicPresentationSection.Spell, 32, false);
        AddSecondarySelf(MagicType.CreatingCiphers, Mir3MagicPresentationSection.Spell, 104, false);
        AddSecondarySelf(MagicType.IceFall, Mir3MagicPresentationSection.Spell, 31, false);
        AddSecondarySelf(MagicType.FireDelay, Mir3MagicPresentationSection.Spell, 23, false);
        AddSecondarySelf(MagicType.LightningDash, Mir3MagicPresentationSection.Spell, 24, false);
        AddSecondarySelf(MagicType.IcicleSquall, Mir3MagicPresentationSection.Spell, 33, false);
        AddSecondarySelf(MagicType.ThunderLance, Mir3MagicPresentationSection.Spell, 72, false);
        AddSecondarySelf(MagicType.ChainLightning, Mir3MagicPresentationSection.Spell, 111, false);
        AddSecondarySelf(MagicType.MeteorStrike, Mir3MagicPresentationSection.Spell, 112, false);
        AddSecondarySelf(MagicType.Fimburthvetr, Mir3MagicPresentationSection.Spell, 114, false);

        // Single projectiles are stored under variant 0 of _projectiles16 from the Spell section.
        // TriangleBlast and SummonSuccubus instead get Magic-section directional sets in the same
        // dictionary.
        AddProjectile16(MagicType.Mir3FireBall, 1);
        // Skips SummonSkeleton's projectile when the key (SummonSkeleton, 0) is already present
        // when this method runs, so the Add below never meets that key twice.
        if (!_projectiles16.ContainsKey((MagicType.SummonSkeleton, 0)))
        {
            AddProjectile16(MagicType.SummonSkeleton, 41);
        }
        AddProjectile16(MagicType.SummonSkeletonLord, 39);
        AddProjectile16(MagicType.PoisonCloud, 67);
        AddProjectile16(MagicType.IceBolt, 5);
        AddDirectionalProjectile16(MagicType.TriangleBlast, 40);
        AddProjectile16(MagicType.WildBlaster, 113);
        AddDirectionalProjectile16(MagicType.SummonSuccubus, 73);
        // AddPersistent turns looping on only for the Loop role, so the Target and Return entries
        // here are loaded with looping off.
        AddPersistent(MagicType.Mir3FireBall, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 1);
        AddPersistent(MagicType.IceStorm, EffectRole.Target, Mir3MagicPresentationSection.Magic, 20);

        // Same guard as for the projectile: the SummonSkeleton target is added only when its
        // (magic, role) key is absent.
        if (!_effects.ContainsKey((MagicType.SummonSkeleton, EffectRole.Target)))
        {
            AddPersistent(MagicType.SummonSkeleton, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 41);
        }
        AddPersistent(MagicType.SummonSkeletonLord, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 39);
        AddPersistent(MagicType.PoisonCloud, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 67);
        AddPersistent(MagicType.IceBolt, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 5);
        AddPersistent(MagicType.WildBlaster, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 113);

        // StraightStormwind gets two entries from the same id 74: a Target from the Magic section
        // and a Return from the Explosion section.
        AddPersistent(MagicType.TriangleBlast, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 40);
        AddPersistent(MagicType.StraightStormwind, EffectRole.Target, Mir3MagicPresentationSection.Magic, 74);
        AddPersistent(MagicType.StraightStormwind, EffectRole.Return, Mir3MagicPresentationSection.Explosion, 74);

        AddPersistent(MagicType.Stormwind, EffectRole.Target, Mir3MagicPresentationSection.Magic, 9);
        // Stormwind gets five world variants from the Magic library, ordinals 0 through 4, each 3
        // frames over 150 ms, so a caller can pick one at random. A missing Magic library throws
        // here rather than leaving Stormwind half registered.
        // The variants follow one another from the first frame of Magic effect 9.
        int stormwindStart = Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 9).StartFrame;
        // ToArray loads all five variants before Add runs. Worked through, ordinal 4 starts at
        // stormwindStart + 12, so the five variants together cover 15 frames.
        _randomWorldAnimations.Add(MagicType.Stormwind, Enumerable.Range(0, 5).Select(ordinal => Load(
            graphicsDevice,
            libraries.Magic ?? throw new InvalidOperationException("Magic is required for Mir 3 Wizard presentation."),
            "Magic",
            stormwindStart + ordinal * 3,
            3,
            150)).ToArray());

        // AddLine must run before the loop below. The loop reads _lineEffects for every
        // MapDirection value, so it relies on LoadMir3Directional having stored an entry for each
        // of them for Saber.
        AddLine(MagicType.Saber, 10);
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            var key = (MagicType.Saber, direction);
            // Each Saber direction is replaced in place by its promoted form; the indexer set
            // keeps the key and only swaps the value.
            _lineEffects[key] = PromoteAlphaToAdditive(_lineEffects[key]);
        }
        AddPersistent(MagicType.FireBurst, EffectRole.Target, Mir3MagicPresentationSection.Magic, 53);
        AddPersistent(MagicType.Asteroid, EffectRole.Target, Mir3MagicPresentationSection.Magic, 110);
        AddPersistent(MagicType.SummonSuccubus, EffectRole.Target, Mir3MagicPresentationSection.Explosion, 73);
        AddPersistent(MagicType.MeteorLine, EffectRole.Loop, Mir3MagicPresentationSection.Magic, 22);
        AddPersistent(MagicType.FireCannon, EffectRole.Target, Mir3MagicPresentationSection.Magic, 32);

        // IceFall is loaded from raw Magic frames instead of through LoadMir3. The loop uses three
        // frames from 850 over 600 ms, and the target uses the next three, from 853, over 300 ms.
        // Both are paired with the presentation entry of Magic effect 31.
        _effects.Add((MagicType.IceFall, EffectRole.Loop), ApplyMir3Presentation(
            Load(graphicsDevice, libraries.Magic, "Magic", 850, 3, 600, false),
            Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 31)));
        _targetAnimations.Add(MagicType.IceFall, ApplyMir3Presentation(
            Load(graphicsDevice, libraries.Magic, "Magic", 853, 3, 300, false),
            Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 31)));
        // CreatingCiphers' world effect uses Magic id 320 rather than its Spell id 104.
        // LoadMir3WorldEffects loads the same id for Nuclear with a separate call.
        AddPersistent(MagicType.CreatingCiphers, EffectRole.World, Mir3MagicPresentationSection.Magic, 320);

        AddPersistent(MagicType.FireDelay, EffectRole.Target, Mir3MagicPresentationSection.Magic, 23);
        AddPersistent(MagicType.LightningDash, EffectRole.Target, Mir3MagicPresentationSection.Magic, 24);
        AddPersistent(MagicType.IcicleSquall, EffectRole.Target, Mir3MagicPresentationSection.Magic, 33);
        AddPersistent(MagicType.ThunderLance, EffectRole.Target, Mir3MagicPresentationSection.Magic, 72);
        // Written out in full rather than through AddPersistent because ChainLightning's target
        // also passes through PromoteAlphaToAdditive.
        _effects.Add((MagicType.ChainLightning, EffectRole.Target), PromoteAlphaToAdditive(LoadMir3(
            graphicsDevice,
            libraries,
            Mir3MagicPresentationSection.Magic,
            111,
            false)));
        AddPersistent(MagicType.Fimburthvetr, EffectRole.Loop, Mir3MagicPresentationSection.Magic, 114);
        // ThunderBurst and ElectricShock load the same Magic id 11 as two separate world entries.
        AddPersistent(MagicType.ThunderBurst, EffectRole.World, Mir3MagicPresentationSection.Magic, 11);
        AddPersistent(MagicType.ElectricShock, EffectRole.World, Mir3MagicPresentationSection.Magic, 11);

        void AddSelf(MagicType type, int effectId) =>
            _selfAnimations.Add(type, LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false));

        void AddSecondarySelf(MagicType type, Mir3MagicPresentationSection section, int effectId, bool loop) =>
            _secondarySelfAnimations.Add(type, LoadMir3(graphicsDevice, libraries, section, effectId, loop));

        void AddProjectile16(MagicType magic, int effectId) =>
            _projectiles16.Add((magic, 0), LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Spell, effectId, false));

        void AddDirectionalProjectile16(MagicType magic, int effectId) =>
            LoadMir3Directional(graphicsDevice, libraries, magic, Mir3MagicPresentationSection.Magic, effectId, 16, _projectiles16);

        void AddLine(MagicType magic, int effectId) =>
            LoadMir3Directional(graphicsDevice, libraries, magic, Mir3MagicPresentationSection.Magic, effectId, 10, _lineEffects);

        // The loop flag is derived from the role: only EffectRole.Loop loads a looping animation,
        // as with MeteorLine and Fimburthvetr.
        void AddPersistent(MagicType magic, EffectRole role, Mir3MagicPresentationSection section, int effectId) =>
            _effects.Add((magic, role), LoadMir3(graphicsDevice, libraries, section, effectId, role.Equals(EffectRole.Loop)));
    }

    /// <summary>
    /// Taoist skills: self animations, Spell-section projectiles under variant 0, and directional
    /// sets built with the value 10 or 16 depending on the helper. It then adds target effects
    /// mostly from the Explosion section, loop and world effects, and two loops for VoidJudgment
    /// and VoidHand loaded from raw MagicEx2 frames.
    /// </summary>
    private void LoadMir3Taoist(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        Add(MagicType.Healing, Mir3MagicPresentationSection.Spell, 2);
        Add(MagicType.Poisoning, Mir3MagicPresentationSection.Spell, 6);
        Add(MagicType.MassHealing, Mir3MagicPresentationSection.Spell, 17);
        Add(MagicType.SummonHolyDeva, Mir3MagicPresentationSection.Spell, 105);
        Add(MagicType.Resurrection, Mir3MagicPresentationSection.Spell, 137);
        Add(MagicType.SoulShield, Mir3MagicPresentationSection.Magic, 30);
        Add(MagicType.SummonToad, Mir3MagicPresentationSection.Spell, 123);

        // Self animations (Add) and single Spell projectiles (AddProjectile, variant 0 of
        // _projectiles16) are interleaved here but go to different dictionaries.
        AddProjectile(MagicType.SoulFireBall, 13);
        AddProjectile(MagicType.SummonVampire, 37);
        Add(MagicType.Bloodlust, Mir3MagicPresentationSection.Spell, 18);
        AddProjectile(MagicType.FrostCrunch, 14);
        AddProjectile(MagicType.Hallucination, 19);
        AddProjectile(MagicType.RedMoonEvil, 38);
        AddProjectile(MagicType.SearingStorm, 15);
        Add(MagicType.LevelPentagram, Mir3MagicPresentationSection.Spell, 16);
        AddProjectile(MagicType.Revelation, 89);
        Add(MagicType.AffirmativeWord, Mir3MagicPresentationSection.Spell, 29);
        AddProjectile(MagicType.NapalmStrike, 94);
        Add(MagicType.WarriorRestraint, Mir3MagicPresentationSection.Spell, 77);
        Add(MagicType.DragonWrath, Mir3MagicPresentationSection.Spell, 120);
        Add(MagicType.DragonBreath, Mir3MagicPresentationSection.Spell, 121);
        Add(MagicType.VoidJudgment, Mir3MagicPresentationSection.Spell, 122);
        AddProjectile(MagicType.VoidHand, 136);

        // Most projectile spells also get a Magic-section directional set in _directionalEffects.
        // SummonVampire and RedMoonEvil use the helper that passes 16, and the others use 10.
        AddDirectional(MagicType.SoulFireBall, 13);
        AddDirectional16(MagicType.SummonVampire, 37);
        AddDirectional(MagicType.FrostCrunch, 14);
        AddDirectional(MagicType.Hallucination, 19);
        AddDirectional16(MagicType.RedMoonEvil, 38);
        AddDirectional(MagicType.SearingStorm, 15);
        AddDirectional(MagicType.Revelation, 89);
        AddDirectional(MagicType.NapalmStrike, 94);
        // Unlike the spells above, FinalHour has no single Spell projectile: its projectile is this
        // 16-direction set, and a single one would take the same key as its variant 0.
        AddDirectionalProjectile16(MagicType.FinalHour, 124);
        // Healing's target is loaded without looping and Poisoning's target loops; every other
        // AddTarget call in this method passes false.
        AddTarget(MagicType.Healing, Mir3MagicPresentationSection.Magic, 2, loop: false);
        AddTarget(MagicType.Poisoning, Mir3MagicPresentationSection.Magic, 6, loop: true);
        AddTarget(MagicType.SoulFireBall, Mir3MagicPresentationSection.Explosion, 13, false);
        AddTarget(MagicType.SummonVampire, Mir3MagicPresentationSection.Explosion, 37, false);
        AddTarget(MagicType.FrostCrunch, Mir3MagicPresentationSection.Explosion, 14, false);
        AddTarget(MagicType.Hallucination, Mir3MagicPresentationSection.Explosion, 19, false);
        AddTarget(MagicType.RedMoonEvil, Mir3MagicPresentationSection.Explosion, 38, false);
        AddTarget(MagicType.SearingStorm, Mir3MagicPresentationSection.Explosion, 15, false);
        AddPersistent(MagicType.LevelPentagram, EffectRole.Loop, Mir3MagicPresentationSection.Magic, 16);
        // Resurrection's world effect uses Magic id 527, unlike its Spell self id 137, and Plague
        // below likewise uses id 1230 directly.
        AddPersistent(MagicType.Resurrection, EffectRole.World, Mir3MagicPresentationSection.Magic, 527);
        AddTarget(MagicType.Revelation, Mir3MagicPresentationSection.Explosion, 89, false);
        AddTarget(MagicType.AffirmativeWord, Mir3MagicPresentationSection.Magic, 29, false);
        AddTarget(MagicType.NapalmStrike, Mir3MagicPresentationSection.Explosion, 94, false);
        AddTarget(MagicType.WarriorRestraint, Mir3MagicPresentationSection.Magic, 77, false);
        AddTarget(MagicType.DragonWrath, Mir3MagicPresentationSection.Magic, 120, false);
        AddTarget(MagicType.VoidJudgment, Mir3MagicPresentationSection.Magic, 122, false);
        // VoidJudgment's loop is 3 MagicEx2 frames from 300 over 600 ms, and VoidHand's is 6
        // frames from 1260 over 900 ms. Each is paired with the Magic presentation entry of its
        // own spell.
        _effects.Add((MagicType.VoidJudgment, EffectRole.Loop), ApplyMir3Presentation(
            Load(graphicsDevice, libraries.MagicEx2, "MagicEx2", 300, 3, 600, false),
            Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 122)));
        AddTarget(MagicType.VoidHand, Mir3MagicPresentationSection.Magic, 136, false);
        _effects.Add((MagicType.VoidHand, EffectRole.Loop), ApplyMir3Presentation(
            Load(graphicsDevice, libraries.MagicEx2, "MagicEx2", 1260, 6, 900, false),
            Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 136)));
        AddPersistent(MagicType.Plague, EffectRole.World, Mir3MagicPresentationSection.Magic, 1230);
        AddTarget(MagicType.FinalHour, Mir3MagicPresentationSection.Explosion, 124, false);
        // Must follow the self Add for DragonBreath above. The world effect reads
        // _selfAnimations[DragonBreath] instead of loading anew, so both entries hold the same
        // stored value.
        _effects.Add((MagicType.DragonBreath, EffectRole.World), _selfAnimations[MagicType.DragonBreath]);

        // Add and AddProjectile take the same shape as the Wizard's AddSelf and AddProjectile16,
        // except that Add takes the section. AddTarget takes the loop flag from the caller, while
        // AddPersistent derives it from the role.
        void Add(MagicType magic, Mir3MagicPresentationSection section, int effectId) =>
            _selfAnimations.Add(magic, LoadMir3(graphicsDevice, libraries, section, effectId, false));

        void AddProjectile(MagicType magic, int effectId) =>
            _projectiles16.Add((magic, 0), LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Spell, effectId, false));

        void AddDirectional(MagicType magic, int effectId) =>
            LoadMir3Directional(graphicsDevice, libraries, magic, Mir3MagicPresentationSection.Magic, effectId, 10, _directionalEffects);

        void AddDirectional16(MagicType magic, int effectId) =>
            LoadMir3Directional(graphicsDevice, libraries, magic, Mir3MagicPresentationSection.Magic, effectId, 16, _directionalEffects);

        void AddDirectionalProjectile16(MagicType magic, int effectId) =>
            LoadMir3Directional(graphicsDevice, libraries, magic, Mir3MagicPresentationSection.Magic, effectId, 16, _projectiles16);

        void AddTarget(MagicType magic, Mir3MagicPresentationSection section, int effectId, bool loop) =>
            _effects.Add((magic, EffectRole.Target), LoadMir3(graphicsDevice, libraries, section, effectId, loop));

        void AddPersistent(MagicType magic, EffectRole role, Mir3MagicPresentationSection section, int effectId) =>
            _effects.Add((magic, role), LoadMir3(graphicsDevice, libraries, section, effectId, role.Equals(EffectRole.Loop)));
    }

    /// <summary>
    /// Assassin skills: self, secondary and target animations, role effects and secondary effects,
    /// five SelphynesHammer variants, a ShadowWind directional set and three dragon-repulse pieces.
    /// Every LoadMir3 call uses the Magic section with looping off, and every result, ShadowWind's
    /// set included, passes through PromoteAlphaToAdditive.
    /// </summary>
    private void LoadMir3Assassin(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        // Checked before any registration, so a missing MagicEx4 throws before this method adds
        // anything; the library is only used for ShadowWind below.
        var wizardSource = libraries.MagicEx4 ?? throw new InvalidOperationException("MagicEx4 is required for Mir 3 Assassin presentation.");

        void Add(MagicType type, int effectId) =>
            _selfAnimations.Add(type, PromoteAlphaToAdditive(LoadMir3(
                graphicsDevice,
                libraries,
                Mir3MagicPresentationSection.Magic,
                effectId,
                false)));

        void AddSecondary(MagicType type, int effectId) =>
            _secondarySelfAnimations.Add(type, PromoteAlphaToAdditive(LoadMir3(
                graphicsDevice,
                libraries,
                Mir3MagicPresentationSection.Magic,
                effectId,
                false)));

        void AddTargetAnimation(MagicType type, int effectId) =>
            _targetAnimations.Add(type, PromoteAlphaToAdditive(LoadMir3(
                graphicsDevice,
                libraries,
                Mir3MagicPresentationSection.Magic,
                effectId,
                false)));

        void AddSecondaryTarget(MagicType type, int effectId) =>
            _secondaryEffects.Add(
                (type, EffectRole.Target),
                PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false)));

        // Stores SelphynesHammer entries in _variantEffects keyed by a byte variant; variants 0 to
        // 4 are registered below.
        void AddPuppetEffect(byte variant, int effectId) =>
            _variantEffects.Add(
                (MagicType.SelphynesHammer, variant),
                PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false)));

        // Unlike AddPersistent in the other loaders, AddEffect passes false for looping whatever
        // the role. The Loop entries for Pablo, FlamingSword and CounterAttack are therefore
        // loaded the same way as Target entries.
        void AddEffect(MagicType type, EffectRole role, int effectId) =>
            _effects.Add((type, role), PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false)));

        void AddSecondaryEffect(MagicType type, EffectRole role, int effectId) =>
            _secondaryEffects.Add((type, role), PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, false)));

        Add(MagicType.Invincibility, 1550);
        Add(MagicType.FlamingSword, 1653);
        Add(MagicType.Hex, 1662);
        Add(MagicType.SelphynesHammer, 1570);
        Add(MagicType.CounterAttack, 1600);
        // CounterAttack pairs a primary and a secondary layer from adjacent ids 1600 and 1601,
        // both as self animations here and as Loop effects below.
        AddSecondary(MagicType.CounterAttack, 1601);
        Add(MagicType.Ambush, 2000);
        Add(MagicType.Assail, 2040);
        Add(MagicType.Sabak, 2050);

        // ShadowWind's frames come from the presentation entry for Magic effect 1630: its start
        // frame, frame count and duration feed LoadDirectionalFiveWay, with 10 as the other value,
        // reading from MagicEx4.
        var volley = Mir3MagicPresentationData.Get(Mir3MagicPresentationSection.Magic, 1630);
        LoadDirectionalFiveWay(
            graphicsDevice,
            wizardSource,
            "MagicEx4",
            MagicType.ShadowWind,
            volley.StartFrame,
            10,
            volley.FrameCount,
            volley.DurationMilliseconds,
            _directionalEffects);
        // The same presentation entry is applied to every ShadowWind key before those entries are
        // promoted. The loop works on a ToArray copy of the matching keys, so it does not
        // enumerate the dictionary it writes to.
        ApplyMir3Presentation(_directionalEffects, MagicType.ShadowWind, volley);
        foreach (var key in _directionalEffects.Keys.Where(key => key.Magic == MagicType.ShadowWind).ToArray())
        {
            _directionalEffects[key] = PromoteAlphaToAdditive(_directionalEffects[key]);
        }
        // Hex uses three neighbouring ids: 1662 as its self animation, 1660 as a target animation
        // and 1661 as a secondary target. Id 1661 is also SelphynesHammer variant 1.
        AddTargetAnimation(MagicType.Hex, 1660);
        AddSecondaryTarget(MagicType.Hex, 1661);
        AddTargetAnimation(MagicType.ShadowWind, 1630);
        AddTargetAnimation(MagicType.NoDraw, 1640);
        AddTargetAnimation(MagicType.Evasion, 2030);
        AddTargetAnimation(MagicType.Ambush, 2010);

        AddEffect(MagicType.Pablo, EffectRole.Loop, 1500);
        // FlamingSword's Target and Loop roles use the same pair of ids: 1651 for the primary
        // layer and 1652 for the secondary layer.
        AddEffect(MagicType.FlamingSword, EffectRole.Target, 1651);
        AddSecondaryEffect(MagicType.FlamingSword, EffectRole.Target, 1652);
        AddEffect(MagicType.FlamingSword, EffectRole.Loop, 1651);
        AddSecondaryEffect(MagicType.FlamingSword, EffectRole.Loop, 1652);
        AddEffect(MagicType.CounterAttack, EffectRole.Loop, 1600);
        AddSecondaryEffect(MagicType.CounterAttack, EffectRole.Loop, 1601);

        AddPuppetEffect(0, 1580);
        AddPuppetEffect(1, 1661);
        AddPuppetEffect(2, 2060);
        AddPuppetEffect(3, 2070);
        AddPuppetEffect(4, 2080);

        // The dragon-repulse pieces are kept in fields rather than in a dictionary, loaded from
        // ids 1610, 1611 and 1612.
        _dragonRepulseGround = PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 1610, false));
        _dragonRepulseSpike = PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 1611, false));
        _dragonRepulseSpikeBackground = PromoteAlphaToAdditive(LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 1612, false));
    }

    /// <summary>
    /// Nuclear gets a Spell-section self animation from id 21 and a Magic-section world effect from
    /// id 320, neither looping.
    /// </summary>
    private void LoadMir3WorldEffects(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries)
    {
        _selfAnimations.Add(MagicType.Nuclear, LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Spell, 21, false));
        _effects.Add((MagicType.Nuclear, EffectRole.World), LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 320, false));
    }
}
