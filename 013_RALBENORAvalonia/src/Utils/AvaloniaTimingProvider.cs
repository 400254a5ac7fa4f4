/*
 * Runs actions on the Avalonia UI thread: the async form queues at Render priority and returns a
 * task, while the sync form runs inline when already on that thread.
 */
namespace RALBENOR.Avalonia.Utils;

using RALBENOR.Data;

using global::Avalonia.Threading;

using System;
using System.Threading;
using System.Threading.Tasks;

public sealed class AvaloniaTimingProvider : TimingProvider
{
    public override Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Dispatcher.UIThread
            .InvokeAsync(action, DispatcherPriority.Render, cancellationToken)
            .GetTask();
    }

    public override void ExecuteInUIThread(Action action)
    {
        // Off the UI thread the action is only posted, so this returns before it runs.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action, DispatcherPriority.Send);
    }

    public override bool CheckUiThread()
    {
        return Dispatcher.UIThread.CheckAccess();
    }
}
