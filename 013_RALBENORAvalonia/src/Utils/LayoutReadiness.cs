namespace RALBENOR.Avalonia.Utils;

using global::Avalonia.Layout;
using global::Avalonia.Rendering.Composition;
using global::Avalonia.Threading;

using System;
using System.Threading;
using System.Threading.Tasks;

public static class LayoutReadiness
{
    /// <summary>
    /// Completes once <paramref name="control"/> has been arranged to a visible,
    /// non-zero size (i.e. it is inside a visual tree that has actually been laid
    /// out and is not collapsed). Completes immediately if it already is; never
    /// completes for a control that stays off screen.
    /// </summary>
    public static Task WhenOnScreenAsync(this Layoutable control, CancellationToken cancel = default)
    {
        if (control.IsOnScreen()) return Task.CompletedTask;
        // A control already on screen completes even if the token is cancelled.
        if (cancel.IsCancellationRequested) return Task.FromCanceled(cancel);

        var sized = new TaskCompletionSource();
        CancellationTokenRegistration registration = default;

        // Runs on every layout pass until the control is on screen, then detaches itself.
        void OnLayoutUpdated(object? sender, EventArgs e)
        {
            if (control.IsOnScreen())
            {
                control.LayoutUpdated -= OnLayoutUpdated;
                // Disposing a default registration, when the token cannot cancel, does nothing.
                registration.Dispose();
                sized.TrySetResult();
            }
        }

        control.LayoutUpdated += OnLayoutUpdated;
        if (cancel.CanBeCanceled)
        {
            // The callback may run on any thread, so detaching is posted to the UI thread; TrySet
            // lets whichever of layout or cancel comes first win.
            registration = cancel.Register(() => Dispatcher.UIThread.Post(() =>
            {
                control.LayoutUpdated -= OnLayoutUpdated;
                registration.Dispose();
                sized.TrySetCanceled(cancel);
            }));
        }

        return sized.Task;
    }

    /// <summary>
    /// Requires a composition visual and a positive width and height.
    /// </summary>
    public static bool IsOnScreen(this Layoutable control) =>
        ElementComposition.GetElementVisual(control) is not null
        && control.Bounds is { Width: > 0, Height: > 0 };
}
