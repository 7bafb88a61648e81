/*
 * Holds the magic sounds: one primary sound per magic type, an optional entrapment impact sound,
 * and cue sounds keyed by magic type and cue. Two sets can be merged into one, and the lookups
 * return false with a null result when nothing matches.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

internal sealed class MagicAudioSet(IReadOnlyDictionary<MagicType, RuntimeAudio> primary, RuntimeAudio? entrapmentImpact, IReadOnlyDictionary<(MagicType Magic, MagicAudioCue Cue), RuntimeAudio> cues, bool complete, long loadRevision)
{
    private readonly IReadOnlyDictionary<MagicType, RuntimeAudio> _primary = primary;
    private readonly RuntimeAudio? _entrapmentImpact = entrapmentImpact;
    private readonly IReadOnlyDictionary<(MagicType Magic, MagicAudioCue Cue), RuntimeAudio> _cues = cues;
    /// <summary>
    /// Has no sounds, is marked incomplete, and has revision -1.
    /// </summary>
    public static MagicAudioSet Empty { get; } = new(new Dictionary<MagicType, RuntimeAudio>(), null, new Dictionary<(MagicType Magic, MagicAudioCue Cue), RuntimeAudio>(), false, -1);
    public bool IsComplete { get; } = complete;
    public long LoadRevision { get; } = loadRevision;
    /// <summary>
    /// Each group keeps its last value, so a mir3 entry replaces a mir2 entry with the same key.
    /// The entrapment impact comes only from mir2. The result is complete only when both inputs
    /// are, and it takes the older revision, so 5 and 3 give 3.
    /// </summary>
    public static MagicAudioSet CombineProfiles(MagicAudioSet mir2, MagicAudioSet mir3) => new(
        mir2._primary.Concat(mir3._primary).GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.Last().Value),
        mir2._entrapmentImpact,
        mir2._cues.Concat(mir3._cues).GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.Last().Value),
        mir2.IsComplete && mir3.IsComplete,
        Math.Min(mir2.LoadRevision, mir3.LoadRevision));
    public bool TryGetPrimary(MagicType type, out RuntimeAudio? audio)
    { var found = _primary.TryGetValue(type, out var value); audio = value; return found; }
    public bool TryGetEntrapmentImpact(out RuntimeAudio? audio) { audio = _entrapmentImpact; return _entrapmentImpact is not null; }
    public bool TryGet(MagicType magic, MagicAudioCue cue, out RuntimeAudio? audio)
    { var found = _cues.TryGetValue((magic, cue), out var value); audio = value; return found; }
}
