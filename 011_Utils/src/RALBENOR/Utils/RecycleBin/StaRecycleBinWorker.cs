/*
 * Runs queued operations one at a time on a single, lazily created background thread, set to STA
 * on Windows, and returns each result or exception through a task. Run and Dispose share the
 * queue, thread and disposed flag under one lock, so nothing is added after CompleteAdding.
 * Dispose lets the thread finish the work already queued, then waits for it and frees the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.RecycleBin;

/// <summary>
/// Owns a dedicated STA thread for Windows recycle bin work.
/// </summary>
public sealed class StaRecycleBinWorker : IRecycleBinWorker, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly object _gate = new();
    private Thread? _thread;
    private bool _disposed;

    public Task<T> Run<T>(Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // RunContinuationsAsynchronously keeps awaiting code off the worker thread, where it would
        // hold up the next queued operation.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_disposed) return Task.FromException<T>(new ObjectDisposedException(nameof(StaRecycleBinWorker)));
            // The thread starts on the first call only, and later calls reuse it.
            _thread ??= StartThread();
            _queue.Add(() =>
            {
                // Exceptions from the operation go into the task instead of ending the worker
                // thread.
                try { completion.SetResult(operation()); }
                catch (Exception ex) { completion.SetException(ex); }
            });
        }
        return completion.Task;
    }

    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _queue.CompleteAdding();
            thread = _thread;
        }
        // When Dispose is called from a queued operation, joining would wait on the current thread
        // itself forever, so it returns without joining or disposing the queue.
        if (thread != null && thread == Thread.CurrentThread) return;
        thread?.Join();
        _queue.Dispose();
    }

    private Thread StartThread()
    {
        var thread = new Thread(Process)
        {
            IsBackground = true,
            Name = "RALBENOR Recycle Bin"
        };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    private void Process()
    {
        // Blocks while the queue is empty, and ends once adding is complete and every queued item
        // has run.
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            work();
        }
    }
}
