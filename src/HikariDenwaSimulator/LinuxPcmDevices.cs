namespace HikariDenwaSimulator;

/// <summary>Opens the PCM devices the simulator plays to and records from.</summary>
public static class LinuxPcmDevices
{
    /// <summary>ALSA device name used for both directions.</summary>
    public const string DeviceName = "default";

    /// <summary>
    /// Opens ALSA's "default" device for capture or playback. A failure is logged and rethrown, so
    /// the caller decides whether the call goes on without sound.
    /// </summary>
    public static IPcmDevice Open(bool capture, Action<string>? log)
    {
        try
        {
            return new AlsaPcmDevice(capture, DeviceName);
        }
        catch (Exception ex)
        {
            log?.Invoke($"[音声デバイス] ALSAの{DeviceName}を{(capture ? "録音" : "再生")}用に開けません: {ex.Message}");
            throw;
        }
    }
}
