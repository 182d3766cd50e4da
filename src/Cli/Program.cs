using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;
using HikariDenwaSimulator;

// HikariDenwaSimulator.Linux: SIPコンソールとrootで動くネットワーク用コマンドの入口。
internal static class Program
{
    private const string Usage = "使い方: sip <設定ファイル> | interfaces | network-apply <設定ファイル> | network-revert | provision <設定ファイル> | network-session <設定ファイル>";
    /// <summary>
    /// One fixed folder for every root command's records, since pkexec changes the working
    /// directory and network-revert takes no config: it undoes what any command left here.
    /// </summary>
    internal const string StateDirectory = "/var/lib/hikari-denwa-simulator";
    private static readonly Channel<string> Input = Channel.CreateUnbounded<string>();
    private static int _inputStarted;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["sip", var config]:
                    return await SipConsole.RunAsync(config);
                case ["interfaces"]:
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                        Console.WriteLine($"{nic.Name} {string.Join(' ', nic.GetIPProperties().UnicastAddresses.Select(a => a.Address))}");
                    return 0;
                case ["network-apply", var config]:
                    return await ApplyAsync(config);
                case ["network-revert"]:
                    await new NetworkSessionLease(new IpCommandRunner(), StateDirectory).RestoreAsync();
                    Console.WriteLine("[ネットワーク復元] 記録された経路・アドレス・リンク状態を復元しました。");
                    return 0;
                case ["provision", var config]:
                    return await ProvisionAsync(config);
                case ["network-session", var config]:
                    return await SessionAsync(config);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception error)
        {
            Fail(error);
            return 1;
        }
    }

    // One line, whatever the message holds; an AggregateException's message already lists its
    // inner messages.
    private static void Fail(Exception error) =>
        Console.Error.WriteLine("実行できませんでした: " + error.Message.ReplaceLineEndings(" "));

    /// <summary>
    /// Standard input is read by one background reader for the whole run; end of input completes
    /// the channel, so every waiter sees it.
    /// </summary>
    private static async Task<string?> NextLineAsync(CancellationToken token = default)
    {
        if (Interlocked.Exchange(ref _inputStarted, 1) == 0)
            _ = Task.Run(() =>
            {
                try { while (Console.ReadLine() is { } line) Input.Writer.TryWrite(line.Trim()); }
                finally { Input.Writer.TryComplete(); }
            });
        return await Input.Reader.WaitToReadAsync(token) && Input.Reader.TryRead(out var next) ? next : null;
    }

    /// <summary>
    /// Loads and checks the settings, prints the one "[ネットワーク準備]" line saying what will
    /// change, and returns the settings only after the stdin line "start".
    /// </summary>
    private static async Task<SimulatorConfig> ConfirmAsync(string path, string what)
    {
        var config = ConfigurationCheck.Load(Path.GetFullPath(path));
        var plan = LinuxNetworkPlan.Build(config);
        var addresses = string.Join("、", plan.Commands.Select(command => command.Arguments[3]));
        Console.WriteLine($"[ネットワーク準備] {plan.InterfaceName}（{addresses}）で{what}。よろしければ start を入力してください。");
        if (await NextLineAsync() != "start") throw new OperationCanceledException("開始が確認されなかったため、何も変更していません。");
        return config;
    }

    private static async Task<int> ApplyAsync(string path)
    {
        var config = await ConfirmAsync(path, "試験用アドレスを追加します");
        await new LinuxNetworkConfigurator(new IpCommandRunner()).ApplyAsync(config, Path.Combine(StateDirectory, "addresses.json"));
        Console.WriteLine("[ネットワーク準備] NICへ適用しました。network-revertで元に戻せます。");
        return 0;
    }

    /// <summary>
    /// Runs until stdin says "stop" or closes, or a provisioning fault ends it (non-zero exit).
    /// </summary>
    private static async Task<int> ProvisionAsync(string path)
    {
        var config = await ConfirmAsync(path, "DHCPv4・DHCPv6・RA・番号情報照会を開始します");
        // Services can bind only once duplicate address detection has finished on the NIC.
        await new LinuxNetworkConfigurator(new IpCommandRunner()).WaitForServiceAddressesAsync(config);
        using var host = new LinuxProvisioningHost(config, Path.Combine(StateDirectory, "route.json"));
        var fault = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnLog += Console.WriteLine;
        host.OnFault += error => fault.TrySetResult(error);
        var coordinator = new NetworkOperationCoordinator(_ => { host.Start(); return host.IsRunning; }, host.Dispose);
        if (!await coordinator.StartAsync(false, CancellationToken.None)) throw new IOException("回線サービスを開始できませんでした。");
        var input = Task.Run(async () => { while (await NextLineAsync() is { } line && line != "stop") { } }, CancellationToken.None);
        var ended = await Task.WhenAny(input, fault.Task);
        await coordinator.StopAsync();
        Console.WriteLine("[プロビジョニング停止] 回線サービスを停止しました。");
        if (ended == fault.Task) throw new IOException("回線サービスの異常で停止しました: " + fault.Task.Result.Message);
        return 0;
    }

    /// <summary>
    /// The automatic session's helper: prepares the NIC, waits for "sip-ready", starts the
    /// services, and at the end of stdin or on a fault stops them and restores the NIC.
    /// </summary>
    private static async Task<int> SessionAsync(string path)
    {
        var config = await ConfirmAsync(path, "NICを準備して回線を自動開始します");
        static void Phase(string phase) => Console.WriteLine("[HIKARI-SESSION] " + JsonSerializer.Serialize(new { Phase = phase }));
        var lease = new NetworkSessionLease(new IpCommandRunner(), StateDirectory);
        using var stop = new CancellationTokenSource();
        var sipReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The Desktop closes stdin to stop, at any step.
        _ = Task.Run(async () =>
        {
            while (await NextLineAsync() is { } line) if (line == "sip-ready") sipReady.TrySetResult();
            stop.Cancel();
        });
        var failures = new List<Exception>();
        LinuxProvisioningHost? host = null;
        NetworkOperationCoordinator? coordinator = null;
        try
        {
            await lease.PrepareAsync(config, Phase, stop.Token);
            Phase("Prepared");
            await sipReady.Task.WaitAsync(stop.Token);
            host = new LinuxProvisioningHost(config, Path.Combine(StateDirectory, "route.json"));
            host.OnLog += Console.WriteLine;
            host.OnFault += error => { lock (failures) failures.Add(error); stop.Cancel(); };
            var running = host;
            coordinator = new NetworkOperationCoordinator(_ => { running.Start(); return running.IsRunning; }, running.Dispose);
            if (await coordinator.StartAsync(false, stop.Token))
            {
                Phase("Ready");
                await Task.Delay(Timeout.Infinite, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) { lock (failures) failures.Add(error); }
        Phase("Restoring");
        try { if (coordinator is not null) await coordinator.StopAsync(); }
        catch (Exception error) { lock (failures) failures.Add(error); }
        host?.Dispose();
        try
        {
            await lease.RestoreAsync();
            Phase("Restored");
        }
        catch (Exception error) { lock (failures) failures.Add(error); }
        lock (failures)
        {
            if (failures.Count == 0) return 0;
            Fail(failures.Count == 1 ? failures[0] : new AggregateException("回線の自動開始・終了で問題が発生しました。", failures));
            return 1;
        }
    }
}
