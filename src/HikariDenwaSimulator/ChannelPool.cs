/*
 * Counts channels in use against a capacity that is read afresh from the provider on every check,
 * with a lock guarding the counter.
 */
namespace HikariDenwaSimulator;

public sealed class ChannelPool(Func<int> capacityProvider)
{
    private readonly Lock _lock = new();

    private int _inUse;

    public int Capacity => Math.Max(0, capacityProvider());

    public int InUse
    {
        get
        {
            lock (_lock) return _inUse;
        }
    }

    public bool TryAcquire(int count)
    {
        lock (_lock)
        {
            var capacity = Capacity;
            // A capacity of zero means no limit, so acquiring always succeeds. For example, with
            // capacity 2, 1 in use and count 2, 3 > 2 and it fails.
            if (capacity > 0 && _inUse + count > capacity) return false;
            _inUse += count;
            return true;
        }
    }

    public void Release(int count)
    {
        // Clamped at zero, so releasing more than was acquired cannot drive the count negative.
        lock (_lock) _inUse = Math.Max(0, _inUse - count);
    }
}
