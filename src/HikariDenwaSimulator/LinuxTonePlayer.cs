namespace HikariDenwaSimulator;

using System.Diagnostics;
using System.Text;

/// <summary>
/// Plays an 8 kHz 16-bit mono PCM WAV in a loop on the playback device, paced in real time in
/// 20 ms blocks. Used for the local ringtone, pseudo ringback and busy tone.
/// </summary>
public sealed class LinuxTonePlayer : IDisposable
{
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;

    private readonly Stream _stream;
    private readonly object _gate = new();
    private readonly ToneThread _thread = new("LinuxTonePlayer");
    private short[]? _samples;
    private bool _disposed;

    public LinuxTonePlayer(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Reads the WAV from the stream's start. Only uncompressed PCM, one channel, 16 bits, 8000 Hz
    /// is accepted.
    /// </summary>
    public void Load()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _stream.Position = 0;
        using var reader = new BinaryReader(_stream, Encoding.ASCII, true);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
        {
            throw new InvalidDataException("WAVファイルではありません。");
        }

        reader.ReadInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
        {
            throw new InvalidDataException("WAVファイルではありません。");
        }

        var formatSeen = false;
        while (_stream.Position + 8 <= _stream.Length)
        {
            var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var size = reader.ReadInt32();
            if (size < 0 || _stream.Position + size > _stream.Length)
            {
                throw new InvalidDataException("WAVのチャンクが壊れています。");
            }

            if (id == "fmt ")
            {
                var chunk = reader.ReadBytes(size);
                if (size < 16 || BitConverter.ToInt16(chunk, 0) != 1 || BitConverter.ToInt16(chunk, 2) != 1
                    || BitConverter.ToInt32(chunk, 4) != SampleRate || BitConverter.ToInt16(chunk, 14) != 16)
                {
                    throw new InvalidDataException("WAVは8000Hz・16bit・モノラルのPCMにしてください。");
                }

                formatSeen = true;
            }
            else if (id == "data")
            {
                if (!formatSeen || size < 2)
                {
                    throw new InvalidDataException("WAVの形式情報または音声データがありません。");
                }

                var bytes = reader.ReadBytes(size - size % 2);
                var samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                _samples = samples;
                return;
            }
            else
            {
                // Chunks are padded to an even size.
                _stream.Position += size + size % 2;
            }
        }

        throw new InvalidDataException("WAVの音声データがありません。");
    }

    /// <summary>
    /// Opens the playback device and loops the loaded samples until Stop. The device is opened
    /// here, so a missing device throws to the caller. A second call while playing does nothing.
    /// </summary>
    public void PlayLooping()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var samples = _samples ?? throw new InvalidOperationException("先にLoadしてください。");
            _thread.Start(() =>
            {
                var device = LinuxPcmDevices.Open(false, null);
                return token => Run(device, samples, token);
            });
        }
    }

    private static void Run(IPcmDevice device, short[] samples, CancellationToken token)
    {
        using (device)
        {
            using var timing = LinuxAudioTiming.EnterLowSlack();
            var pacer = new FramePacer(FrameMilliseconds);
            var offset = 0;
            var block = new short[SamplesPerFrame];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    for (var i = 0; i < block.Length; i++)
                    {
                        block[i] = samples[offset];
                        offset = (offset + 1) % samples.Length;
                    }

                    device.WriteAsync(block, token).AsTask().GetAwaiter().GetResult();
                    // The device may not block (a file or null device), so each 20 ms block waits
                    // for its deadline.
                    if (!pacer.WaitNext(token))
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A device error ends this tone only; the call goes on.
                Trace.WriteLine($"[音声出力エラー] トーン再生を停止しました: {ex.Message}");
            }
        }
    }

    /// <summary>Stops playback and waits for the device to be closed.</summary>
    public void Stop() => _thread.Stop();

    /// <summary>Stops playback. The stream belongs to the caller and is not disposed.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        Stop();
    }
}
