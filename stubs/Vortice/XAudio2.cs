// Stand-in for Vortice.XAudio2: the engine and voices that the client calls. No sound is played.
// A started source voice reports each submitted buffer played once the buffer's playing time (from
// its size and the voice's wave format, times its loop count plus one) has passed since Start; a
// buffer that loops without end stays queued.
using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.Multimedia;

namespace Vortice.XAudio2;

public enum ProcessorSpecifier
{
    DefaultProcessor = 1
}

[Flags]
public enum BufferFlags
{
    EndOfStream = 0x40
}

public struct VoiceState
{
    public uint BuffersQueued;
}

public class AudioBuffer : IDisposable
{
    /// <summary>XAudio2's loop count for looping without end.</summary>
    internal const uint LoopInfinite = 255;

    public AudioBuffer(byte[] data, BufferFlags flags)
    {
        AudioBytes = data.Length;
    }

    public uint LoopCount { get; set; }

    internal int AudioBytes { get; }

    public void Dispose()
    {
    }
}

public static class XAudio2
{
    public static IXAudio2 XAudio2Create(ProcessorSpecifier processorSpecifier, bool trace) => new();
}

public class IXAudio2 : StandInObject
{
    public IXAudio2MasteringVoice CreateMasteringVoice() => new();

    public IXAudio2SourceVoice CreateSourceVoice(WaveFormat sourceFormat) => new(sourceFormat);

    public void StartEngine()
    {
    }

    public void StopEngine()
    {
    }
}

public class IXAudio2Voice : StandInObject
{
    public void SetVolume(float volume)
    {
    }

    public void DestroyVoice()
    {
    }
}

public class IXAudio2MasteringVoice : IXAudio2Voice
{
}

public class IXAudio2SourceVoice : IXAudio2Voice
{
    private readonly List<TimeSpan?> _playingTimes = [];
    private readonly double _bytesPerSecond;
    private readonly Stopwatch _played = new();

    internal IXAudio2SourceVoice(WaveFormat format) =>
        _bytesPerSecond = (double)format.SampleRate * format.Channels * format.BitsPerSample / 8;

    public VoiceState StateNoSamplesPlayed
    {
        get
        {
            // Buffers play one after another; one that loops without end never finishes.
            TimeSpan end = TimeSpan.Zero;
            uint queued = 0;
            foreach (TimeSpan? playingTime in _playingTimes)
            {
                end = playingTime is { } time && end != TimeSpan.MaxValue ? end + time : TimeSpan.MaxValue;
                if (!_played.IsRunning || _played.Elapsed < end)
                    queued++;
            }

            return new VoiceState { BuffersQueued = queued };
        }
    }

    public Result SubmitSourceBuffer(AudioBuffer buffer)
    {
        _playingTimes.Add(buffer.LoopCount == AudioBuffer.LoopInfinite || _bytesPerSecond <= 0
            ? null
            : TimeSpan.FromSeconds(buffer.AudioBytes / _bytesPerSecond * (buffer.LoopCount + 1)));
        return Result.Ok;
    }

    public Result Start()
    {
        _played.Start();
        return Result.Ok;
    }
}
