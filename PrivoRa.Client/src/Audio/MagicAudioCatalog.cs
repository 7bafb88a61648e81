/*
 * Loads the spell sound clips for a character from two per-profile archives and merges them into
 * one MagicAudioSet. Load runs LoadProfile once for Mir2 and once for Mir3. Each call stamps its
 * result with the patch revision read at its start, and turns recoverable load failures into an
 * empty set. LoadCore opens that profile's Magic.maau archive and eagerly reads every clip name in
 * the profile's four class arrays into a lookup keyed by MagicAudioName. It then builds two maps
 * from that lookup: one primary clip per MagicType, and extra clips per MagicType and
 * MagicAudioCue pair. Gender only chooses between male and female variants of a few clips; both
 * variants are always read.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

/// <summary>
/// Holds only the fixed clip name lists and no mutable state, so each Load call reopens the
/// archives and reads every clip again; nothing is cached between calls.
/// </summary>
internal static class MagicAudioCatalog
{
    /// <summary>
    /// Both profiles are loaded on every call, Mir2 before Mir3. A recoverable failure in one
    /// profile does not stop the other, because LoadProfile returns an empty set instead of
    /// throwing. How the two sets are merged, and which one wins where keys overlap, is decided by
    /// MagicAudioSet.CombineProfiles.
    /// </summary>
    public static MagicAudioSet Load(string soundDirectory, CharacterGender gender)
        => MagicAudioSet.CombineProfiles(LoadProfile(soundDirectory, MirProfile.Mir2, gender), LoadProfile(soundDirectory, MirProfile.Mir3, gender));

    /// <summary>
    /// Wraps LoadCore so that a broken archive, where IsRecoverable accepts the exception, degrades
    /// to no sounds for that one profile instead of failing the whole Load.
    /// </summary>
    private static MagicAudioSet LoadProfile(string soundDirectory, MirProfile profile, CharacterGender gender)
    {
        // The revision is read once, before any file access, and the same value goes to LoadCore
        // and to the fallback set. Every set built here therefore carries the revision that was
        // installed when loading began, even if the installed revision changes while the archive
        // is being read.
        var loadRevision = PatchClient.InstalledRevision;
        try
        {
            // Exceptions from LoadCore that IsRecoverable rejects are not caught here and
            // propagate out of Load, so the other profile is not loaded either.
            return LoadCore(soundDirectory, profile, gender, loadRevision);
        }
        catch (Exception ex) when (PresentationAssetRecovery.IsRecoverable(ex))
        {
            // The path is rebuilt here with the same expression LoadCore uses, so the report names
            // this profile's archive. Keep the two expressions in step if the file name or folder
            // layout changes.
            PresentationAssetRecovery.Demand(ex, Path.Combine(soundDirectory, profile.ToString(), "Magic.maau"));
            // Fallback set: empty primary and cue maps, null for the single clip argument and the
            // flag false. This is the same shape LoadCore returns when the file is missing.
            return new(new Dictionary<MagicType, RuntimeAudio>(), null, new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>(), false, loadRevision);
        }
    }

    /// <summary>
    /// Returns a set whose flag is false only when the archive file is absent; once the file opens,
    /// the flag is true, even for a profile with no entry list. Every clip the profile needs is
    /// read up front and then mapped. A name used in a map but missing from that profile's entry
    /// arrays makes the dictionary indexer throw KeyNotFoundException.
    /// </summary>
    private static MagicAudioSet LoadCore(string soundDirectory, MirProfile profile, CharacterGender gender, long loadRevision)
    {
        // Example: soundDirectory "Sound" with profile Mir3 gives Sound/Mir3/Magic.maau, using the
        // platform's directory separator. The folder name is the enum member's name, so renaming a
        // MirProfile member changes where the archive is looked for.
        var path = Path.Combine(soundDirectory, profile.ToString(), "Magic.maau");
        // A missing file is handled by this explicit check rather than by an exception from Open,
        // so this case does not go through the catch in LoadProfile.
        if (!File.Exists(path))
        {
            // DemandMissing receives the full archive path. The method then returns an empty set
            // with the flag false instead of throwing.
            PresentationAssetRecovery.DemandMissing(path);
            return new(new Dictionary<MagicType, RuntimeAudio>(), null, new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>(), false, loadRevision);
        }

        // using var keeps the library open until LoadCore returns, which covers every Read below.
        // All reads happen inside ToDictionary, before any mapping code runs.
        using var library = RuntimeAudioLibrary.Open(path);
        // The four class arrays are concatenated into a fresh array on each call. Their order does
        // not affect the result, but a name must not appear twice across them, because
        // ToDictionary below throws ArgumentException on a duplicate key.
        static MagicAudioName[] Mir2Entries() => [.. Mir2WarriorEntries, .. Mir2WizardEntries, .. Mir2TaoistEntries, .. Mir2AssassinEntries];
        static MagicAudioName[] Mir3Entries() => [.. Mir3WarriorEntries, .. Mir3WizardEntries, .. Mir3TaoistEntries, .. Mir3AssassinEntries];
        // ToDictionary runs immediately, so every listed clip is read now, whether or not a map
        // below uses it. Each key is looked up in the archive by its enum member name; for
        // example, MagicAudioName.FireBallCast is read as "FireBallCast", so renaming a member
        // changes which archive entry is read. A profile other than Mir2 or Mir3 yields an empty
        // array and so an empty clips map.
        var clips = (profile switch
        {
            MirProfile.Mir2 => Mir2Entries(),
            MirProfile.Mir3 => Mir3Entries(),
            _ => Array.Empty<MagicAudioName>()
        }).ToDictionary(name => name, name => library.Read(name.ToString()));
        // Mir3 builds its maps and returns inside this block, so the Mir2 code below runs only for
        // other profile values.
        if (profile == MirProfile.Mir3)
        {
            // Any gender other than Male selects the female clip. For example, a Female character
            // gets Mir3SlayingFemale as its Mir3Slaying sound.
            var slaying = gender == CharacterGender.Male ? MagicAudioName.Mir3SlayingMale : MagicAudioName.Mir3SlayingFemale;
            // Primary clip for each Mir3 MagicType. Several types reuse one clip:
            // Mir3Teleportation is shared by Interchange, Beckon, Teleportation and
            // GeoManipulation, and AdamantineFireBallCast by AdamantineFireBall and MeteorShower.
            // Indexer initialisers overwrite instead of throwing, so a repeated MagicType key
            // would silently keep only the last clip. Types that appear only in the cue map, such
            // as Mir3Assault or Mir3LightningBeam, get no primary clip.
            var mir3Clips = new Dictionary<MagicType, RuntimeAudio>
            {
                [MagicType.Mir3Slaying] = clips[slaying],
                [MagicType.Mir3Thrusting] = clips[MagicAudioName.Mir3Thrusting],
                [MagicType.Mir3HalfMoon] = clips[MagicAudioName.Mir3HalfMoon],
                [MagicType.Mir3FlamingSword] = clips[MagicAudioName.Mir3FlamingSword],
                [MagicType.Mir3DragonRise] = clips[MagicAudioName.Mir3DragonRise],
                [MagicType.Mir3BladeStorm] = clips[MagicAudioName.Mir3BladeStorm],
                [MagicType.Mir3DestructiveSurge] = clips[MagicAudioName.Mir3DestructiveSurge],
                [MagicType.Mir3Interchange] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.Mir3Beckon] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.Mir3Defiance] = clips[MagicAudioName.Mir3Defiance],
                [MagicType.Mir3Might] = clips[MagicAudioName.Mir3Might],
                [MagicType.Mir3ReflectDamage] = clips[MagicAudioName.Mir3ReflectDamage],
                [MagicType.Mir3FireBall] = clips[MagicAudioName.Mir3FireBallCast],
                [MagicType.Mir3LightningBall] = clips[MagicAudioName.Mir3LightningBallCast],
                [MagicType.Mir3IceBolt] = clips[MagicAudioName.Mir3IceBoltCast],
                [MagicType.Mir3GustBlast] = clips[MagicAudioName.Mir3GustBlastCast],
                [MagicType.Mir3Repulsion] = clips[MagicAudioName.Mir3Repulsion],
                [MagicType.Mir3Teleportation] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.Mir3AdamantineFireBall] = clips[MagicAudioName.Mir3AdamantineFireBallCast],
                [MagicType.Mir3ThunderBolt] = clips[MagicAudioName.Mir3LightningStrikeCast],
                [MagicType.Mir3IceBlades] = clips[MagicAudioName.Mir3IceBladesCast],
                [MagicType.Mir3Cyclone] = clips[MagicAudioName.Mir3CycloneCast],
                [MagicType.Mir3ScortchedEarth] = clips[MagicAudioName.Mir3ScortchedEarth],
                [MagicType.Mir3FrozenEarth] = clips[MagicAudioName.Mir3FrozenEarthCast],
                [MagicType.Mir3BlowEarth] = clips[MagicAudioName.Mir3BlowEarthCast],
                [MagicType.Mir3FireWall] = clips[MagicAudioName.Mir3FireWallCast],
                [MagicType.Mir3ExpelUndead] = clips[MagicAudioName.Mir3ExpelUndeadCast],
                [MagicType.Mir3GeoManipulation] = clips[MagicAudioName.Mir3Teleportation],
                [MagicType.Mir3MagicShield] = clips[MagicAudioName.Mir3MagicShield],
                [MagicType.Mir3FireStorm] = clips[MagicAudioName.Mir3FireStormCast],
                [MagicType.Mir3LightningWave] = clips[MagicAudioName.Mir3LightningWaveCast],
                [MagicType.Mir3IceStorm] = clips[MagicAudioName.Mir3IceStormCast],
                [MagicType.Mir3DragonTornado] = clips[MagicAudioName.Mir3DragonTornadoCast],
                [MagicType.Mir3GreaterFrozenEarth] = clips[MagicAudioName.Mir3FrozenEarthCast],
                [MagicType.Mir3ChainLightning] = clips[MagicAudioName.Mir3ChainLightningCast],
                [MagicType.Mir3MeteorShower] = clips[MagicAudioName.Mir3AdamantineFireBallCast],
                [MagicType.Mir3Renounce] = clips[MagicAudioName.Mir3Defiance],
                [MagicType.Mir3Tempest] = clips[MagicAudioName.Mir3BlowEarthCast],
                [MagicType.Mir3JudgementOfHeaven] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [MagicType.Mir3ThunderStrike] = clips[MagicAudioName.Mir3LightningStrikeCast],
                [MagicType.Mir3Heal] = clips[MagicAudioName.Mir3HealCast],
                [MagicType.Mir3PoisonDust] = clips[MagicAudioName.Mir3PoisonDustCast],
                [MagicType.Mir3ExplosiveTalisman] = clips[MagicAudioName.Mir3ExplosiveTalismanCast],
                [MagicType.Mir3EvilSlayer] = clips[MagicAudioName.Mir3EvilSlayerCast],
                [MagicType.Mir3Invisibility] = clips[MagicAudioName.Mir3Invisibility],
                [MagicType.Mir3Scarecrow] = clips[MagicAudioName.Mir3TrapOctagonCast],
                [MagicType.Mir3GreaterEvilSlayer] = clips[MagicAudioName.Mir3GreaterEvilSlayerCast],
                [MagicType.Mir3TrapOctagon] = clips[MagicAudioName.Mir3TrapOctagonCast],
                [MagicType.Mir3TaoistCombatKick] = clips[MagicAudioName.Mir3TaoistCombatKick],
                [MagicType.Mir3MassHeal] = clips[MagicAudioName.Mir3MassHealCast],
                [MagicType.Mir3Resurrection] = clips[MagicAudioName.Mir3Resurrection],
                [MagicType.Mir3Purification] = clips[MagicAudioName.Mir3PurificationCast],
                [MagicType.Mir3Transparency] = clips[MagicAudioName.Mir3Invisibility],
                [MagicType.Mir3CelestialLight] = clips[MagicAudioName.Mir3CelestialLight],
                [MagicType.Mir3LifeSteal] = clips[MagicAudioName.Mir3EvilSlayerCast],
                [MagicType.Mir3ImprovedExplosiveTalisman] = clips[MagicAudioName.Mir3ExplosiveTalismanCast],
                [MagicType.Mir3PoisonousCloud] = clips[MagicAudioName.Mir3PoisonousCloud],
                [MagicType.Mir3Cloak] = clips[MagicAudioName.Mir3Cloak],
                [MagicType.Mir3SweetBrier] = clips[gender == CharacterGender.Male ? MagicAudioName.Mir3SweetBrierMale : MagicAudioName.Mir3SweetBrierFemale],
                [MagicType.Mir3WraithGrip] = clips[MagicAudioName.Mir3WraithGrip],
                [MagicType.Mir3HellFire] = clips[MagicAudioName.Mir3HellFire],
                [MagicType.Mir3Abyss] = clips[MagicAudioName.Mir3Abyss],
                [MagicType.Mir3Rake] = clips[MagicAudioName.Mir3BladeStorm],
                [MagicType.Mir3DragonRepulse] = clips[MagicAudioName.Mir3DragonRepulse],
                [MagicType.Mir3RagingWind] = clips[MagicAudioName.Mir3RagingWind],
                [MagicType.Mir3Evasion] = clips[MagicAudioName.Mir3Evasion]
            };
            // Extra clips keyed by MagicType and MagicAudioCue, beyond the primary one. A pair may
            // reuse a clip: Mir3BlowEarth uses BlowEarthImpact for both Travel and Impact.
            // Mir3JudgementOfHeaven plays LightningStrikeImpact both as its primary clip and as
            // its World cue. SweetBrier's gendered clip is its primary sound, while its Impact cue
            // uses the neutral Mir3SweetBrier clip for both genders.
            IReadOnlyDictionary<(MagicType, MagicAudioCue), RuntimeAudio> mir3CueClips = new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>
            {
                // Mir3Assault and Mir3SwiftBlade get sound only through their World cue, since
                // neither has an entry in the primary map.
                [(MagicType.Mir3Assault, MagicAudioCue.World)] = clips[MagicAudioName.Mir3Assault],
                [(MagicType.Mir3SwiftBlade, MagicAudioCue.World)] = clips[MagicAudioName.Mir3SwiftBlade],
                [(MagicType.Mir3FireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3FireBallTravel],
                [(MagicType.Mir3FireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FireBallImpact],
                [(MagicType.Mir3LightningBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3LightningBallTravel],
                [(MagicType.Mir3LightningBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningBallImpact],
                [(MagicType.Mir3IceBolt, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3IceBoltTravel],
                [(MagicType.Mir3IceBolt, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceBoltImpact],
                [(MagicType.Mir3GustBlast, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3GustBlastTravel],
                [(MagicType.Mir3GustBlast, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3GustBlastImpact],
                [(MagicType.Mir3AdamantineFireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3AdamantineFireBallTravel],
                [(MagicType.Mir3AdamantineFireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3AdamantineFireBallImpact],
                [(MagicType.Mir3MeteorShower, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3AdamantineFireBallTravel],
                [(MagicType.Mir3MeteorShower, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3AdamantineFireBallImpact],
                [(MagicType.Mir3ThunderBolt, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.Mir3IceBlades, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3IceBladesTravel],
                [(MagicType.Mir3IceBlades, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceBladesImpact],
                [(MagicType.Mir3Cyclone, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3CycloneImpact],
                [(MagicType.Mir3LightningBeam, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningBeam],
                [(MagicType.Mir3FrozenEarth, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FrozenEarthImpact],
                [(MagicType.Mir3GreaterFrozenEarth, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FrozenEarthImpact],
                [(MagicType.Mir3BlowEarth, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3BlowEarthImpact],
                [(MagicType.Mir3BlowEarth, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3BlowEarthImpact],
                [(MagicType.Mir3ExpelUndead, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ExpelUndeadImpact],
                [(MagicType.Mir3FireStorm, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FireStormImpact],
                [(MagicType.Mir3LightningWave, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3LightningWaveImpact],
                [(MagicType.Mir3IceStorm, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3IceStormImpact],
                [(MagicType.Mir3DragonTornado, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3DragonTornadoImpact],
                [(MagicType.Mir3ChainLightning, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ChainLightningImpact],
                [(MagicType.Mir3JudgementOfHeaven, MagicAudioCue.World)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.Mir3ThunderStrike, MagicAudioCue.World)] = clips[MagicAudioName.Mir3LightningStrikeImpact],
                [(MagicType.Mir3Heal, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3HealImpact],
                [(MagicType.Mir3PoisonDust, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3PoisonDustImpact],
                [(MagicType.Mir3ExplosiveTalisman, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ExplosiveTalismanTravel],
                [(MagicType.Mir3ExplosiveTalisman, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ExplosiveTalismanImpact],
                [(MagicType.Mir3EvilSlayer, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3EvilSlayerTravel],
                [(MagicType.Mir3EvilSlayer, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3EvilSlayerImpact],
                [(MagicType.Mir3MagicResistance, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3MagicResistanceTravel],
                [(MagicType.Mir3MagicResistance, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MagicResistanceImpact],
                [(MagicType.Mir3MassInvisibility, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3MassInvisibilityTravel],
                [(MagicType.Mir3MassInvisibility, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MassInvisibilityImpact],
                [(MagicType.Mir3GreaterEvilSlayer, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3GreaterEvilSlayerTravel],
                [(MagicType.Mir3GreaterEvilSlayer, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3GreaterEvilSlayerImpact],
                [(MagicType.Mir3Resilience, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ResilienceTravel],
                [(MagicType.Mir3Resilience, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ResilienceImpact],
                [(MagicType.Mir3TrapOctagon, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3TrapOctagonImpact],
                [(MagicType.Mir3ElementalSuperiority, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ElementalBuffTravel],
                [(MagicType.Mir3ElementalSuperiority, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ElementalBuffImpact],
                [(MagicType.Mir3BloodLust, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ElementalBuffTravel],
                [(MagicType.Mir3BloodLust, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ElementalBuffImpact],
                [(MagicType.Mir3MassHeal, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3MassHealImpact],
                [(MagicType.Mir3Purification, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3PurificationImpact],
                [(MagicType.Mir3LifeSteal, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3EvilSlayerImpact],
                [(MagicType.Mir3ImprovedExplosiveTalisman, MagicAudioCue.Travel)] = clips[MagicAudioName.Mir3ExplosiveTalismanTravel],
                [(MagicType.Mir3ImprovedExplosiveTalisman, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3ImprovedExplosiveTalismanImpact],
                [(MagicType.Mir3FullBloom, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FullBloom],
                [(MagicType.Mir3WhiteLotus, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3WhiteLotus],
                [(MagicType.Mir3RedLotus, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3RedLotus],
                [(MagicType.Mir3SweetBrier, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3SweetBrier],
                [(MagicType.Mir3Karma, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3Karma],
                [(MagicType.Mir3DanceOfSwallow, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3DanceOfSwallow],
                [(MagicType.Mir3DragonRepulse, MagicAudioCue.Secondary)] = clips[MagicAudioName.Mir3DragonRepulseSpike],
                [(MagicType.Mir3FlashOfLight, MagicAudioCue.Impact)] = clips[MagicAudioName.Mir3FlashOfLight]
            };
            // Mir3 passes null for the single clip argument; only the Mir2 path fills it. The flag
            // is true because the archive was found and every read succeeded.
            return new(mir3Clips, null, mir3CueClips, true, loadRevision);
        }
        // Reached only for a profile that is neither Mir3 nor Mir2. The archive still had to exist
        // and was opened, but the set comes back empty with the flag true.
        if (profile != MirProfile.Mir2)
            return new(new Dictionary<MagicType, RuntimeAudio>(), null, new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>(), true, loadRevision);

        // The three gendered Mir2 choices follow the same rule as Mir3: Male picks the male clip
        // and any other value picks the female one. Both variants are already in clips, because
        // both are listed in Mir2WarriorEntries or Mir2AssassinEntries.
        var immortalWhisper = gender == CharacterGender.Male ? MagicAudioName.SlayingMale : MagicAudioName.SlayingFemale;
        // The chosen LionRoar clip becomes the primary Mir2LionRoar sound; LionRoar has no cue
        // entry.
        var lionRoar = gender == CharacterGender.Male ? MagicAudioName.LionRoarMale : MagicAudioName.LionRoarFemale;
        // Example: Male gives FlashDashMale and Female gives FlashDashFemale as the Mir2FlashDash
        // primary clip.
        var flashDash = gender == CharacterGender.Male ? MagicAudioName.FlashDashMale : MagicAudioName.FlashDashFemale;
        // Primary clip for each Mir2 MagicType. Some types use a Travel or Channel clip here
        // instead of a Cast clip: MassHiding, SoulShield, BlessedArmour, Hallucination, Plague and
        // Reincarnation. DoubleSlash and DanceOfSwallows take their First or Out clip here, and
        // their other half is in the cue map.
        var mir2Clips = new Dictionary<MagicType, RuntimeAudio>
        {
            [MagicType.Mir2Slaying] = clips[immortalWhisper],
            [MagicType.Mir2Thrusting] = clips[MagicAudioName.Thrusting],
            [MagicType.Mir2HalfMoon] = clips[MagicAudioName.HalfMoon],
            [MagicType.Mir2TwinDrakeBlade] = clips[MagicAudioName.TwinDrakeBlade],
            [MagicType.Mir2FlamingSword] = clips[MagicAudioName.FlamingSword],
            [MagicType.Mir2CrossHalfMoon] = clips[MagicAudioName.CrossHalfMoon],
            [MagicType.Mir2Entrapment] = clips[MagicAudioName.EntrapmentCast],
            [MagicType.Mir2LionRoar] = clips[lionRoar],
            [MagicType.Mir2BladeAvalanche] = clips[MagicAudioName.BladeAvalanche],
            [MagicType.Mir2ProtectionField] = clips[MagicAudioName.ProtectionField],
            [MagicType.Mir2Rage] = clips[MagicAudioName.Rage],
            [MagicType.Mir2FireBall] = clips[MagicAudioName.FireBallCast],
            [MagicType.Mir2Repulsion] = clips[MagicAudioName.Repulsion],
            [MagicType.Mir2GreatFireBall] = clips[MagicAudioName.GreatFireBallCast],
            [MagicType.Mir2HellFire] = clips[MagicAudioName.HellFireCast],
            [MagicType.Mir2Teleport] = clips[MagicAudioName.TeleportCast],
            [MagicType.Mir2FireBang] = clips[MagicAudioName.FireBangCast],
            [MagicType.Mir2FireWall] = clips[MagicAudioName.FireWallCast],
            [MagicType.Mir2FrostCrunch] = clips[MagicAudioName.FrostCrunchCast],
            [MagicType.Mir2ThunderStorm] = clips[MagicAudioName.ThunderStorm],
            [MagicType.Mir2MagicShield] = clips[MagicAudioName.MagicShield],
            [MagicType.Mir2TurnUndead] = clips[MagicAudioName.TurnUndeadCast],
            [MagicType.Mir2Vampirism] = clips[MagicAudioName.VampirismCast],
            [MagicType.Mir2IceStorm] = clips[MagicAudioName.IceStormCast],
            [MagicType.Mir2FlameField] = clips[MagicAudioName.FlameField],
            [MagicType.Mir2Blizzard] = clips[MagicAudioName.BlizzardCast],
            [MagicType.Mir2MeteorStrike] = clips[MagicAudioName.MeteorStrikeCast],
            [MagicType.Mir2MagicBooster] = clips[MagicAudioName.MagicBooster],
            [MagicType.Mir2Mirroring] = clips[MagicAudioName.Mirroring],
            [MagicType.Mir2Healing] = clips[MagicAudioName.HealingCast],
            [MagicType.Mir2Poisoning] = clips[MagicAudioName.PoisoningCast],
            [MagicType.Mir2SoulFireBall] = clips[MagicAudioName.SoulFireBallCast],
            [MagicType.Mir2Hiding] = clips[MagicAudioName.Hiding],
            [MagicType.Mir2MassHiding] = clips[MagicAudioName.MassHidingTravel],
            [MagicType.Mir2SoulShield] = clips[MagicAudioName.SoulShieldTravel],
            [MagicType.Mir2Revelation] = clips[MagicAudioName.RevelationCast],
            [MagicType.Mir2BlessedArmour] = clips[MagicAudioName.BlessedArmourTravel],
            [MagicType.Mir2EnergyRepulsor] = clips[MagicAudioName.EnergyRepulsor],
            [MagicType.Mir2TrapOctagon] = clips[MagicAudioName.TrapCast],
            [MagicType.Mir2Purification] = clips[MagicAudioName.PurificationCast],
            [MagicType.Mir2MassHealing] = clips[MagicAudioName.MassHealingCast],
            [MagicType.Mir2Hallucination] = clips[MagicAudioName.HallucinationTravel],
            [MagicType.Mir2UltimateEnchancer] = clips[MagicAudioName.UltimateEnchancer],
            [MagicType.Mir2Reincarnation] = clips[MagicAudioName.ReincarnationChannel],
            [MagicType.Mir2PoisonCloud] = clips[MagicAudioName.PoisonCloud],
            [MagicType.Mir2Plague] = clips[MagicAudioName.PlagueTravel],
            [MagicType.Mir2DoubleSlash] = clips[MagicAudioName.DoubleSlashFirst],
            [MagicType.Mir2Haste] = clips[MagicAudioName.Haste],
            [MagicType.Mir2FlashDash] = clips[flashDash],
            [MagicType.Mir2LightBody] = clips[MagicAudioName.LightBody],
            [MagicType.Mir2HeavenlySword] = clips[MagicAudioName.HeavenlySword],
            [MagicType.Mir2FireBurst] = clips[MagicAudioName.FireBurst],
            [MagicType.Mir2Trap] = clips[MagicAudioName.AssassinTrap],
            [MagicType.Mir2PoisonSword] = clips[MagicAudioName.PoisonSword],
            [MagicType.Mir2MoonLight] = clips[MagicAudioName.MoonLight],
            [MagicType.Mir2SwiftFeet] = clips[MagicAudioName.SwiftFeet],
            [MagicType.Mir2CresentSlash] = clips[MagicAudioName.CresentSlash],
            [MagicType.Mir2DanceOfSwallows] = clips[MagicAudioName.DanceOfSwallowsOut]
        };
        // Mir2 cue clips. Mir2ThunderBolt, Mir2Lightning, Mir2FlameDisruptor, Mir2Curse,
        // Mir2EnergyShield, Mir2FatalSword, Mir2MPEater and Mir2Hemorrhage appear only here, so
        // they sound only through a cue. MeteorStrike's Travel cue uses the MeteorStrikeTarget
        // clip. Vampirism and Mirroring each add a Return cue alongside their primary clip.
        IReadOnlyDictionary<(MagicType, MagicAudioCue), RuntimeAudio> cueClips = new Dictionary<(MagicType, MagicAudioCue), RuntimeAudio>
        {
            [(MagicType.Mir2FireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.FireBallTravel],
            [(MagicType.Mir2FireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.FireBallImpact],
            [(MagicType.Mir2GreatFireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.GreatFireBallTravel],
            [(MagicType.Mir2GreatFireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.GreatFireBallImpact],
            [(MagicType.Mir2HellFire, MagicAudioCue.Impact)] = clips[MagicAudioName.HellFireEffect],
            [(MagicType.Mir2ThunderBolt, MagicAudioCue.Impact)] = clips[MagicAudioName.ThunderBolt],
            [(MagicType.Mir2Teleport, MagicAudioCue.World)] = clips[MagicAudioName.TeleportIn],
            [(MagicType.Mir2FireBang, MagicAudioCue.Impact)] = clips[MagicAudioName.FireBangEffect],
            [(MagicType.Mir2FireWall, MagicAudioCue.Impact)] = clips[MagicAudioName.FireWallEffect],
            [(MagicType.Mir2Lightning, MagicAudioCue.Impact)] = clips[MagicAudioName.Lightning],
            [(MagicType.Mir2FrostCrunch, MagicAudioCue.Travel)] = clips[MagicAudioName.FrostCrunchTravel],
            [(MagicType.Mir2FrostCrunch, MagicAudioCue.Impact)] = clips[MagicAudioName.FrostCrunchImpact],
            [(MagicType.Mir2TurnUndead, MagicAudioCue.Impact)] = clips[MagicAudioName.TurnUndeadEffect],
            [(MagicType.Mir2Vampirism, MagicAudioCue.Impact)] = clips[MagicAudioName.VampirismEffect],
            [(MagicType.Mir2Vampirism, MagicAudioCue.Return)] = clips[MagicAudioName.VampirismReturn],
            [(MagicType.Mir2IceStorm, MagicAudioCue.Impact)] = clips[MagicAudioName.IceStormEffect],
            [(MagicType.Mir2FlameDisruptor, MagicAudioCue.Impact)] = clips[MagicAudioName.FlameDisruptor],
            [(MagicType.Mir2MeteorStrike, MagicAudioCue.Travel)] = clips[MagicAudioName.MeteorStrikeTarget],
            [(MagicType.Mir2MeteorStrike, MagicAudioCue.World)] = clips[MagicAudioName.MeteorStrikeWorld],
            [(MagicType.Mir2Mirroring, MagicAudioCue.Return)] = clips[MagicAudioName.MirroringReturn],
            [(MagicType.Mir2Healing, MagicAudioCue.Impact)] = clips[MagicAudioName.HealingTarget],
            [(MagicType.Mir2Poisoning, MagicAudioCue.Impact)] = clips[MagicAudioName.PoisoningTarget],
            [(MagicType.Mir2SoulFireBall, MagicAudioCue.Travel)] = clips[MagicAudioName.SoulFireBallTravel],
            [(MagicType.Mir2SoulFireBall, MagicAudioCue.Impact)] = clips[MagicAudioName.SoulFireBallImpact],
            [(MagicType.Mir2MassHiding, MagicAudioCue.Impact)] = clips[MagicAudioName.MassHidingImpact],
            [(MagicType.Mir2SoulShield, MagicAudioCue.Impact)] = clips[MagicAudioName.SoulShieldImpact],
            [(MagicType.Mir2BlessedArmour, MagicAudioCue.Impact)] = clips[MagicAudioName.BlessedArmourImpact],
            [(MagicType.Mir2TrapOctagon, MagicAudioCue.Impact)] = clips[MagicAudioName.TrapEffect],
            [(MagicType.Mir2MassHealing, MagicAudioCue.Impact)] = clips[MagicAudioName.MassHealingEffect],
            [(MagicType.Mir2Hallucination, MagicAudioCue.Impact)] = clips[MagicAudioName.HallucinationImpact],
            [(MagicType.Mir2Reincarnation, MagicAudioCue.World)] = clips[MagicAudioName.ReincarnationWorld],
            [(MagicType.Mir2Curse, MagicAudioCue.Impact)] = clips[MagicAudioName.CurseImpact],
            [(MagicType.Mir2Plague, MagicAudioCue.Impact)] = clips[MagicAudioName.PlagueImpact],
            [(MagicType.Mir2EnergyShield, MagicAudioCue.Impact)] = clips[MagicAudioName.EnergyShieldTarget],
            [(MagicType.Mir2DoubleSlash, MagicAudioCue.Secondary)] = clips[MagicAudioName.DoubleSlashSecond],
            [(MagicType.Mir2FatalSword, MagicAudioCue.World)] = clips[MagicAudioName.FatalSword],
            [(MagicType.Mir2MPEater, MagicAudioCue.World)] = clips[MagicAudioName.MPEaterTarget],
            [(MagicType.Mir2MPEater, MagicAudioCue.Return)] = clips[MagicAudioName.MPEaterReturn],
            [(MagicType.Mir2Hemorrhage, MagicAudioCue.World)] = clips[MagicAudioName.Hemorrhage],
            [(MagicType.Mir2DanceOfSwallows, MagicAudioCue.World)] = clips[MagicAudioName.DanceOfSwallowsIn]
        };
        // EntrapmentImpact is read into clips but kept out of both maps and passed as the single
        // clip argument, which only this path sets. Mir2Entrapment's cast clip stays in the
        // primary map.
        return new(mir2Clips, clips[MagicAudioName.EntrapmentImpact], cueClips, true, loadRevision);
    }

    /// <summary>
    /// Clip names read from the Mir2 archive. LoadCore always joins the four Mir2 lists before
    /// reading, so the split by class has no effect on loading. Every name the Mir2 maps index must
    /// appear in one of these lists, and no name may appear in two of them.
    /// </summary>
    private static readonly MagicAudioName[] Mir2WarriorEntries =
    [
        MagicAudioName.SlayingMale, MagicAudioName.SlayingFemale, MagicAudioName.Thrusting, MagicAudioName.HalfMoon, MagicAudioName.TwinDrakeBlade,
        MagicAudioName.FlamingSword, MagicAudioName.CrossHalfMoon, MagicAudioName.EntrapmentCast, MagicAudioName.EntrapmentImpact, MagicAudioName.LionRoarMale,
        MagicAudioName.LionRoarFemale, MagicAudioName.BladeAvalanche, MagicAudioName.ProtectionField, MagicAudioName.Rage
    ];

    /// <summary>
    /// Spells with Travel, Impact, Effect or Return cues list those clips next to their Cast clip.
    /// Adding a cue to a map therefore also means adding its name here, or the indexer in LoadCore
    /// throws.
    /// </summary>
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

    /// <summary>
    /// Includes ReincarnationWorld and ReincarnationChannel, used as Mir2Reincarnation's World cue
    /// and primary clip, and CurseImpact, which backs a cue-only type.
    /// </summary>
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

    /// <summary>
    /// Contains both FlashDash variants and both halves of DoubleSlash and DanceOfSwallows. The
    /// FatalSword, MPEater and Hemorrhage clips feed only cue entries.
    /// </summary>
    private static readonly MagicAudioName[] Mir2AssassinEntries =
    [
        MagicAudioName.FatalSword, MagicAudioName.DoubleSlashFirst, MagicAudioName.DoubleSlashSecond, MagicAudioName.Haste, MagicAudioName.FlashDashMale,
        MagicAudioName.FlashDashFemale, MagicAudioName.LightBody, MagicAudioName.HeavenlySword, MagicAudioName.FireBurst, MagicAudioName.AssassinTrap,
        MagicAudioName.PoisonSword, MagicAudioName.MoonLight, MagicAudioName.MPEaterTarget, MagicAudioName.MPEaterReturn, MagicAudioName.SwiftFeet,
        MagicAudioName.Hemorrhage, MagicAudioName.CresentSlash, MagicAudioName.DanceOfSwallowsOut, MagicAudioName.DanceOfSwallowsIn
    ];

    /// <summary>
    /// Mir3 names carry a Mir3 prefix, so they never collide with Mir2 names in the shared enum.
    /// The prefix is part of the entry name read from the Mir3 archive. Mir3Teleportation here
    /// backs four different primary types.
    /// </summary>
    private static readonly MagicAudioName[] Mir3WarriorEntries =
    [
        MagicAudioName.Mir3SlayingMale, MagicAudioName.Mir3SlayingFemale, MagicAudioName.Mir3Thrusting, MagicAudioName.Mir3HalfMoon, MagicAudioName.Mir3FlamingSword,
        MagicAudioName.Mir3DragonRise, MagicAudioName.Mir3BladeStorm, MagicAudioName.Mir3DestructiveSurge, MagicAudioName.Mir3Teleportation, MagicAudioName.Mir3Defiance,
        MagicAudioName.Mir3Might, MagicAudioName.Mir3Assault, MagicAudioName.Mir3SwiftBlade, MagicAudioName.Mir3ReflectDamage
    ];

    /// <summary>
    /// Mir3LightningBeam is used only as a cue, while ScortchedEarth is a single clip used as a
    /// primary sound. FrozenEarthCast and FrozenEarthImpact serve both FrozenEarth and
    /// GreaterFrozenEarth.
    /// </summary>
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

    /// <summary>
    /// MagicResistance, Resilience, MassInvisibility and ElementalBuff list only Travel and Impact
    /// clips, matching their cue-only entries. The ElementalBuff clips serve both
    /// ElementalSuperiority and BloodLust. ImprovedExplosiveTalisman has only its Impact clip here
    /// and reuses the plain talisman's Cast and Travel clips.
    /// </summary>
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
    /// Holds three SweetBrier names: the male and female variants supply the primary clip by
    /// gender, and the neutral one supplies the Impact cue. DragonRepulse has a main clip and a
    /// Spike clip, and the Spike clip is its Secondary cue.
    /// </summary>
    private static readonly MagicAudioName[] Mir3AssassinEntries =
    [
        MagicAudioName.Mir3PoisonousCloud, MagicAudioName.Mir3Cloak, MagicAudioName.Mir3FullBloom, MagicAudioName.Mir3WhiteLotus, MagicAudioName.Mir3RedLotus,
        MagicAudioName.Mir3SweetBrier, MagicAudioName.Mir3SweetBrierMale, MagicAudioName.Mir3SweetBrierFemale, MagicAudioName.Mir3Karma,
        MagicAudioName.Mir3WraithGrip, MagicAudioName.Mir3HellFire, MagicAudioName.Mir3Abyss, MagicAudioName.Mir3DanceOfSwallow, MagicAudioName.Mir3DragonRepulse,
        MagicAudioName.Mir3DragonRepulseSpike, MagicAudioName.Mir3FlashOfLight, MagicAudioName.Mir3RagingWind, MagicAudioName.Mir3Evasion
    ];
}
