/*
 * Connects SIPSorcery's audio source and sink interfaces to PCM devices supplied by an opener
 * delegate, and supports only PCMU at 8000 Hz. Capture runs on a background task that collects
 * device reads into 160-sample frames, encodes each one and raises the encoded-sample events.
 * Playback decodes incoming frames into a bounded channel, and a second task drains that channel
 * to the output device. Each direction has its own semaphore, cancellation source and task, so
 * StartAudio/CloseAudio and StartAudioSink/CloseAudioSink can be called again without overlapping.
 * The running tasks read the pause flags instead of stopping, and Dispose closes both directions
 * synchronously.
 */
using System.Threading.Channels;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
namespace HikariDenwaSimulator;
public sealed class LinuxAudioEndPoint : IAudioSource, IAudioSink, IDisposable
{
    /// <summary>
    /// The only supported format is PCMU, payload type 0, with an 8000 Hz clock. Both format lists
    /// and every CheckFormat call compare against it.
    /// </summary>
    private static readonly AudioFormat Format = new(AudioCodecsEnum.PCMU, 0, 8000);

    private readonly AudioEncoder _encoder;
    private readonly bool _disableSource;
    private readonly bool _disableSink;
    /// <summary>
    /// Opens the devices. The bool is true for capture (from StartAudio) and false for playback
    /// (from StartAudioSink), and the task that receives each device disposes it.
    /// </summary>
    private readonly Func<bool, IPcmDevice> _open;
    private readonly Action<string>? _log;
    /// <summary>
    /// These counters only feed Report and the close logs. They are incremented with Interlocked
    /// and never reset, so they keep counting across restarts.
    /// </summary>
    private long _capturedFrames, _receivedFrames, _writtenFrames;
    private CancellationTokenSource? _sourceCts;
    private CancellationTokenSource? _sinkCts;
    private Task? _sourceTask, _sinkTask;
    /// <summary>
    /// Non-null only while the sink runs. GotEncodedMediaFrame treats null as not playing and drops
    /// the frame.
    /// </summary>
    private Channel<short[]>? _playback;
    /// <summary>
    /// Volatile because the capture and playback tasks poll these flags while Pause/Resume calls
    /// set them from other threads.
    /// </summary>
    private volatile bool _sourcePaused, _sinkPaused;
    private bool _disposed, _formatEnabled = true;
    /// <summary>
    /// Start and close are serialized per direction, so a close waits for a start in progress and
    /// the reverse. A non-null _sourceTask or _sinkTask is what marks a direction as running.
    /// </summary>
    private readonly SemaphoreSlim _sourceGate = new(1, 1);
    private readonly SemaphoreSlim _sinkGate = new(1, 1);

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    /// <summary>
    /// Device indices are not supported: any value other than -1 throws, and the opener chooses the
    /// device. Without an opener, LinuxPcmDevices.Open is used with the same log callback.
    /// </summary>
    public LinuxAudioEndPoint(AudioEncoder encoder, int sourceDevice = -1, int sinkDevice = -1, bool disableSource = false, bool disableSink = false, Func<bool, IPcmDevice>? open = null, Action<string>? log = null)
    {
        if (sourceDevice != -1 || sinkDevice != -1)
        {
            throw new NotSupportedException("Linux版はALSAのデバイス名で指定します。");
        }
        _encoder = encoder;
        _disableSource = disableSource;
        _disableSink = disableSink;
        _log = log;
        _open = open ?? (capture => LinuxPcmDevices.Open(capture, log));
    }

    public List<AudioFormat> GetAudioSourceFormats() => _formatEnabled ? new() { Format } : new();
    public List<AudioFormat> GetAudioSinkFormats() => GetAudioSourceFormats();
    /// <summary>
    /// Stores whether the filter accepts PCMU/8000. If it rejects it, both format lists become
    /// empty and CheckFormat, and with it both Start methods, throws.
    /// </summary>
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _formatEnabled = filter(Format);

    /// <summary>
    /// Throws unless formats are still enabled and both codec and clock rate match. The payload ID
    /// is not compared.
    /// </summary>
    private void CheckFormat(AudioFormat format)
    {
        if (!_formatEnabled || format.Codec != AudioCodecsEnum.PCMU || format.ClockRate != 8000)
        {
            throw new NotSupportedException("Linux版はPCMU/8000のみ対応しています。");
        }
    }
    public void SetAudioSourceFormat(AudioFormat format) => CheckFormat(format);
    public void SetAudioSinkFormat(AudioFormat format) => CheckFormat(format);
    public bool IsAudioSourcePaused() => _sourcePaused;
    /// <summary>
    /// When this is false, Emit returns before encoding anything.
    /// </summary>
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;
    public MediaEndPoints ToMediaEndPoints() => new() { AudioSource = this, AudioSink = this };

    public async Task StartAudio()
    {
        // Inside the gate, a second StartAudio while capture runs, or any StartAudio while the
        // source is disabled, returns without opening another device.
        await _sourceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_disableSource || _sourceTask is not null) return;
            CheckFormat(Format);
            // The device is opened before the cancellation source and task exist, so a throwing
            // opener leaves nothing behind.
            var device = _open(true);
            _sourceCts = new();
            var token = _sourceCts.Token;
            _sourceTask = Task.Run(() => CaptureAsync(device, token));
        }
        finally
        {
            _sourceGate.Release();
        }
    }

    /// <summary>
    /// Reads chunks of any size up to 160 samples and emits each full frame, which is 20 ms at 8000
    /// Hz. The using block disposes the device however the loop exits. Requested cancellation ends
    /// quietly. Any other exception, including a read count outside 1..160, is logged and raised as
    /// OnAudioSourceError. After that, capture stays stopped until CloseAudio clears the task and
    /// StartAudio runs again.
    /// </summary>
    private async Task CaptureAsync(IPcmDevice device, CancellationToken token)
    {
        using (device)
        {
            try
            {
                // samples receives each device read, and buffer accumulates a frame across reads,
                // with offset as its fill level. For example, reads of 100 and 100 complete a
                // frame at the 60th sample of the second read and leave 40 samples in buffer.
                var samples = new short[160];
                var buffer = new short[160];
                var offset = 0;
                var nextFrame = Environment.TickCount64;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var count = await device.ReadAsync(samples, token).ConfigureAwait(false);
                    if (count < 1 || count > samples.Length) throw new IOException("PCM入力のサンプル数が不正です。");
                    for (var i = 0; i < count; i++)
                    {
                        buffer[offset++] = samples[i];
                        if (offset == buffer.Length)
                        {
                            // While paused, frames are still assembled and paced but then
                            // discarded, so the device keeps being read.
                            if (!_sourcePaused)
                            {
                                Emit(buffer);
                                Report("入力", Interlocked.Increment(ref _capturedFrames), buffer);
                            }
                            offset = 0;
                            // The deadline advances 20 ms per frame but never falls behind the
                            // current tick, so after a stall it restarts from now instead of
                            // bursting. Example: with nextFrame 1000, now 1005 gives 1020 and a 15
                            // ms wait, while now 1050 gives 1050 and no wait.
                            nextFrame = Math.Max(nextFrame + 20, Environment.TickCount64);
                            // Pace completed frames at 20 ms intervals.
                            var wait = nextFrame - Environment.TickCount64;
                            if (wait > 0) await Task.Delay((int)wait, token).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[音声入力エラー] {ex.Message}");
                OnAudioSourceError?.Invoke(ex.Message);
            }
        }
    }

    /// <summary>
    /// Encodes one block and raises both encoded events. The frame duration is samples.Length / 8,
    /// so 160 samples are reported as 20 ms.
    /// </summary>
    private void Emit(short[] samples)
    {
        if (!HasEncodedAudioSubscribers()) return;
        // Clamp -32768 samples to -32767 on a copy before encoding.
        if (samples.Contains((short)-32768))
        {
            // Cloning leaves the caller's array unchanged; for capture, that array is the reused
            // frame buffer.
            samples = (short[])samples.Clone();
            for (var i = 0; i < samples.Length; i++) if (samples[i] == -32768) samples[i] = -32767;
        }
        var encoded = _encoder.EncodeAudio(samples, Format);
        OnAudioSourceEncodedSample?.Invoke((uint)encoded.Length, encoded);
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, Format, (uint)(samples.Length / 8), encoded));
    }

    /// <summary>
    /// Passes caller PCM straight to Emit without reframing. Only the 8 kHz rate is checked, and
    /// the duration argument is ignored.
    /// </summary>
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum rate, uint duration, short[] samples)
    {
        if (rate != AudioSamplingRatesEnum.Rate8KHz) throw new NotSupportedException("PCM入力は8000Hzを指定してください。");
        if (!_disableSource && !_sourcePaused) Emit(samples);
    }

    public async Task StartAudioSink()
    {
        await _sinkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_disableSink || _sinkTask is not null) return;
            CheckFormat(Format);
            var device = _open(false);
            // Holds at most ten decoded frames. When playback falls behind, the oldest queued
            // frame is dropped to make room, which keeps the delay bounded. Only PlaybackAsync
            // reads from it.
            _playback = Channel.CreateBounded<short[]>(new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
            _sinkCts = new();
            var reader = _playback.Reader;
            var token = _sinkCts.Token;
            _sinkTask = Task.Run(() => PlaybackAsync(device, reader, token));
        }
        finally
        {
            _sinkGate.Release();
        }
    }

    /// <summary>
    /// Writes queued frames to the device in arrival order, and frames dequeued while the sink is
    /// paused are discarded rather than kept. Requested cancellation ends quietly; anything else is
    /// logged and raised as OnAudioSinkError.
    /// </summary>
    private async Task PlaybackAsync(IPcmDevice device, ChannelReader<short[]> reader, CancellationToken token)
    {
        using (device)
        {
            try
            {
                await foreach (var samples in reader.ReadAllAsync(token).ConfigureAwait(false))
                {
                    if (_sinkPaused) continue;
                    await device.WriteAsync(samples, token).ConfigureAwait(false);
                    Report("出力", Interlocked.Increment(ref _writtenFrames), samples);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[音声出力エラー] {ex.Message}");
                OnAudioSinkError?.Invoke(ex.Message);
            }
        }
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        // Before StartAudioSink or after CloseAudioSink there is no channel, and frames are
        // dropped. The channel is read once, as CloseAudioSink may clear it meanwhile.
        var playback = _playback;
        if (_disableSink || _sinkPaused || playback is null) return;
        // A frame that is not PCMU/8000 throws here, back to the caller.
        CheckFormat(frame.AudioFormat);
        var samples = _encoder.DecodeAudio(frame.EncodedAudio, Format);
        playback.Writer.TryWrite(samples);
        Report("RTP受信", Interlocked.Increment(ref _receivedFrames), samples);
    }

    public void GotAudioRtp(System.Net.IPEndPoint remote, uint ssrc, uint seq, uint timestamp, int payloadId, bool marker, byte[] payload)
    {
        // Only payload type 0, the static RTP type for PCMU, is accepted; any other type is
        // silently ignored.
        if (payloadId != 0) return;
        // The duration is payload bytes / 8, so a 160-byte payload is 20 ms.
        GotEncodedMediaFrame(new EncodedAudioFrame(0, Format, (uint)(payload.Length / 8), payload));
    }

    public Task PauseAudio()
    {
        _sourcePaused = true;
        return Task.CompletedTask;
    }
    public Task ResumeAudio()
    {
        _sourcePaused = false;
        return Task.CompletedTask;
    }
    public Task PauseAudioSink()
    {
        _sinkPaused = true;
        return Task.CompletedTask;
    }
    public Task ResumeAudioSink()
    {
        _sinkPaused = false;
        return Task.CompletedTask;
    }

    private void Report(string direction, long count, short[] samples)
    {
        // Logs the first frame and then every 250th (1, 250, 500, …). For 20 ms frames, that is
        // about every 5 seconds.
        if (_log is null || count != 1 && count % 250 != 0) return;
        // Each sample is cast to int before Math.Abs, because Math.Abs on a short of -32768 would
        // overflow.
        _log($"[音声{direction}] {count}フレーム、ピーク={samples.Select(s => Math.Abs((int)s)).DefaultIfEmpty(0).Max()}/32768。");
    }

    public async Task CloseAudio()
    {
        await _sourceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cancels the capture task and waits for it; the task catches the cancellation itself.
            // The fields are then cleared so a later StartAudio opens a fresh device.
            _sourceCts?.Cancel();
            if (_sourceTask is not null) await _sourceTask.ConfigureAwait(false);
            // Logs only when a capture task had actually existed.
            if (_sourceTask is not null) _log?.Invoke($"[音声入力停止] 送出={_capturedFrames}フレーム。");
            _sourceCts?.Dispose(); _sourceCts = null; _sourceTask = null;
        }
        finally
        {
            _sourceGate.Release();
        }
    }

    public async Task CloseAudioSink()
    {
        await _sinkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _sinkCts?.Cancel();
            if (_sinkTask is not null) await _sinkTask.ConfigureAwait(false);
            if (_sinkTask is not null) _log?.Invoke($"[音声出力停止] RTP受信={_receivedFrames}、出力={_writtenFrames}フレーム。");
            // Clearing _playback makes GotEncodedMediaFrame drop frames until the next
            // StartAudioSink.
            _sinkCts?.Dispose(); _sinkCts = null; _sinkTask = null; _playback = null;
        }
        finally
        {
            _sinkGate.Release();
        }
    }

    public void Dispose()
    {
        // Set first so any later Start call throws ObjectDisposedException. A second Dispose only
        // repeats the closes, which do nothing once the fields are cleared.
        _disposed = true;
        CloseAudio().GetAwaiter().GetResult();
        CloseAudioSink().GetAwaiter().GetResult();
    }
}
