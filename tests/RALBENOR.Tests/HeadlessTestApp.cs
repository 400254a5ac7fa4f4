using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using RALBENOR.Avalonia.Themes;

[assembly: AvaloniaTestApplication(typeof(RALBENOR.Tests.HeadlessTestApp))]

namespace RALBENOR.Tests;

/// <summary>The application the [AvaloniaFact] tests run in: Fluent plus the program's control themes.</summary>
public class HeadlessTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new RalbenorControlThemes());
        // Each test's ReactiveUI main thread is its UI dispatcher, as the program's app builder makes it Avalonia's (ConstructionSetup).
        ReactiveUI.RxApp.MainThreadScheduler = new UiDispatcherScheduler(global::Avalonia.Threading.Dispatcher.UIThread);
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
