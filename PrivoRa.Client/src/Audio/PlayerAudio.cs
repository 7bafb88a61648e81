/*
 * Loads one character's sounds from the profile's Player.maau library and wraps them with
 * selectors for steps, attacks, struck and death sounds. Load chooses the entry list and the
 * selector functions from the profile, class and gender, then reads each entry by name. It records
 * whether every read succeeded and which patch revision was installed beforehand. A recoverable
 * failure still yields a set holding whatever was read before the error. Lookups on that set
 * report false for any sound that was never loaded.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

/// <summary>Native sounds for one profile, class and gender.</summary>
internal sealed class PlayerAudioSet(
    IReadOnlyDictionary<PlayerAudioName, RuntimeAudio> audio,
    Func<bool, bool, PlayerAudioName> selectStep,
    Func<int, PlayerAudioName?> selectAttack,
    IReadOnlyList<PlayerAudioName> struck,
    PlayerAudioName death,
    bool complete,
    long loadRevision)
{
    public bool IsComplete { get; } = complete;
    public long LoadRevision { get; } = loadRevision;
    /// <summary>
    /// This is computed once at construction and keeps only the struck names that were actually
    /// loaded. After a partial load it can be shorter than the requested list, or empty.
    /// </summary>
    public IReadOnlyList<RuntimeAudio> Struck { get; } = struck
        .Where(audio.ContainsKey)
        .Select(name => audio[name])
        .ToArray();
    public bool TryGetDeath(out RuntimeAudio? value) => audio.TryGetValue(death, out value);
    public bool TryGetStep(bool running, bool right, out RuntimeAudio? value) =>
        audio.TryGetValue(selectStep(running, right), out value);
    /// <summary>
    /// A mount uses the same sounds whatever the profile: HorseRun when running, and otherwise
    /// HorseWalk2 for the right step and HorseWalk1 for the left.
    /// </summary>
    public bool TryGetMountStep(bool running, bool right, out RuntimeAudio? value) =>
        audio.TryGetValue(running
            ? PlayerAudioName.HorseRun
            : right
                ? PlayerAudioName.HorseWalk2
                : PlayerAudioName.HorseWalk1,
            out value);
    /// <summary>
    /// The selector returns null for a weapon shape it has no sound for. In that case the method
    /// reports false with a null value instead of looking anything up.
    /// </summary>
    public bool TryGetAttack(int weaponShape, out RuntimeAudio? value)
    {
        if (selectAttack(weaponShape) is not PlayerAudioName name)
        {
            value = null;
            return false;
        }
        return audio.TryGetValue(name, out value);
    }
}

internal static class PlayerAudioCatalog
{
    /// <summary>
    /// These are the names read from each profile's library. Every name a selector below can return
    /// must appear in its profile's list, or that lookup reports false.
    /// </summary>
    private static readonly IReadOnlyDictionary<MirProfile, PlayerAudioName[]> Entries =
        new Dictionary<MirProfile, PlayerAudioName[]>
        {
            [MirProfile.Mir2] =
            [
                PlayerAudioName.WalkLeft, PlayerAudioName.WalkRight, PlayerAudioName.RunLeft, PlayerAudioName.RunRight,
                PlayerAudioName.DaggerSwing, PlayerAudioName.WoodenSwordSwing, PlayerAudioName.IronSwordSwing,
                PlayerAudioName.ShortSwordSwing, PlayerAudioName.AxeSwing, PlayerAudioName.MaceSwing, PlayerAudioName.WandSwing,
                PlayerAudioName.PunchSwing, PlayerAudioName.AssassinDaggerSwing, PlayerAudioName.MaleStruck,
                PlayerAudioName.FemaleStruck, PlayerAudioName.MaleDie, PlayerAudioName.FemaleDie,
                PlayerAudioName.HorseWalk1, PlayerAudioName.HorseWalk2, PlayerAudioName.HorseRun
            ],
            [MirProfile.Mir3] =
            [
                PlayerAudioName.Footstep1, PlayerAudioName.Footstep2, PlayerAudioName.Footstep3, PlayerAudioName.Footstep4,
                PlayerAudioName.DaggerSwing, PlayerAudioName.WoodSwing, PlayerAudioName.IronSwordSwing,
                PlayerAudioName.ShortSwordSwing, PlayerAudioName.AxeSwing, PlayerAudioName.WandSwing,
                PlayerAudioName.FistSwing, PlayerAudioName.GlaiveAttack, PlayerAudioName.ClawAttack, PlayerAudioName.GenericStruckPlayer,
                PlayerAudioName.MaleStruck, PlayerAudioName.FemaleStruck, PlayerAudioName.MaleDie,
                PlayerAudioName.FemaleDie, PlayerAudioName.HorseWalk1, PlayerAudioName.HorseWalk2,
                PlayerAudioName.HorseRun
            ]
        };

    public static PlayerAudioSet Load(string soundDirectory, MirProfile profile, CharacterClass characterClass, CharacterGender gender)
    {
        long observedInstalledRevision = PatchClient.InstalledRevision;
        // Only Mir2 and Mir3 have lists here, so any other profile makes this indexer throw.
        PlayerAudioName[] entries = Entries[profile];
        Func<bool, bool, PlayerAudioName> selectStep;
        Func<int, PlayerAudioName?> selectAttack;
        PlayerAudioName[] struck;
        PlayerAudioName death;
        if (profile == MirProfile.Mir2)
        {
            selectStep = SelectMir2Step;
            selectAttack = characterClass == CharacterClass.Assassin ? SelectMir2AssassinAttack : SelectMir2CommonAttack;
            struck = [gender == CharacterGender.Male ? PlayerAudioName.MaleStruck : PlayerAudioName.FemaleStruck];
            death = gender == CharacterGender.Male ? PlayerAudioName.MaleDie : PlayerAudioName.FemaleDie;
        }
        else
        {
            selectStep = SelectMir3Step;
            selectAttack = characterClass == CharacterClass.Assassin ? SelectMir3AssassinAttack : SelectMir3CommonAttack;
            // Mir3 offers the gender-specific struck sound plus a generic one. Mir2 offers only
            // the gender-specific sound.
            struck =
            [
                gender == CharacterGender.Male ? PlayerAudioName.MaleStruck : PlayerAudioName.FemaleStruck,
                PlayerAudioName.GenericStruckPlayer
            ];
            death = gender == CharacterGender.Male ? PlayerAudioName.MaleDie : PlayerAudioName.FemaleDie;
        }

        // The library path is the sound directory, then a folder named after the profile, then
        // Player.maau.
        string path = Path.Combine(soundDirectory, profile.ToString(), "Player.maau");
        Dictionary<PlayerAudioName, RuntimeAudio> audio = [];
        bool complete = false;
        try
        {
            using RuntimeAudioLibrary library = RuntimeAudioLibrary.Open(path);
            // Entries are read in list order, and complete becomes true only after all of them
            // succeed. An exception partway through leaves the earlier entries in the dictionary.
            foreach (PlayerAudioName name in entries) audio.Add(name, library.Read(name.ToString()));
            complete = true;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(exception, path);
        }
        // The set is returned even after a failure, so callers always get an object. IsComplete
        // and LoadRevision tell whether it should be loaded again.
        return new PlayerAudioSet(audio, selectStep, selectAttack, struck, death, complete, observedInstalledRevision);
    }

    private static PlayerAudioName SelectMir2Step(bool running, bool right) => running
        ? right ? PlayerAudioName.RunRight : PlayerAudioName.RunLeft
        : right ? PlayerAudioName.WalkRight : PlayerAudioName.WalkLeft;
    /// <summary>
    /// The arguments are ignored and one of four footsteps is picked at random. The cast relies on
    /// Footstep1 to Footstep4 being consecutive values in PlayerAudioName.
    /// </summary>
    private static PlayerAudioName SelectMir3Step(bool running, bool right) =>
        (PlayerAudioName)((int)PlayerAudioName.Footstep1 + Random.Shared.Next(4));
    /// <summary>
    /// Mir2 assassins always get the dagger swing, whatever the weapon shape.
    /// </summary>
    private static PlayerAudioName? SelectMir2AssassinAttack(int weaponShape) => PlayerAudioName.AssassinDaggerSwing;
    /// <summary>
    /// For example, shape 24 gives MaceSwing, and shapes -1, 0 and 19 give PunchSwing. Any shape
    /// not listed gives null, so no attack sound plays.
    /// </summary>
    private static PlayerAudioName? SelectMir2CommonAttack(int weaponShape) => weaponShape switch
    {
        -1 or 0 or 19 => PlayerAudioName.PunchSwing,
        1 or 27 or 28 or 33 or 35 or 36 => PlayerAudioName.WoodenSwordSwing,
        2 or 5 or 9 or 13 or 14 or 16 or 22 or 25 or 30 => PlayerAudioName.IronSwordSwing,
        3 or 7 or 11 => PlayerAudioName.AxeSwing,
        4 or 10 or 15 or 17 or 23 or 26 or 29 or 31 or 34 => PlayerAudioName.ShortSwordSwing,
        6 or 20 => PlayerAudioName.DaggerSwing,
        8 or 12 or 18 or 21 or 32 => PlayerAudioName.WandSwing,
        24 => PlayerAudioName.MaceSwing,
        _ => null
    };
    /// <summary>
    /// Shapes 1100 to 1199 give GlaiveAttack and 1200 or higher give ClawAttack. For example, 1150
    /// gives a glaive swing and 1250 a claw attack. Everything else falls through to the common
    /// mapping.
    /// </summary>
    private static PlayerAudioName? SelectMir3AssassinAttack(int weaponShape) => weaponShape switch
    {
        >= 1100 and < 1200 => PlayerAudioName.GlaiveAttack,
        >= 1200 => PlayerAudioName.ClawAttack,
        _ => SelectMir3CommonAttack(weaponShape)
    };
    /// <summary>
    /// Unmatched shapes default to FistSwing, so this mapping never returns null. For example, 9
    /// and 101 both give WoodSwing.
    /// </summary>
    private static PlayerAudioName? SelectMir3CommonAttack(int weaponShape) => weaponShape switch
    {
        100 => PlayerAudioName.WandSwing,
        9 or 101 => PlayerAudioName.WoodSwing,
        102 => PlayerAudioName.AxeSwing,
        103 => PlayerAudioName.DaggerSwing,
        104 => PlayerAudioName.ShortSwordSwing,
        26 or 105 => PlayerAudioName.IronSwordSwing,
        _ => PlayerAudioName.FistSwing
    };
}
