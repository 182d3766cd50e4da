/*
 * Three Linux helpers sit here. LinuxAudioTiming changes a process-control value through libc
 * prctl and puts the old value back on Dispose. LinuxRasterDecoder decodes PNG, JPEG or BMP files
 * into RGBA bytes through MagickWand, and it checks the size from the header before it reads any
 * pixels. LinuxSipHost owns one SIPTransport that its registrar, call simulator and session timers
 * share. It validates the configuration and binds a UDP channel on Start, and it tears them down
 * again on Stop or Dispose.
 */
using System.Runtime.InteropServices;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaSimulator;

/// <summary>ACS音声スレッドだけ低遅延モードにする。操作UIや常時サーバごとは変えない。</summary>
internal sealed class LinuxAudioTiming : IDisposable
{
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int prctl(int option, nuint value, nuint arg3, nuint arg4, nuint arg5);

    /// <summary>
    /// Zero means nothing was changed, so Dispose has nothing to restore.
    /// </summary>
    private readonly int _previous;
    private LinuxAudioTiming(int previous) { _previous = previous; }
    /// <summary>
    /// Reads the current value with option 30 and then sets 1 with option 29. The old value is kept
    /// only if it was positive and the set call returned 0. For example, a previous value of 50000
    /// is written back by Dispose, while a failed set gives an instance that does nothing.
    /// </summary>
    public static LinuxAudioTiming EnterLowSlack()
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Linuxの音声タイマー専用です。");
        var previous = prctl(30, 0, 0, 0, 0);
        return previous > 0 && prctl(29, 1, 0, 0, 0) == 0 ? new(previous) : new(0);
    }
    public void Dispose() { if (_previous > 0) prctl(29, (nuint)_previous, 0, 0, 0); }
}

internal static class LinuxRasterDecoder
{
    private const string Lib = "libMagickWand-7.Q16.so.10";
    /// <summary>
    /// Lazy runs MagickWandGenesis once, thread-safely, before the first wand is created.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(() => { MagickWandGenesis(); return true; });
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void MagickWandGenesis();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint NewMagickWand();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint DestroyMagickWand(nint wand);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void ClearMagickWand(nint wand);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint MagickPingImage(nint wand, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint MagickReadImage(nint wand, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nuint MagickGetImageWidth(nint wand);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nuint MagickGetImageHeight(nint wand);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint MagickExportImagePixels(nint wand, nint x, nint y, nuint width, nuint height, [MarshalAs(UnmanagedType.LPUTF8Str)] string map, int storage, [Out] byte[] pixels);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint MagickGetException(nint wand, out int severity);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint MagickRelinquishMemory(nint memory);
    /// <summary>拡張子と署名が一致する静止画をデコードする。ヘッダだけ読んで上限検査し、終了時にネイティブメモリを必ず返す。</summary>
    public static (int Width, int Height, byte[] Rgba) Read(string path)
    {
        _ = Initialized.Value;
        // The extension picks the decoder prefix, so the file is read as that format. An unknown
        // extension throws before any native object is allocated.
        string prefix = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "PNG:", ".jpg" or ".jpeg" => "JPEG:", ".bmp" => "BMP:", _ => throw new NotSupportedException("この画像形式は未対応です。") };
        var wand = NewMagickWand();
        if (wand == nint.Zero) throw new IOException("画像デコーダーを作成できません。");
        try
        {
            // Ping reads only the image header, so the size can be checked before pixel memory is
            // used.
            if (MagickPingImage(wand, prefix + path) == 0) throw Error(wand);
            // The checked casts throw OverflowException when a dimension does not fit in an int.
            int width = checked((int)MagickGetImageWidth(wand)), height = checked((int)MagickGetImageHeight(wand));
            // The limit is 40 million pixels. For example, 8000x5000 passes, but 8001x5000 is
            // rejected.
            if (width < 1 || height < 1 || (long)width * height > 40_000_000L) throw new InvalidDataException("画像サイズが不正、または大きすぎます。");
            // Clearing drops the pinged image so the full read does not add to it.
            ClearMagickWand(wand);
            if (MagickReadImage(wand, prefix + path) == 0) throw Error(wand);
            // Catches a file that changed between the ping and the read.
            if ((int)MagickGetImageWidth(wand) != width || (int)MagickGetImageHeight(wand) != height) throw new InvalidDataException("画像の寸法が読み取り中に変わりました。");
            // Uses four bytes per pixel, so at most 160 million bytes, which stays within int
            // range.
            byte[] rgba = new byte[checked(width * height * 4)];
            // A nonzero return means the buffer was filled in R, G, B, A order. Otherwise the
            // wand's error is thrown.
            return MagickExportImagePixels(wand, 0, 0, (nuint)width, (nuint)height, "RGBA", 1, rgba) != 0 ? (width, height, rgba) : throw Error(wand);
        }
        finally { _ = DestroyMagickWand(wand); }
    }
    /// <summary>
    /// Returns the exception instead of throwing it, so call sites read "throw Error(wand)". The
    /// native message is copied before it is released.
    /// </summary>
    private static Exception Error(nint wand)
    {
        var ptr = MagickGetException(wand, out _);
        try { return new InvalidDataException("画像を読み取れません: " + Marshal.PtrToStringUTF8(ptr)); }
        finally { if (ptr != nint.Zero) MagickRelinquishMemory(ptr); }
    }
}

public sealed class LinuxSipHost : IDisposable
{
    private readonly SimulatorConfig _config;
    /// <summary>
    /// The transport lives as long as the host. Stop removes only the channel, so Start can bind
    /// again, and only Dispose disposes the transport.
    /// </summary>
    private readonly SIPTransport _transport = new();
    private SIPUDPChannel? _channel;
    private bool _disposed;
    private readonly LinuxSipSessionTimers _sessionTimers;
    public ScenarioState Scenario { get; } = new();
    public SipRegistrarServer Registrar { get; }
    public SipCallSimulator Calls { get; }
    public event Action<string>? OnLog;
    public bool IsRunning => _channel is not null;

    public LinuxSipHost(SimulatorConfig config)
    {
        _config = config;
        Registrar = new(_transport, Scenario, config);
        Calls = new(_transport, Scenario, config, Registrar);
        // The lambda reads OnLog when it runs, so handlers added after construction still receive
        // timer messages.
        _sessionTimers = new(_transport, Calls.SessionTimerAgents, message => OnLog?.Invoke(message), automatic: true);
        Registrar.OnLog += message => OnLog?.Invoke(message);
        Calls.OnLog += message => OnLog?.Invoke(message);
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsRunning) return;
        // Interface checks run only when the basic checks pass. All collected errors are joined
        // into one exception.
        var errors = ConfigurationCheck.Validate(_config).ToList();
        if (errors.Count == 0) errors.AddRange(ConfigurationCheck.ValidateInterface(_config));
        if (!string.IsNullOrWhiteSpace(_config.FaxReceiveNumber) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "libfaxsend.so"))) errors.Add("FAX受信に必要なlibfaxsend.soがありません。tools/check.shでビルドしてください。");
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        // The channel is created outside the try block, so if its constructor fails there is
        // nothing to undo.
        var channel = new SIPUDPChannel(System.Net.IPAddress.Parse(_config.ListenAddress), _config.ListenPort);
        try
        {
            _transport.AddSIPChannel(channel);
            _channel = channel;
            Calls.PrepareForStart();
            _sessionTimers.Start();
        }
        catch
        {
            // Undone as Stop does, so IsRunning is false and a later Start tries again.
            _channel = null;
            _transport.RemoveSIPChannel(channel);
            channel.Close();
            throw;
        }
        OnLog?.Invoke($"[SIP開始] {_config.ListenAddress}:{_config.ListenPort}。DHCP・RA・NIC設定は開始していません。");
    }

    public void Stop()
    {
        // The finally block stops the timers and releases the channel even if StopAllCalls throws.
        // _channel is cleared first, so IsRunning turns false.
        try { Calls.StopAllCalls(); }
        finally
        {
            _sessionTimers.Stop();
            var old = _channel; _channel = null;
            if (old is not null) { _transport.RemoveSIPChannel(old); old.Close(); }
        }
    }
    /// <summary>
    /// Runs once. After it, Start throws ObjectDisposedException.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; try { Stop(); } finally { _sessionTimers.Dispose(); _transport.Dispose(); } }
}
