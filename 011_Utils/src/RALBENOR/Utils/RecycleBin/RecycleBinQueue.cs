/*
 * Runs recycle and permanent-delete requests on an IRecycleBinWorker and counts, for each
 * normalized path, how many unfinished operations name it. Enqueue registers the paths and raises
 * runningCount under the sync lock, then hands the ISystemRecycleBin call to the worker. A
 * continuation turns however that task ends into a RecycleOutcome and calls Settle. Settle lowers
 * the counts, completes the caller's task, then the per-path tasks handed out by WhenSettled, then
 * the DrainAsync task once nothing is left running. pending, runningCount and drained are read and
 * written only under sync.
 */
using RALBENOR.Data.Logger;
using RALBENOR.Utils.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.RecycleBin
{
    /// <summary>
    /// Runs recycle and permanent-delete operations on a worker and keeps track of the paths that are still pending, so callers can ask about them or wait until they are settled.
    /// </summary>
    public sealed class RecycleBinQueue : IRecycleBinQueue
    {
        /// <summary>
        /// Read once into a local by Fail; when null, failures still become outcomes but are not
        /// logged.
        /// </summary>
        private RALBENOR.Data.Logger.IRalbenorLogger? logger;

        private readonly ISystemRecycleBin bin;

        private readonly IRecycleBinWorker worker;

        /// <summary>
        /// Guards pending, runningCount, drained and every PendingPath's OperationCount; each
        /// member that touches them takes this lock.
        /// </summary>
        private readonly Object sync;

        /// <summary>Every path nobody's heard back for yet.</summary>
        private readonly Dictionary<String, PendingPath> pending;

        /// <summary>
        /// Operations enqueued and not yet settled: raised in Enqueue and lowered in Settle, so it
        /// is zero only when no outcome is outstanding.
        /// </summary>
        private Int32 runningCount;

        /// <summary>
        /// Created lazily by DrainAsync and shared by every caller waiting at that time; the Settle
        /// that brings runningCount to zero completes and clears it, so a later drain gets a fresh
        /// task.
        /// </summary>
        private TaskCompletionSource? drained;

        public RecycleBinQueue(ISystemRecycleBin bin, IRecycleBinWorker worker, IRalbenorLogger? logger = null)
        {
            this.logger = logger;
            this.bin = bin ?? throw new ArgumentNullException(nameof(bin));
            this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
            this.sync = new();
            this.pending = new(StringComparer.OrdinalIgnoreCase); // The same path in a different case is the same file, here as in Explorer.
        }

        /// <summary>
        /// Both entry points share Enqueue; the flag only chooses which ISystemRecycleBin method
        /// RunOnWorker calls.
        /// </summary>
        public Task<RecycleOutcome> RecycleAsync(IReadOnlyList<String> paths) => this.Enqueue(paths, false);

        public Task<RecycleOutcome> DeletePermanentlyAsync(IReadOnlyList<String> paths) => this.Enqueue(paths, true);

        /// <summary>
        /// Uses the same normalized key Enqueue stored, so 'C:\Show\' and 'c:\show' give the same
        /// answer.
        /// </summary>
        public Boolean IsPending(String path)
        {
            String normalized = Normalize(path);
            lock (this.sync)
            {
                return this.pending.ContainsKey(normalized);
            }
        }

        /// <summary>
        /// Returns the entry's shared task, which completes only when every operation naming the
        /// path has settled; a path enqueued again before then keeps the same entry, so the wait
        /// extends to the later operation too. A path that isn't pending gets an already completed
        /// task.
        /// </summary>
        public Task WhenSettled(String path)
        {
            String normalized = Normalize(path);
            lock (this.sync)
            {
                return this.pending.TryGetValue(normalized, out PendingPath? entry) ? entry.Completion.Task : Task.CompletedTask;
            }
        }

        /// <summary>
        /// A snapshot of the normalized keys copied under the lock, so callers can enumerate it
        /// while operations settle.
        /// </summary>
        public IReadOnlyList<String> PendingPaths
        {
            get
            {
                lock (this.sync)
                {
                    return this.pending.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Operations enqueued after this call but before the count reaches zero are waited for
        /// too, because the shared task completes only when runningCount hits zero.
        /// </summary>
        public Task DrainAsync()
        {
            lock (this.sync)
            {
                if (this.runningCount == 0)
                {
                    return Task.CompletedTask;
                }

                this.drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return this.drained.Task;
            }
        }

        /// <summary>Hands a whole operation over in one piece, its <see cref="ISystemRecycleBin"/> call made on the queue's own worker and nowhere else.</summary>
        private Task<RecycleOutcome> Enqueue(IReadOnlyList<String> paths, Boolean deletePermanently)
        {
            ArgumentNullException.ThrowIfNull(paths, nameof(paths));
            // An empty list is rejected before anything is registered, so it leaves no pending
            // entry and no running count behind.
            if (paths.Count == 0)
            {
                throw new ArgumentException("An operation needs at least one path.", nameof(paths));
            }

            // Copied so later changes to the caller's list can't change what the worker is given;
            // the normalized copy is used only for the pending keys.
            String[] requestedPaths = paths.ToArray();
            String[] normalizedPaths = requestedPaths.Select(Normalize).ToArray();
            // RunContinuationsAsynchronously because Settle completes this task while holding
            // sync; awaiting code then does not run inside that lock.
            TaskCompletionSource<RecycleOutcome> completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Task<RecycleOutcome> operation;
            lock (this.sync)
            {
                // A path named twice in one request counts twice: 'C:\a' and 'c:\A\' both raise
                // the 'C:\a' entry to 2, and Settle lowers it twice, so the entry still goes away
                // with this operation.
                foreach (String path in normalizedPaths)
                {
                    if (!this.pending.TryGetValue(path, out PendingPath? entry))
                    {
                        entry = new();
                        this.pending.Add(path, entry);
                    }
                    entry.OperationCount++;
                }
                // Raised before the worker is given the call, so a DrainAsync made while it runs
                // is bound to wait for it.
                this.runningCount++;

                // A worker that throws synchronously still yields a faulted task, so the
                // continuation below runs and the counts raised above are lowered again.
                try
                {
                    operation = this.worker.Run(() => this.RunOnWorker(requestedPaths, deletePermanently));
                }
                catch (Exception exception)
                {
                    operation = Task.FromException<RecycleOutcome>(exception);
                }
            }
            // Attached outside the lock and run synchronously on the default scheduler when the
            // worker task ends. If GetOutcome throws, the fallback outcome set just before it is
            // what the caller receives, and Settle runs in either case.
            operation.ContinueWith(task =>
            {
                RecycleOutcome outcome = new(RecycleResult.Failed, "The Recycle Bin queue lost this operation's outcome.");
                try
                {
                    outcome = this.GetOutcome(task);
                }
                finally
                {
                    this.Settle(normalizedPaths, completionSource, outcome);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The caller gets completionSource's task rather than the worker's, so it completes
            // only after Settle has updated the pending state.
            return completionSource.Task;
        }

        /// <summary>
        /// Exceptions from the bin become a Failed outcome here, so the worker's task normally
        /// completes successfully and carries that outcome.
        /// </summary>
        private RecycleOutcome RunOnWorker(IReadOnlyList<String> paths, Boolean deletePermanently)
        {
            try
            {
                return deletePermanently ? this.bin.DeletePermanently(paths) : this.bin.Recycle(paths);
            }
            catch (Exception exception)
            {
                return this.Fail(exception);
            }
        }

        /// <summary>
        /// A faulted task yields its innermost exception; a cancelled one has none, so an
        /// OperationCanceledException is made for the message. An ObjectDisposedException is logged
        /// at info level as a refusal rather than as an exception.
        /// </summary>
        private RecycleOutcome GetOutcome(Task<RecycleOutcome> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                return task.Result;
            }

            Exception? exception = task.Exception?.GetBaseException() ?? new OperationCanceledException("The Recycle Bin worker stopped.");
            return this.Fail(exception, exception is ObjectDisposedException);
        }

        /// <summary>
        /// The reason is the exception's message; any error thrown by the logger is swallowed, so
        /// the outcome is returned either way.
        /// </summary>
        private RecycleOutcome Fail(Exception exception, Boolean refused = false)
        {
            RecycleOutcome outcome = new(RecycleResult.Failed, exception.Message);

            var current = this.logger;
            var missing = current == null;
            if (missing == false)
            {
                try
                {
                    if (refused)
                    {
                        current!.LogInfo("RecycleBinQueue.Refused: " + exception.Message);
                    }
                    else
                    {
                        current!.LogException(exception);
                    }
                }
                catch (Exception)
                {
                    // Nowhere to put it. Not this operation's problem, which had its answer.
                }
            }
            return outcome;
        }

        /// <summary>
        /// Expects the same normalized array Enqueue registered; the dictionary indexer relies on
        /// each key still being present, which holds because a key is removed only once its count
        /// has fallen to zero.
        /// </summary>
        private void Settle(String[] paths, TaskCompletionSource<RecycleOutcome> completionSource, RecycleOutcome outcome)
        {
            lock (this.sync)
            {
                List<PendingPath> settled = new(paths.Length); // Settled only after the outcome, like DrainAsync's.
                foreach (String path in paths)
                {
                    var entry = this.pending[path];
                    var remaining = entry.OperationCount - 1;
                    entry.OperationCount = remaining;
                    // An entry leaves the dictionary only when its last operation settles; its
                    // completion fires after the loop.
                    if (remaining <= 0)
                    {
                        this.pending.Remove(path);
                        settled.Add(entry);
                    }
                }
                completionSource.TrySetResult(outcome);
                foreach (PendingPath entry in settled)
                {
                    entry.Completion.TrySetResult();
                }

                // Only the settle that brings the count to zero completes and clears the drain
                // task; when no one called DrainAsync, drained is null and nothing happens.
                if (--this.runningCount == 0 && this.drained != null)
                {
                    this.drained.TrySetResult();
                    this.drained = null;
                }
            }
        }

        /// <summary>The full path without a trailing separator, so each path has one key.</summary>
        private static String Normalize(String path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        /// <summary>
        /// One per normalized key in pending, shared by every operation that names the path.
        /// </summary>
        private sealed class PendingPath
        {
            public Int32 OperationCount;

            public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>What Windows answered a recycle or a permanent delete with.</summary>
    /// <param name="Result">What Windows answered the operation with.</param>
    /// <param name="Reason">For a <see cref="RecycleResult.CantRecycle"/>, <see cref="RecycleResult.InUse"/> or <see cref="RecycleResult.Failed"/> result, why.</param>
    public readonly record struct RecycleOutcome(RecycleResult Result, String? Reason = null);
}
