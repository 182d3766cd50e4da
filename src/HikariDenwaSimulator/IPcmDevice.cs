namespace HikariDenwaSimulator;

/// <summary>A PCM audio device that is read and written in blocks of 16-bit samples.</summary>
public interface IPcmDevice : IDisposable
{
    /// <summary>
    /// Returns how many samples were placed at the start of the buffer.
    /// </summary>
    ValueTask<int> ReadAsync(short[] samples, CancellationToken token);

    ValueTask WriteAsync(short[] samples, CancellationToken token);
}
