/*
 * Implements IUiThreadScheduler over Avalonia's UI dispatcher and exposes ReactiveUI's main-thread
 * scheduler for Rx pipelines. Post queues work without waiting for it. The RunOnUiThreadAsync
 * overloads return a task that completes once the work has run on the UI thread, and they run the
 * work inline when the caller is already on that thread.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;

namespace RALBENOR.Avalonia.Utils.Threading
{
    /// <summary>
    /// Avalonia-specific implementation of <see cref="IUiThreadScheduler"/>.
    /// </summary>
    public sealed class AvaloniaUiThreadScheduler : IUiThreadScheduler
    {
        public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

        /// <summary>
        /// ReactiveUI's main-thread scheduler.
        /// </summary>
        public System.Reactive.Concurrency.IScheduler Scheduler => RxApp.MainThreadScheduler;

        public void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            Dispatcher.UIThread.Post(action);
        }

        public Task RunOnUiThreadAsync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // On the UI thread the action runs synchronously, so an exception it throws escapes
            // this call directly instead of faulting the returned task.
            if (CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            // Off the UI thread, the completion source carries the outcome back: the task
            // completes after the posted action runs, or it faults with the action's exception.
            var tcs = new TaskCompletionSource();
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    action();
                    tcs.SetResult();
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
                // Send, not Normal, priority: a rapid caller on another thread could otherwise
                // starve this continuation behind a continuous wave of Normal-priority work.
            }, DispatcherPriority.Send);
            return tcs.Task;
        }

        public Task<T> RunOnUiThreadAsync<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            // Same inline path as the Action overload: an exception from func propagates out of
            // this call rather than through the task.
            if (CheckAccess())
                return Task.FromResult(func());
            var tcs = new TaskCompletionSource<T>();
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var result = func();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }, DispatcherPriority.Send); // Send, not Normal: see RunOnUiThreadAsync(Action)
            return tcs.Task;
        }
    }
}
