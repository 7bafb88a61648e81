// Stand-in for Vortice.Multimedia: the wave format that the client calls.
namespace Vortice.Multimedia;

public class WaveFormat
{
    public WaveFormat(int rate, int bits, int channels)
    {
        SampleRate = rate;
        BitsPerSample = bits;
        Channels = channels;
    }

    internal int SampleRate { get; }
    internal int BitsPerSample { get; }
    internal int Channels { get; }
}
