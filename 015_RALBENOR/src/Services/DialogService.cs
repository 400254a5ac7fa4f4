/*
 * Shows Avalonia dialogs modally. Each dialog is parented to the topmost open dialog, or to the
 * main window when none is open, and the main window is dimmed while any modal state is active.
 * ShowAsync waits until OnMainWindowReady has published the main window. While a dialog is pending
 * or open it counts as busy, which is what ShowWhenIdleAsync waits on, and it sits on a stack that
 * ForegroundWindow and later dialogs use for parenting. One lock guards the busy count, idle
 * barrier, main-window completion and singleton table, while the modal counter and dialog stack
 * change outside it. BeginExternalModal lets outside code take and release the same dimming
 * through a disposable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Utils.Analytics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Services;

/// <summary>
///     Implementation of <see cref="IDialogService"/>. Shows dialogs modally over the main
///     window, dims it while any dialog is open and keeps a table of open keyed singleton dialogs.
/// </summary>
public sealed class DialogService : IDialogService
{
    private const string ModalDimName = "ModalDim";

    private readonly object _gate = new();
    private readonly Dictionary<string, Window> _singletons = new();
    private readonly List<Window> _openDialogs = new();
    private int _modalCount;
    private int _busyCount;
    /// <summary>
    /// Starts completed, so idle waiters never block before the first dialog. It is replaced by a
    /// pending barrier when the busy count goes from 0 to 1, and completed when the count drops
    /// back to 0.
    /// </summary>
    private TaskCompletionSource _idleBarrier = CreateCompletedBarrier();
    private TaskCompletionSource<Window> _mainWindow =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The window new dialogs should be parented to, or null before the main window is ready.</summary>
    public Window? ForegroundWindow
    {
        get
        {
            // The newest open dialog wins, so a dialog opened from inside another dialog is
            // parented to that dialog.
            if (_openDialogs.Count > 0)
                return _openDialogs[^1];

            return _mainWindow.Task.IsCompletedSuccessfully
                ? _mainWindow.Task.Result
                : null;
        }
    }

    /// <summary>
    ///     Publishes the main window. Allows re-publishing with a different window - the service
    ///     must not hold a stale window forever.
    /// </summary>
    public void OnMainWindowReady(Window mainWindow)
    {
        TaskCompletionSource<Window> completion;
        lock (_gate)
        {
            // A completed source already holds a window, so it is swapped for a fresh one. A
            // pending source is kept, so code already awaiting it receives this window.
            if (_mainWindow.Task.IsCompleted)
                _mainWindow = new TaskCompletionSource<Window>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            completion = _mainWindow;
        }

        // An already loaded window completes at once rather than waiting for a Loaded event.
        if (mainWindow.IsLoaded)
        {
            completion.TrySetResult(mainWindow);
            return;
        }

        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // The handler removes itself, so the completion is set once and the window drops this
            // closure.
            mainWindow.Loaded -= OnLoaded;
            completion.TrySetResult(mainWindow);
        }

        mainWindow.Loaded += OnLoaded;
    }

    public Task ShowAsync(Window dialog)
        => ShowAsync<object?>(dialog);

    public async Task<TResult?> ShowAsync<TResult>(Window dialog)
    {
        // Busy is counted before waiting for the main window, so idle waiters also hold back for
        // dialogs that are still queued.
        EnterBusy();
        try
        {
            return await ShowCoreAsync<TResult>(dialog).ConfigureAwait(true);
        }
        finally
        {
            LeaveBusy();
        }
    }

    /// <summary>
    ///     Holds <paramref name="dialog"/> back until no dialog is showing, then shows it.
    /// </summary>
    public async Task ShowWhenIdleAsync(Window dialog)
    {
        // Another ShowAsync may raise the count again after the barrier completes, so the count is
        // re-read under the lock on every wake-up.
        while (true)
        {
            Task busy;
            lock (_gate)
            {
                if (_busyCount == 0)
                    break;
                busy = _idleBarrier.Task;
            }
            await busy.ConfigureAwait(true);
        }

        await ShowAsync(dialog).ConfigureAwait(true);
    }

    private void EnterBusy()
    {
        lock (_gate)
        {
            // Only the 0 to 1 step creates a barrier. For example, counts going 0, 1, 2, 1, 0
            // create one barrier, which is completed once on the final LeaveBusy.
            if (_busyCount++ == 0)
                _idleBarrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private void LeaveBusy()
    {
        TaskCompletionSource? released = null;
        lock (_gate)
        {
            if (--_busyCount == 0)
                released = _idleBarrier;
        }
        // Completed outside the lock.
        released?.TrySetResult();
    }

    private static TaskCompletionSource CreateCompletedBarrier()
    {
        var barrier = new TaskCompletionSource();
        barrier.SetResult();
        return barrier;
    }

    private async Task<TResult?> ShowCoreAsync<TResult>(Window dialog)
    {
        // Dialogs requested before OnMainWindowReady wait here until it is called.
        var owner = await _mainWindow.Task.ConfigureAwait(true);

        // The empty job is queued at Loaded priority, so showing resumes only after
        // higher-priority work already queued on the dispatcher.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);

        Breadcrumbs.Drop("UI", "DialogService.Show", dialog.GetType().Name);
        // Chosen before this dialog is added, so the parent is the previous top dialog.
        var parent = _openDialogs.Count > 0 ? _openDialogs[^1] : owner;
        ApplyModalState(owner, true);
        _openDialogs.Add(dialog);

        TResult? result;
        try
        {
            result = await dialog.ShowDialog<TResult?>(parent).ConfigureAwait(true);
        }
        finally
        {
            // Runs even if ShowDialog throws, which keeps the stack and _modalCount balanced.
            _openDialogs.Remove(dialog);
            ApplyModalState(owner, false);
            Breadcrumbs.Drop("UI", "DialogService.Closed", dialog.GetType().Name);
        }

        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return result;
    }

    private void ApplyModalState(Window owner, bool modal)
    {
        if (modal)
        {
            // Only the first modal entry disables the tooltip service and shows the dim; nested
            // entries only close tooltips.
            if (_modalCount++ == 0)
            {
                // Parent tooltips would otherwise stay open behind the dimmed main window.
                ToolTip.SetServiceEnabled(owner, false);
                SetModalDimVisible(owner, true);
            }

            foreach (Visual visual in owner.GetVisualDescendants())
                if (visual is Control control && ToolTip.GetIsOpen(control))
                    ToolTip.SetIsOpen(control, false);
        }
        else if (--_modalCount == 0)
        {
            // Clearing the value restores the window's normal tooltip setting rather than forcing
            // it on.
            owner.ClearValue(ToolTip.ServiceEnabledProperty);
            SetModalDimVisible(owner, false);
        }
    }

    private static void SetModalDimVisible(Window owner, bool visible)
    {
        foreach (Visual v in owner.GetVisualDescendants())
        {
            // Only the first control named ModalDim is toggled; if there is none, nothing is
            // dimmed.
            if (v is not Control dim || v.Name != ModalDimName)
                continue;

            dim.IsVisible = visible;
            return;
        }
    }

    public IDisposable BeginExternalModal()
    {
        // With no published main window this returns a scope whose Dispose does nothing.
        if (!_mainWindow.Task.IsCompletedSuccessfully)
            return NullModalScope.Instance;

        var owner = _mainWindow.Task.Result;
        // Runs inline on the UI thread, otherwise it is posted and runs later.
        RunOnUiThread(() => ApplyModalState(owner, true));
        return new ActionDisposable(() => RunOnUiThread(() =>
            ApplyModalState(owner, false)));
    }

    private static void RunOnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(action);
    }

    public async Task<TResult?> ShowSingletonAsync<TResult>(string key, Func<Window> factory)
    {
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key must be non-empty", nameof(key));
        ArgumentNullException.ThrowIfNull(factory);

        Window dialog;
        lock (_gate)
        {
            // A second request for an open key activates the existing window and returns default
            // without showing anything.
            if (_singletons.TryGetValue(key, out var existing))
            {
                Breadcrumbs.Drop("UI", "DialogService.SingletonHit", key);
                Dispatcher.UIThread.Post(existing.Activate);
                return default;
            }

            // The factory runs inside the lock, so two callers with one key cannot both create a
            // dialog.
            dialog = factory();
            _singletons[key] = dialog;
        }

        try
        {
            return await ShowAsync<TResult>(dialog).ConfigureAwait(true);
        }
        finally
        {
            // The key is freed after the dialog closes or fails, so it can be opened again.
            lock (_gate)
                _singletons.Remove(key);
        }
    }

    public bool IsSingletonOpen(string key)
    {
        lock (_gate)
            return _singletons.ContainsKey(key);
    }

    private sealed class ActionDisposable(Action? release) : IDisposable
    {
        /// <summary>
        /// Exchange clears the action, so repeated Dispose calls release the modal state only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }

    private sealed class NullModalScope : IDisposable
    {
        public static readonly NullModalScope Instance = new();

        public void Dispose() { }
    }
}
