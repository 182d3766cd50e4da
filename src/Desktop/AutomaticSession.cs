/*
 * Runs one background network session at a time and keeps a snapshot of its progress for display.
 * Start runs the injected run delegate on the thread pool, passing UpdatePhase as its progress
 * callback and a fresh cancellation token. When the run ends, its outcome replaces the state with
 * Stopped or Failed. Stop either cancels a running operation or, once nothing is running and a
 * restore is still pending, starts the recover delegate as the new operation. Every read and write
 * of _state, _operation and _cancel happens under _gate, and state records are replaced whole, so
 * readers never see a half-updated snapshot.
 */
namespace HikariDenwaSimulator.Desktop;

internal sealed record AutomaticSessionState(string Phase, string Message, bool Active, bool Busy, bool NeedsRestore);

internal sealed class AutomaticSession(Func<Action<string>, CancellationToken, Task> run, Func<Task> recover)
{
    private readonly object _gate = new();
    private readonly Func<Action<string>, CancellationToken, Task> _run = run;
    private readonly Func<Task> _recover = recover;
    private CancellationTokenSource? _cancel;
    private Task _operation = Task.CompletedTask;
    private AutomaticSessionState _state = new("Idle", "電話番号を設定して「開始」を押してください。", false, false, false);
    public AutomaticSessionState State { get { lock (_gate) return _state; } }
    public Task Operation { get { lock (_gate) return _operation; } }

    public void Start()
    {
        lock (_gate)
        {
            // NeedsRestore is cleared only by a successful run or recovery, so after any failure
            // that left settings changed, Stop has to succeed before Start is accepted again.
            if (!_operation.IsCompleted || _state.Active || _state.NeedsRestore) throw new InvalidOperationException("処理が残っています。「終了」で復元してから開始してください。");
            // NeedsRestore is set before the run begins, so a failure at any later point still
            // reports that a restore is needed.
            _cancel?.Dispose(); _cancel = new CancellationTokenSource(); _state = new("Authorizing", "管理者認証を確認してください。", true, true, true);
            var token = _cancel.Token;
            _operation = Task.Run(async () =>
            {
                // The first catch takes the restore flag from the exception. The second counts as
                // cancellation only when this session's own token fired. Any other error assumes a
                // restore is needed.
                try { await _run(UpdatePhase, token); lock (_gate) _state = new("Stopped", "終了しました。ネットワーク設定を復元済みです。", false, false, false); }
                catch (NetworkSessionException error) { Fail(error, error.NeedsRestore); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { Fail(new IOException("開始を中止しましたが、復元はまだ確認できていません。"), true); }
                catch (Exception error) { Fail(error, true); }
            });
        }
    }

    private void Fail(Exception error, bool needsRestore)
    {
        lock (_gate) _state = new("Failed", error.Message + (needsRestore ? " 設定の復元が必要です。「終了」で再試行してください。" : " ネットワーク処理は停止しています。"), false, false, needsRestore);
    }

    private void UpdatePhase(string phase)
    {
        lock (_gate)
        {
            // && binds tighter than ||, so late phases are dropped once the session is inactive.
            // While Stopping, only the restore phases get through, so a late "Ready" cannot
            // overwrite the stopping message.
            if (!_state.Active || _state.Phase == "Stopping" && phase is not ("Restoring" or "Restored")) return;
            var message = phase switch
            {
                "WaitingForLink" => "実機の接続待ちです。ケーブルを接続し、実機の電源を入れてください。",
                "PreparingNetwork" => "試験用ネットワークを準備しています。",
                "Prepared" => "SIP待受と回線サービスを開始しています。",
                "Ready" => "実機の登録待ちです。電源を入れ、そのままお待ちください。",
                "Restoring" or "Restored" => "通信を停止し、ネットワーク設定を復元しています。",
                _ => throw new IOException("不明な開始・終了状態を受信しました。")
            };
            // Busy is false only at Ready, the one phase where the session waits on the device
            // rather than on its own work.
            _state = _state with { Phase = phase, Message = message, Busy = phase != "Ready" };
        }
    }

    public void Stop(bool recoverExisting = false)
    {
        CancellationTokenSource? cancel = null;
        lock (_gate)
        {
            // Repeated Stop calls during shutdown are ignored. Otherwise the state is marked
            // Stopping and the token source is cancelled below, outside the lock.
            if (!_operation.IsCompleted) { if (_state.Phase is "Stopping" or "Restoring" or "Restored") return; _state = _state with { Phase = "Stopping", Message = "終了しています。設定の復元をお待ちください。", Busy = true }; cancel = _cancel; }
            else if (_state.NeedsRestore || recoverExisting)
            {
                // This runs when nothing is running but settings are still pending, or when the
                // caller asks for recovery. It becomes the new operation, so Start stays blocked
                // until it finishes.
                _state = new("Restoring", "残っているネットワーク設定を復元しています。", true, true, true);
                _operation = Task.Run(async () => { try { await _recover(); lock (_gate) _state = new("Stopped", "終了しました。ネットワーク設定を復元済みです。", false, false, false); } catch (Exception error) { Fail(error, true); } });
                return;
            }
            else _state = new("Stopped", "終了しています。", false, false, false);
        }
        // Cancel runs token callbacks synchronously, and those can reach UpdatePhase, which takes
        // _gate, so it must be called after the lock is released.
        cancel?.Cancel();
    }
}
