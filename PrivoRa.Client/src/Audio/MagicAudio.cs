/*
 * Declares the catalogue's string keys for interface sounds and the roles a magic sound cue can
 * take. Each key's value equals its own member name.
 */
namespace PrivoRa.Client.Audio;

/// <summary>Stable identifiers in the effect catalogue.</summary>
internal static class InterfaceAudioName
{
    /// <summary>
    /// nameof keeps the key string identical to the identifier, so renaming a constant also changes
    /// the key it looks up.
    /// </summary>
    public const string Mir2LoginMusic = nameof(Mir2LoginMusic);
    public const string Mir3LoginMusic = nameof(Mir3LoginMusic);
    public const string Mir2SelectionMusic = nameof(Mir2SelectionMusic);
    public const string Mir3SelectionMusic = nameof(Mir3SelectionMusic);
    public const string Click = nameof(Click);
    public const string NpcButton = nameof(NpcButton);
    public const string RerollAccepted = nameof(RerollAccepted);
    public const string RerollDiscarded = nameof(RerollDiscarded);
    public const string MaleWarrior = nameof(MaleWarrior);
    public const string FemaleWarrior = nameof(FemaleWarrior);
    public const string MaleWizard = nameof(MaleWizard);
    public const string FemaleWizard = nameof(FemaleWizard);
    public const string MaleTaoist = nameof(MaleTaoist);
    public const string FemaleTaoist = nameof(FemaleTaoist);
    public const string MaleAssassin = nameof(MaleAssassin);
    public const string FemaleAssassin = nameof(FemaleAssassin);
}

/// <summary>One magic cue role.</summary>
internal enum MagicAudioCue { Secondary, Travel, Impact, Return, World }
