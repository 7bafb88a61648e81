/*
 * Wraps a per-action lookup of loaded monster audio; the two records pair a profile and image key
 * with a library path and per-action entry strings.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

internal readonly record struct MonsterAudioPresentationKey(MirProfile Profile, ushort Image);

internal sealed record MonsterAudioPresentation(
    MonsterAudioPresentationKey Key,
    string LibraryPath,
    IReadOnlyDictionary<MonsterAudioAction, string> Entries);

internal sealed class MonsterAudioSet
{
    private readonly IReadOnlyDictionary<MonsterAudioAction, RuntimeAudio> _audio;

    public MonsterAudioSet(IReadOnlyDictionary<MonsterAudioAction, RuntimeAudio> audio)
    {
        _audio = audio;
    }

    /// <summary>
    /// Throws KeyNotFoundException when the action has no audio.
    /// </summary>
    public RuntimeAudio this[MonsterAudioAction action] => _audio[action];

    /// <summary>
    /// Returns false with a default value instead of throwing when absent.
    /// </summary>
    public bool TryGet(MonsterAudioAction action, out RuntimeAudio value) => _audio.TryGetValue(action, out value!);
}
