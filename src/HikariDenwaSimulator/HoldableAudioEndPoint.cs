namespace HikariDenwaSimulator;

using SIPSorceryMedia.Abstractions;

/// <summary>
/// Wraps a call's real audio endpoint so that a locally held call transmits generated hold tone
/// instead of the live source, and drops audio arriving from the peer while held. The live source
/// keeps running while held.
/// </summary>
public sealed class HoldableAudioEndPoint : IAudioSource, IAudioSink, IDisposable
{
    private readonly IAudioSource _liveSource;
    private readonly IAudioSink _liveSink;
    private readonly RingbackToneAudioSource _holdTone;
    /// <summary>
    /// Volatile because source and sink callbacks read it, and they may run on other threads than
    /// the hold calls.
    /// </summary>
    private volatile bool _onHold;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;

    public event RawAudioSampleDelegate? OnAudioSourceRawSample;

    public event SourceErrorDelegate? OnAudioSourceError;

    public event SourceErrorDelegate? OnAudioSinkError;

    /// <summary>
    /// Creates the wrapper around the call's real endpoint.
    /// </summary>
    /// <param name="liveSource">Source half of the real endpoint; keeps running while held.</param>
    /// <param name="liveSink">Sink half of the real endpoint; peer audio is dropped while held.</param>
    /// <param name="holdToneCycle">Format-matched hold-pitch tone cycle (see HoldTone.BuildCycleSamples).</param>
    public HoldableAudioEndPoint(IAudioSource liveSource, IAudioSink liveSink, short[] holdToneCycle)
    {
        _liveSource = liveSource;
        _liveSink = liveSink;
        _holdTone = new RingbackToneAudioSource(holdToneCycle);

        // Live output is filtered, not stopped. The live source keeps producing while held, so
        // resuming needs no restart.
        _liveSource.OnAudioSourceEncodedSample += (duration, sample) =>
        {
            if (!_onHold)
            {
                OnAudioSourceEncodedSample?.Invoke(duration, sample);
            }
        };
        _liveSource.OnAudioSourceEncodedFrameReady += frame =>
        {
            if (!_onHold)
            {
                OnAudioSourceEncodedFrameReady?.Invoke(frame);
            }
        };
        _liveSource.OnAudioSourceRawSample += (rate, duration, sample) =>
        {
            if (!_onHold)
            {
                OnAudioSourceRawSample?.Invoke(rate, duration, sample);
            }
        };
        // Errors pass through whether or not the call is held.
        _liveSource.OnAudioSourceError += message => OnAudioSourceError?.Invoke(message);
        _liveSink.OnAudioSinkError += message => OnAudioSinkError?.Invoke(message);

        // Only encoded tone events are relayed, so raw-sample subscribers get nothing while held.
        _holdTone.OnAudioSourceEncodedSample += (duration, sample) =>
        {
            if (_onHold)
            {
                OnAudioSourceEncodedSample?.Invoke(duration, sample);
            }
        };
        _holdTone.OnAudioSourceEncodedFrameReady += frame =>
        {
            if (_onHold)
            {
                OnAudioSourceEncodedFrameReady?.Invoke(frame);
            }
        };
    }

    /// <summary>Whether the call is currently locally held.</summary>
    public bool IsOnHold => _onHold;

    /// <summary>Starts transmitting the hold tone. Idempotent.</summary>
    public Task PutOnHoldAsync()
    {
        if (_onHold)
        {
            return Task.CompletedTask;
        }

        // The flag is set before the tone starts, so live frames stop at once. The gap before the
        // first tone frame is silence, never mixed audio.
        _onHold = true;
        return _holdTone.StartAudio();
    }

    /// <summary>Stops the hold tone and resumes forwarding live audio. Idempotent.</summary>
    public Task TakeOffHoldAsync()
    {
        if (!_onHold)
        {
            return Task.CompletedTask;
        }

        // The flag is cleared before the tone closes, so live audio resumes at once. A tone frame
        // that races the close is dropped by its own hold check.
        _onHold = false;
        return _holdTone.CloseAudio();
    }

    public List<AudioFormat> GetAudioSourceFormats() => _liveSource.GetAudioSourceFormats();

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        _liveSource.SetAudioSourceFormat(audioFormat);
        // The tone follows the negotiated format so its frames fit the same stream as the live
        // ones.
        _holdTone.SetAudioSourceFormat(audioFormat);
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter)
    {
        _liveSource.RestrictFormats(filter);
        // When source and sink are one object, the filter is applied to it once.
        if (!ReferenceEquals(_liveSource, _liveSink))
        {
            _liveSink.RestrictFormats(filter);
        }
    }

    /// <summary>
    /// Raw samples still feed the live source while held; only its output is suppressed.
    /// </summary>
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) =>
        _liveSource.ExternalAudioSourceRawSample(samplingRate, durationMilliseconds, sample);

    public bool IsAudioSourcePaused() => _liveSource.IsAudioSourcePaused();

    /// <summary>
    /// Counts subscribers to this wrapper, not to the live source, which always carries the
    /// wrapper's own handlers.
    /// </summary>
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    public Task StartAudio() => _liveSource.StartAudio();

    public async Task CloseAudio()
    {
        // The tone is closed first so it stops emitting before the live source shuts down.
        await _holdTone.CloseAudio();
        await _liveSource.CloseAudio();
    }

    public Task PauseAudio() => _liveSource.PauseAudio();

    public Task ResumeAudio() => _liveSource.ResumeAudio();

    public List<AudioFormat> GetAudioSinkFormats() => _liveSink.GetAudioSinkFormats();

    public void SetAudioSinkFormat(AudioFormat audioFormat) => _liveSink.SetAudioSinkFormat(audioFormat);

    /// <summary>
    /// Peer audio is discarded, not buffered, while held, so it is lost rather than played on
    /// resume.
    /// </summary>
    public void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        if (!_onHold)
        {
            _liveSink.GotAudioRtp(remoteEndPoint, ssrc, seqnum, timestamp, payloadID, marker, payload);
        }
    }

    public void GotEncodedMediaFrame(SIPSorceryMedia.Abstractions.EncodedAudioFrame frame)
    {
        if (!_onHold)
        {
            _liveSink.GotEncodedMediaFrame(frame);
        }
    }

    public Task StartAudioSink() => _liveSink.StartAudioSink();

    public Task CloseAudioSink() => _liveSink.CloseAudioSink();

    public Task PauseAudioSink() => _liveSink.PauseAudioSink();

    public Task ResumeAudioSink() => _liveSink.ResumeAudioSink();

    /// <summary>
    /// Only the tone created here is disposed; the live source and sink passed in are not.
    /// </summary>
    public void Dispose() => _holdTone.Dispose();
}

/// <summary>
/// An audio endpoint that relays encoded PCMU (8 kHz, u-law) frames to a peer bridge
/// without any codec conversion.
/// </summary>
public sealed class RtpAudioBridge : IAudioSource, IAudioSink
{
    /// <summary>
    /// Payload type 0 is the static RTP type for PCMU. At 8000 Hz one byte carries one sample.
    /// </summary>
    private static readonly AudioFormat PcmuFormat = new(AudioCodecsEnum.PCMU, 0, 8000, 1, null);

    /// <summary>
    /// The opposite side of the call: audio received on this endpoint is forwarded
    /// to <see cref="Peer"/>'s subscribers as an encoded frame. Without a peer it is dropped.
    /// </summary>
    public RtpAudioBridge? Peer { get; set; }

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;

    public event RawAudioSampleDelegate? OnAudioSourceRawSample;

    public event SourceErrorDelegate? OnAudioSourceError;

    public event SourceErrorDelegate? OnAudioSinkError;

    public List<AudioFormat> GetAudioSourceFormats() => [PcmuFormat];

    public List<AudioFormat> GetAudioSinkFormats() => [PcmuFormat];

    /// <summary>
    /// This endpoint offers only PCMU, so the setters have nothing to switch.
    /// </summary>
    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
    }

    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter)
    {
    }

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
    {
        // media stays encoded end to end, no raw sample path
    }

    public bool IsAudioSourcePaused() => false;

    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    public Task StartAudio() => Task.CompletedTask;

    public Task CloseAudio() => Task.CompletedTask;

    public Task PauseAudio() => Task.CompletedTask;

    public Task ResumeAudio() => Task.CompletedTask;

    public Task StartAudioSink() => Task.CompletedTask;

    public Task CloseAudioSink() => Task.CompletedTask;

    public Task PauseAudioSink() => Task.CompletedTask;

    public Task ResumeAudioSink() => Task.CompletedTask;

    public void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        // Duration in ms is bytes * 1000 / 8000, so 160 bytes give 20 ms. Integer division
        // truncates, so 100 bytes give 12 ms.
        var frame = new EncodedAudioFrame(0, PcmuFormat, (uint)(payload.Length * 1000 / PcmuFormat.ClockRate), payload);
        // Received audio goes to the peer's subscribers only, never to this side's own.
        Peer?.ForwardFrame(frame);
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame) => Peer?.ForwardFrame(frame);

    private void ForwardFrame(EncodedAudioFrame frame)
    {
        // Converts ms back to RTP timestamp units: 20 ms * 8000 / 1000 = 160.
        OnAudioSourceEncodedSample?.Invoke(
            (uint)((int)frame.DurationMilliSeconds * frame.AudioFormat.ClockRate) / 1000,
            frame.EncodedAudio);
        OnAudioSourceEncodedFrameReady?.Invoke(frame);
    }
}
