/*
 * Opens the program's small dialogs headlessly where the program opens them, mostly from a view
 * model command through the dialog manager, and answers them with their own buttons via automation
 * peers. `OpenMain` builds the services, a shown host window that the dialog service treats as the
 * main window, and the first show. It fills the static `window` and `dialogs` fields, so every
 * test must call it first, and each test closes the window at the end. `Frame` pumps UI jobs and
 * render ticks. `Until` repeats `Frame` while polling a probe, and `Answer` combines waiting for
 * the foreground dialog with pressing one of its buttons.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Windows;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

/// <summary>
/// The program's small dialogs, opened where the program opens them (mostly through its dialog
/// manager, from a view model's command) and answered with their own buttons.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class DialogJobsTests
{
    /// <summary>
    /// Static fields, set by each `OpenMain` call and read by `Frame`, `Until` and `Answer`. They
    /// stay null until then.
    /// </summary>
    private static Window window = null!;
    private static DialogService dialogs = null!;

    /// <summary>The program's services and main view model with the first show open, as in MainWindowShowTests.</summary>
    private static (MainWindowViewModel Main, BanksProgramsViewModel Banks) OpenMain()
    {
        var main = ProgramServices.OpenMain();
        // The program's app builder takes UseReactiveUI (ConstructionSetup), which lets ReactiveWindow dialogs open.
        Splat.Locator.CurrentMutable.Register(() => new global::Avalonia.ReactiveUI.AvaloniaActivationForViewFetcher(), typeof(ReactiveUI.IActivationForViewFetcher));
        // The host window is shown before it is attached, so the tick service and dialog service
        // get a live window as owner.
        window = new Window { Width = 400, Height = 300 };
        window.Show();
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(window);
        dialogs = (DialogService)App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(window);
        // Order matters: programmer state and the fixture show service come before selecting a
        // show, and the first show must exist by name.
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        main.ShowManager!.Select(main.ShowManager.Shows[0].Name);
        Frame();
        // Fails at once if the program view model is not the banks view.
        return (main, Assert.IsType<BanksProgramsViewModel>(main.ProgramViewModel));
    }

    /// <summary>
    /// Each round runs queued UI jobs, invalidates the window, and forces a render tick, so layout,
    /// rendering and timer-driven work all advance. The last `RunJobs` runs work posted by the
    /// final tick.
    /// </summary>
    private static void Frame()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            window.InvalidateVisual();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the UI thread's jobs until the probe holds (about 10 s at most).</summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        // 500 rounds, each a frame plus 20 ms, gives at least about 10 s before
        // `TimeoutException`. The probe runs after the frame, so it sees the work just pumped.
        for (var i = 0; i < 500; i++)
        {
            Frame();
            if (probe() is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Searches the visual tree by automation id. `First` throws if no control of that type carries
    /// the id.
    /// </summary>
    private static T Find<T>(Window window, string automationId) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == automationId);

    /// <summary>
    /// Invoking the automation peer runs the button's click path as a user press would. The cast
    /// fails for a control whose peer cannot be invoked.
    /// </summary>
    private static void Press(Control button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    /// <summary>Waits for the dialog of the type on top, then presses its button of that name.</summary>
    private static async Task<T> Answer<T>(string button) where T : Window
    {
        // Waits for the topmost dialog of the given type. The asserts that follow show that the
        // pressed button closed or hid it.
        var dialog = await Until(() => dialogs.ForegroundWindow as T);
        Press(dialog.FindControl<RalbenorButton>(button)!);
        Frame();
        Assert.False(dialog.IsVisible);
        return dialog;
    }

    [AvaloniaFact]
    public async Task Deleting_a_bank_asks_to_confirm_and_the_last_bank_is_kept_with_a_notice()
    {
        var (_, banks) = OpenMain();
        // With a single bank, deleting shows a notice instead of a confirmation, and the bank
        // stays.
        Assert.Single(banks.Banks);
        CommandExecutor.ExecuteCommand(banks.DeleteBankCommand);
        await Answer<NotificationDialog>("OkButton");
        Assert.Single(banks.Banks);

        CommandExecutor.ExecuteCommand(banks.CreateNewBankCommand);
        Frame();
        Assert.Equal(2, banks.Banks.Count);
        // With two banks, deleting asks first. Cancel keeps both, and only Yes removes one.
        CommandExecutor.ExecuteCommand(banks.DeleteBankCommand);
        await Answer<ConfirmationDialog>("CancelButton");
        Assert.Equal(2, banks.Banks.Count);
        CommandExecutor.ExecuteCommand(banks.DeleteBankCommand);
        await Answer<ConfirmationDialog>("YesButton");
        Assert.Single(banks.Banks);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_new_show_takes_its_name_from_the_input_and_asks_about_unsaved_changes()
    {
        var (main, banks) = OpenMain();
        var shows = main.ShowManager!;
        // Edit mode plus a changed fade-in marks the show dirty, which is what makes New ask about
        // unsaved changes.
        CommandExecutor.ExecuteCommand(main.EnterEditCommand);
        main.SelectedProgramFadeIn += 1.5;
        Frame();
        Assert.True(banks.ShowChangeViewModel.IsAnyDirty);

        // Closed at the save prompt, nothing is added; answered No, the show is added without saving.
        foreach (var answer in new[] { "CloseButton", "NoButton" })
        {
            // Each round waits until New can run again, since the previous round's command may
            // still be finishing.
            await Until(() => banks.ShowActions.New.CanExecute(null) ? banks : null);
            CommandExecutor.ExecuteCommand(banks.ShowActions.New);
            var input = await Until(() => dialogs.ForegroundWindow as InputDialog);
            input.FindControl<RalbenorTextBox>("InputTextBox")!.Text = "Second show";
            await Answer<InputDialog>("OkButton");
            // The first round closes the prompt, so no show is added. The second answers No, which
            // adds the show without saving the dirty one.
            await Answer<ConfirmationDialog>(answer);
        }
        // Polls until the new show appears under the typed name.
        await Until(() => shows.Shows.FirstOrDefault(s => s.Name == "Second show"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_custom_fixture_named_and_given_a_channel_in_its_editor_is_saved_to_the_library()
    {
        var (main, _) = OpenMain();
        var fixtures = Assert.IsType<FixturesViewModel>(main.FixturesViewModel);
        CommandExecutor.ExecuteCommand(fixtures.OpenCustomFixtureEditorCommand);
        var editor = await Until(() => dialogs.ForegroundWindow as CustomFixtureDialog);
        // Controls in the editor are reached by automation id. One channel is added before saving.
        Find<RalbenorTextBox>(editor, "CustomFixture.Name").Text = "Test par";
        Press(Find<RalbenorButton>(editor, "CustomFixture.AddChannel"));
        Frame();
        await Answer<CustomFixtureDialog>("SaveButton");
        // The custom fixture provider is polled until the saved fixture appears, and it must hold
        // exactly the one channel.
        var saved = await Until(() => fixtures.CustomFixtureProvider.GetAllFixturesV2().FirstOrDefault(f => f.Name == "Test par"));
        Assert.Single(saved.Channels);
        window.Close();
    }

    /// <summary>A one-channel dimmer patched on universe 1 as the fixtures page patches it; its fader.</summary>
    private static async Task<(FixturesViewModel, IFaderViewModel)> PatchADimmer()
    {
        var (main, _) = OpenMain();
        var fixtures = Assert.IsType<FixturesViewModel>(main.FixturesViewModel);
        // One channel of function Dimmer at offset 0, at universe 1, channel 1.
        var dimmer = new FixtureRecord
        {
            Id = Guid.NewGuid(), Name = "Dimmer", Universe = 1, StartChannel = 1, ChannelCount = 1, Source = FixtureSource.Manual,
            Channels = [new ChannelRecord(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })],
        };
        await fixtures.AddFinalFixtureAsync(dimmer, 1, global::Avalonia.Media.Colors.Red);
        Frame();
        // `Single` requires exactly one fixture on the universe page. Its first fader is the
        // dimmer's.
        return (fixtures, Assert.Single(fixtures.UniverseFixtures).Faders[0]);
    }

    [AvaloniaFact]
    public async Task A_faders_value_typed_in_its_dialog_reaches_the_fader()
    {
        var (fixtures, fader) = await PatchADimmer();
        // The fader's "set value" action (its double click) opens the dialog on it.
        CommandExecutor.ExecuteCommand(fixtures.SetFaderValueCommand, fader);
        var dialog = await Until(() => dialogs.ForegroundWindow as InputFaderValueDialog);
        dialog.ViewModel!.FaderValue = 40;
        await Answer<InputFaderValueDialog>("OkButton");
        // With percent display, 40 maps to 40 × 255 / 100 = 102 by integer division. Otherwise the
        // raw value 40 is expected.
        await Until(() => (int)fader.UserValue == (fader.ShowPercent ? 40 * 255 / 100 : 40) ? fader : null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_fader_is_mapped_to_the_vst_parameter_chosen_in_its_dialog_and_unmapped()
    {
        var (fixtures, fader) = await PatchADimmer();
        CommandExecutor.ExecuteCommand(fixtures.BindToVstFaderCommand, fader);
        var dialog = await Until(() => dialogs.ForegroundWindow as MapParamsDialog);
        // The selected index is the one the mapping reports back as the fader's VST id.
        Assert.IsType<MapParamsDialogModelView>(dialog.DataContext).SelectedIndex = 5;
        await Answer<MapParamsDialog>("MapButton");
        await Until(() => fader.EffectiveVstId == 5 ? fader : null);

        CommandExecutor.ExecuteCommand(fixtures.BindToVstFaderCommand, fader);
        // Opening the same dialog again and unmapping returns the id to 0.
        await Answer<MapParamsDialog>("UnmapButton");
        await Until(() => fader.EffectiveVstId == 0 ? fader : null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_led_strip_set_up_in_its_dialog_is_patched_as_one_group_of_pixels_and_the_dialog_opens_again_with_its_size()
    {
        var (main, _) = OpenMain();
        var store = App.ServiceProvider.GetRequiredService<ViewModelServices>().FixtureStore;
        CommandExecutor.ExecuteCommand(main.LedMappingPageViewModel.AddStripCommand);
        var dialog = await Until(() => dialogs.ForegroundWindow as LedStripDialog);
        var strip = Assert.IsType<LedStripDialogViewModel>(dialog.DataContext);
        // `Single` fails unless exactly one size offers `Double`.
        strip.FaderSizeSelected = Assert.Single(strip.FaderSizes, s => s.InitialValue == FaderSize.Double);
        strip.PixelCount = 10;
        strip.StartDmxAddress = 2;
        strip.GroupName = "Strip A";
        await Answer<LedStripDialog>("AddButton");
        // Ten pixels become ten fixtures in one group under the given name.
        await Until(() => store.GetAllFixtures().Count() == 10 ? store : null);
        Assert.Equal("Strip A", Assert.Single(store.GetAllGroups()).Name);
        // Double is 16 bit: an RGB pixel takes coarse and fine of each colour.
        Assert.All(store.GetAllFixtures(), f => Assert.Equal(6, f.ChannelCount));

        // Waits until the add command can run again before opening the dialog a second time.
        await Until(() => main.LedMappingPageViewModel.AddStripCommand.CanExecute(null) ? main : null);
        CommandExecutor.ExecuteCommand(main.LedMappingPageViewModel.AddStripCommand);
        var again = await Until(() => dialogs.ForegroundWindow is LedStripDialog d && d != dialog ? d : null);
        Assert.Equal(FaderSize.Double, Assert.IsType<LedStripDialogViewModel>(again.DataContext).FaderSizeSelected.InitialValue);
        // The one-channel hole at U1:1 is too short; the proposal goes on after the strip (2-61), in the same universe.
        Assert.Equal(62u, Assert.IsType<LedStripDialogViewModel>(again.DataContext).StartDmxAddress);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_licence_the_server_does_not_grant_is_refused_and_the_run_stays_free()
    {
        var (main, _) = OpenMain();
        // Deferred initialization runs before the licence page is used.
        main.CompleteDeferredInitialization();
        var preferences = Assert.IsType<PreferencesModelView>(main.PreferencesViewModel);
        var settings = App.ServiceProvider.GetRequiredService<IAppSettings>();
        CommandExecutor.ExecuteCommand(preferences.NavigateToChangeLicenseCommand);
        preferences.ChangeLicenseEmail = "user@example.com";
        preferences.ChangeLicenseVoucher = "NOT-A-VOUCHER";
        // The voucher is one the licence server does not grant.
        CommandExecutor.ExecuteCommand(preferences.SubmitChangeLicenseCommand);

        // The licence server (here unreachable) grants nothing: the failure is shown, nothing is kept.
        await Answer<ConfirmationDialog>("YesButton");
        // After the failure the tier is still Free, no voucher is stored, and the page stays on
        // the change-licence view.
        Assert.Equal(LicenseTier.Free, App.ServiceProvider.GetRequiredService<ILicenseService>().CurrentTier);
        Assert.True(string.IsNullOrEmpty(settings.LicenseVoucher));
        Assert.Equal(LicenseSubPage.ChangeLicense, preferences.SelectedLicenseSubPage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Feedback_sent_from_the_top_bar_while_offline_is_queued_and_told_in_a_toast_its_button_dismisses()
    {
        var (main, _) = OpenMain();
        // The top bar is made the window's content, so its help popup and that popup's button
        // exist in the tree.
        var topBar = new RALBENOR.Pages.Controls.NavigationTopBar { DataContext = main };
        window.Content = topBar;
        // The toast layer as the main window starts it.
        var toasts = new ToastLayerWindow(window);
        // The toast layer is started with the notification service, the localization and the time
        // scheduler, the same inputs the main window uses.
        toasts.Start(App.ServiceProvider.GetRequiredService<INotificationService>(), main.Localization,
            App.ServiceProvider.GetRequiredService<RALBENOR.Data.Time.IRalbenorSchedulers>().Time);
        var queue = App.ServiceProvider.GetRequiredService<RALBENOR.Services.Cloud.PendingFeedbackQueue>();
        // The starting count is recorded because the queue is a shared service and may already
        // hold items from earlier tests.
        var queued = queue.PendingCount;

        // `Single` requires exactly one button in the help popup, the one that opens the feedback
        // dialog.
        Press(topBar.FindControl<Popup>("HelpPopup")!.Child!.GetLogicalDescendants().OfType<Button>().Single());
        var dialog = await Until(() => dialogs.ForegroundWindow as FeedbackDialog);
        Find<RalbenorTextBox>(dialog, "Feedback.Description").Text = "The faders lag";
        Press(Find<RalbenorButton>(dialog, "Feedback.Bug"));
        Press(Find<RalbenorButton>(dialog, "Feedback.Submit"));
        // Waits until submitting has hidden the dialog.
        await Until(() => dialog.IsVisible ? null : dialog);
        // Offline, the submission is queued: exactly one more item than before.
        Assert.Equal(queued + 1, queue.PendingCount);

        await Until(() => toasts.IsVisible ? toasts : null);
        // The toast's dismiss control is pressed, and the wait below shows it hides the toast
        // layer.
        Press(Find<Control>(toasts, "Notification.Dismiss"));
        await Until(() => toasts.IsVisible ? null : toasts);
        window.Close();
    }
}
