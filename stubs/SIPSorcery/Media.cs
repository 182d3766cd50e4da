// Stand-in for the SIPSorcery packages (media part): G.711 mu-law codec, a sine-wave source,
// and a VoIP media session that sends and receives real RTP over UDP.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>G.711 mu-law (PCMU) encoder and decoder.</summary>
public sealed class AudioEncoder
{
    private const int Bias = 0x84;

    /// <summary>
    /// Both arguments are ignored in this stub, and only PCMU is handled; SIPSorcery's AudioEncoder
    /// also encodes and decodes other codecs such as PCMA and G722, and can add linear PCM and Opus
    /// when these flags are set.
    /// </summary>
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
    }

    private static void Check(AudioFormat format)
    {
        // Any codec other than PCMU throws NotSupportedException here, even ones that SIPSorcery's
        // AudioEncoder handles, such as PCMA or G722.
        if (format.Codec != AudioCodecsEnum.PCMU) throw new NotSupportedException("PCMU以外のコーデックには対応していません。");
    }

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        Check(format);
        var encoded = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i++) encoded[i] = LinearToMuLaw(pcm[i]);
        return encoded;
    }

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
    {
        Check(format);
        var pcm = new short[encodedSample.Length];
        for (var i = 0; i < encodedSample.Length; i++) pcm[i] = MuLawToLinear(encodedSample[i]);
        return pcm;
    }

    internal static byte LinearToMuLaw(short sample)
    {
        // ITU-T G.711 on the 14-bit magnitude: bias 33, eight segments, sign in the top bit.
        var value = sample >> 2;
        var mask = 0xFF;
        if (value < 0)
        {
            value = -value;
            mask = 0x7F;
        }
        if (value > 8159) value = 8159;
        value += 33;
        var segment = 0;
        for (var end = 0x3F; value > end; end = (end << 1) | 1) segment++;
        if (segment > 7) return (byte)(0x7F ^ mask);
        return (byte)(((segment << 4) | ((value >> (segment + 1)) & 0x0F)) ^ mask);
    }

    internal static short MuLawToLinear(byte encoded)
    {
        int value = (byte)~encoded;
        var sign = value & 0x80;
        var exponent = (value >> 4) & 0x07;
        var mantissa = value & 0x0F;
        var sample = (((mantissa << 3) + Bias) << exponent) - Bias;
        return (short)(sign != 0 ? -sample : sample);
    }
}

public enum AudioSourcesEnum
{
    /// <summary>
    /// Only the sine wave exists here; SIPSorcery's AudioSourcesEnum also has other generated
    /// sources, such as silence and noise.
    /// </summary>
    SineWave,
}

public sealed class AudioSourceOptions
{
    public AudioSourcesEnum AudioSource { get; set; }
}

/// <summary>A generated PCMU source: a 440 Hz sine wave in 20 ms frames, paced in real time.</summary>
public sealed class AudioExtrasSource : IAudioSource
{
    private static readonly AudioFormat Pcmu = new(AudioCodecsEnum.PCMU, 0, 8000);
    private const int SamplesPerFrame = 160;
    private readonly AudioEncoder _encoder;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private volatile bool _paused;
    private bool _formatEnabled = true;
    private long _sampleIndex;

    public AudioExtrasSource(AudioEncoder audioEncoder, AudioSourceOptions audioOptions)
    {
        _encoder = audioEncoder;
        // Any source other than a sine wave throws here, unlike SIPSorcery's AudioExtrasSource,
        // which can also play silence or noise.
        if (audioOptions.AudioSource != AudioSourcesEnum.SineWave) throw new NotSupportedException("正弦波のみ対応しています。");
    }

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;

    public List<AudioFormat> GetAudioSourceFormats() => _formatEnabled ? new() { Pcmu } : new();

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        // Only PCMU at 8000 Hz is accepted, and the format is not stored; other formats that
        // SIPSorcery's encoder supports throw NotSupportedException here.
        if (audioFormat.Codec != AudioCodecsEnum.PCMU || audioFormat.ClockRate != 8000) throw new NotSupportedException("PCMU/8000のみ対応しています。");
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter) => _formatEnabled = filter(Pcmu);

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
    {
        // The generator makes its own samples; external samples are not mixed in.
    }

    public bool IsAudioSourcePaused() => _paused;

    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public Task StartAudio()
    {
        lock (_gate)
        {
            if (_loop is not null) return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        long frames = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!_paused) EmitFrame();
                frames++;
                var wait = frames * 20 - clock.ElapsedMilliseconds;
                // After a long stall the schedule restarts instead of bursting.
                if (wait < -200)
                {
                    clock.Restart();
                    frames = 0;
                }
                else if (wait > 0)
                {
                    await Task.Delay((int)wait, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            OnAudioSourceError?.Invoke(ex.Message);
        }
    }

    private void EmitFrame()
    {
        var samples = new short[SamplesPerFrame];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = (short)(Math.Sin(2 * Math.PI * 440 * _sampleIndex / 8000.0) * 8000);
            _sampleIndex++;
        }
        OnAudioSourceRawSample?.Invoke(AudioSamplingRatesEnum.Rate8KHz, 20, samples);
        if (!HasEncodedAudioSubscribers()) return;
        var encoded = _encoder.EncodeAudio(samples, Pcmu);
        OnAudioSourceEncodedSample?.Invoke((uint)encoded.Length, encoded);
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, Pcmu, 20, encoded));
    }

    public async Task CloseAudio()
    {
        Task? loop;
        lock (_gate)
        {
            _cts?.Cancel();
            loop = _loop;
            _loop = null;
        }
        if (loop is not null) await loop.ConfigureAwait(false);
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
}

public class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

public class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public IPAddress? BindAddress { get; set; }
    /// <summary>RTP port; 0 picks any free port.</summary>
    public int BindPort { get; set; }
}

/// <summary>
/// One audio stream: the SDP offer/answer from the endpoints' formats, and RTP on a UDP socket
/// bound at construction (BindAddress:BindPort). Close releases the port at once.
/// </summary>
public class VoIPMediaSession
{
    private const int EventPayloadType = 101;
    private readonly object _gate = new();
    private readonly Socket _socket;
    private readonly IAudioSource? _source;
    private readonly IAudioSink? _sink;
    private readonly IPAddress? _bindAddress;
    private readonly long _sessionId = Random.Shared.NextInt64(1, int.MaxValue);
    private long _sdpVersion = 1;
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.NextInt64(0, uint.MaxValue);
    private bool _firstPacket = true;
    private IPEndPoint? _remoteRtp;
    private SDP? _remoteOffer;
    private int _audioPayloadType;
    private int? _remoteEventPayloadType = EventPayloadType;
    private bool _started;
    private volatile bool _closed;

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _source = config.MediaEndPoint?.AudioSource;
        _sink = config.MediaEndPoint?.AudioSink;
        var address = config.BindAddress;
        _bindAddress = address is null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) ? null : address;
        _socket = new Socket((address ?? IPAddress.Any).AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(new IPEndPoint(address ?? IPAddress.Any, config.BindPort));
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
        LocalRtpPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        // This only holds settings, and the session sends and reads no RTCP reports; SIPSorcery's
        // media sessions send RTCP sender and receiver reports on their own.
        AudioRtcpSession = new RTCPSession();
    }

    public event Action? OnStarted;

    public RTCPSession? AudioRtcpSession { get; }

    internal int LocalRtpPort { get; }
    internal bool IsClosed => _closed;

    private List<AudioFormat> LocalFormats() =>
        _source?.GetAudioSourceFormats() ?? _sink?.GetAudioSinkFormats() ?? new List<AudioFormat>();

    private IPAddress SdpAddress(IPAddress? connectionAddress, IPEndPoint? remote)
    {
        if (_bindAddress is not null) return _bindAddress;
        if (connectionAddress is not null) return connectionAddress;
        if (remote is not null) return SIPSorcery.SIP.SIPTransport.RouteSourceAddress(remote.Address);
        return IPAddress.Loopback;
    }

    /// <summary>Our offer: PCMU/0 and telephone-event/101 with the given direction.</summary>
    internal SDP CreateOffer(IPAddress? connectionAddress, string direction = "sendrecv")
    {
        if (!LocalFormats().Any(f => f.Codec == AudioCodecsEnum.PCMU)) throw new InvalidOperationException("送出できる音声形式がありません。");
        lock (_gate)
        {
            _audioPayloadType = 0;
            // The offer always lists PCMU/0 and telephone-event/101, whatever other formats the
            // endpoints report; SIPSorcery's CreateOffer lists every format the audio track holds.
            return SDP.Build(SdpAddress(connectionAddress, _remoteRtp), _sessionId, _sdpVersion++, LocalRtpPort, 0, EventPayloadType, direction);
        }
    }

    public SDP CreateAnswer(IPAddress? connectionAddress) => CreateAnswer(connectionAddress, "sendrecv");

    /// <summary>
    /// Our answer to the remote offer: PCMU with the offer's payload type, telephone-event if the
    /// offer has it, and the direction mirrored from the offer's.
    /// </summary>
    internal SDP CreateAnswer(IPAddress? connectionAddress, string localDirection)
    {
        lock (_gate)
        {
            var offer = _remoteOffer ?? throw new InvalidOperationException("相手のSDPオファーがありません。");
            var audio = offer.Audio ?? throw new InvalidOperationException("相手のSDPに音声がありません。");
            var pcmu = audio.PayloadTypeFor("PCMU", 8000);
            if (pcmu is null || !LocalFormats().Any(f => f.Codec == AudioCodecsEnum.PCMU))
                throw new InvalidOperationException("相手のSDPに対応できる音声形式(PCMU)がありません。");
            _audioPayloadType = pcmu.Value;
            _remoteEventPayloadType = audio.PayloadTypeFor("telephone-event", 8000);
            var direction = offer.AudioDirection switch
            {
                "sendonly" => "recvonly",
                "recvonly" => "sendonly",
                "inactive" => "inactive",
                _ => localDirection,
            };
            return SDP.Build(SdpAddress(connectionAddress, _remoteRtp), _sessionId, _sdpVersion++, LocalRtpPort, _audioPayloadType, _remoteEventPayloadType, direction);
        }
    }

    /// <summary>Takes the remote offer or answer: its RTP address and port, and the PCMU payload type.</summary>
    public void SetRemoteDescription(SdpType sdpType, SDP sessionDescription)
    {
        var audio = sessionDescription.Audio ?? throw new InvalidOperationException("相手のSDPに音声がありません。");
        lock (_gate)
        {
            if (sdpType == SdpType.offer)
            {
                _remoteOffer = sessionDescription;
            }
            else
            {
                var pcmu = audio.PayloadTypeFor("PCMU", 8000) ?? throw new InvalidOperationException("相手のSDPにPCMUがありません。");
                _audioPayloadType = pcmu;
                _remoteEventPayloadType = audio.PayloadTypeFor("telephone-event", 8000);
            }
            _remoteRtp = sessionDescription.AudioEndPoint;
        }
    }

    /// <summary>Starts the endpoints and RTP: each encoded source sample goes out as one packet.</summary>
    public virtual async Task Start()
    {
        lock (_gate)
        {
            if (_started || _closed) return;
            _started = true;
        }
        var format = new AudioFormat(AudioCodecsEnum.PCMU, _audioPayloadType, 8000);
        var receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "RTP " + LocalRtpPort };
        receiver.Start();
        if (_source is not null)
        {
            _source.SetAudioSourceFormat(format);
            _source.OnAudioSourceEncodedSample += SendAudio;
            await _source.StartAudio().ConfigureAwait(false);
        }
        if (_sink is not null)
        {
            _sink.SetAudioSinkFormat(format);
            await _sink.StartAudioSink().ConfigureAwait(false);
        }
        OnStarted?.Invoke();
    }

    private void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        byte[] packet;
        IPEndPoint? remote;
        lock (_gate)
        {
            remote = _remoteRtp;
            if (_closed || remote is null) return;
            packet = new byte[12 + sample.Length];
            packet[0] = 0x80;
            packet[1] = (byte)((_firstPacket ? 0x80 : 0) | (_audioPayloadType & 0x7F));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            sample.CopyTo(packet, 12);
            _firstPacket = false;
            _sequence++;
            _timestamp += durationRtpUnits;
        }
        try
        {
            _socket.SendTo(packet, remote);
        }
        catch (Exception) when (_closed)
        {
        }
        catch (SocketException)
        {
            // An unreachable peer (ICMP) must not stop the source.
        }
    }

    private void ReceiveLoop()
    {
        var buffer = new byte[2048];
        EndPoint from = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_closed)
        {
            int count;
            try
            {
                count = _socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException ex) when (!_closed && ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue;
            }
            catch (Exception)
            {
                return;
            }
            if (count < 12 || (buffer[0] >> 6) != 2) continue;
            // RTCP multiplexed on the same port (payload types 200-204) is not audio.
            if (buffer[1] is >= 200 and <= 204) continue;
            var payloadType = buffer[1] & 0x7F;
            // Packets with any other payload type, telephone-event included, are dropped;
            // SIPSorcery's RTPSession reports telephone events to callers through its OnRtpEvent
            // event.
            if (payloadType != _audioPayloadType) continue;
            var marker = (buffer[1] & 0x80) != 0;
            var csrcCount = buffer[0] & 0x0F;
            var offset = 12 + 4 * csrcCount;
            if ((buffer[0] & 0x10) != 0 && count >= offset + 4)
                offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 2));
            var end = count;
            if ((buffer[0] & 0x20) != 0 && count > offset) end -= buffer[count - 1];
            if (end <= offset) continue;
            var payload = buffer.AsSpan(offset, end - offset).ToArray();
            var seq = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2));
            var timestamp = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4));
            var ssrc = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8));
            try
            {
                _sink?.GotAudioRtp((IPEndPoint)from, ssrc, seq, timestamp, payloadType, marker, payload);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("RTP sink failed: " + ex.Message);
            }
        }
    }

    /// <summary>Stops RTP and the endpoints; the socket (and its port) is released at once.</summary>
    public virtual void Close(string reason)
    {
        bool started;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            started = _started;
        }
        _socket.Close();
        if (!started) return;
        if (_source is not null)
        {
            _source.OnAudioSourceEncodedSample -= SendAudio;
            _ = Observe(_source.CloseAudio());
        }
        if (_sink is not null) _ = Observe(_sink.CloseAudioSink());
    }

    private static async Task Observe(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception ex) { Debug.WriteLine("Audio close failed: " + ex.Message); }
    }
}
