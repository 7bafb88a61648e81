using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

internal static class MagicAudioCatalog
{
    /// <summary>
    /// Loads the Mir2 and Mir3 libraries separately, Mir2 first, and merges the two results. Each
    /// profile falls back on its own, so a missing or damaged Mir3 file still leaves the Mir2
    /// sounds usable, and the reverse.
    /// </summary>
    public static MagicAudioSet Load(string soundDirectory, CharacterGender gender)
        => MagicAudioSet.CombineProfiles(LoadProfile(soundDirectory, MirProfile.Mir2, gender), LoadProfile(soundDirectory, MirProfile.Mir3, gender));

    /// <summary>
    /// Wraps LoadCore so that a recoverable failure for one profile gives an empty set instead of
    /// stopping the whole catalog. Exceptions that PresentationAssetRecovery does not treat as
    /// recoverable still reach the caller.
    /// </summary>
    private static MagicAudioSet LoadProfile(string soundDirectory, MirProfile profile, CharacterGender gender)
    {
        // The installed revision is read once, before loading starts. Both the loaded set and the
        // empty fallback then record the revision that was current when loading began, even if the
        // patch client moves on while the file is being read.
        var loadRevision = PatchClient.InstalledRevision;
        try
        {
            // Everything inside LoadCore can throw: opening the library, reading each clip, and
            // looking up a name in the clip dictionary. A recoverable failure at any of these
            // points discards the whole profile rather than keeping the clips that had already
            // loaded.
            return LoadCore(soundDirectory, profile, gender, loadRevision);
        }
        catch (Exception ex) when (PresentationAssetRecovery.IsRecoverable(ex))
        {
            // The path is built the same way as in LoadCore, so the log names the file that failed
            // to load.
            PresentationAssetRecovery.Log(ex, Path.Combine(soundDirectory, profile.ToString(), "Magic.maau"));
            // The false flag marks this set as a fallback. The loaded paths in LoadCore pass true
            // instead.
            return new(new(), null, new(), false, loadRevision);
        }
    }

    /// <summary>
    /// Reads every clip named for the profile up front, then maps magic types to clips for the
    /// chosen gender. Only the selected male or female clip is mapped, but both variants are always
    /// read.
    /// </summary>
    private static MagicAudioSet LoadCore(string soundDirectory, MirProfile profile, CharacterGender gender, long loadRevision)
    {
        var path = Path.Combine(soundDirectory, profile.ToString(), "Magic.maau");
        // A missing file is an expected case. It is logged and returns the same empty,
        // false-flagged set as a failed load, without throwing.
        if (!File.Exists(path))
        {
            PresentationAssetRecovery.LogMissing(path);
            return new(new(), null, new(), false, loadRevision);
        }

        // The library is disposed when this method returns. All reads must therefore happen here,
        // before the dictionaries are built and returned.
        using var library = RuntimeAudioLibrary.Open(path);
        // The four class lists are joined into one array each time the function runs. Because
        // ToDictionary throws on a duplicate key, a name must not appear in more than one list for
        // the same profile, or every load of that profile fails.
        static MagicAudioName[] Mir2Entries() => [.. Mir2WarriorEntries, .. Mir2WizardEntries, .. Mir2TaoistEntries, .. Mir2AssassinEntries];
        static MagicAudioName[] Mir3Entries() => [.. Mir3WarriorEntries, .. Mir3WizardEntries, .. Mir3TaoistEntries, .. Mir3AssassinEntries];
        // An unrecognised profile gives an empty name list, so no clips are read. That case later
        // returns an empty set still flagged as loaded.
        var clips = (profile switch
        {
            MirProfile.Mir2 => Mir2Entries(),
            MirProfile.Mir3 => Mir3Entries(),
            _ => Array.Empty<MagicAudioName>()
        }).ToDictionary(name => name, name => library.Read(name.ToString()));
        // Every clips[...] lookup below needs its name in the Mir3 entry lists. A name missing
        // from those lists makes the indexer throw, and the whole Mir3 profile is lost.
        if (profile == MirProfile.Mir3)
        {
            // Both slaying variants are in Mir3WarriorEntries, so either choice is already in
            // clips. Any gender other than Male gets the female clip.
            var slaying = gender == CharacterGender.Male ? MagicAudioName.Mir3SlayingMale : MagicAudioName.Mir3SlayingFemale;
            // This table holds one main clip per magic type. Several types share a clip: for
            // example, Mir3Teleportation serves Mir3Teleport, MassCoincidence, AdvancedTeleport
            // and BlinkSkill.
            var mir3Clips = new Dictionary<MagicType, RuntimeAudio>
            {
                [MagicType.Defense] = clips[slaying],
                [MagicType.Mir3CripplingBlow] = clips[MagicAudioName.Mir3Thrusting],
                [MagicType.Mir3PowerStrike] = clips[MagicAudioName.Mir3HalfMoon],
                [MagicType.FlamingSwordSkill] = clips[MagicAudioName.Mir3FlamingSword],
                [MagicType.RisingSunSkill] = clips[MagicAudioName.Mir3DragonRise],
                [MagicType.Dekina] = clips[MagicAudioName.Mir3BladeStorm],
                [MagicType.TigerSwipe] = clips[MagicAudioName.Mir3DestructiveSurge],
                [MagicType.Mir3Teleport] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.MassCoincidence] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.IronSoul] = clips[MagicAudioName.Mir3Defiance],
                [MagicType.FireFlareSkill] = clips[MagicAudioName.Mir3Might],
                [MagicType.TemperedSteel] = clips[MagicAudioName.Mir3ReflectDamage],
                [MagicType.Mir3FireBall] = clips[MagicAudioName.Mir3FireBallCast],
                [MagicType.LightningBall] = clips[MagicAudioName.Mir3LightningBallCast],
                [MagicType.IceBoltSkill] = clips[MagicAudioName.Mir3IceBoltCast],
                [MagicType.GustBlastSkill] = clips[MagicAudioName.Mir3GustBlastCast],
                [MagicType.Mir3Repulsion] = clips[MagicAudioName.Mir3Repulsion],
                [MagicType.AdvancedTeleport] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.AdvancedFireBall] = clips[MagicAudioName.Mir3AdamantineFireBallCast],
                [MagicType.AdvancedLightning] = clips[MagicAudioName.Mir3LightningStrikeCast],
                [MagicType.StoneBlitzSkill] = clips[MagicAudioName.Mir3IceBladesCast],
                [MagicType.CycloneSkill] = clips[MagicAudioName.Mir3CycloneCast],
                [MagicType.ScortchedEarthSkill] = clips[MagicAudioName.Mir3ScortchedEarth],
                [MagicType.FrozenEarthSkill] = clips[MagicAudioName.Mir3FrozenEarthCast],
                [MagicType.EarthSpikeSkill] = clips[MagicAudioName.Mir3BlowEarthCast],
                [MagicType.FireWallSkill] = clips[MagicAudioName.Mir3FireWallCast],
                [MagicType.ExpelUndead] = clips[MagicAudioName.Mir3ExpelUndeadCast],
                [MagicType.BlinkSkill] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.Mir3MagicShield] = clips[MagicAudioName.Mir3MagicShield],
                [MagicType.DragonFireSkill] = clips[MagicAudioName.Mir3FireStormCast],
                [MagicType.StarBurstSkill] = clips[MagicAudioName.Mir3LightningWaveCast],
                [MagicType.IceRainSkill] = clips[MagicAudioName.Mir3IceStormCast],
                [MagicType.DragonTornadoSkill] = clips[MagicAudioName.Mir3DragonTornadoCast],
                [MagicType.FrostUndulationSkill] = clips[MagicAudioName.Mir3FrozenEarthCast],
                [MagicType.NapalmEruptionSkill] = clips[MagicAudioName.Mir3ChainLightningCast],
                [MagicType.FireballBulwarkSkill] = clips[MagicAudioName.Mir3AdamantineFireBallCast],
                [MagicType.StonewallSkill] = clips[MagicAudioName.Mir3Defiance],
                [MagicType.TectonicEnergySkill] = clips[MagicAudioName.Mir3BlowEarthCast],
                [MagicType.LightningStorm] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [MagicType.Mir3LightningStrike] = clips[MagicAudioName.Mir3LightningStrikeCast],
                [MagicType.UltimateHeal] = clips[MagicAudioName.Mir3HealCast],
                [MagicType.DevilDust] = clips[MagicAudioName.Mir3PoisonDustCast],
                [MagicType.ExplosiveTalisman] = clips[MagicAudioName.Mir3ExplosiveTalismanCast],
                [MagicType.EvilSlayerBomb] = clips[MagicAudioName.Mir3EvilSlayerCast],
                [MagicType.LofeInterwining] = clips[MagicAudioName.Mir3Invisibility],
                [MagicType.VioletSkill] = clips[MagicAudioName.Mir3TrapOctagonCast],
                [MagicType.GetreatestEvilSlayerBomb] = clips[MagicAudioName.Mir3GreaterEvilSlayerCast],
                [MagicType.RedTalismanSkill] = clips[MagicAudioName.Mir3TrapOctagonCast],
                [MagicType.RedRabbitCamouflage] = clips[MagicAudioName.Mir3TaoistCombatKick],
                [MagicType.Mir3MassHeal] = clips[MagicAudioName.Mir3MassHealCast],
                [MagicType.Mir3GroupInvisibility] = clips[MagicAudioName.Mir3Resurrection],
                [MagicType.Mir3Sanitation] = clips[MagicAudioName.Mir3PurificationCast],
                [MagicType.ShilenceCurse] = clips[MagicAudioName.Mir3Invisibility],
                [MagicType.YellowTalismanSkill] = clips[MagicAudioName.Mir3CelestialLight],
                [MagicType.GreatageEvilSlayerBomb] = clips[MagicAudioName.Mir3EvilSlayerCast],
                [MagicType.GreenTalismanSkill] = clips[MagicAudioName.Mir3ExplosiveTalismanCast],
                [MagicType.PoisonousCloudSkill] = clips[MagicAudioName.Mir3PoisonousCloud],
                [MagicType.Mir3Cloak] = clips[MagicAudioName.Mir3Cloak],
                [MagicType.SweetBrierSkill] = clips[gender == CharacterGender.Male ? MagicAudioName.Mir3SweetBrierMale : MagicAudioName.Mir3SweetBrierFemale],
                [MagicType.GorgonFlowerSkill] = clips[MagicAudioName.Mir3WraithGrip],
                [MagicType.HellFireSkill] = clips[MagicAudioName.Mir3HellFire],
                [MagicType.ViciousDetonationSkill] = clips[MagicAudioName.Mir3Abyss],
                [MagicType.PostureSlayingBlow] = clips[MagicAudioName.Mir3BladeStorm],
                [MagicType.DragonRepulseSkill] = clips[MagicAudioName.Mir3DragonRepulse],
                [MagicType.RagingWindSkill] = clips[MagicAudioName.Mir3RagingWind],
                [MagicType.EvasionReflectionSkill] = clips[MagicAudioName.Mir3Evasion]
            };
            // Extra per-cue clips, keyed by both type and cue. A type can have cue clips without a
            // main clip: RedMoonSkill, Vampire and Toxic appear only here. A type can also have a
            // main clip with no cues.
            IReadOnlyDictionary<(MagicType, MagicAudioCue), RuntimeAudio> mir3CueClips = new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>
            {
                // Only the listed pairs have a clip. Any other cue of a type is simply absent from
                // this map.
                [(MagicType.RedMoonSkill, MagicAudioCue.World)] = clips[MagicAudioName.Mir3Assault],
                [(MagicType.DefianceBlow, MagicAudioCue.World)] = clips[MagicAudioName.Mir3SwiftBlade],
                [(MagicType.Mir3FireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3FireBallTravel],
                [(MagicType.Mir3FireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FireBallImpact],
                [(MagicType.LightningBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3LightningBallTravel],
                [(MagicType.LightningBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningBallImpact],
                [(MagicType.IceBoltSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3IceBoltTravel],
                [(MagicType.IceBoltSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceBoltImpact],
                [(MagicType.GustBlastSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3GustBlastTravel],
                [(MagicType.GustBlastSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3GustBlastImpact],
                [(MagicType.AdvancedFireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3AdamantineFireBallTravel],
                [(MagicType.AdvancedFireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3AdamantineFireBallImpact],
                [(MagicType.FireballBulwarkSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3AdamantineFireBallTravel],
                [(MagicType.FireballBulwarkSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3AdamantineFireBallImpact],
                [(MagicType.AdvancedLightning, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.StoneBlitzSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3IceBladesTravel],
                [(MagicType.StoneBlitzSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceBladesImpact],
                [(MagicType.CycloneSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3CycloneImpact],
                [(MagicType.DragonLightningSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningBeam],
                [(MagicType.FrozenEarthSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FrozenEarthImpact],
                [(MagicType.FrostUndulationSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FrozenEarthImpact],
                [(MagicType.EarthSpikeSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3BlowEarthImpact],
                [(MagicType.EarthSpikeSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3BlowEarthImpact],
                [(MagicType.ExpelUndead, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ExpelUndeadImpact],
                [(MagicType.DragonFireSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FireStormImpact],
                [(MagicType.StarBurstSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningWaveImpact],
                [(MagicType.IceRainSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceStormImpact],
                [(MagicType.DragonTornadoSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3DragonTornadoImpact],
                [(MagicType.NapalmEruptionSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ChainLightningImpact],
                [(MagicType.LightningStorm, MagicAudioCue.World)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.Mir3LightningStrike, MagicAudioCue.World)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.UltimateHeal, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3HealImpact],
                [(MagicType.DevilDust, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3PoisonDustImpact],
                [(MagicType.ExplosiveTalisman, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ExplosiveTalismanTravel],
                [(MagicType.ExplosiveTalisman, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ExplosiveTalismanImpact],
                [(MagicType.EvilSlayerBomb, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3EvilSlayerTravel],
                [(MagicType.EvilSlayerBomb, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3EvilSlayerImpact],
                [(MagicType.Vampire, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3MagicResistanceTravel],
                [(MagicType.Vampire, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MagicResistanceImpact],
                [(MagicType.Toxic, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3MassInvisibilityTravel],
                [(MagicType.Toxic, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MassInvisibilityImpact],
                [(MagicType.GetreatestEvilSlayerBomb, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3GreaterEvilSlayerTravel],
                [(MagicType.GetreatestEvilSlayerBomb, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3GreaterEvilSlayerImpact],
                [(MagicType.Resilience, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ResilienceTravel],
                [(MagicType.Resilience, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ResilienceImpact],
                [(MagicType.RedTalismanSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3TrapOctagonImpact],
                [(MagicType.Weakness, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ElementalBuffTravel],
                [(MagicType.Weakness, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ElementalBuffImpact],
                [(MagicType.ElementalBuff, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ElementalBuffTravel],
                [(MagicType.ElementalBuff, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ElementalBuffImpact],
                [(MagicType.Mir3MassHeal, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MassHealImpact],
                [(MagicType.Mir3Sanitation, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3PurificationImpact],
                [(MagicType.GreatageEvilSlayerBomb, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3EvilSlayerImpact],
                [(MagicType.GreenTalismanSkill, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ExplosiveTalismanTravel],
                [(MagicType.GreenTalismanSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ImprovedExplosiveTalismanImpact],
                [(MagicType.FullBloomSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FullBloom],
                [(MagicType.WhiteLotusSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3WhiteLotus],
                [(MagicType.RedLotusSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3RedLotus],
                [(MagicType.SweetBrierSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3SweetBrier],
                [(MagicType.KarmaSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3Karma],
                [(MagicType.DanceOfSwallowSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3DanceOfSwallow],
                [(MagicType.DragonRepulseSkill, MagicAudioCue.Secondary)] = clips[MagicAudioName.Mir3DragonRepulseSpike],
                [(MagicType.LightWaveSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FlashOfLight]
            };
            // Mir3 passes null as the second argument. Only the Mir2 path fills that slot, with
            // the Entrapment impact clip.
            return new(mir3Clips, null, mir3CueClips, true, loadRevision);
        }
        // This is reached only by a profile that is neither Mir3 nor Mir2. Such a profile read no
        // clips, yet it returns true rather than the false used for a missing or failed file.
        if (profile != MirProfile.Mir2)
            return new(new(), null, new(), true, loadRevision);

        // The same gender choice as in the Mir3 path, made for each voiced clip. Both variants of
        // each are listed in the Mir2 warrior or assassin entries, so the lookup cannot miss
        // because of gender.
        var immortalWhisper = gender == CharacterGender.Male ? MagicAudioName.SlayingMale : MagicAudioName.SlayingFemale;
        var lionRoar = gender == CharacterGender.Male ? MagicAudioName.LionRoarMale : MagicAudioName.LionRoarFemale;
        var flashDash = gender == CharacterGender.Male ? MagicAudioName.FlashDashMale : MagicAudioName.FlashDashFemale;
        // Every name used here must be in one of the four Mir2 lists, or the lookup throws and the
        // Mir2 profile falls back to an empty set.
        var mir2Clips = new Dictionary<MagicType, RuntimeAudio>
        {
            [MagicType.MortalBlow] = clips[immortalWhisper],
            [MagicType.CripplingBlow] = clips[MagicAudioName.Thrusting],
            [MagicType.PowerStrike] = clips[MagicAudioName.HalfMoon],
            [MagicType.DoubleKarma] = clips[MagicAudioName.TwinDrakeBlade],
            [MagicType.FlamingSword] = clips[MagicAudioName.FlamingSword],
            [MagicType.SeismicPalm] = clips[MagicAudioName.CrossHalfMoon],
            [MagicType.Entrapment] = clips[MagicAudioName.EntrapmentCast],
            [MagicType.EntrapmentImpact] = clips[lionRoar],
            [MagicType.FurySlash] = clips[MagicAudioName.BladeAvalanche],
            [MagicType.DefianceAura] = clips[MagicAudioName.ProtectionField],
            [MagicType.NMP_UnbreakableSpirit] = clips[MagicAudioName.Rage],
            [MagicType.FireBall] = clips[MagicAudioName.FireBallCast],
            [MagicType.Repulsion] = clips[MagicAudioName.Repulsion],
            [MagicType.ShoulderDash] = clips[MagicAudioName.GreatFireBallCast],
            [MagicType.HellFire] = clips[MagicAudioName.HellFireCast],
            [MagicType.Teleport] = clips[MagicAudioName.TeleportCast],
            [MagicType.FireBlast] = clips[MagicAudioName.FireBangCast],
            [MagicType.FireWall] = clips[MagicAudioName.FireWallCast],
            [MagicType.FrostCrunch] = clips[MagicAudioName.FrostCrunchCast],
            [MagicType.ThunderStrike] = clips[MagicAudioName.ThunderStorm],
            [MagicType.MagicShield] = clips[MagicAudioName.MagicShield],
            [MagicType.ExorcismShot] = clips[MagicAudioName.TurnUndeadCast],
            [MagicType.VampireShot] = clips[MagicAudioName.VampirismCast],
            [MagicType.IceStorm] = clips[MagicAudioName.IceStormCast],
            [MagicType.NineTailCast] = clips[MagicAudioName.FlameField],
            [MagicType.SnowStorm] = clips[MagicAudioName.BlizzardCast],
            [MagicType.FireBlitzStrike] = clips[MagicAudioName.MeteorStrikeCast],
            [MagicType.ManaBlaster] = clips[MagicAudioName.MagicBooster],
            [MagicType.SoulGuard] = clips[MagicAudioName.Mirroring],
            [MagicType.Heal] = clips[MagicAudioName.HealingCast],
            [MagicType.PoisonousCloud] = clips[MagicAudioName.PoisoningCast],
            [MagicType.BigHeal] = clips[MagicAudioName.SoulFireBallCast],
            [MagicType.Hiding] = clips[MagicAudioName.Hiding],
            [MagicType.MassCurse] = clips[MagicAudioName.MassHidingTravel],
            [MagicType.SoulShield] = clips[MagicAudioName.SoulShieldTravel],
            [MagicType.Revelation] = clips[MagicAudioName.RevelationCast],
            [MagicType.BlessedArmour] = clips[MagicAudioName.BlessedArmourTravel],
            [MagicType.EnergyRepulsor] = clips[MagicAudioName.EnergyRepulsor],
            [MagicType.Trap] = clips[MagicAudioName.TrapCast],
            [MagicType.Purification] = clips[MagicAudioName.PurificationCast],
            [MagicType.MassHealing] = clips[MagicAudioName.MassHealingCast],
            [MagicType.Hallucination] = clips[MagicAudioName.HallucinationTravel],
            [MagicType.UltimateEnchancer] = clips[MagicAudioName.UltimateEnchancer],
            [MagicType.MonsterMagic_Reincarnation] = clips[MagicAudioName.ReincarnationChannel],
            [MagicType.NMP_ContagiousMiasma] = clips[MagicAudioName.PoisonCloud],
            [MagicType.Plague] = clips[MagicAudioName.PlagueTravel],
            [MagicType.DoubleSlash] = clips[MagicAudioName.DoubleSlashFirst],
            [MagicType.Swiftness] = clips[MagicAudioName.Haste],
            [MagicType.FlashDash] = clips[flashDash],
            [MagicType.LightBody] = clips[MagicAudioName.LightBody],
            [MagicType.HeavenlySword] = clips[MagicAudioName.HeavenlySword],
            [MagicType.FireBurst] = clips[MagicAudioName.FireBurst],
            [MagicType.MirroringAtk] = clips[MagicAudioName.AssassinTrap],
            [MagicType.PoisonSword] = clips[MagicAudioName.PoisonSword],
            [MagicType.MoonLight] = clips[MagicAudioName.MoonLight],
            [MagicType.SwiftFeet] = clips[MagicAudioName.SwiftFeet],
            [MagicType.CresentSlash] = clips[MagicAudioName.CresentSlash],
            [MagicType.DanceOfSwallow] = clips[MagicAudioName.DanceOfSwallowsOut]
        };
        // Mir2 cue clips. Some types appear only here, such as ThunderBolt, FireSwordSkill,
        // NineTail, Curse, EnergyShield, ElementalSuperiority, MPEater and Hemorrhage. This means
        // the cue lookup cannot assume that a type also has a main clip.
        IReadOnlyDictionary<(MagicType, MagicAudioCue), RuntimeAudio> cueClips = new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>
        {
            // Travel and Impact clips for the same type are separate entries. Adding one does not
            // add the other.
            [(MagicType.FireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.FireBallTravel],
            [(MagicType.FireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.FireBallImpact],
            [(MagicType.ShoulderDash, MagicAudioCue.Travel)] = clips[MagicAudioName.GreatFireBallTravel],
            [(MagicType.ShoulderDash, MagicAudioCue.Impact)] = clips[MagicAudioName.GreatFireBallImpact],
            [(MagicType.HellFire, MagicAudioCue.Impact)] = clips[MagicAudioName.HellFireEffect],
            [(MagicType.ThunderBolt, MagicAudioCue.Impact)] = clips[MagicAudioName.ThunderBolt],
            [(MagicType.Teleport, MagicAudioCue.World)] = clips[MagicAudioName.TeleportIn],
            [(MagicType.FireBlast, MagicAudioCue.Impact)] = clips[MagicAudioName.FireBangEffect],
            [(MagicType.FireWall, MagicAudioCue.Impact)] = clips[MagicAudioName.FireWallEffect],
            [(MagicType.FireSwordSkill, MagicAudioCue.Impact)] = clips[MagicAudioName.Lightning],
            [(MagicType.FrostCrunch, MagicAudioCue.Travel)] = clips[MagicAudioName.FrostCrunchTravel],
            [(MagicType.FrostCrunch, MagicAudioCue.Impact)] = clips[MagicAudioName.FrostCrunchImpact],
            [(MagicType.ExorcismShot, MagicAudioCue.Impact)] = clips[MagicAudioName.TurnUndeadEffect],
            [(MagicType.VampireShot, MagicAudioCue.Impact)] = clips[MagicAudioName.VampirismEffect],
            [(MagicType.VampireShot, MagicAudioCue.Return)] = clips[MagicAudioName.VampirismReturn],
            [(MagicType.IceStorm, MagicAudioCue.Impact)] = clips[MagicAudioName.IceStormEffect],
            [(MagicType.NineTail, MagicAudioCue.Impact)] = clips[MagicAudioName.FlameDisruptor],
            [(MagicType.FireBlitzStrike, MagicAudioCue.Travel)] = clips[MagicAudioName.MeteorStrikeTarget],
            [(MagicType.FireBlitzStrike, MagicAudioCue.World)] = clips[MagicAudioName.MeteorStrikeWorld],
            [(MagicType.SoulGuard, MagicAudioCue.Return)] = clips[MagicAudioName.MirroringReturn],
            [(MagicType.Heal, MagicAudioCue.Impact)] = clips[MagicAudioName.HealingTarget],
            [(MagicType.PoisonousCloud, MagicAudioCue.Impact)] = clips[MagicAudioName.PoisoningTarget],
            [(MagicType.BigHeal, MagicAudioCue.Travel)] = clips[MagicAudioName.SoulFireBallTravel],
            [(MagicType.BigHeal, MagicAudioCue.Impact)] = clips[MagicAudioName.SoulFireBallImpact],
            [(MagicType.MassCurse, MagicAudioCue.Impact)] = clips[MagicAudioName.MassHidingImpact],
            [(MagicType.SoulShield, MagicAudioCue.Impact)] = clips[MagicAudioName.SoulShieldImpact],
            [(MagicType.BlessedArmour, MagicAudioCue.Impact)] = clips[MagicAudioName.BlessedArmourImpact],
            [(MagicType.Trap, MagicAudioCue.Impact)] = clips[MagicAudioName.TrapEffect],
            [(MagicType.MassHealing, MagicAudioCue.Impact)] = clips[MagicAudioName.MassHealingEffect],
            [(MagicType.Hallucination, MagicAudioCue.Impact)] = clips[MagicAudioName.HallucinationImpact],
            [(MagicType.MonsterMagic_Reincarnation, MagicAudioCue.World)] = clips[MagicAudioName.ReincarnationWorld],
            [(MagicType.Curse, MagicAudioCue.Impact)] = clips[MagicAudioName.CurseImpact],
            [(MagicType.Plague, MagicAudioCue.Impact)] = clips[MagicAudioName.PlagueImpact],
            [(MagicType.EnergyShield, MagicAudioCue.Impact)] = clips[MagicAudioName.EnergyShieldTarget],
            [(MagicType.DoubleSlash, MagicAudioCue.Secondary)] = clips[MagicAudioName.DoubleSlashSecond],
            [(MagicType.ElementalSuperiority, MagicAudioCue.World)] = clips[MagicAudioName.FatalSword],
            [(MagicType.MPEater, MagicAudioCue.World)] = clips[MagicAudioName.MPEaterTarget],
            [(MagicType.MPEater, MagicAudioCue.Return)] = clips[MagicAudioName.MPEaterReturn],
            [(MagicType.Hemorrhage, MagicAudioCue.World)] = clips[MagicAudioName.Hemorrhage],
            [(MagicType.DanceOfSwallow, MagicAudioCue.World)] = clips[MagicAudioName.DanceOfSwallowsIn]
        };
        // EntrapmentImpact is passed on its own here as well as keyed through lionRoar in
        // mir2Clips. Both are read from the same library before it is disposed.
        return new(mir2Clips, clips[MagicAudioName.EntrapmentImpact], cueClips, true, loadRevision);
    }

    /// <summary>
    /// Every Mir2 name that the mapping tables use must be listed in exactly one of these four
    /// arrays. A listed name that is never mapped is still read on every load.
    /// </summary>
    private static readonly MagicAudioName[] Mir2WarriorEntries =
    [
        MagicAudioName.SlayingMale, MagicAudioName.SlayingFemale, MagicAudioName.Thrusting, MagicAudioName.HalfMoon, MagicAudioName.TwinDrakeBlade,
        MagicAudioName.FlamingSword, MagicAudioName.CrossHalfMoon, MagicAudioName.EntrapmentCast, MagicAudioName.EntrapmentImpact, MagicAudioName.LionRoarMale,
        MagicAudioName.LionRoarFemale, MagicAudioName.BladeAvalanche, MagicAudioName.ProtectionField, MagicAudioName.Rage
    ];

    private static readonly MagicAudioName[] Mir2WizardEntries =
    [
        MagicAudioName.FireBallCast, MagicAudioName.FireBallTravel, MagicAudioName.FireBallImpact, MagicAudioName.Repulsion, MagicAudioName.GreatFireBallCast,
        MagicAudioName.GreatFireBallTravel, MagicAudioName.GreatFireBallImpact, MagicAudioName.HellFireCast, MagicAudioName.HellFireEffect,
        MagicAudioName.ThunderBolt, MagicAudioName.TeleportCast, MagicAudioName.TeleportIn, MagicAudioName.FireBangCast, MagicAudioName.FireBangEffect,
        MagicAudioName.FireWallCast, MagicAudioName.FireWallEffect, MagicAudioName.Lightning, MagicAudioName.FrostCrunchCast, MagicAudioName.FrostCrunchTravel,
        MagicAudioName.FrostCrunchImpact, MagicAudioName.ThunderStorm, MagicAudioName.MagicShield, MagicAudioName.TurnUndeadCast, MagicAudioName.TurnUndeadEffect,
        MagicAudioName.VampirismCast, MagicAudioName.VampirismEffect, MagicAudioName.VampirismReturn, MagicAudioName.IceStormCast, MagicAudioName.IceStormEffect,
        MagicAudioName.FlameDisruptor, MagicAudioName.FlameField, MagicAudioName.BlizzardCast, MagicAudioName.MeteorStrikeCast, MagicAudioName.MeteorStrikeTarget,
        MagicAudioName.MeteorStrikeWorld, MagicAudioName.MagicBooster, MagicAudioName.Mirroring, MagicAudioName.MirroringReturn
    ];

    private static readonly MagicAudioName[] Mir2TaoistEntries =
    [
        MagicAudioName.HealingCast, MagicAudioName.HealingTarget, MagicAudioName.PoisoningCast, MagicAudioName.PoisoningTarget, MagicAudioName.SoulFireBallCast,
        MagicAudioName.SoulFireBallTravel, MagicAudioName.SoulFireBallImpact, MagicAudioName.Hiding, MagicAudioName.MassHidingTravel, MagicAudioName.MassHidingImpact,
        MagicAudioName.SoulShieldTravel, MagicAudioName.SoulShieldImpact, MagicAudioName.RevelationCast, MagicAudioName.BlessedArmourTravel,
        MagicAudioName.BlessedArmourImpact, MagicAudioName.EnergyRepulsor, MagicAudioName.TrapCast, MagicAudioName.TrapEffect, MagicAudioName.PurificationCast,
        MagicAudioName.MassHealingCast, MagicAudioName.MassHealingEffect, MagicAudioName.HallucinationTravel, MagicAudioName.HallucinationImpact,
        MagicAudioName.UltimateEnchancer, MagicAudioName.ReincarnationWorld, MagicAudioName.ReincarnationChannel, MagicAudioName.CurseImpact,
        MagicAudioName.PoisonCloud, MagicAudioName.PlagueTravel, MagicAudioName.PlagueImpact, MagicAudioName.EnergyShieldTarget
    ];

    private static readonly MagicAudioName[] Mir2AssassinEntries =
    [
        MagicAudioName.FatalSword, MagicAudioName.DoubleSlashFirst, MagicAudioName.DoubleSlashSecond, MagicAudioName.Haste, MagicAudioName.FlashDashMale,
        MagicAudioName.FlashDashFemale, MagicAudioName.LightBody, MagicAudioName.HeavenlySword, MagicAudioName.FireBurst, MagicAudioName.AssassinTrap,
        MagicAudioName.PoisonSword, MagicAudioName.MoonLight, MagicAudioName.MPEaterTarget, MagicAudioName.MPEaterReturn, MagicAudioName.SwiftFeet,
        MagicAudioName.Hemorrhage, MagicAudioName.CresentSlash, MagicAudioName.DanceOfSwallowsOut, MagicAudioName.DanceOfSwallowsIn
    ];

    /// <summary>
    /// The Mir3 lists follow the same rule as the Mir2 lists. They are read only when the profile
    /// is Mir3, so a name placed in the wrong profile's list fails the lookup at mapping time.
    /// </summary>
    private static readonly MagicAudioName[] Mir3WarriorEntries =
    [
        MagicAudioName.Mir3SlayingMale, MagicAudioName.Mir3SlayingFemale, MagicAudioName.Mir3Thrusting, MagicAudioName.Mir3HalfMoon, MagicAudioName.Mir3FlamingSword,
        MagicAudioName.Mir3DragonRise, MagicAudioName.Mir3BladeStorm, MagicAudioName.Mir3DestructiveSurge, MagicAudioName.Mir3Teleportation, MagicAudioName.Mir3Defiance,
        MagicAudioName.Mir3Might, MagicAudioName.Mir3Assault, MagicAudioName.Mir3SwiftBlade, MagicAudioName.Mir3ReflectDamage
    ];

    private static readonly MagicAudioName[] Mir3WizardEntries =
    [
        MagicAudioName.Mir3FireBallCast, MagicAudioName.Mir3FireBallTravel, MagicAudioName.Mir3FireBallImpact, MagicAudioName.Mir3LightningBallCast,
        MagicAudioName.Mir3LightningBallTravel, MagicAudioName.Mir3LightningBallImpact, MagicAudioName.Mir3IceBoltCast, MagicAudioName.Mir3IceBoltTravel,
        MagicAudioName.Mir3IceBoltImpact, MagicAudioName.Mir3GustBlastCast, MagicAudioName.Mir3GustBlastTravel, MagicAudioName.Mir3GustBlastImpact,
        MagicAudioName.Mir3Repulsion, MagicAudioName.Mir3AdamantineFireBallCast, MagicAudioName.Mir3AdamantineFireBallTravel, MagicAudioName.Mir3AdamantineFireBallImpact,
        MagicAudioName.Mir3LightningStrikeCast, MagicAudioName.Mir3LightningStrikeImpact, MagicAudioName.Mir3IceBladesCast, MagicAudioName.Mir3IceBladesTravel,
        MagicAudioName.Mir3IceBladesImpact, MagicAudioName.Mir3CycloneCast, MagicAudioName.Mir3CycloneImpact, MagicAudioName.Mir3ScortchedEarth,
        MagicAudioName.Mir3LightningBeam, MagicAudioName.Mir3FrozenEarthCast, MagicAudioName.Mir3FrozenEarthImpact, MagicAudioName.Mir3BlowEarthCast,
        MagicAudioName.Mir3BlowEarthImpact, MagicAudioName.Mir3FireWallCast, MagicAudioName.Mir3ExpelUndeadCast, MagicAudioName.Mir3ExpelUndeadImpact,
        MagicAudioName.Mir3MagicShield, MagicAudioName.Mir3FireStormCast, MagicAudioName.Mir3FireStormImpact, MagicAudioName.Mir3LightningWaveCast,
        MagicAudioName.Mir3LightningWaveImpact, MagicAudioName.Mir3IceStormCast, MagicAudioName.Mir3IceStormImpact, MagicAudioName.Mir3DragonTornadoCast,
        MagicAudioName.Mir3DragonTornadoImpact, MagicAudioName.Mir3ChainLightningCast, MagicAudioName.Mir3ChainLightningImpact
    ];

    private static readonly MagicAudioName[] Mir3TaoistEntries =
    [
        MagicAudioName.Mir3HealCast, MagicAudioName.Mir3HealImpact, MagicAudioName.Mir3PoisonDustCast, MagicAudioName.Mir3PoisonDustImpact,
        MagicAudioName.Mir3ExplosiveTalismanCast, MagicAudioName.Mir3ExplosiveTalismanTravel, MagicAudioName.Mir3ExplosiveTalismanImpact,
        MagicAudioName.Mir3EvilSlayerCast, MagicAudioName.Mir3EvilSlayerTravel, MagicAudioName.Mir3EvilSlayerImpact, MagicAudioName.Mir3GreaterEvilSlayerCast,
        MagicAudioName.Mir3GreaterEvilSlayerTravel, MagicAudioName.Mir3GreaterEvilSlayerImpact, MagicAudioName.Mir3MagicResistanceTravel,
        MagicAudioName.Mir3MagicResistanceImpact, MagicAudioName.Mir3ResilienceTravel, MagicAudioName.Mir3ResilienceImpact, MagicAudioName.Mir3Invisibility,
        MagicAudioName.Mir3MassInvisibilityTravel, MagicAudioName.Mir3MassInvisibilityImpact, MagicAudioName.Mir3TrapOctagonCast, MagicAudioName.Mir3TrapOctagonImpact,
        MagicAudioName.Mir3TaoistCombatKick, MagicAudioName.Mir3MassHealCast, MagicAudioName.Mir3MassHealImpact, MagicAudioName.Mir3ElementalBuffTravel,
        MagicAudioName.Mir3ElementalBuffImpact, MagicAudioName.Mir3Resurrection, MagicAudioName.Mir3PurificationCast, MagicAudioName.Mir3PurificationImpact,
        MagicAudioName.Mir3CelestialLight, MagicAudioName.Mir3ImprovedExplosiveTalismanImpact
    ];

    /// <summary>
    /// Mir3SweetBrier and both gendered SweetBrier clips are all listed. The plain clip is used for
    /// the Impact cue, and the gendered one is used for the main clip.
    /// </summary>
    private static readonly MagicAudioName[] Mir3AssassinEntries =
    [
        MagicAudioName.Mir3PoisonousCloud, MagicAudioName.Mir3Cloak, MagicAudioName.Mir3FullBloom, MagicAudioName.Mir3WhiteLotus, MagicAudioName.Mir3RedLotus,
        MagicAudioName.Mir3SweetBrier, MagicAudioName.Mir3SweetBrierMale, MagicAudioName.Mir3SweetBrierFemale, MagicAudioName.Mir3Karma,
        MagicAudioName.Mir3WraithGrip, MagicAudioName.Mir3HellFire, MagicAudioName.Mir3Abyss, MagicAudioName.Mir3DanceOfSwallow, MagicAudioName.Mir3DragonRepulse,
        MagicAudioName.Mir3DragonRepulseSpike, MagicAudioName.Mir3FlashOfLight, MagicAudioName.Mir3RagingWind, MagicAudioName.Mir3Evasion
    ];
}
