using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using RALBENOR.Avalonia.Themes;

[assembly: AvaloniaTestApplication(typeof(RALBENOR.Tests.HeadlessTestApp))]
[assembly: RALBENOR.Tests.CloseWindowsAfterTest]

namespace RALBENOR.Tests;

/// <summary>The application the [AvaloniaFact] tests run in: Fluent plus the program's control themes.</summary>
public class HeadlessTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The test's UI thread, and the windows opened on it that are still open.</summary>
    internal readonly Thread UiThread = Thread.CurrentThread;
    internal readonly List<Window> OpenWindows = [];

    public override void Initialize()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => OpenWindows.Add(window));
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => OpenWindows.Remove(window));
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new RalbenorControlThemes());
        // Each test's ReactiveUI main thread is its UI dispatcher, as the program's app builder makes it Avalonia's (ConstructionSetup).
        ReactiveUI.RxApp.MainThreadScheduler = new UiDispatcherScheduler(global::Avalonia.Threading.Dispatcher.UIThread);
    }
}

/// <summary>
/// After each UI test, passed or failed, takes the pages out of the windows it left open (closing them would run
/// the main window's exit, which saves and shuts the program's services down): a page left shown goes on working (the LED canvas refreshes through the UI-thread dispatcher from the thread pool
/// 24 times a second), and a call to Avalonia's UI-thread dispatcher from another thread while the headless
/// session sets up the next test makes that test's dispatcher with no platform under it (PlatformNotSupportedException).
/// </summary>
internal sealed class CloseWindowsAfterTestAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    public override void After(System.Reflection.MethodInfo methodUnderTest)
    {
        if (Application.Current is not HeadlessTestApp app || app.UiThread != Thread.CurrentThread)
            return;
        foreach (var window in app.OpenWindows.ToArray())
            window.Content = null;
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>
/// Avalonia's scheduler (work on the UI thread runs at once, other work is posted to it) for one
/// test's dispatcher, made on its UI thread: work that a test's timers leave for later goes to
/// that test's dispatcher, never to the next test's while the headless session sets it up.
/// </summary>
internal sealed class UiDispatcherScheduler(global::Avalonia.Threading.Dispatcher dispatcher) : LocalScheduler
{
    private readonly Thread _uiThread = Thread.CurrentThread;

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        if (dueTime <= TimeSpan.Zero && Thread.CurrentThread == _uiThread)
            return action(this, state);
        var work = new SerialDisposable();
        var wait = Scheduler.Default.Schedule(dueTime, () =>
            dispatcher.Post(() => { if (!work.IsDisposed) work.Disposable = action(this, state); }));
        return new CompositeDisposable(wait, work);
    }
}

/// <summary>
/// The program's UI-thread services (its timing provider and UI-thread scheduler, AvaloniaTimingProvider and
/// AvaloniaUiThreadScheduler) held, as <see cref="UiDispatcherScheduler"/> holds ReactiveUI's, to one test's
/// dispatcher, made on its UI thread: what a test's services go on doing after it (a device scan's end, a page's
/// plot timer, a show preview's load) is posted to that test's dispatcher. Through Avalonia's UI-thread dispatcher
/// it would, from a timer thread while the headless session sets up the next test, make that test's dispatcher
/// with no platform under it, and the next test would fail at once with PlatformNotSupportedException.
/// </summary>
internal sealed class UiDispatcherThread(Dispatcher dispatcher) : RALBENOR.Data.TimingProvider, RALBENOR.Avalonia.Utils.Threading.IUiThreadScheduler
{
    private readonly Thread _uiThread = Thread.CurrentThread;

    public IScheduler Scheduler { get; } = ReactiveUI.RxApp.MainThreadScheduler;

    public bool CheckAccess() => Thread.CurrentThread == _uiThread;

    public override bool CheckUiThread() => CheckAccess();

    public void Post(Action action) => dispatcher.Post(action);

    public override void ExecuteInUIThread(Action action)
    {
        if (CheckAccess())
            action();
        else
            dispatcher.Post(action, DispatcherPriority.Send);
    }

    public override Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return dispatcher.InvokeAsync(action, DispatcherPriority.Render, cancellationToken).GetTask();
    }

    public Task RunOnUiThreadAsync(Action action) => RunOnUiThreadAsync(() => { action(); return 0; });

    public Task<T> RunOnUiThreadAsync<T>(Func<T> func)
    {
        if (CheckAccess())
            return Task.FromResult(func());
        var done = new TaskCompletionSource<T>();
        dispatcher.Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception exception) { done.SetException(exception); }
        }, DispatcherPriority.Send);
        return done.Task;
    }
}
