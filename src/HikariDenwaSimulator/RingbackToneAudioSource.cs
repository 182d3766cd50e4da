namespace HikariDenwaSimulator;

using System.Diagnostics;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

/// <summary>
/// Audio source that loops one tone cycle as PCMU 20 ms frames, paced in real time, between
/// StartAudio and CloseAudio. By default the cycle is the Japanese ringback tone, which makes it
/// the early media of a ringing call; HoldableAudioEndPoint gives it the hold tone instead.
/// </summary>
public sealed class RingbackToneAudioSource : IAudioSource, IDisposable
{
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;
    private static readonly AudioFormat PcmuFormat = new(AudioCodecsEnum.PCMU, 0, SampleRate);

    /// <summary>The whole cycle encoded once; frames are slices of it.</summary>
    private readonly byte[] _encodedCycle;
    private readonly object _gate = new();
    private readonly ToneThread _thread = new("RingbackToneAudioSource");
    private volatile bool _paused;
    private bool _disposed;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;

    public event RawAudioSampleDelegate? OnAudioSourceRawSample;

    public event SourceErrorDelegate? OnAudioSourceError;

    /// <summary>Loops the ringback tone (呼出音).</summary>
    public RingbackToneAudioSource()
        : this(NttRingbackTone.BuildCycleSamples(SampleRate, 8000))
    {
    }

    /// <summary>Loops the given 8 kHz cycle.</summary>
    public RingbackToneAudioSource(short[] cycle)
    {
        if (cycle.Length == 0)
        {
            throw new ArgumentException("トーンの周期が空です。", nameof(cycle));
        }

        // The cycle is padded with repeats to a whole number of frames, so every frame is full
        // and the loop restarts exactly at the start of the cycle.
        var frames = (cycle.Length + SamplesPerFrame - 1) / SamplesPerFrame;
        var padded = new short[frames * SamplesPerFrame];
        for (var i = 0; i < padded.Length; i++)
        {
            padded[i] = cycle[i % cycle.Length];
        }

        _encodedCycle = new AudioEncoder(false, false).EncodeAudio(padded, PcmuFormat);
    }

    public List<AudioFormat> GetAudioSourceFormats() => [PcmuFormat];

    /// <summary>Only PCMU/8000 is produced; any other format is refused.</summary>
    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        if (audioFormat.Codec != AudioCodecsEnum.PCMU || audioFormat.ClockRate != SampleRate)
        {
            throw new NotSupportedException("トーンはPCMU/8000のみ対応しています。");
        }
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter)
    {
    }

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
    {
    }

    public bool IsAudioSourcePaused() => _paused;

    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    /// <summary>Starts the tone from the beginning of its cycle. A second call while running does nothing.</summary>
    public Task StartAudio()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _thread.Start(() => Run);
        }

        return Task.CompletedTask;
    }

    private void Run(CancellationToken token)
    {
        using var timing = LinuxAudioTiming.EnterLowSlack();
        var pacer = new FramePacer(FrameMilliseconds);
        var offset = 0;
        while (!token.IsCancellationRequested)
        {
            if (!pacer.WaitNext(token))
            {
                return;
            }

            var frame = _encodedCycle.AsSpan(offset, SamplesPerFrame).ToArray();
            offset = (offset + SamplesPerFrame) % _encodedCycle.Length;
            // Paused frames are skipped but still paced, so resuming continues in time.
            if (_paused)
            {
                continue;
            }

            try
            {
                OnAudioSourceEncodedSample?.Invoke(SamplesPerFrame, frame);
                OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, PcmuFormat, FrameMilliseconds, frame));
            }
            catch (Exception ex)
            {
                OnAudioSourceError?.Invoke(ex.Message);
            }
        }
    }

    public Task PauseAudio()
    {
        _paused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        _paused = false;
        return Task.CompletedTask;
    }

    /// <summary>Stops the tone and waits for its thread, so no frame follows the returned task.</summary>
    public Task CloseAudio()
    {
        _thread.Stop();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        CloseAudio().GetAwaiter().GetResult();
    }
}

/// <summary>
/// Paces a loop to one frame per interval for the project's own players, whose devices may not
/// block. Deadlines accumulate from the start, so timing errors do not add up; after a stall of
/// more than 100 ms the schedule restarts from now instead of sending a burst.
/// </summary>
internal sealed class FramePacer(int frameMilliseconds)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _nextTick;

    /// <summary>Waits for the next frame's deadline; false when the token was cancelled meanwhile.</summary>
    public bool WaitNext(CancellationToken token)
    {
        _nextTick += frameMilliseconds;
        var wait = _nextTick - _clock.ElapsedMilliseconds;
        if (wait < -100)
        {
            _nextTick = _clock.ElapsedMilliseconds;
        }
        else if (wait > 0 && token.WaitHandle.WaitOne((int)wait))
        {
            return false;
        }

        return true;
    }
}

/// <summary>
/// The background thread of one of the project's tone players: at most one runs at a time, and
/// Stop cancels it and waits for it.
/// </summary>
internal sealed class ToneThread(string name)
{
    private readonly object _gate = new();
    private Thread? _thread;
    private CancellationTokenSource? _cts;

    /// <summary>Starts the loop that create returns; while one runs, does nothing and create is not called.</summary>
    public void Start(Func<Action<CancellationToken>> create)
    {
        lock (_gate)
        {
            if (_thread is not null)
            {
                return;
            }

            var run = create();
            var cts = new CancellationTokenSource();
            _cts = cts;
            _thread = new Thread(() => run(cts.Token)) { IsBackground = true, Name = name };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            thread = _thread;
            cts = _cts;
            _thread = null;
            _cts = null;
        }

        cts?.Cancel();
        // A stop from the loop's own thread (an event handler) must not wait for itself; its
        // token source is then left to the collector.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
            cts?.Dispose();
        }
    }
}
