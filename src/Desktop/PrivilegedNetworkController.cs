/*
 * Launches a privileged network helper process through pkexec, or through an injected launcher,
 * and drives it over its standard input and output. RunAutomaticAsync conducts the whole
 * "network-session" exchange. It answers the prepare line with "start", reads "[HIKARI-SESSION] "
 * JSON phase lines, starts SIP on Prepared and replies "sip-ready", and stops SIP on Restoring.
 * When the helper ends, it turns reader errors, exit codes and a missing Restored phase into
 * NetworkSessionException with a needs-restore flag. ExecuteAsync runs one-shot commands, while
 * StartAsync and StopAsync manage a long-lived "provision" process kept in _process. A single-slot
 * semaphore serialises all of these operations. Dispose sets _closing so that readers close stdin
 * instead of answering, then waits for StopAsync.
 */
namespace HikariDenwaSimulator.Desktop;

using System.Diagnostics;
using System.IO;

internal sealed class PrivilegedNetworkController(string root, Action<string> log, Func<string, string, Process>? launchOverride = null) : IDisposable
{
    private readonly string _root = root;
    private readonly Action<string> _log = log;
    private readonly Func<string, string, Process>? _launchOverride = launchOverride;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private Task? _output, _errors;
    private volatile bool _closing;
    public async Task RunAutomaticAsync(string config, Action<CancellationToken> startSip, Action stopSip, Action<string> phase, CancellationToken token)
    {
        // The wait sits outside the try, so a cancellation before the gate is acquired never
        // reaches the finally block that releases it.
        await _gate.WaitAsync(token);
        var restored = false;
        Exception? readerFailure = null;
        string? helperFailure = null;
        try
        {
            // A live process left by StartAsync blocks the session, and the exception marks the
            // state as needing a restore.
            if (IsRunning) throw new NetworkSessionException("既存のネットワーク処理を「終了」で停止してください。", true);
            _process?.Dispose(); _process = null;
            token.ThrowIfCancellationRequested();
            _process = Launch("network-session", config);
            var process = _process;
            // On cancellation, SIP is stopped and the helper's stdin is closed, the same steps the
            // reader takes on failure. Disposing the registration at the end of the try stops it
            // firing late.
            using var cancellation = token.Register(() =>
            {
                try { stopSip(); } catch (Exception error) { _log("[SIP停止失敗] " + error.Message); }
                finally { try { process.StandardInput.Close(); } catch (Exception error) when (error is IOException or InvalidOperationException) { _log(error.Message); } }
            });
            _output = Task.Run(async () =>
            {
                // Errors are caught per line, so the loop keeps draining stdout until the helper
                // closes it.
                while (await process.StandardOutput.ReadLineAsync() is { } line)
                {
                    _log(line);
                    try
                    {
                        if (line.StartsWith("[ネットワーク準備]", StringComparison.Ordinal))
                        {
                            // This throws the session's cancellation instead of sending "start",
                            // which sends the line to the cancellation catch below, where stdin is
                            // closed.
                            if (token.IsCancellationRequested) cancellation.Token.ThrowIfCancellationRequested();
                            await process.StandardInput.WriteLineAsync("start"); await process.StandardInput.FlushAsync();
                        }
                        const string marker = "[HIKARI-SESSION] ";
                        if (!line.StartsWith(marker, StringComparison.Ordinal)) continue;
                        // A line without a string Phase property throws here. The general catch
                        // records it as readerFailure.
                        using var data = System.Text.Json.JsonDocument.Parse(line[marker.Length..]); var value = data.RootElement.GetProperty("Phase").GetString()!;
                        if (value == "Restored") restored = true;
                        // SIP is stopped before the UI is told that restoring has begun.
                        if (value == "Restoring") stopSip();
                        phase(value);
                        if (value == "Prepared")
                        {
                            // SIP is started between cancellation checks, so "sip-ready" is sent
                            // only if no cancellation arrived while it was starting.
                            token.ThrowIfCancellationRequested(); startSip(token); token.ThrowIfCancellationRequested();
                            await process.StandardInput.WriteLineAsync("sip-ready"); await process.StandardInput.FlushAsync();
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { try { stopSip(); } catch (Exception error) { _log("[SIP停止失敗] " + error.Message); } finally { try { process.StandardInput.Close(); } catch (Exception error) when (error is IOException or InvalidOperationException) { _log(error.Message); } } }
                    catch (Exception error)
                    {
                        // Only the first reader error is kept, and it becomes the reported
                        // message.
                        readerFailure ??= error;
                        try { stopSip(); } catch (Exception stopError) { _log("[SIP停止失敗] " + stopError.Message); } finally { try { process.StandardInput.Close(); } catch (Exception closeError) when (closeError is IOException or InvalidOperationException) { _log(closeError.Message); } }
                    }
                }
            }); _errors = Task.Run(async () => { string? line; while ((line = await process.StandardError.ReadLineAsync()) is not null) { _log(line); if (line.StartsWith("実行できませんでした: ", StringComparison.Ordinal)) helperFailure = line["実行できませんでした: ".Length..]; } });
            // The delay task completes as cancelled when the token fires, and WhenAny returns it
            // without throwing. After that, the exit is awaited for at most 30 seconds, and a
            // TimeoutException is handled below.
            var exited = process.WaitForExitAsync();
            var cancelled = Task.Delay(Timeout.Infinite, token);
            if (await Task.WhenAny(exited, cancelled) == cancelled) await exited.WaitAsync(TimeSpan.FromSeconds(30));
            else await exited;
            // Both readers must finish before readerFailure, helperFailure and restored are final.
            await Task.WhenAll(_output, _errors);
            // From here on, the variable is true when the helper never reported Restored, meaning
            // a restore is still needed.
            restored = !restored;
            if (readerFailure is not null) throw new NetworkSessionException(readerFailure.Message, restored, readerFailure);
            // A non-zero exit prefers the last failure message the helper wrote to stderr.
            if (process.ExitCode != 0) throw new NetworkSessionException(helperFailure ?? $"自動開始・終了が完了しませんでした（終了コード{process.ExitCode}）。認証画面とログを確認してください。", restored);
            if (restored) throw new NetworkSessionException("ネットワーク設定の復元完了を確認できません。「終了」で再試行してください。", true);
            // A clean exit without cancellation means the helper stopped on its own. The flag is
            // always false here because the previous check passed.
            if (!token.IsCancellationRequested) throw new NetworkSessionException("ネットワーク処理が終了したため、SIP待受も停止しました。", restored);
        }
        catch (TimeoutException error)
        {
            throw new NetworkSessionException("復元処理が30秒以上続いています。ログを確認し、完了後に「終了」で再確認してください。", true, error);
        }
        finally { try { stopSip(); } finally { try { if (_process?.HasExited == true) { _process.Dispose(); _process = null; } } finally { _gate.Release(); } } }
    }
    /// <summary>
    /// HasExited throws InvalidOperationException when the Process has no associated process, which
    /// is treated as not running.
    /// </summary>
    public bool IsRunning { get { try { return _process is not null && !_process.HasExited; } catch (InvalidOperationException) { return false; } } }

    private Process Launch(string command, string config)
    {
        if (_launchOverride is not null) return _launchOverride(command, config);
        if (!File.Exists("/usr/bin/pkexec")) throw new IOException("ネットワーク操作にはpkexecが必要です。polkitを導入してください。");
        // The dotnet host is found three directories above the runtime directory. For example,
        // /usr/lib/dotnet/shared/Microsoft.NETCore.App/<version>/ resolves to
        // /usr/lib/dotnet/dotnet.
        var dotnet = Path.GetFullPath(Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "../../..", "dotnet"));
        var cli = Path.Combine(AppContext.BaseDirectory, "cli", "HikariDenwaSimulator.Linux.dll");
        // If the bundled copy is missing, it falls back to the Debug build output under the root.
        if (!File.Exists(cli)) cli = Path.Combine(_root, "src/Cli/bin/Debug/net10.0/HikariDenwaSimulator.Linux.dll");
        if (!File.Exists(cli)) throw new IOException("ネットワーク用コマンドが未ビルドです。tools/check.shを実行してください。");
        var start = new ProcessStartInfo("/usr/bin/pkexec") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _root };
        // When the system config file exists and the user name matches, an installed helper runs
        // directly instead of the dotnet host plus the CLI dll.
        if (File.Exists("/etc/hikari-presentation/network.json") && Environment.UserName == "kali")
        {
            start.ArgumentList.Add("/usr/libexec/hikari-presentation-network");
        }
        else
        {
            start.ArgumentList.Add(dotnet); start.ArgumentList.Add(cli);
        }
        // "network-revert" is the only command launched without the config argument.
        start.ArgumentList.Add(command); if (command != "network-revert") start.ArgumentList.Add(config);
        return Process.Start(start) ?? throw new IOException("ネットワーク用プロセスを開始できません。");
    }

    /// <summary>
    /// Logs every line. On stdout it answers the prepare line, and the first line containing the
    /// provisioning tag completes ready. TrySetResult ignores any repeats.
    /// </summary>
    private async Task ReadAsync(StreamReader reader, TaskCompletionSource? ready = null, Process? process = null)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            _log(line);
            if (line.StartsWith("[ネットワーク準備]", StringComparison.Ordinal) && process is not null)
            {
                // While disposing, closing stdin replaces the "start" answer.
                if (_closing) process.StandardInput.Close();
                else { await process.StandardInput.WriteLineAsync("start"); await process.StandardInput.FlushAsync(); }
            }
            if (line.Contains("[プロビジョニング]")) ready?.TrySetResult();
        }
    }

    public async Task ExecuteAsync(string command, string config)
    {
        await _gate.WaitAsync();
        try
        {
            if (IsRunning) throw new InvalidOperationException("ネットワーク模擬を停止してから設定を変更してください。");
            // The process is not stored in _process, so IsRunning and StopAsync never see one-shot
            // commands.
            using var process = Launch(command, config);
            var output = ReadAsync(process.StandardOutput, process: process); var errors = ReadAsync(process.StandardError);
            await process.WaitForExitAsync(); await Task.WhenAll(output, errors);
            if (process.ExitCode != 0) throw new IOException($"ネットワーク操作に失敗しました（終了コード{process.ExitCode}）。認証の中止・権限・ログを確認してください。");
        }
        finally { _gate.Release(); }
    }

    public async Task StartAsync(string config)
    {
        await _gate.WaitAsync();
        try
        {
            // Calling this while the process is already running returns without error.
            if (IsRunning) return;
            _process?.Dispose();
            _process = Launch("provision", config);
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _output = ReadAsync(_process.StandardOutput, ready, _process); _errors = ReadAsync(_process.StandardError);
            var exited = _process.WaitForExitAsync();
            // If the process exits before it signals readiness, the readers are drained so the
            // logs are complete, and the exit code is reported.
            if (await Task.WhenAny(ready.Task, exited) == exited)
            {
                await Task.WhenAll(_output, _errors);
                throw new IOException($"ネットワーク模擬が起動しませんでした（終了コード{_process.ExitCode}）。ログを確認してください。");
            }
            await ready.Task;
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_process is null) return;
            if (!_process.HasExited)
            {
                // After Dispose has already closed stdin, "stop" is not written. An exit slower
                // than 10 seconds throws TimeoutException and leaves _process in place.
                if (!_closing) { await _process.StandardInput.WriteLineAsync("stop"); await _process.StandardInput.FlushAsync(); }
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            if (_output is not null && _errors is not null) await Task.WhenAll(_output, _errors);
            _process.Dispose(); _process = null;
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        _closing = true;
        try { if (_process is { HasExited: false }) _process.StandardInput.Close(); }
        catch (InvalidOperationException) { }
        // This blocks for up to 12 seconds, just above StopAsync's 10-second exit wait. Any
        // timeout or stop failure is rethrown from Dispose.
        StopAsync().WaitAsync(TimeSpan.FromSeconds(12)).GetAwaiter().GetResult();
    }
}
