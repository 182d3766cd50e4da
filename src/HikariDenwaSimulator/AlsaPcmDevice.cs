/*
 * Opens an ALSA PCM stream on Linux as either a capture or a playback device, fixed at 16-bit
 * little-endian mono 8000 Hz, and moves sample buffers through it with polling async loops. The
 * constructor opens and configures the handle. ReadAsync and WriteAsync retry empty transfers
 * after 2 ms and pass other negative results to snd_pcm_recover. Dispose clears the shared handle,
 * so later reads and writes throw ObjectDisposedException.
 */
using System.Runtime.InteropServices;

namespace HikariDenwaSimulator;

public sealed class AlsaPcmDevice : IPcmDevice
{
    /// <summary>
    /// Native PCM handle; 0 means disposed, which ReadAsync, WriteAsync and Dispose all test.
    /// </summary>
    private nint _handle;
    private readonly bool _capture;
    private const string Library = "libasound.so.2";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int snd_pcm_open(out nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int stream, int mode);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int snd_pcm_set_params(nint handle, int format, int access, uint channels, uint rate, int resample, uint latency);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint snd_pcm_readi(nint handle, [Out] short[] buffer, nuint frames);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint snd_pcm_writei(nint handle, short[] buffer, nuint frames);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int snd_pcm_recover(nint handle, int error, int silent);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int snd_pcm_drop(nint handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int snd_pcm_close(nint handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint snd_strerror(int error);

    public AlsaPcmDevice(bool capture, string device = "default")
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("ALSAはLinuxで使用してください。");
        // Samples are marshalled straight from short[] into a little-endian sample format, so
        // big-endian hosts are refused.
        if (!BitConverter.IsLittleEndian)
            throw new PlatformNotSupportedException("現在の音声実装はリトルエンディアンCPU用です。");
        _capture = capture;
        // Capture passes stream 1 and playback passes 0; a negative status throws IOException
        // through Check.
        Check(snd_pcm_open(out _handle, device, capture ? 1 : 0, 1));
        try
        {
            const int formatS16Le = 2;
            const int readWrite = 3;
            // One channel at 8000 Hz, with resampling allowed and a 100000 µs (100 ms) latency; if
            // this fails, the opened handle is closed before rethrowing.
            Check(snd_pcm_set_params(_handle, formatS16Le, readWrite, 1, 8000, 1, 100000));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public async ValueTask<int> ReadAsync(short[] samples, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        if (!_capture)
            throw new InvalidOperationException("再生デバイスからは読み取れません。");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // With one channel a frame is one short, so the whole array length is requested as
            // frames.
            nint read = snd_pcm_readi(_handle, samples, (nuint)samples.Length);
            if (read > 0) return checked((int)read);
            // A result of 0 or -11 just waits and retries; any other negative code goes to silent
            // recovery, and a failed recovery throws IOException.
            if (read < 0 && read != -11)
                Check(snd_pcm_recover(_handle, checked((int)read), 1));
            await Task.Delay(2, token);
        }
    }

    public async ValueTask WriteAsync(short[] samples, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        if (_capture)
            throw new InvalidOperationException("録音デバイスへは書き込めません。");
        int written = 0;
        while (written < samples.Length)
        {
            token.ThrowIfCancellationRequested();
            // After a partial write, e.g. 160 of 400 samples, the next call gets a new 240-element
            // copy starting at index 160.
            short[] remaining = written == 0
                ? samples
                : samples[written..];
            nint result = snd_pcm_writei(_handle, remaining, (nuint)remaining.Length);
            if (result > 0)
            {
                written += checked((int)result);
                continue;
            }
            if (result < 0 && result != -11)
                Check(snd_pcm_recover(_handle, checked((int)result), 1));
            await Task.Delay(2, token);
        }
    }

    private static void Check(int status)
    {
        if (status < 0)
            throw new IOException($"ALSA: {Marshal.PtrToStringUTF8(snd_strerror(status))} ({status})");
    }

    public void Dispose()
    {
        // Swapping in 0 atomically makes a second or concurrent Dispose a no-op.
        nint handle = Interlocked.Exchange(ref _handle, 0);
        if (handle == 0)
            return;
        // Pending frames are discarded rather than drained before the handle is closed.
        snd_pcm_drop(handle);
        snd_pcm_close(handle);
    }
}
