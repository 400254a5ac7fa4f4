using System.Collections.Concurrent;
using RALBENOR.Output.Exceptions;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Represents a device-wise lock for the current <see cref="OutputDevice"/>.
/// </summary>
public sealed class OutputDeviceLocker : IOutputDeviceLocker
{
    /// <summary>
    /// Stores a reference to unique items shared by remote consumers.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_semaphoreCollection = new(
        StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Holds an inner <see cref="SemaphoreSlim"/>.
    /// </summary>
    private readonly SemaphoreSlim semaphoreSlim;

    /// <summary>
    /// Determines whether a lock is acquired.
    /// </summary>
    private int m_isLocked;

    /// <summary>
    /// Sentinel value that represents the dispose flow.
    /// </summary>
    private bool m_disposed;

    private readonly string m_portName;

    /// <summary>
    /// The timeout allowed for lock acquisition.
    /// </summary>
    private static readonly TimeSpan LockAcquireTimeoutDefault = TimeSpan.FromSeconds(33);

    /// <summary>
    /// The backing name of the endpoint.
    /// </summary>
    private string PortName => m_portName;
    
    /// <summary>
    /// Gets the associated endpoint for this locker.
    /// </summary>
    public string Endpoint => PortName;
 
    /// <summary>
    /// Initializes a new instance of <see cref="OutputDeviceLocker"/>.
    /// </summary>
    /// <param name="portName">The physical endpoint to attach.</param>
    public OutputDeviceLocker(string portName)
    {
        // A null port name is rejected before it could be used as a dictionary key.
        m_portName = portName ?? throw new ArgumentNullException(nameof(portName));
        // Lockers for the same port share one semaphore, with names compared case-insensitively,
        // so only one holder per port can exist across all instances.
        semaphoreSlim = s_semaphoreCollection.GetOrAdd(this.PortName, _ => new SemaphoreSlim(1, 1));
    }

   /// <summary>
   /// Checks whether the lock is adquired.
   /// </summary>
    public bool CheckLocked()
    {
        return Volatile.Read(ref m_isLocked) == 1;
    }
    /// <summary>
    /// Tries to adquire the lock.
    /// </summary>
    public bool TryLock()
    {
        // Calling it again on a locker that already holds the lock succeeds without taking a
        // second count.
        if (CheckLocked())
        {
            return true;
        }
        // A zero wait returns at once, so this never blocks when another holder owns the port.
        if (!this.semaphoreSlim.Wait(0))
        {
            return false;
        }
        Volatile.Write(ref m_isLocked, 1);
        return true;
    }

    /// <summary>
    /// Asynchronously tries to adquire the lock.
    /// </summary>
    public async ValueTask LockAsync(CancellationToken cancellationToken)
    {
        // A locker already holding the lock skips the wait, so locking twice still needs only one
        // Unlock.
        if (!CheckLocked()
            && !await semaphoreSlim.WaitAsync(LockAcquireTimeoutDefault, cancellationToken).ConfigureAwait(false))
        {
            // After 33 seconds without the semaphore, the caller gets a busy exception instead of
            // waiting forever.
            throw new OutputDeviceIsBusyException($"The locker for '{PortName}' has exceed its maximum '{LockAcquireTimeoutDefault.TotalMilliseconds}'ms timeout.");
        }   
        
        Volatile.Write(ref m_isLocked, 1);
    }

    /// <summary>
    /// Unlocks the device.
    /// </summary>
    public void Unlock()
    {
        // Exchange clears the flag atomically, so concurrent or repeated Unlock calls release the
        // semaphore only once.
        if (Interlocked.Exchange(ref m_isLocked, 0) != 1) return;
        semaphoreSlim.Release(); // release only once
    }
    
    /// <summary>
    /// When disposing, this method releases any underlying disposable and native resources.
    /// </summary>
    /// <param name="disposing">A value indicating whether the flow was due to a dispose call.</param>
    private void Dispose(bool disposing)
    {
        if (m_disposed)
        {
            return;
        }

        m_disposed = true;
        
        // Disposing a held locker frees the port for others; disposing an unheld one does nothing.
        Unlock(); // just in case unlock it.
    }

    /// <summary>
    /// Releases the underlying, native resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }
}
