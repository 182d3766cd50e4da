/*
 * Coordinates a desktop front end's control of a SIP simulator host, a privileged network
 * controller, an automatic start/stop session, FAX document preparation and sending, and an
 * incoming-capacity measurement. Every mutable field is read and written under the single `_gate`
 * lock. Long-running work runs outside the lock as tasks that take `_gate` again to publish
 * results. The automatic session drives startup through `RunAutomaticAsync` and recovery through
 * `RecoverAutomaticAsync`, both built on `StopMedia` and `WaitForMediaAsync`. Saving the
 * configuration discards the host so the next start builds one from the new settings, and
 * `Dispose` releases the FAX document only when no send or preparation still holds it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using HikariDenwaSimulator;

internal sealed class DesktopSession : IDisposable {
    /// <summary>
    /// A null name selects Notify. `TryParse` also accepts numeric strings, so `IsDefined` is what
    /// rejects them: "99" parses, fails `IsDefined` and raises `ArgumentException`.
    /// </summary>
    private static CallerIdPresentation Presentation(string? name) {
        if (name is null)
            return CallerIdPresentation.Notify;
        if (!Enum.TryParse(name, out CallerIdPresentation value) || !Enum.IsDefined(value))
            throw new ArgumentException("番号通知の指定が不正です。");
        return value;
    }

    /// <summary>
    /// Guards every mutable field below, including those written from task continuations and
    /// progress callbacks. `Monitor` locks are reentrant, so `StartAutomatic` can call `Save` while
    /// holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Concurrent, so `Log` can enqueue without `_gate`; `Log` trims it to 300 entries.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    private readonly string _path;
    private SimulatorConfig _config;
    private LinuxSipHost? _host;
    private FaultScenario _scenario;
    private bool _disposed;
    private readonly PrivilegedNetworkController _network;
    private readonly AutomaticSession _automatic;
    private bool _networkBusy;
    /// <summary>
    /// Starts true, so `StopAutomatic` passes restore permission until a finished automatic run or
    /// a manual revert clears it; manual "apply" or "start" sets it again.
    /// </summary>
    private bool _manualNetworkTouched = true;
    private PreparedFaxDocument? _fax;
    private string? _faxUpload, _faxName;
    private bool _faxPreparing, _faxSending;
    private CancellationTokenSource? _faxPreparationCancellation;
    /// <summary>
    /// Completed by `PrepareFaxAsync` in its finally block, so `WaitForMediaAsync` can await a
    /// preparation that runs outside the lock.
    /// </summary>
    private TaskCompletionSource? _faxPreparationDone;
    private Task _faxSendTask = Task.CompletedTask;
    private CancellationTokenSource? _capacityCancel;
    private Task _capacityTask = Task.CompletedTask;
    private CapacityTestState _capacity = new(false, "未実施です。", null, null, null);

    /// <summary>
    /// Reports "Registered" instead of "Ready" when a host exists and its registrar holds a
    /// registration; every other phase passes through unchanged.
    /// </summary>
    private AutomaticSessionState AutomaticState() {
        var state = _automatic.State;
        return state.Phase == "Ready" && (_host?.Registrar.IsRegistered ?? false)
            ? state with { Phase = "Registered", Message = "登録済みです。電話機の起動後に通話を利用できます。" }
            : state;
    }

    public void StartAutomatic(SimulatorConfig config) {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // This covers every condition `Save` rejects, so the `Save` call below does not fail
            // on its busy check.
            if (_capacity.Running || _automatic.State.Active || _automatic.State.NeedsRestore ||
                _host?.IsRunning == true || _network.IsRunning || _networkBusy || _faxSending ||
                _faxPreparing)
                throw new InvalidOperationException("処理中です。先に「終了」で通信と設定を復元してください。");
            // Numbers and the network plan are validated before `Save`, so an invalid
            // configuration throws before anything is written or started.
            N1SimulatorProfile.ValidateNumbers(config);
            LinuxNetworkPlan.Build(config);
            Save(config);
            _scenario = FaultScenario.Normal;
            _automatic.Start();
            Log("一括開始を受け付けました。実機の電源投入を待ちます。");
        }
    }

    public void StopAutomatic() {
        bool canRestore;
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_networkBusy)
                throw new InvalidOperationException("詳細欄のネットワーク操作が完了してから終了してください。");
            // Restoring is allowed if the network was touched manually, the host or network is
            // running, or the session is idle. `_automatic.Stop` is called after the lock is
            // released.
            canRestore = _manualNetworkTouched || _host?.IsRunning == true || _network.IsRunning ||
                _automatic.State.Phase == "Idle";
        }
        _automatic.Stop(canRestore);
    }

    /// <summary>
    /// Only requests stopping: cancels the capacity test and FAX preparation and stops the host.
    /// `WaitForMediaAsync` is what awaits the resulting tasks.
    /// </summary>
    private void StopMedia() {
        lock (_gate) {
            _capacityCancel?.Cancel();
            _faxPreparationCancellation?.Cancel();
            _host?.Stop();
        }
    }
    /// <summary>
    /// Snapshots the three tasks under the lock and waits up to 15 seconds. Exceptions from
    /// finished tasks are swallowed, but a timeout (`finished` still incomplete) propagates to the
    /// caller.
    /// </summary>
    private async Task WaitForMediaAsync() {
        Task preparation, send, capacity;
        lock (_gate) {
            preparation = _faxPreparationDone?.Task ?? Task.CompletedTask;
            send = _faxSendTask;
            capacity = _capacityTask;
        }
        Task finished = Task.WhenAll(preparation, send, capacity);
        try { await finished.WaitAsync(TimeSpan.FromSeconds(15)); }
        catch when (finished.IsCompleted) { } // 処理自体の例外はobserve済み
    }

    /// <summary>
    /// The start callback checks the token under `_gate` before `StartCore`, so a cancelled start
    /// never starts the host. Success, or a failure that needs no restore, clears the manual-touch
    /// flag; media is awaited in every case.
    /// </summary>
    private async Task RunAutomaticAsync(Action<string> phase, CancellationToken token) {
        try {
            try {
                await _network.RunAutomaticAsync(_path, startToken => { lock (_gate) { startToken.ThrowIfCancellationRequested(); StartCore(); } }, StopMedia, phase, token);
                lock (_gate) _manualNetworkTouched = false;
            } catch (NetworkSessionException ex) when (!ex.NeedsRestore) {
                lock (_gate) _manualNetworkTouched = false;
                throw;
            }
        } finally { await WaitForMediaAsync(); }
    }
    /// <summary>
    /// Media is stopped before the network is stopped and reverted, and the flag is cleared only
    /// after the revert succeeds.
    /// </summary>
    private async Task RecoverAutomaticAsync() {
        StopMedia();
        await _network.StopAsync();
        await _network.ExecuteAsync("network-revert", _path);
        lock (_gate) _manualNetworkTouched = false;
        await WaitForMediaAsync();
    }

    /// <summary>
    /// Runs synchronously from `Dispose`. `Stop(false)` withholds restore permission, and the wait
    /// is capped at 35 seconds. Timeouts and failures are logged instead of thrown, so disposal
    /// continues.
    /// </summary>
    private void StopAutomaticForDispose() {
        try {
            if (_automatic.State.Active || _automatic.State.NeedsRestore) {
                _automatic.Stop(false);
                _automatic.Operation.WaitAsync(
                    TimeSpan.FromSeconds(35)).GetAwaiter().GetResult();
            }
        } catch (Exception ex) {
            Log("自動復元の完了を確認できません。次回「終了」で再確認してください: " + ex.Message);
        }
    }

    public void StartCapacityTest(string destination, string? caller, int maxCalls, int holdSeconds,
        bool ignoreContractLimit, string? presentation = null) {
        lock (_gate) {
            // `Running()` already rejects a disposed session, a busy automatic session, a running
            // measurement and a stopped host.
            var host = Running();
            if (!host.Registrar.IsRegistered || !_network.IsRunning || _networkBusy)
                throw new InvalidOperationException("回線を開始し、実機の登録と電話機の起動を確認してから測定してください。");
            if (_scenario != FaultScenario.Normal || _faxPreparing || _faxSending ||
                host.Calls.IsCallActive || host.Calls.InboundCalls.Count > 0)
                throw new InvalidOperationException("他の通話・FAX・試験を終了し、障害シナリオを正常にしてから測定してください。");
            var identity = new OutboundCallerId(caller, Presentation(presentation));
            // The destination must be a configured PBX number, and the caller must be a simulator
            // number unless the presentation is anonymous.
            if (!host.Calls.GetPbxNumbers().Contains(destination) ||
                (!identity.Anonymous && !host.Calls.GetSimulatorNumbers().Contains(caller!)))
                throw new ArgumentException("設定した実機側の着信先番号とシミュレーター側の発信者番号を選択してください。");
            var options = new CapacityOptions(maxCalls, holdSeconds, ignoreContractLimit);
            options.Validate();

            // `Running()` ruled out a running test, so the previous token source is no longer in
            // use when it is disposed.
            _capacityCancel?.Dispose();
            _capacityCancel = new CancellationTokenSource();
            var token = _capacityCancel.Token;
            _capacity = new CapacityTestState(true, "着信許容数の測定を開始します。", null, null, null);
            // The measurement runs outside the lock; the progress callback and the finally block
            // take `_gate` to replace `_capacity`.
            _capacityTask = Task.Run(async () => {
                string? record = null;
                CapacityResult? result = null;
                string message = "";
                try {
                    Log($"[着信許容数] 最大{maxCalls}本、{(ignoreContractLimit ? "試験中の模擬契約上限なし" : "契約上限を適用")}。宛先 {destination}。");
                    result = await host.Calls.MeasureCapacityAsync(destination, identity, options,
                        progress => {
                            // The default case counts calls in Ringing or Answered. For example,
                            // three calls with two ringing gives "3本目を確認しています。受理: 2本。".
                            string progressMessage = progress.Phase switch {
                                "Holding" => "BTを検出しました。結果確認後、試験呼を自動切断します。",
                                "CleaningUp" => "試験呼を切断しています。",
                                _ => $"{progress.Calls.Count}本目を確認しています。受理: {progress.Calls.Count(c => c.State is "Ringing" or "Answered")}本。"
                            };
                            lock (_gate) _capacity = new CapacityTestState(true, progressMessage, progress, null, null);
                        }, token);
                    message = result.Message;
                    // Records go to a "logs" folder beside the configuration file. Names combine a
                    // local timestamp in milliseconds with eight hex characters of a GUID.
                    string directory = Path.Combine(Path.GetDirectoryName(_path)!, "logs");
                    Directory.CreateDirectory(directory);
                    record = "capacity-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                        Guid.NewGuid().ToString("N")[..8] + ".json";
                    string file = Path.Combine(directory, record);
                    // `CreateNew` makes an existing file an error instead of overwriting it; the
                    // catch below then reports a save failure.
                    var recordOptions = new FileStreamOptions {
                        Mode = FileMode.CreateNew, Access = FileAccess.Write
                    };
                    // On Linux the record is created readable and writable by the owner only.
                    if (OperatingSystem.IsLinux())
                        recordOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    await using var stream = new FileStream(file, recordOptions);
                    await JsonSerializer.SerializeAsync(stream, new {
                        Time = DateTimeOffset.Now, Destination = destination,
                        Caller = caller, Presentation = identity.Presentation.ToString(), Options = options,
                        ConfiguredChannelLimit = _config.ContractedChannelCount, Result = result,
                        Scope = "指定番号の、その時点で追加着信できた本数。BTは実機のSIP 486/600で判定。装置の公称上限とは区別する。"
                    }, new JsonSerializerOptions { WriteIndented = true });
                } catch (Exception ex) {
                    // If `result` exists, the measurement succeeded and only saving failed, so its
                    // message is kept and the save error appended.
                    record = null;
                    message = result is null ? "測定できませんでした: " + ex.Message : result.Message + " 記録の保存に失敗しました: " + ex.Message;
                } finally {
                    // Always ends the Running state and keeps the last progress snapshot alongside
                    // the result.
                    lock (_gate) _capacity = new CapacityTestState(false, message, _capacity.Progress, result, record);
                    Log("[着信許容数] " + message);
                    if (record is not null) Log("[着信許容数] 記録: logs/" + record);
                }
            });
        }
    }
    /// <summary>
    /// Does nothing when no test runs. Only requests cancellation; the test task's finally block
    /// publishes the final state.
    /// </summary>
    public void CancelCapacityTest() {
        lock (_gate) {
            if (!_capacity.Running) return;
            _capacityCancel?.Cancel();
            _capacity = _capacity with { Message = "測定を中止し、試験呼を切断しています。" };
        }
    }

    /// <summary>
    /// IO, JSON and format errors fall back to the default profile and are logged; any other load
    /// failure propagates out of the constructor.
    /// </summary>
    public DesktopSession(string path) {
        _path = path;
        _network = new PrivilegedNetworkController(Path.GetDirectoryName(path)!, Log);
        try {
            _config = File.Exists(path) ? ConfigurationCheck.Load(path) : N1SimulatorProfile.Create();
        } catch (Exception ex) when (ex is IOException or JsonException or FormatException) {
            _config = N1SimulatorProfile.Create();
            Log("設定を読み込めませんでした: " + ex.Message);
        }
        _automatic = new AutomaticSession(RunAutomaticAsync, RecoverAutomaticAsync);
    }

    /// <summary>
    /// Timestamps use local time. Trimming removes the oldest entries until at most 300 remain; it
    /// runs without `_gate`.
    /// </summary>
    private void Log(string message) {
        string line = $"{DateTime.Now:HH:mm:ss} {message}";
        _log.Enqueue(line);
        Console.WriteLine(line);
        while (_log.Count > 300) _log.TryDequeue(out _);
    }

    /// <summary>
    /// Registration and the registered number are reported only while the host is running;
    /// otherwise they are false and empty.
    /// </summary>
    public DesktopState State() {
        lock (_gate) return new(_host?.IsRunning == true, _host?.IsRunning == true && _host.Registrar.IsRegistered,
            _host?.IsRunning == true ? _host.Registrar.RegisteredNumber ?? "" : "",
            _config, _scenario.ToString(), _host?.Calls.InboundCalls ?? [], _log.ToArray(),
            Enum.GetNames<FaultScenario>(), _network.IsRunning, _networkBusy,
            _faxName, _fax?.PageCount ?? 0, _faxPreparing, _faxSending, AutomaticState(), _capacity);
    }

    /// <summary>
    /// Written to a uniquely named temporary file and moved over the target with overwrite, so the
    /// previous file is not left half-written. The finally block removes the temporary file if the
    /// move did not happen.
    /// </summary>
    public void Save(SimulatorConfig config) {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_capacity.Running || _automatic.State.Active || _automatic.State.NeedsRestore || _host?.IsRunning == true || _network.IsRunning || _networkBusy)
                throw new InvalidOperationException("設定を変更する前に「終了」で通信と設定を復元してください。");
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // The stream is closed by the end of this block, before `File.Move`. On Linux the
                // owner-only mode is applied right after creation, before any data is written.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) {
                    if (OperatingSystem.IsLinux())
                        File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    JsonSerializer.Serialize(stream, config, new JsonSerializerOptions { WriteIndented = true });
                }
                File.Move(temporary, _path, true);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            // Disposing the host makes the next `StartCore` create one from the new configuration.
            _config = config;
            _host?.Dispose();
            _host = null;
            Log("設定を保存しました。");
        }
    }

    public void Start() {
        lock (_gate) {
            if (_capacity.Running || _automatic.State.Active || _automatic.State.NeedsRestore)
                throw new InvalidOperationException("一括操作中です。画面の「開始」「終了」を使ってください。");
            StartCore();
        }
    }
    /// <summary>
    /// Callers hold `_gate`. Does nothing if the host already runs, and reuses a stopped host. The
    /// current scenario is applied before the host starts.
    /// </summary>
    private void StartCore() {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_host?.IsRunning == true) return;
        if (_host is null) {
            _host = new LinuxSipHost(_config);
            _host.OnLog += Log;
        }
        _host.Scenario.Current = _scenario;
        _host.Start();
        Log("SIP待受を開始しました。");
    }

    public void Stop() {
        lock (_gate) {
            // Stopping is refused only while the automatic session is active; it is allowed while
            // a restore is still pending.
            if (_automatic.State.Active) throw new InvalidOperationException("一括操作中です。「終了」を押してください。");
            _host?.Stop();
            Log("SIP待受を停止しました。");
        }
    }

    /// <summary>
    /// Shared guard for call, FAX and measurement operations; callers hold `_gate`.
    /// </summary>
    private LinuxSipHost Running() {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_automatic.State.Busy) throw new InvalidOperationException("開始・終了の処理が完了するまでお待ちください。");
        if (_capacity.Running) throw new InvalidOperationException("着信許容数を測定中です。測定を中止してから操作してください。");
        return _host?.IsRunning == true
            ? _host : throw new InvalidOperationException("SIP待受を開始してください。");
    }
    /// <summary>
    /// Fire and forget: failures are logged, never rethrown to the caller.
    /// </summary>
    private void Track(Task operation) => _ = ObserveAsync(operation);
    private async Task ObserveAsync(Task operation) {
        try { await operation; }
        catch (Exception ex) { Log("操作に失敗しました: " + ex.Message); }
    }

    public void SetScenario(string name) {
        if (!Enum.TryParse(name, out FaultScenario scenario) || !Enum.IsDefined(scenario))
            throw new ArgumentException("シナリオが不正です。");
        lock (_gate) {
            if (_automatic.State.Busy || _capacity.Running)
                throw new InvalidOperationException("開始・終了・測定の処理が完了するまでお待ちください。");
            _scenario = scenario;
            // Without a host the scenario is only stored; `StartCore` applies it when a host
            // starts.
            if (_host is not null) _host.Scenario.Current = scenario;
        }
    }

    public void Answer(int id) { lock (_gate) Track(Running().Calls.AnswerInboundCallAsync(id)); }
    public void Hold(int id) { lock (_gate) Track(Running().Calls.ToggleHoldInboundCallAsync(id)); }
    /// <summary>
    /// Hangup runs synchronously, while Answer and Hold start tasks whose failures `Track` logs.
    /// </summary>
    public void Hangup(int id) { lock (_gate) Running().Calls.HangupInboundCall(id); }
    public void Call(string destination, string? caller, string? presentation = null) {
        // Only Notify requires a caller number; other presentations accept an empty caller.
        if (string.IsNullOrWhiteSpace(destination) || (Presentation(presentation) ==
            CallerIdPresentation.Notify && string.IsNullOrWhiteSpace(caller)))
            throw new ArgumentException("着信先と発信者番号を入力してください。");
        lock (_gate) Track(Running().Calls.PlaceTestCallToPbxAsync(destination, new OutboundCallerId(caller, Presentation(presentation))));
    }
    public LinuxNetworkPlan NetworkPlan() { lock (_gate) return LinuxNetworkPlan.Build(_config); }
    public void NetworkOperation(string operation) {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_capacity.Running || _automatic.State.Active || _automatic.State.NeedsRestore) throw new InvalidOperationException("一括操作中です。画面の「終了」を使ってください。");
            if (_networkBusy) throw new InvalidOperationException("ネットワーク操作中です。");
            // Applying or reverting the network requires the SIP host to be stopped; start and
            // stop do not.
            if ((operation == "apply" || operation == "revert") && _host?.IsRunning == true) throw new InvalidOperationException("先にSIP待受を停止してください。");
            // Building the plan throws on an invalid configuration before the busy flag is set.
            if (operation == "apply" || operation == "start") LinuxNetworkPlan.Build(_config);
            if (operation == "apply" || operation == "start") _manualNetworkTouched = true;
            // Set before the task starts, so a second request is rejected. `PerformNetworkAsync`
            // clears it in its finally block, even for an unknown operation name.
            _networkBusy = true;
            Track(PerformNetworkAsync(operation));
        }
    }
    private async Task PerformNetworkAsync(string operation) {
        try {
            switch (operation) {
                case "apply": await _network.ExecuteAsync("network-apply", _path); break;
                // A successful revert restores the network, so restore permission is no longer
                // forced.
                case "revert": await _network.ExecuteAsync("network-revert", _path); lock (_gate) _manualNetworkTouched = false; break;
                case "start": await _network.StartAsync(_path); break;
                case "stop": await _network.StopAsync(); break;
                default: throw new ArgumentException("ネットワーク操作が不正です。");
            }
            Log("ネットワーク操作が完了しました。");
        } finally { lock (_gate) _networkBusy = false; }
    }

    /// <summary>
    /// The busy flag and linked token source are claimed under the lock, and conversion runs
    /// outside it. `StopMedia` or the caller's token can cancel it.
    /// </summary>
    public async Task PrepareFaxAsync(string path, string displayName, CancellationToken token) {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_automatic.State.Busy || _capacity.Running) throw new InvalidOperationException("開始・終了・測定の処理中です。");
            if (_faxPreparing || _faxSending) throw new InvalidOperationException("FAX原稿の処理中です。");
            _faxPreparing = true;
            _faxPreparationCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            _faxPreparationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        PreparedFaxDocument? prepared = null;
        try {
            prepared = await FaxDocumentConverter.PrepareAsync(path, _faxPreparationCancellation.Token);
            lock (_gate) {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The new document replaces the old one, which is disposed with its upload
                // removed. Nulling `prepared` keeps the finally block from disposing the adopted
                // document; if the session was disposed meanwhile, `ThrowIf` leaves `prepared` set
                // and the finally block disposes it.
                _fax?.Dispose(); DeleteUpload(); _fax = prepared; prepared = null; _faxUpload = path; _faxName = displayName;
                Log($"FAX原稿を選択しました（{_fax.PageCount}ページ）。");
            }
        } finally {
            prepared?.Dispose();
            lock (_gate) {
                _faxPreparing = false; _faxPreparationCancellation?.Dispose(); _faxPreparationCancellation = null;
                _faxPreparationDone.TrySetResult();
                // Dispose kept the earlier document and upload while preparing; they are released here.
                if (_disposed) { _fax?.Dispose(); _fax = null; DeleteUpload(); }
            }
        }
    }
    /// <summary>
    /// Deletes the upload file and then its directory. Without the recursive flag,
    /// `Directory.Delete` requires that directory to be empty.
    /// </summary>
    private void DeleteUpload() {
        if (_faxUpload is null) return;
        File.Delete(_faxUpload);
        Directory.Delete(Path.GetDirectoryName(_faxUpload)!);
        _faxUpload = null;
    }
    /// <summary>
    /// Refused while preparing or sending, because those operations still use the current document.
    /// </summary>
    public void ClearFax() {
        lock (_gate) { if (_faxPreparing || _faxSending) throw new InvalidOperationException("FAX処理中は原稿を解除できません。"); _fax?.Dispose(); _fax = null; _faxName = null; DeleteUpload(); }
    }
    public void SendFax(string destination, string? caller, string? presentation = null) {
        lock (_gate) {
            var host = Running();
            if (_fax is null || _faxPreparing || _faxSending) throw new InvalidOperationException("FAX原稿を選択してください。処理中は再送信できません。");
            var identity = new OutboundCallerId(caller, Presentation(presentation));
            // A caller number is required only when the presentation is not anonymous.
            if (string.IsNullOrWhiteSpace(destination) || (!identity.Anonymous && string.IsNullOrWhiteSpace(caller))) throw new ArgumentException("着信先と、通知する場合の発信者番号を入力してください。");
            _faxSending = true;
            // The task is stored so `WaitForMediaAsync` and `Dispose` can await it. While
            // `_faxSending` is true, `ClearFax` and `PrepareFaxAsync` refuse to replace this
            // document.
            _faxSendTask = SendFaxCoreAsync(host, destination, identity, _fax);
            Track(_faxSendTask);
        }
    }
    private async Task SendFaxCoreAsync(LinuxSipHost host, string destination, OutboundCallerId caller, PreparedFaxDocument document) {
        try {
            await host.Calls.PlaceTestFaxCallToPbxAsync(destination, caller, document.TiffPath, document.PageCount);
        } finally {
            lock (_gate) {
                _faxSending = false;
                // Dispose kept the document and upload for this send; they are released here.
                if (_disposed) { _fax?.Dispose(); _fax = null; DeleteUpload(); }
            }
        }
    }

    /// <summary>
    /// Cancelling the measurement and stopping the automatic session run before the `_disposed`
    /// check, so they repeat on a second call. Only the first call gets past the lock.
    /// </summary>
    public void Dispose() {
        CancelCapacityTest();
        StopAutomaticForDispose();
        LinuxSipHost? host; Task send;
        lock (_gate) { if (_disposed) return; _disposed = true; host = _host; _host = null; send = _faxSendTask; }
        host?.Dispose();
        // Once the host has stopped its calls, a connected send hangs up and a ringing one is
        // cancelled. It is waited for (at most 5 seconds), so its finally block releases the
        // document and upload before the process exits.
        try { send.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        try { _network.Dispose(); } catch (Exception ex) { Log("ネットワーク模擬の終了を確認できません: " + ex.Message); }
        // The document and upload are kept while a send or preparation still uses them; its own
        // finally block releases them.
        lock (_gate) { if (!_faxSending && !_faxPreparing) { _fax?.Dispose(); _fax = null; DeleteUpload(); } }
    }
}
