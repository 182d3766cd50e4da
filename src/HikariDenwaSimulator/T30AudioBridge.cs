/*
 * Drives a native T.30 fax session through a handle created in the constructor, whose registered
 * callbacks come back as diagnostic and completion events. Three threads meet here: the SIP
 * receive path calling GotAudioRtp, the paced TX thread started by StartAudio or StartAudioSink,
 * and an optional ringback thread. _nativeLock keeps their faxsend_rx, faxsend_tx and faxsend_free
 * calls from overlapping. A LinuxAudioEndPoint with capture disabled is the local speaker for both
 * the relayed remote audio and the ringback tone. Dispose stops both threads and the speaker
 * before it frees the handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaSimulator;

/// <summary>
/// The bridge between the SIP media layer and the native T.30 state machine.
/// - Source side: a dedicated thread paces 20 ms frames, reads 160 samples from the T.30 engine and
///   emits them as PCMU once a subscriber is attached.
/// - Sink side: received RTP audio is decoded and fed to the T.30 engine, and is also relayed to the
///   local speaker until the remote has sent its first T.30 frame.
/// PumpTx pads every short read with explicit zeros before encoding, so a short native read can never
/// send stale buffer contents as audio for the unwritten tail.
/// </summary>
public sealed class T30AudioBridge : IAudioSource, IAudioSink, IDisposable
{
    // Human-readable T.30 result names for diagnostics.
    private static readonly string[] T30ErrorNames =
    {
        "OK", "CEDTONE", "T0_EXPIRED", "T1_EXPIRED", "T3_EXPIRED", "HDLC_CARRIER", "CANNOT_TRAIN",
        "OPER_INT_FAIL", "INCOMPATIBLE", "RX_INCAPABLE", "TX_INCAPABLE", "NORESSUPPORT", "NOSIZESUPPORT",
        "UNEXPECTED", "TX_BADDCS", "TX_BADPG", "TX_ECMPHD", "TX_GOTDCN", "TX_INVALRSP", "TX_NODIS",
        "TX_PHBDEAD", "TX_PHDDEAD", "TX_T5EXP", "RX_ECMPHD", "RX_GOTDCS", "RX_INVALCMD", "RX_NOCARRIER",
        "RX_NOEOL", "RX_NOFAX", "RX_T2EXPDCN", "RX_T2EXPD", "RX_T2EXPFAX", "RX_T2EXPMPS", "RX_T2EXPRR",
        "RX_T2EXP", "RX_DCNWHY", "RX_DCNDATA", "RX_DCNFAX", "RX_DCNPHD", "RX_DCNRRD", "RX_DCNNORTN",
        "FILEERROR", "NOPAGE", "BADTIFF", "BADPAGE", "BADTAG", "BADTIFFHDR", "NOMEM", "RETRYDCN", "CALLDROPPED",
    };

    /// <summary>
    /// Formats a result code as the number plus its table name when the code indexes the table,
    /// otherwise as the bare number. For example, 3 gives "3(T1_EXPIRED)" and -1 gives "-1".
    /// </summary>
    private static string DescribeT30Result(int code) =>
        code >= 0 && code < T30ErrorNames.Length ? $"{code}({T30ErrorNames[code]})" : $"{code}";

    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    /// <summary>
    /// 8000 × 20 / 1000 = 160 samples, which as PCMU is also 160 bytes per frame.
    /// </summary>
    private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;

    private static readonly AudioFormat PcmuFormat = new AudioFormat(AudioCodecsEnum.PCMU, 0, SampleRate);
    /// <summary>
    /// Passed as the remote address when GotEncodedMediaFrame forwards to GotAudioRtp, which never
    /// reads that argument.
    /// </summary>
    private static readonly System.Net.IPEndPoint PlaceholderEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0);
    /// <summary>
    /// One precomputed cycle of the ringback tone, which RunRingbackLoop replays in a loop.
    /// </summary>
    private static readonly short[] RingbackCycleSamples = NttRingbackTone.BuildCycleSamples(SampleRate, 8000);

    /// <summary>
    /// Shared by RTP decoding, TX encoding and ringback encoding.
    /// </summary>
    private readonly AudioEncoder _codec = new(false, false);
    /// <summary>
    /// Guards _handle. Every rx and tx call, and the free in Dispose, runs inside this lock after a
    /// zero check, so none of them can run on a freed handle.
    /// </summary>
    private readonly object _nativeLock = new();

    // Delegates held in fields so the native side's callbacks stay alive.
    private readonly FaxSendNative.CompletionCallback _completionCallback;
    private readonly FaxSendNative.FrameCallback _frameCallback;
    private readonly FaxSendNative.PhaseCallback _phaseBCallback;
    private readonly FaxSendNative.PhaseCallback _phaseDCallback;

    private nint _handle;
    private Thread? _txThread;
    private CancellationTokenSource? _txCts;
    private Thread? _ringbackThread;
    private CancellationTokenSource? _ringbackCts;
    /// <summary>
    /// HandleFrame sets this on the first incoming T.30 frame and nothing clears it, so relaying to
    /// the speaker stays off for the rest of this bridge's life.
    /// </summary>
    private volatile bool _localPlaybackMuted;
    /// <summary>
    /// Covers the await in StartRingbackAsync, before _ringbackThread is assigned, so a call made
    /// during that await returns early.
    /// </summary>
    private volatile bool _ringbackStarting;
    /// <summary>
    /// Never reset, so EnsureStarted creates the TX thread at most once. After CloseAudio, a later
    /// StartAudio does not start it again.
    /// </summary>
    private bool _started;
    private bool _disposed;

    // TX-path instrumentation: how often the native read came up short of a full frame.
    private long _pumpCount;
    private long _shortFillCount;
    private int _worstShortfall;
    /// <summary>
    /// Counts short reads per second, indexed by the elapsed second modulo 120. After two minutes
    /// the counts wrap onto earlier slots.
    /// </summary>
    private readonly int[] _shortFillPerSecond = new int[120];

    /// <summary>
    /// A playback-only endpoint using the default device opener; -1 is the only device index its
    /// constructor accepts.
    /// </summary>
    private readonly LinuxAudioEndPoint _localSpeaker = new LinuxAudioEndPoint(
        new AudioEncoder(false, false),
        sourceDevice: -1,
        sinkDevice: -1,
        disableSource: true,
        disableSink: false);

    // Raised when the T.30 session completes: success, result code, pages sent, bit rate.
    public event System.Action<bool, int, int, int>? OnFaxCompleted;

    // Optional fine-grained diagnostics: T.30 frames, PhaseB/PhaseD results, TX statistics and local
    // playback status.
    public event System.Action<string>? OnDiagnostic;

    public T30AudioBridge(string tiffPath, string localIdent) : this(tiffPath, localIdent, false)
    {
    }

    /// <summary>
    /// receive selects the receiver handle instead of the sender handle. A zero handle throws
    /// before any callback is registered.
    /// </summary>
    public T30AudioBridge(string tiffPath, string localIdent, bool receive)
    {
        _completionCallback = HandleCompletion;
        _frameCallback = HandleFrame;
        _phaseBCallback = HandlePhaseB;
        _phaseDCallback = HandlePhaseD;
        // Validates PCMU with the speaker, which throws if it rejects the format.
        _localSpeaker.SetAudioSinkFormat(PcmuFormat);
        _handle = receive
            ? FaxSendNative.faxsend_create_receiver(tiffPath, localIdent)
            : FaxSendNative.faxsend_create(tiffPath, localIdent);
        if (_handle == nint.Zero)
        {
            throw new InvalidOperationException((receive ? "faxsend_create_receiver" : "faxsend_create")
                                                + $" failed for '{tiffPath}'.");
        }

        FaxSendNative.faxsend_set_supported_compressions(_handle, 2);
        // Callbacks are registered with zero user data, and the handlers ignore userData.
        FaxSendNative.faxsend_set_completion_callback(_handle, _completionCallback, nint.Zero);
        FaxSendNative.faxsend_set_frame_callback(_handle, _frameCallback, nint.Zero);
        FaxSendNative.faxsend_set_phase_b_callback(_handle, _phaseBCallback, nint.Zero);
        FaxSendNative.faxsend_set_phase_d_callback(_handle, _phaseDCallback, nint.Zero);
    }

    /// <summary>
    /// Called from native code for each T.30 frame; incoming is nonzero for frames from the remote.
    /// Muting happens before the length check, so even an empty incoming frame stops the local
    /// relay.
    /// </summary>
    private void HandleFrame(nint userData, int incoming, nint message, int length)
    {
        // Once the remote has sent a T.30 frame, stop relaying its audio to the local speaker.
        if (incoming != 0)
        {
            _localPlaybackMuted = true;
        }

        if (length <= 0)
        {
            return;
        }

        var frame = new byte[length];
        // Copies length bytes out of native memory into a managed array before hex-formatting them
        // for diagnostics.
        Marshal.Copy(message, frame, 0, length);
        var direction = incoming != 0 ? "受信" : "送信";
        OnDiagnostic?.Invoke($"[T30フレーム] {direction} len={length} hex={Convert.ToHexString(frame)}");
    }

    private void HandlePhaseB(nint userData, int resultCode) =>
        OnDiagnostic?.Invoke("[T30 PhaseB] " + DescribeT30Result(resultCode));

    private void HandlePhaseD(nint userData, int resultCode) =>
        OnDiagnostic?.Invoke("[T30 PhaseD] " + DescribeT30Result(resultCode));

    /// <summary>
    /// Called from native code when the session ends. It reports the TX cadence statistics first,
    /// then raises OnFaxCompleted with success meaning completion code 0, the "OK" entry of the
    /// table.
    /// </summary>
    private void HandleCompletion(nint userData, int completionCode, int pagesTx, int bitRate)
    {
        // Cadence summary: how many frames were padded with silence, overall and per second.
        OnDiagnostic?.Invoke($"[TX統計] PumpTx呼び出し={_pumpCount} 回、うち無音埋め={_shortFillCount} 回"
                             + $"（最大不足{_worstShortfall}サンプル/{SamplesPerFrame}）");
        // Limits the list to the slots covering the elapsed time, capped at the array size. For
        // example, 600 pumps × 20 ms = 12 s, which gives 13 slots (0s–12s); past 119 s the cap of
        // 120 applies.
        var secondsLogged = (int)(_pumpCount * FrameMilliseconds / 1000) + 1;
        var perSecond = string.Join(" ", Enumerable.Range(0, Math.Min(secondsLogged, _shortFillPerSecond.Length))
            .Select(sec => $"{sec}s:{_shortFillPerSecond[sec]}"));
        OnDiagnostic?.Invoke($"[TX統計] 秒ごとの無音埋め回数: {perSecond}");
        OnFaxCompleted?.Invoke(completionCode == 0, completionCode, pagesTx, bitRate);
    }

    // --- IAudioSink: RTP audio arriving from the remote party ---
    public List<AudioFormat> GetAudioSinkFormats() => new List<AudioFormat> { PcmuFormat };

    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
        // Only PCMU is offered and accepted; nothing to switch.
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter)
    {
        // No codec choice to make: only PCMU is offered and accepted.
    }

    /// <summary>
    /// Handles one RTP payload from the remote. Endpoint, SSRC, sequence, timestamp, payload ID and
    /// marker are not used, and the payload is always decoded as PCMU.
    /// </summary>
    public void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        if (_disposed)
        {
            return;
        }

        // Relay the far party to the local speaker until the remote starts T.30 signalling.
        if (!_localPlaybackMuted)
        {
            try
            {
                // The duration is payload bytes × 1000 / 8000, so a 160-byte payload is 20 ms. A
                // relay failure is only reported, and the engine still receives the audio.
                _localSpeaker.GotEncodedMediaFrame(new EncodedAudioFrame(0, PcmuFormat, (uint)(payload.Length * 1000 / SampleRate), payload));
            }
            catch (Exception ex)
            {
                OnDiagnostic?.Invoke($"[ローカル再生診断] GotAudioRtp転送失敗: {ex.GetType().Name}: {ex.Message}");
            }
        }

        short[] pcm;
        try
        {
            pcm = _codec.DecodeAudio(payload, PcmuFormat);
        }
        catch
        {
            // An undecodable payload is dropped before it reaches the engine.
            return;
        }

        // Decoded samples are fed under the lock; once Dispose has freed the handle, they are
        // discarded.
        lock (_nativeLock)
        {
            if (_handle != nint.Zero)
            {
                FaxSendNative.faxsend_rx(_handle, pcm, pcm.Length);
            }
        }
    }

    /// <summary>
    /// Forwards to GotAudioRtp with zeroed RTP fields. The format ID passed as the payload ID is
    /// ignored there.
    /// </summary>
    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        SetAudioSinkFormat(frame.AudioFormat);
        GotAudioRtp(PlaceholderEndPoint, 0u, 0u, 0u, frame.AudioFormat.FormatID, false, frame.EncodedAudio);
    }

    // --- IAudioSource: T.30 frames being sent to the remote party (driven by PumpTx's own clock) ---
    public List<AudioFormat> GetAudioSourceFormats() => new List<AudioFormat> { PcmuFormat };

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        // Only PCMU is offered and accepted; nothing to switch.
    }

    /// <summary>
    /// Returns without action after Dispose, while ringback runs, or while another start is
    /// awaiting. A speaker start failure is swallowed and the ringback thread still starts; the
    /// speaker then drops the frames because it has no playback channel.
    /// </summary>
    public async Task StartRingbackAsync()
    {
        if (_disposed || _ringbackThread is not null || _ringbackStarting)
        {
            return;
        }

        _ringbackStarting = true;
        try
        {
            // Ringback plays directly into the local playback path, independent of the T.30 encoder.
            try
            {
                await _localSpeaker.StartAudioSink();
            }
            catch
            {
            }

            _ringbackCts = new CancellationTokenSource();
            var token = _ringbackCts.Token;
            _ringbackThread = new Thread(() => RunRingbackLoop(token))
            {
                IsBackground = true,
                Name = "T30AudioBridge-Ringback",
            };
            _ringbackThread.Start();
        }
        finally
        {
            _ringbackStarting = false;
        }
    }

    // Stops the local ringback tone.
    public void StopRingback()
    {
        // Waits at most 200 ms for the thread to see cancellation, then clears the fields
        // regardless. With no ringback started, every step is null-conditional and does nothing.
        _ringbackCts?.Cancel();
        _ringbackThread?.Join(TimeSpan.FromMilliseconds(200));
        _ringbackCts?.Dispose();
        _ringbackCts = null;
        _ringbackThread = null;
    }

    /// <summary>
    /// Generates ringback on its own clock. Deadlines are absolute multiples of 20 ms from the
    /// stopwatch start, and each is reached by sleeping until 1 ms before it and spinning the rest.
    /// Example: deadline 40 with 33 ms elapsed sleeps 6 ms, then spins to 40. A late frame does not
    /// shift later deadlines; when behind, frames go out without waiting until the clock catches
    /// up.
    /// </summary>
    private void RunRingbackLoop(CancellationToken token)
    {
        // The object returned by EnterLowSlack is disposed in finally on every exit path from the
        // loop.
        var restore = LinuxAudioTiming.EnterLowSlack();
        try
        {
            var pcmFrame = new short[SamplesPerFrame];
            var cyclePosition = 0;
            var clock = Stopwatch.StartNew();
            long nextTick = 0;

            while (!token.IsCancellationRequested)
            {
                nextTick += FrameMilliseconds;
                var waitMs = nextTick - clock.ElapsedMilliseconds;
                if (waitMs > 1)
                {
                    Thread.Sleep((int)(waitMs - 1));
                }
                while (!token.IsCancellationRequested && clock.ElapsedMilliseconds < nextTick)
                {
                    Thread.SpinWait(50);
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // cyclePosition carries across frames and wraps at the cycle length, so each
                // 160-sample frame continues the tone where the previous one stopped.
                for (var i = 0; i < SamplesPerFrame; i++)
                {
                    pcmFrame[i] = RingbackCycleSamples[cyclePosition];
                    cyclePosition = (cyclePosition + 1) % RingbackCycleSamples.Length;
                }

                byte[] encoded;
                try
                {
                    encoded = _codec.EncodeAudio(pcmFrame, PcmuFormat);
                }
                catch
                {
                    // An encode failure skips only this frame, and the schedule continues.
                    continue;
                }

                try
                {
                    // Speaker errors are swallowed so the loop keeps running.
                    _localSpeaker.GotEncodedMediaFrame(new EncodedAudioFrame(0, PcmuFormat, FrameMilliseconds, encoded));
                }
                catch
                {
                }
            }
        }
        finally
        {
            restore.Dispose();
        }
    }

    /// <summary>
    /// Stops only the TX thread; the native handle and the receive path are left untouched.
    /// </summary>
    public Task CloseAudio()
    {
        StopTxThread();
        return Task.CompletedTask;
    }

    public Task StartAudio()
    {
        EnsureStarted();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes only the local speaker; incoming RTP still reaches the engine through GotAudioRtp.
    /// </summary>
    public async Task CloseAudioSink()
    {
        try
        {
            await _localSpeaker.CloseAudioSink();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Also starts the TX thread, so either Start method begins transmission. Speaker failures are
    /// reported through OnDiagnostic instead of being thrown.
    /// </summary>
    public async Task StartAudioSink()
    {
        EnsureStarted();
        try
        {
            await _localSpeaker.StartAudioSink();
            OnDiagnostic?.Invoke("[ローカル再生診断] _localSpeaker.StartAudioSink() 成功");
        }
        catch (Exception ex)
        {
            OnDiagnostic?.Invoke($"[ローカル再生診断] _localSpeaker.StartAudioSink() 失敗: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Pausing has no effect in either direction: these return completed tasks without changing
    /// state, and the source never reports itself as paused.
    /// </summary>
    public Task PauseAudio() => Task.CompletedTask;

    public Task ResumeAudio() => Task.CompletedTask;

    public Task PauseAudioSink() => Task.CompletedTask;

    public Task ResumeAudioSink() => Task.CompletedTask;

    public bool IsAudioSourcePaused() => false;

    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
    {
        // Raw PCM input is ignored; the outgoing audio comes from the T.30 engine.
    }

    /// <summary>
    /// Starts the TX thread at highest priority. As a background thread, it does not keep the
    /// process alive.
    /// </summary>
    private void EnsureStarted()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _txCts = new CancellationTokenSource();
        var token = _txCts.Token;
        _txThread = new Thread(() => RunTxLoop(token))
        {
            IsBackground = true,
            Priority = ThreadPriority.Highest,
            Name = "T30AudioBridge-Tx",
        };
        _txThread.Start();
    }

    /// <summary>
    /// Cancels, waits up to 200 ms for RunTxLoop to exit, then clears the fields regardless. With
    /// no thread running, each step does nothing.
    /// </summary>
    private void StopTxThread()
    {
        _txCts?.Cancel();
        _txThread?.Join(TimeSpan.FromMilliseconds(200));
        _txCts?.Dispose();
        _txCts = null;
        _txThread = null;
    }

    /// <summary>
    /// Uses the same sleep-then-spin schedule as RunRingbackLoop and calls PumpTx once per 20 ms
    /// deadline. The check after the wait keeps a cancelled loop from pumping one more frame.
    /// </summary>
    private void RunTxLoop(CancellationToken token)
    {
        var restore = LinuxAudioTiming.EnterLowSlack();
        try
        {
            var clock = Stopwatch.StartNew();
            long nextTick = 0;
            while (!token.IsCancellationRequested)
            {
                nextTick += FrameMilliseconds;
                var waitMs = nextTick - clock.ElapsedMilliseconds;
                if (waitMs > 1)
                {
                    Thread.Sleep((int)(waitMs - 1));
                }
                while (!token.IsCancellationRequested && clock.ElapsedMilliseconds < nextTick)
                {
                    Thread.SpinWait(50);
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }
                PumpTx();
            }
        }
        finally
        {
            restore.Dispose();
        }
    }

    /// <summary>
    /// Reused for every frame; only PumpTx, running on the TX thread, reads and writes it.
    /// </summary>
    private readonly short[] _txBuffer = new short[SamplesPerFrame];

    /// <summary>
    /// Produces one 20 ms frame. It asks the engine for 160 samples under the lock and records any
    /// shortfall, then encodes outside the lock and raises both encoded events. faxsend_tx is not
    /// called while there is no subscriber or after the handle is freed.
    /// </summary>
    private void PumpTx()
    {
        if (_disposed || !HasEncodedAudioSubscribers())
        {
            // Nobody has subscribed to the source yet: nothing to send.
            return;
        }

        int produced;
        lock (_nativeLock)
        {
            if (_handle == nint.Zero)
            {
                return;
            }

            produced = FaxSendNative.faxsend_tx(_handle, _txBuffer, SamplesPerFrame);
        }

        // Counted only for frames actually requested from the engine, so the statistics start at
        // the first subscribed tick.
        _pumpCount++;
        if (produced < SamplesPerFrame)
        {
            _shortFillCount++;
            var shortfall = SamplesPerFrame - produced;
            if (shortfall > _worstShortfall)
            {
                _worstShortfall = shortfall;
            }
            // Takes the elapsed second from the pump count. For example, pump 75 gives 75 × 20 /
            // 1000 = 1, which is slot 1, and pump 6000 (120 s) wraps to slot 0.
            var second = (int)((_pumpCount * FrameMilliseconds / 1000) % _shortFillPerSecond.Length);
            _shortFillPerSecond[second]++;

            // The native read may return fewer samples than requested; zero the unwritten tail so
            // stale buffer contents are never sent.
            Array.Clear(_txBuffer, produced, shortfall);
        }

        byte[] encoded;
        try
        {
            encoded = _codec.EncodeAudio(_txBuffer, PcmuFormat);
        }
        catch (Exception ex)
        {
            // An encode failure is reported as a source error, and this frame is skipped.
            OnAudioSourceError?.Invoke(ex.Message);
            return;
        }

        OnAudioSourceEncodedSample?.Invoke((uint)encoded.Length, encoded);
        // Both events carry the same bytes, and the frame is stamped as 20 ms.
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, PcmuFormat, FrameMilliseconds, encoded));
    }

    /// <summary>
    /// Runs only once. The flag makes GotAudioRtp and PumpTx return early, then both threads and
    /// the speaker are stopped. The handle is freed last, under the lock, so no rx or tx call can
    /// be using it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopTxThread();
        StopRingback();
        try
        {
            _localSpeaker.CloseAudioSink().GetAwaiter().GetResult();
        }
        catch
        {
        }

        lock (_nativeLock)
        {
            if (_handle != nint.Zero)
            {
                FaxSendNative.faxsend_free(_handle);
                _handle = nint.Zero;
            }
        }
    }
}
