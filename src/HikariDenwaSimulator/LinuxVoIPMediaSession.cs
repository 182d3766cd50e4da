namespace HikariDenwaSimulator;

using SIPSorcery.Media;

/// <summary>
/// The media session every call of the simulator uses: RTP on the configured address with the
/// call's own audio endpoints (sound device, tones, T.30 or relay), never a platform default device.
/// </summary>
public sealed class LinuxVoIPMediaSession : VoIPMediaSession
{
    public LinuxVoIPMediaSession(VoIPMediaSessionConfig config)
        : base(config)
    {
    }
}
