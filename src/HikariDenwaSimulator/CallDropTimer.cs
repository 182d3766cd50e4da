/*
 * Runs a drop action after a delay, but only if no newer schedule or cancel has replaced it. Each
 * ScheduleAsync call makes its own cancellation source and sets it as the current one, then awaits
 * the delay. After the delay it fires only if that source is still current and not cancelled. One
 * lock guards every read and write of the current source. The finally step clears the source only
 * if it still belongs to this call, then disposes it.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// Runs a single pending drop action after a delay; scheduling again or cancelling supersedes
/// the pending drop without invoking it.
/// </summary>
internal sealed class CallDropTimer
{
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _pending;
    private readonly object _sync = new();

    internal CallDropTimer(Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The default delay is Task.Delay, which throws OperationCanceledException when the token
        // is cancelled, so a superseded call ends in the catch below.
        _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
    }

    /// <summary>Runs <paramref name="drop"/> after <paramref name="duration"/> unless rescheduled first.</summary>
    public async Task ScheduleAsync(TimeSpan duration, Action drop)
    {
        CancellationTokenSource pending;
        lock (_sync)
        {
            _pending?.Cancel();
            pending = new CancellationTokenSource();
            _pending = pending;
        }

        try
        {
            await _delay(duration, pending.Token);
            bool fire;
            lock (_sync)
            {
                // Both checks are needed because an injected delay may ignore the token. Cancel
                // sets _pending to null and rescheduling replaces it, and either one must stop the
                // drop.
                fire = ReferenceEquals(_pending, pending) && !pending.IsCancellationRequested;
                if (fire)
                {
                    _pending = null;
                }
            }

            if (fire)
            {
                drop();
            }
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
            // Rescheduled or cancelled.
        }
        finally
        {
            lock (_sync)
            {
                if (ReferenceEquals(_pending, pending))
                {
                    _pending = null;
                }

                pending.Dispose();
            }
        }
    }

    public void Cancel()
    {
        lock (_sync)
        {
            _pending?.Cancel();
            _pending = null;
        }
    }
}
