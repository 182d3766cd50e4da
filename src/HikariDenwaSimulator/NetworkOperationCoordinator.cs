/*
 * Serializes start and stop through a one-slot semaphore and runs the supplied delegates on the
 * thread pool, so a start and a stop never overlap.
 */
namespace HikariDenwaSimulator;

internal sealed class NetworkOperationCoordinator(Func<bool, bool> start, Action stop)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<bool> StartAsync(bool quiet, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var started = await Task.Run(() => start(quiet));
            // If cancellation arrives while start is running, the work just started is stopped and
            // false is returned, even when start reported success.
            if (token.IsCancellationRequested)
            {
                await Task.Run(stop);
                return false;
            }

            return started;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        // Takes no token, so it waits for any start in progress to finish before stopping.
        await _gate.WaitAsync();
        try
        {
            await Task.Run(stop);
        }
        finally
        {
            _gate.Release();
        }
    }
}
