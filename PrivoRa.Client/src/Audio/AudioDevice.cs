/*
 * Plays background music, one interface sound, and capped sets of monster and player effects
 * through a single XAudio2 engine and its mastering voice. Each sound becomes an AudioPlayback,
 * which owns its source voice and the buffer submitted to it. Update, and every new effect, remove
 * finished playbacks from the effect lists. The volume setters take a percentage and apply the
 * scaled gain to voices already playing. Dispose releases every playback before it shuts the
 * engine down.
 */
using System.Runtime.CompilerServices;
using PrivoRa.AssetLibrary.Runtime;
using Vortice.Multimedia;
using Vortice.XAudio2;

namespace PrivoRa.Client.Audio;

internal sealed class AudioDevice : IDisposable
{
    private readonly IXAudio2 _engine;
    private readonly IXAudio2MasteringVoice _masteringVoice;
    private readonly List<AudioPlayback> _monsterEffects = [];
    private readonly List<AudioPlayback> _playerEffects = [];
    /// <summary>
    /// Keeps one PCM array per RuntimeAudio, held by a weak key, so replaying an asset reuses the
    /// same bytes and the entry goes away with the asset.
    /// </summary>
    private readonly ConditionalWeakTable<RuntimeAudio, byte[]> _pcmBuffers = new();
    private const int MaximumMonsterEffects = 24;
    private const int MaximumPlayerEffects = 16;
    /// <summary>
    /// This is below the two category limits added together (24 + 16 = 40), so the shared cap can
    /// force an eviction before either category is full.
    /// </summary>
    private const int MaximumTotalEffects = 32;
    private AudioPlayback? _music;
    private AudioPlayback? _systemSound;
    private float _musicVolume = 1F;
    private float _systemSoundsVolume = 1F;
    private float _monsterEffectsVolume = 1F;
    private float _playerEffectsVolume = 1F;
    private bool _applicationActive = true;
    private bool _backgroundSound;

    public AudioDevice()
    {
        _engine = XAudio2.XAudio2Create(ProcessorSpecifier.DefaultProcessor, trace: false);
        _masteringVoice = _engine.CreateMasteringVoice();
        _engine.StartEngine();
    }

    public bool BackgroundSound
    {
        set { _backgroundSound = value; UpdateMasterVolume(); }
    }

    public int MusicVolume
    {
        // The percentage becomes a gain, so 50 gives 0.5. Only the current track changes now;
        // later tracks read the stored value.
        set { _musicVolume = value / 100F; _music?.SetVolume(_musicVolume); }
    }

    public int SystemSoundsVolume
    {
        set { _systemSoundsVolume = value / 100F; _systemSound?.SetVolume(_systemSoundsVolume); }
    }

    public int MonsterEffectsVolume
    {
        set { _monsterEffectsVolume = value / 100F; SetVolume(_monsterEffects, _monsterEffectsVolume); }
    }

    public int PlayerEffectsVolume
    {
        set { _playerEffectsVolume = value / 100F; SetVolume(_playerEffects, _playerEffectsVolume); }
    }

    public void PlayMusic(RuntimeAudio audio)
    {
        StopMusic();
        _music = CreatePlayback(audio, loop: true, _musicVolume);
    }

    public void PlaySystemSound(RuntimeAudio audio)
    {
        _systemSound?.Dispose();
        _systemSound = CreatePlayback(audio, loop: false, _systemSoundsVolume);
    }

    public void PlayMonsterEffect(RuntimeAudio audio)
    {
        PlayEffect(_monsterEffects, MaximumMonsterEffects, audio, _monsterEffectsVolume);
    }

    public void PlayPlayerEffect(RuntimeAudio audio)
    {
        PlayEffect(_playerEffects, MaximumPlayerEffects, audio, _playerEffectsVolume);
    }

    public void Update()
    {
        RemoveCompleted(_monsterEffects);
        RemoveCompleted(_playerEffects);
    }

    public void StopMusic()
    {
        _music?.Dispose();
        _music = null;
    }

    public void StopInterfaceSounds()
    {
        _systemSound?.Dispose();
        _systemSound = null;
    }

    public void StopWorldEffects()
    {
        StopEffects(_monsterEffects);
        StopEffects(_playerEffects);
    }

    public void SetApplicationActive(bool active)
    {
        _applicationActive = active;
        UpdateMasterVolume();
    }

    public void Dispose()
    {
        // Source voices are released first. Then the engine stops and the mastering voice they
        // feed is destroyed.
        StopInterfaceSounds(); StopWorldEffects(); StopMusic();
        _engine.StopEngine(); _masteringVoice.DestroyVoice(); _masteringVoice.Dispose(); _engine.Dispose();
    }

    /// <summary>
    /// The gain is 1 when the window is active or background sound is enabled, and 0 otherwise. The
    /// volumes of individual voices are left unchanged.
    /// </summary>
    private void UpdateMasterVolume() => _masteringVoice.SetVolume(_applicationActive || _backgroundSound ? 1F : 0F);

    private AudioPlayback CreatePlayback(RuntimeAudio audio, bool loop, float volume)
    {
        // Every source voice uses 16-bit samples at the asset's own rate and channel count.
        var format = new WaveFormat(audio.SampleRate, sizeof(short) * 8, audio.Channels);
        var voice = _engine.CreateSourceVoice(format);
        var pcm = _pcmBuffers.GetValue(audio, static value => value.PcmData.ToArray());
        // A LoopCount of 255 is XAudio2's infinite-loop value, so music repeats until it is
        // disposed. A LoopCount of 0 plays the sound once.
        var buffer = new Vortice.XAudio2.AudioBuffer(pcm, BufferFlags.EndOfStream) { LoopCount = loop ? 0xFFu : 0u };
        // If submitting or starting fails, the voice and buffer are released before the exception
        // is rethrown.
        try
        {
            voice.SubmitSourceBuffer(buffer).CheckError(); voice.SetVolume(volume); voice.Start().CheckError();
            return new AudioPlayback(voice, buffer);
        }
        catch { voice.DestroyVoice(); voice.Dispose(); buffer.Dispose(); throw; }
    }

    private void PlayEffect(List<AudioPlayback> effects, int categoryLimit, RuntimeAudio audio, float volume)
    {
        // Both lists are pruned first, so finished sounds free their slots before any live sound
        // is cut off.
        RemoveCompleted(effects);
        RemoveCompleted(ReferenceEquals(effects, _monsterEffects)
            ? _playerEffects
            : _monsterEffects);
        // The oldest effects are evicted until both limits allow one more. For example, with 20
        // monster and 12 player effects the total is 32, so a new monster effect evicts monster[0]
        // even though 20 is under 24.
        while (effects.Count >= categoryLimit
            || _monsterEffects.Count + _playerEffects.Count >= MaximumTotalEffects)
        {
            // When this category's list is empty, the oldest effect of the other category is
            // evicted instead.
            var oldest = effects.Count > 0
                ? effects[0]
                : ReferenceEquals(effects, _monsterEffects) ? _playerEffects[0] : _monsterEffects[0];
            var owner = _monsterEffects.Contains(oldest) ? _monsterEffects : _playerEffects;
            oldest.Dispose();
            owner.Remove(oldest);
        }
        effects.Add(CreatePlayback(audio, false, volume));
    }
    private static void SetVolume(List<AudioPlayback> effects, float volume) { foreach (var effect in effects) effect.SetVolume(volume); }
    private static void StopEffects(List<AudioPlayback> effects)
    { foreach (var effect in effects) effect.Dispose(); effects.Clear(); }

    private static void RemoveCompleted(List<AudioPlayback> effects)
    {
        // The loop walks backwards so that RemoveAt does not shift entries it has not visited yet.
        for (var index = effects.Count - 1; index >= 0; index--)
        {
            var effect = effects[index];
            if (!effect.IsComplete) continue;
            effects[index].Dispose(); effects.RemoveAt(index);
        }
    }

    private sealed class AudioPlayback(IXAudio2SourceVoice voice, Vortice.XAudio2.AudioBuffer buffer) : IDisposable
    {
        /// <summary>
        /// A playback is complete once no buffers remain queued. A looping buffer stays queued, so
        /// it does not report completion.
        /// </summary>
        public bool IsComplete => voice.StateNoSamplesPlayed.BuffersQueued == 0;
        public void SetVolume(float volume) => voice.SetVolume(volume);
        public void Dispose()
        { voice.DestroyVoice(); voice.Dispose(); buffer.Dispose(); }
    }
}
