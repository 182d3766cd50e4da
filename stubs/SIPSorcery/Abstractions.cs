// Stand-in for the SIPSorcery packages (SIPSorceryMedia.Abstractions part): the audio endpoint
// contracts, formats and frames that the library's audio classes implement and pass around.
using System.Net;

namespace SIPSorceryMedia.Abstractions;

/// <summary>
/// Only PCMU is defined here, unlike the library's enum, which also lists codecs such as PCMA and
/// G722.
/// </summary>
public enum AudioCodecsEnum
{
    PCMU,
}

public enum AudioSamplingRatesEnum
{
    Rate8KHz = 8000,
    Rate16KHz = 16000,
}

/// <summary>An audio format as offered in SDP: codec, RTP payload type and clock rate.</summary>
public sealed class AudioFormat
{
    /// <summary>
    /// AudioFormat is a class in this stub but a struct in the library, so null and default values
    /// behave differently.
    /// </summary>
    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate = 8000, int channelCount = 1, string? parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        ChannelCount = channelCount;
        Parameters = parameters;
    }

    public AudioCodecsEnum Codec { get; }
    public int FormatID { get; }
    public int ClockRate { get; }
    internal int ChannelCount { get; }
    internal string? Parameters { get; }

    public override string ToString() => $"{Codec}/{FormatID}/{ClockRate}";
}

/// <summary>One encoded audio frame with its duration in milliseconds.</summary>
public sealed class EncodedAudioFrame
{
    public EncodedAudioFrame(int index, AudioFormat audioFormat, uint durationMilliSeconds, byte[] encodedAudio)
    {
        Index = index;
        AudioFormat = audioFormat;
        DurationMilliSeconds = durationMilliSeconds;
        EncodedAudio = encodedAudio;
    }

    internal int Index { get; }
    public AudioFormat AudioFormat { get; }
    public uint DurationMilliSeconds { get; }
    public byte[] EncodedAudio { get; }
}

/// <summary>An encoded sample; the duration is in RTP timestamp units.</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);

public delegate void SourceErrorDelegate(string errorMessage);

public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    event RawAudioSampleDelegate? OnAudioSourceRawSample;
    event SourceErrorDelegate? OnAudioSourceError;

    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    bool IsAudioSourcePaused();
    bool HasEncodedAudioSubscribers();
    Task StartAudio();
    Task CloseAudio();
    Task PauseAudio();
    Task ResumeAudio();
}

public interface IAudioSink
{
    event SourceErrorDelegate? OnAudioSinkError;

    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    void GotEncodedMediaFrame(EncodedAudioFrame frame);
    Task StartAudioSink();
    Task CloseAudioSink();
    Task PauseAudioSink();
    Task ResumeAudioSink();
}
