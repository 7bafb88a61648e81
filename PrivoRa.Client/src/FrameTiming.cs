/*
 * Paces a loop to a target frame rate and gathers per-second frame statistics. FrameLimiter takes
 * the integer value of a FrameRateMode as frames per second and blocks until the next deadline.
 * FrameMetrics times each span from BeginFrame to EndFrame and returns a FrameSample once at least
 * a second of frames has built up.
 */
using System.Drawing.Drawing2D;
using System.Diagnostics;
using PrivoRa.Client.Audio;
using PrivoRa.Shared;

namespace PrivoRa.Client;

sealed class FrameLimiter
{
    private long _nextFrame;

    public void Wait(FrameRateMode mode)
    {
        int framesPerSecond = (int)mode;

        // A zero or negative rate turns off limiting and clears the deadline, so the next limited
        // call starts a fresh schedule.
        if (framesPerSecond <= 0)
        {
            _nextFrame = 0;
            return;
        }

        long frameTicks = Stopwatch.Frequency / framesPerSecond;
        long now = Stopwatch.GetTimestamp();

        // Resyncs on the first call, or after falling more than one frame behind, instead of
        // rushing out catch-up frames.
        if (_nextFrame == 0|| now > _nextFrame + frameTicks)
            _nextFrame = now + frameTicks;

        while (now < _nextFrame)
        {
            double remainingMilliseconds = (_nextFrame - now) * 1000d / Stopwatch.Frequency;

            // Sleep(1) can overshoot, so it is used only while more than 2 ms remain; the rest is
            // spun for precision.
            if (remainingMilliseconds > 2)
                Thread.Sleep(1);
            else
                Thread.SpinWait(32);

            now = Stopwatch.GetTimestamp();
        }

        // The deadline advances from the previous deadline, not from now, so small wake-up delays
        // do not pile up as drift.
        _nextFrame += frameTicks;
    }
}

sealed class FrameMetrics
{
    private readonly Stopwatch _sampleTime = Stopwatch.StartNew();
    private long _frameStarted;
    private long _frameCount;
    private double _totalFrameMilliseconds;
    private double _maximumFrameMilliseconds;

    public void BeginFrame()
    {
        _frameStarted = Stopwatch.GetTimestamp();
    }

    public FrameSample? EndFrame(out double frameMilliseconds)
    {
        frameMilliseconds = Stopwatch.GetElapsedTime(_frameStarted).TotalMilliseconds;
        _frameCount++;
        _totalFrameMilliseconds += frameMilliseconds;
        _maximumFrameMilliseconds = Math.Max(_maximumFrameMilliseconds, frameMilliseconds);

        // Frames add to the running totals, but nothing is reported until a full second has
        // passed.
        if (_sampleTime.Elapsed < TimeSpan.FromSeconds(1))
            return null;

        double seconds = _sampleTime.Elapsed.TotalSeconds;
        // For example, 120 frames over 2.0 s gives 60 fps, and a 1000 ms total gives an 8.33 ms
        // average.
        FrameSample sample = new(
            _frameCount / seconds,
            _totalFrameMilliseconds / _frameCount,
            _maximumFrameMilliseconds);

        _sampleTime.Restart();
        _frameCount = 0;
        _totalFrameMilliseconds = 0;
        _maximumFrameMilliseconds = 0;

        return sample;
    }
}

readonly record struct FrameSample(double FramesPerSecond, double AverageFrameMilliseconds, double MaximumFrameMilliseconds);
