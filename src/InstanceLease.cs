/*
 * Wraps a named mutex created already owned, so only the first creator gets a lease. Dispose
 * releases ownership and must run on the acquiring thread.
 */
namespace QuareVex.Windows;

public sealed class InstanceLease : IDisposable
{
    private readonly Mutex _mutex;

    private InstanceLease(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static InstanceLease? TryAcquire(string name)
    {
        var mutex = new Mutex(initiallyOwned: true, name, out var isNew);
        if (isNew) return new InstanceLease(mutex);
        // The name already existed, so this handle is closed and no lease is given.
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
