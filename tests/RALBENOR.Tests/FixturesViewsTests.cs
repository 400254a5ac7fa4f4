/*
 * Drives the Fixtures tab's views headlessly over the program's real services: the custom fixture
 * editor, the devices page's patch detail, a device dragged onto a universe cell, and the channel
 * view across show switches. Each test builds its own window and waits by pumping frames until a
 * condition holds. It reads rows back through their text blocks or automation ids and closes the
 * window at the end. Tests that reach an output node dispose the fixtures view model so its sender
 * stops. Membership in the Art-Net port collection keeps these tests from running in parallel with
 * the other tests in that collection.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Dialogs;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Pages;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The rows the Fixtures tab's views draw: the custom fixture editor's lists and the devices page's patch detail.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class FixturesViewsTests
{
    /// <summary>The UI thread's jobs and a render tick, which lays out what became visible.</summary>
    private static void Frame()
    {
        // Jobs run before the tick so that pending work is queued for layout, and again after it
        // so that work posted by the render tick is done before a test reads the tree.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    private static void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
    {
        // Polls up to 300 times with a 10 ms sleep, about three seconds plus frame time. The
        // assertion then names the awaited expression, which CallerArgumentExpression takes from
        // the caller's argument.
        for (var i = 0; i < 300 && !done(); i++)
        {
            Frame();
            Thread.Sleep(10);
        }
        Assert.True(done(), $"waited for {what}");
        // A final frame lets the views draw the state that satisfied the condition.
        Frame();
    }

    /// <summary>
    /// Searches the logical tree by automation id; First throws when no control carries the id.
    /// </summary>
    private static T Find<T>(Control root, string id) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// Presses the control through its automation peer; the cast throws if the peer is not an
    /// IInvokeProvider.
    /// </summary>
    private static void Press(Control root, string id)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(Find<Control>(root, id))).Invoke();
        Frame();
    }

    /// <summary>
    /// Collects every text block's text in visual order, including null and empty ones, which
    /// callers filter out when they compare.
    /// </summary>
    private static string?[] Texts(Control list) => list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();

    [AvaloniaFact]
    public void The_custom_fixture_editor_draws_a_row_per_channel_and_mapping_and_a_chip_per_mode()
    {
        var main = ProgramServices.OpenMain();
        var window = new Window();
        window.Show();
        // The dialog service is told about the window first; the editor is then opened by its
        // command and awaited as the foreground window.
        var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(window);
        CommandExecutor.ExecuteCommand(((FixturesViewModel)main.FixturesViewModel).OpenCustomFixtureEditorCommand);
        Until(() => dialogs.ForegroundWindow is CustomFixtureDialog);
        var editor = (CustomFixtureDialog)dialogs.ForegroundWindow!;
        Press(editor, "CustomFixture.AddChannel");
        Press(editor, "CustomFixture.AddChannel");
        var channels = Find<ListBox>(editor, "CustomFixture.Channels");
        // Each of the two presses adds a channel, drawn as a list item titled New Channel.
        Assert.Equal(2, channels.GetVisualDescendants().OfType<RalbenorListItem>().Count(i => i.Text == "New Channel"));
        // The name typed before AddValue becomes the new value's row, and RemoveValue then drops
        // that row.
        Find<RalbenorTextBox>(editor, "CustomFixture.Value.Name").Text = "Open";
        Press(editor, "CustomFixture.AddValue");
        Assert.Contains("Open", Texts(Find<ListBox>(editor, "CustomFixture.Values")));
        Press(editor, "CustomFixture.RemoveValue");
        Assert.DoesNotContain("Open", Texts(Find<ListBox>(editor, "CustomFixture.Values")));

        // A second mode starts empty; the first mode's chip brings its two channels back.
        var vm = (CustomFixtureDialogViewModel)editor.DataContext!;
        Press(editor, "CustomFixture.AddMode");
        Assert.Equal(2, editor.GetVisualDescendants().Count(c => AutomationProperties.GetAutomationId(c) == "CustomFixture.Mode"));
        Assert.Empty(vm.Channels);
        Assert.Contains(vm.Modes[0].Label, Texts(editor));
        // Find takes the first control carrying the Mode id, so this press goes to the first chip.
        Press(editor, "CustomFixture.Mode");
        // The channels list is the control found earlier; its items are counted again after the
        // mode switch.
        Assert.Equal(2, channels.GetVisualDescendants().OfType<RalbenorListItem>().Count());
        editor.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void The_patch_detail_lists_the_selected_devices_universes_and_the_selected_cells_devices()
    {
        var main = ProgramServices.OpenMain();
        var store = App.ServiceProvider.GetRequiredService<ViewModelServices>().DevicePatchStore;
        // A two-universe Art-Net node at loopback is written straight into the patch store, with
        // an enabled runtime state and one binding from RALBENOR universe 1 to output universe 0.
        var node = new DeviceConfigState { DeviceId = "node-1", DisplayName = "Test node", Address = "127.0.0.1", Type = DeviceType.ArtNetSingle, Method = OutputMethod.ArtNet, UniverseCount = 2 };
        var devices = (DevicesPageViewModel)main.DevicesPageViewModel;
        var page = new DevicesPage { DataContext = devices };
        var window = new Window { Width = 1400, Height = 900, Content = page };
        window.Show();
        Frame();
        // The store is replaced with a record copy of its current state, so only devices, runtime
        // states and bindings change.
        store.SetState(store.Current with { Devices = new(new[] { node }), RuntimeStates = new(new[] { new DeviceRuntimeState { DeviceId = node.DeviceId, IsEnabled = true } }),
            Bindings = new(new[] { new UniverseBindingState { DeviceId = node.DeviceId, RalbenorUniverseNumber = 1, OutputUniverseNumber = 0 } }) });
        // A device bound on RALBENOR universe 1 is given a second binding, on universe 3, with the page's Add.
        Until(() => devices.Devices.Count == 1);
        // The selected device and universe 3 are what the add command binds.
        devices.SelectedDevice = devices.Devices[0];
        devices.SelectedRalbenorUniverseNumber = 3;
        CommandExecutor.ExecuteCommand(devices.AddUniverseBindingCommand);
        Until(() => devices.DeviceUniverseBindings.Any(b => b.RalbenorUniverse == 3));
        // The expected texts pair universe 1 with output 0 and universe 3 with output 1, so the
        // added binding took the node's next output.
        var deviceUniverses = Find<ListBox>(page, "PatchDetail.DeviceUniverses");
        // A row per binding: its RALBENOR universe and its output universe.
        Assert.Equal(["1", "0", "3", "1"], Texts(deviceUniverses).Where(t => !string.IsNullOrEmpty(t)));

        // The cell of universe 3 lists the device bound to it, in place of the device's universes.
        devices.PatchCanvas.SelectedCellIndex = devices.PatchCanvas.Cells.ToList().FindIndex(c => c.UniverseNumber == 3);
        // Once the cell of universe 3 is selected by its index in the canvas's cells, the
        // universe's device list fills, with the node as its one entry.
        Until(() => devices.UniverseDeviceBindings.Count == 1);
        var universeDevices = Find<ListBox>(page, "PatchDetail.UniverseDevices");
        Assert.Contains("Test node", Texts(universeDevices));
        // Only one of the two lists is visible at a time; which one depends on whether the device
        // or the cell was selected last.
        Assert.True(universeDevices.IsEffectivelyVisible);
        Assert.False(deviceUniverses.IsEffectivelyVisible);

        // The device picked again from the page's list shows its universes, not the cell's devices.
        devices.SelectedDevice = devices.Devices[0];
        Frame();
        Assert.True(deviceUniverses.IsEffectivelyVisible);
        Assert.False(universeDevices.IsEffectivelyVisible);
        window.Close();
        // The output sender stops sending to the node (127.0.0.1:6454), as on exit.
        main.FixturesViewModel.Dispose();
    }

    [AvaloniaFact]
    public void A_device_dragged_from_the_list_onto_universe_2_marks_the_universes_it_takes_and_is_bound_there_on_drop()
    {
        var main = ProgramServices.OpenMain();
        var store = App.ServiceProvider.GetRequiredService<ViewModelServices>().DevicePatchStore;
        var devices = (DevicesPageViewModel)main.DevicesPageViewModel;
        var page = new DevicesPage { DataContext = devices };
        var window = new Window { Width = 1400, Height = 900, Content = page };
        window.Show();
        Frame();
        // The node as a scan finds it: the registry's snapshots, which replace the store's devices from a timer, hold it.
        var registry = main.OutputService.DeviceRegistry;
        // BeginScan, SubmitEvidence and EndScan run in that order, as a scan runs them, to put the
        // node into the registry's snapshot.
        registry.BeginScan();
        registry.SubmitEvidence(EvidenceAdapters.FromOutputConfig(new OutputConfig { Name = "Test node", Address = "127.0.0.1", Type = DeviceType.ArtNetSingle, Method = OutputMethod.ArtNet, UniverseCount = 2 }, DiscoverySource.ArtNet));
        registry.EndScan();
        // The page's device list fills from the registry on a timer, so the test waits for it
        // instead of reading it at once.
        Until(() => devices.Devices.Count == 1);
        // The config carries the device id the registry gave the node, which the binding below
        // uses.
        var node = devices.Devices[0].Config;
        // Output 0 bound on universe 1 by the page's form; output 1 is free.
        store.SetState(store.Current with { Bindings = new(new[] { new UniverseBindingState { DeviceId = node.DeviceId, RalbenorUniverseNumber = 1, OutputUniverseNumber = 0 } }) });
        // Centre maps a control's middle into window coordinates, where the drag events are
        // raised.
        Point Centre(Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        // The second container of the universe cells list is the cell of universe 2.
        var u2 = Centre(page.FindControl<ListBox>("UniverseCellsList")!.ContainerFromIndex(1)!);
        // The data the device list's drag carries (ListItemDragBehavior); the headless platform runs no drag loop.
        var data = new DataObject();
        // The list item view model is stored under the key that the device list's drag uses, so
        // the drop target recognises it.
        data.Set(ConstStrings.DeviceListItemViewModel, devices.Devices[0]);

        // Over universe 2 the one universe its free output takes is marked; dropped there, the output is bound to it.
        window.DragDrop(u2, RawDragEventType.DragEnter, data, DragDropEffects.Move);
        window.DragDrop(u2, RawDragEventType.DragOver, data, DragDropEffects.Move);
        // The node has two outputs and one is already bound, so only one universe, 2, is marked.
        Assert.Equal([2], devices.Universes.Where(u => u.Preview).Select(u => (int)u.UniverseNumber));
        window.DragDrop(u2, RawDragEventType.Drop, data, DragDropEffects.Move);
        Until(() => store.Current.Bindings.Count == 2);
        Assert.Contains(store.Current.Bindings, b => b.DeviceId == node.DeviceId && b.RalbenorUniverseNumber == 2 && b.OutputUniverseNumber == 1);
        // The drop also clears the preview marks.
        Assert.DoesNotContain(devices.Universes, u => u.Preview);
        window.Close();
        // As in the patch test, the sender is stopped here.
        main.FixturesViewModel.Dispose();
    }
    [AvaloniaFact]
    public async Task The_channel_view_draws_the_loaded_shows_fixtures_after_a_show_switch()
    {
        var main = ProgramServices.OpenMain();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        var page = new FixturesUserControl { DataContext = fixtures };
        var window = new Window { Width = 1400, Height = 900, Content = page };
        // The first show is opened in the window before the channel view is switched on, so the
        // overlay has a page to draw in.
        ProgramServices.OpenFirstShow(main, window);
        CommandExecutor.ExecuteCommand(fixtures.ShowChannelViewCommand);
        var overlay = page.FindControl<ChannelSpanOverlay>("ChannelSpanOverlay")!;
        var shows = main.ShowManager!;
        string[] names = ["Channel view two dimmers", "Channel view one dimmer"];
        try
        {
            // Zip pairs each show name with its dimmer count: two dimmers for the first name and
            // one for the second.
            foreach (var (name, count) in names.Zip(new[] { 2, 1 }))
            {
                // Each new show is awaited until it is the loaded one, and only then are dimmers
                // patched into it and the show saved.
                await shows.AddAsync(name);
                Until(() => shows.LoadedShow?.Name == name);
                await ProgramServices.PatchDimmers(main, count, Frame);
                CommandExecutor.ExecuteCommand(main.SaveCommand!);
                Frame();
            }
            // Each show loaded in turn: the grid draws a span per dimmer of that show.
            foreach (var (name, count) in names.Zip(new[] { 2, 1 }).Concat(names.Zip(new[] { 2, 1 })))
            {
                // The pairs are walked twice, so each show is loaded again after the other; the
                // overlay has to redraw on every switch instead of keeping the previous show's
                // spans.
                shows.Load(shows.Shows.Single(s => s.Name == name));
                Until(() => overlay.CurrentSpans.Count == count);
                // Spans are expected to be named Dimmer 1 up to the count, in order.
                Assert.Equal(Enumerable.Range(1, count).Select(n => $"Dimmer {n}"), overlay.CurrentSpans.Select(s => s.FixtureName));
            }
        }
        finally
        {
            window.Close();
            // The finally block deletes both show folders under the shows path, even when an
            // assertion failed.
            foreach (var name in names)
                Directory.Delete(Path.Combine(AppConstraints.ShowsPath, name), true);
        }
    }
}
