/*
 * Tests for a universe-run strip control, a frame-tick service and a shared keyboard-modifier
 * provider, run headlessly under Avalonia. The strip tests host the control in a real window, send
 * synthetic mouse input at points computed per universe, and read what the strip proposes through
 * a recording command. The tick tests hand the service a queue in place of the platform frame
 * request, so each queued callback is a frame the test fires by hand. The keyboard test works on a
 * process-wide instance, so it resets it first and always unsubscribes afterwards.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Services;
using Xunit;

namespace RALBENOR.Tests.Controls;

public class UiServicesTests
{
    /// <summary>
    /// Records every run the strip proposes, in order, so tests can assert exactly what was sent
    /// and how many times; it can always execute and never raises CanExecuteChanged.
    /// </summary>
    private sealed class RunCommand : ICommand
    {
        public List<UniverseRun> Proposed { get; } = new();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => Proposed.Add((UniverseRun)parameter!);
    }

    private static (Window Window, RalbenorUniverseRun Strip, RunCommand Command) ShowStrip(UniverseRun run)
    {
        var command = new RunCommand();
        var strip = new RalbenorUniverseRun { Width = 402, Height = 36, Run = run, Command = command };
        // The strip paints (and so takes the pointer) in the theme's surface brush.
        var window = new Window { Width = 500, Height = 100, Content = strip };
        window.Resources["Surface.Primary.Brush"] = Brushes.DimGray;
        window.Show();
        // Forces layout so the strip has its final bounds before any point is translated into
        // window coordinates.
        window.UpdateLayout();
        return (window, strip, command);
    }

    private static Point InSegment(RalbenorUniverseRun strip, Window window, int universe) =>
        strip.TranslatePoint(new Point(2 + (universe - 0.5) * 99.5, 18), window)!.Value;

    [AvaloniaFact]
    public void UniverseRun_ClickOutsideTheRunExtendsItToThatUniverse()
    {
        var (window, strip, command) = ShowStrip(UniverseRun.Single(1));

        var at = InSegment(strip, window, 3);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);

        Assert.Equal(new[] { UniverseRun.Clamp(1, 3) }, command.Proposed);
    }

    [AvaloniaFact]
    public void UniverseRun_DraggingTheMiddleMovesTheRunAndReadOnlyProposesNothing()
    {
        var (window, strip, command) = ShowStrip(UniverseRun.Clamp(1, 2));
        // Starts 20 pixels right of universe 1's centre so the press lands inside the run, not at
        // a segment centre.
        var from = InSegment(strip, window, 1) + new Point(20, 0);
        var to = from + new Point(2 * 99.5, 0);

        window.MouseDown(from, MouseButton.Left);
        // A short first move before the long one, so the drag is taken as a drag and not a click.
        window.MouseMove(from + new Point(10, 0));
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Assert.Equal(new[] { UniverseRun.Clamp(3, 2) }, command.Proposed);

        strip.IsEditable = false;
        strip.RequestRun(UniverseRun.Single(4));
        // Still one entry: the non-editable strip added nothing for the requested run.
        Assert.Single(command.Proposed);
    }

    [AvaloniaFact]
    public void UiTick_DeliversFramesToSubscribersUntilTheyLeave()
    {
        var requests = new Queue<Action<TimeSpan>>();
        // The second argument runs each posted action inline, so frame delivery happens
        // synchronously inside the dequeued callback.
        var tick = new UiTickService(() => true, a => a());
        tick.Attach(requests.Enqueue);
        var a = 0;
        var b = 0;
        var subA = tick.OnFrame(() => a++);
        // This subscriber always throws; the counts below show the others still get both frames.
        using var subB = tick.OnFrame(() => throw new InvalidOperationException("broken subscriber"));
        using var subC = tick.OnFrame(() => b++);

        requests.Dequeue()(TimeSpan.Zero);
        subA.Dispose();
        requests.Dequeue()(TimeSpan.Zero);

        Assert.Equal(1, a);
        // a counted only the first frame because it left before the second; b counted both.
        Assert.Equal(2, b);
    }

    [AvaloniaFact]
    public void UiTick_ArmsNoFrameWithoutSubscribersAndRefusesAfterDispose()
    {
        var requests = new Queue<Action<TimeSpan>>();
        var tick = new UiTickService(() => true, a => a());
        tick.Attach(requests.Enqueue);
        Assert.Empty(requests);

        var sub = tick.OnFrame(() => { });
        Assert.Single(requests);
        sub.Dispose();
        requests.Dequeue()(TimeSpan.Zero);
        // Disposing the last subscriber means the fired frame arms no further request.
        Assert.Empty(requests);

        tick.Dispose();
        Assert.Throws<ObjectDisposedException>(() => tick.OnFrame(() => { }));
    }

    [AvaloniaFact]
    public void KeyboardProvider_TracksModifiersAndResetReportsOnlyAChange()
    {
        var keys = AvaloniaKeyboardProvider.Instance;
        // The instance is shared, so it is reset to a known state before changes are counted.
        keys.ResetAllModifiers();
        var changes = 0;
        keys.StateChanged += Count;
        try
        {
            keys.SetShiftKeyPressed(true);
            keys.SetAltKeyPressed(true);
            Assert.True(keys.ShiftKeyPressed && keys.AltKeyPressed && !keys.CommandKeyPressed);

            keys.ResetAllModifiers();
            keys.ResetAllModifiers();
            Assert.False(keys.ShiftKeyPressed || keys.AltKeyPressed);
            // Two sets plus the first reset make three; the second reset changed nothing and
            // raised nothing.
            Assert.Equal(3, changes);
        }
        finally
        {
            // Unsubscribes even on failure so the shared instance does not keep counting in later
            // tests.
            keys.StateChanged -= Count;
        }

        void Count(object? sender, EventArgs e) => changes++;
    }
}
