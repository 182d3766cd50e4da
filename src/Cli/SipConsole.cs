/*
 * Runs an interactive line-based console over a LinuxSipHost built from a config file, mapping
 * typed commands to answer, hold, hangup, outgoing call, fax and fault-scenario actions.
 * Asynchronous actions are started without being awaited and wrapped by ObserveOperationAsync, so
 * their failures are printed instead of lost. Ctrl+C cancels the token that ends the read loop,
 * and the finally block unhooks the handler, stops the host and waits up to five seconds for
 * pending actions.
 */
using System.Text.Json;
using HikariDenwaSimulator;

// Linux試験用コンソール。実機投入向けではなくSIP経路と各シナリオの確認専用。
internal static class SipConsole
{
    public static async Task<int> RunAsync(string configPath)
    {
        using var host = new LinuxSipHost(ConfigurationCheck.Load(configPath));
        host.OnLog += Console.WriteLine;
        using var cancelled = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so the finally block still runs; cancelling the
        // token interrupts the pending ReadLineAsync.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; cancelled.Cancel(); };
        Console.CancelKeyPress += cancel;
        var operations = new List<Task>();
        void TrackOperation(Task operation)
        {
            // Finished tasks are dropped so the list does not grow over a long session; their
            // errors were already printed by ObserveOperationAsync.
            operations.RemoveAll(t => t.IsCompleted);
            operations.Add(ObserveOperationAsync(operation));
        }
        try
        {
            try
            {
                host.Start();
                Console.WriteLine("SIP専用の試験ホストです。実機用DHCP・RA・経路設定は別途必要です。FAXは無効です。");
                Console.WriteLine("status | answer <id> | hold <id> | hangup <id> | call <宛先> <発番号> | scenario <名前> | quit");
                while (!cancelled.IsCancellationRequested)
                {
                    var line = await Console.In.ReadLineAsync(cancelled.Token);
                    // A null line means standard input has ended, such as a piped file running
                    // out, and is handled like quit.
                    if (line is null) break;
                    // Without RemoveEmptyEntries, repeated spaces would yield empty tokens; "call
                    // 100  200" becomes ["call","100","200"].
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        switch (parts)
                        {
                            case ["quit"]: return 0;
                            case ["status"]:
                                Console.WriteLine($"待受={host.IsRunning} 登録={host.Registrar.IsRegistered} シナリオ={host.Scenario.Current}");
                                foreach (var call in host.Calls.InboundCalls)
                                    Console.WriteLine($"{call.Id}: {call.Display}");
                                break;
                            // A non-numeric id such as "answer x" fails the guard and falls
                            // through to the default message.
                            case ["answer", var id] when int.TryParse(id, out var callId):
                                TrackOperation(host.Calls.AnswerInboundCallAsync(callId));
                                break;
                            case ["hold", var id] when int.TryParse(id, out var callId):
                                TrackOperation(host.Calls.ToggleHoldInboundCallAsync(callId));
                                break;
                            case ["hangup", var id] when int.TryParse(id, out var callId):
                                host.Calls.HangupInboundCall(callId);
                                break;
                            case ["call", var destination, var caller]:
                                TrackOperation(host.Calls.PlaceTestCallToPbxAsync(destination, caller));
                                break;
                            // The remaining tokens are rejoined with single spaces, so "fax 100
                            // 200 my doc.pdf" gives the path "my doc.pdf", but runs of spaces
                            // inside a path collapse to one.
                            case ["fax", var destination, var caller, .. var pathParts] when pathParts.Length > 0:
                                TrackOperation(SendFaxAsync(host, destination, caller, string.Join(' ', pathParts)));
                                break;
                            // TryParse ignores case and also accepts numeric strings such as "99";
                            // IsDefined rejects numbers that match no named value.
                            case ["scenario", var name] when Enum.TryParse<FaultScenario>(name, true, out var scenario) && Enum.IsDefined(scenario):
                                host.Scenario.Current = scenario;
                                Console.WriteLine($"シナリオ: {scenario}");
                                break;
                            default:
                                Console.Error.WriteLine("コマンドを確認してください。");
                                break;
                        }
                    }
                    catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or DllNotFoundException)
                    {
                        // Only these exception types are reported while the loop keeps running;
                        // any other exception leaves the method through the finally block.
                        Console.Error.WriteLine($"操作に失敗しました: {error.Message}");
                    }
                }
                return 0;
            }
            catch (OperationCanceledException) when (cancelled.IsCancellationRequested)
            {
                // The filter limits this to cancellation from Ctrl+C, which returns exit code 0.
                return 0;
            }
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
            host.Stop();
            // Tracked tasks cannot fault because ObserveOperationAsync catches everything, so only
            // the five-second timeout can throw here.
            try { await Task.WhenAll(operations).WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (TimeoutException) { Console.Error.WriteLine("一部のSIP操作の終了待ちがタイムアウトしました。"); }
        }
    }

    private static async Task SendFaxAsync(LinuxSipHost host, string destination, string caller, string path)
    {
        // The prepared document is disposed once the fax call finishes, whether it succeeds or
        // throws.
        using var document = await FaxDocumentConverter.PrepareAsync(path);
        await host.Calls.PlaceTestFaxCallToPbxAsync(destination, caller, document.TiffPath, document.PageCount);
    }

    internal static async Task ObserveOperationAsync(Task operation)
    {
        try { await operation; }
        catch (Exception error) { Console.Error.WriteLine($"SIP操作に失敗しました: {error.Message}"); }
    }
}
