/*
 * Sets up the main window: it finds the XAML controls and gathers the knobs, toggles and
 * navigation buttons into dictionaries that the main view model receives, then attaches that view
 * model and starts the input services, toasts, page intros and right-column layout. Set-up runs in
 * a fixed order. InitializeComponent fills the control dictionaries, CreateViewModelAsync builds
 * the view model from them on the UI thread, and LoadInitialShowAsync completes the initial-show
 * signal and starts the show load. Pointer and key handlers release text focus, handle the groups
 * list's selection keys and keep the group-members popup open or closed. Window activation and
 * deactivation reach the LED mapping page only while tab index 4 is selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.PageIntros;
using RALBENOR.Pages;
using RALBENOR.Rendering.Services;
using RALBENOR.Services;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.Views;
using RALBENOR.Windows;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Filled in InitializeComponent with the lock and invert toggles, then handed to the view
    /// model in CreateViewModel, so the view model works on these same control instances.
    /// </summary>
    private readonly Dictionary<ViewModels.ToggleInstance, RalbenorToggle> _toggles = [];
    private ViewModels.MainWindowViewModel viewModel;
    public ViewModels.MainWindowViewModel ViewModel => viewModel;

    /// <summary>
    /// Toast overlay window. Null until the view model is attached.
    /// </summary>
    public ToastLayerWindow ToastLayer { get; private set; }

    private RalbenorToggle? _enable;
    private RalbenorToggle? _invert;

    /// <summary>
    /// Keyed by control name and filled in InitializeComponent, which has to run before
    /// CreateViewModel because the view model receives this dictionary. AttachViewModelHandlers
    /// looks up the three Sound keys here and skips any key that is absent.
    /// </summary>
    public Dictionary<string, RalbenorKnob> _midiControls = [];
    /// <summary>
    /// Keyed by each NavigationAutomationTargets name, which is also the XAML name of that button.
    /// </summary>
    public Dictionary<string, RalbenorButton> _midiButtons = [];
    private readonly IAppSettings _settings;
    private ArtNetDmxReceivePage? _artNetDmxReceivePage;

    private readonly CompositeDisposable _visibilityDisposables = [];
    private readonly IKeyboardAssistant? _keyboardAssistant;
    private readonly ICommandManager _commandManager;
    private ShortcutService? _shortcutService;
    private RALBENOR.PageIntros.PageIntroPresenter _pageIntroPresenter;
    private MainRightColumnLayout? _rightColumnLayout;
    /// <summary>
    /// Completed at the start of LoadInitialShowAsync. The page-intro presenter is given its Task,
    /// so intros can wait for the second init phase.
    /// </summary>
    private readonly TaskCompletionSource _initialShowSource = new();
    private readonly CancellationTokenSource _visualiserLoadingCancel = new();
    // The 3-D visualiser is out of the build.
    private Task<RALBENOR.Data.Fixtures.ShowWithBanksState>? _initialShowEarlyTask;
    private ListBox? _groupsList;
    private int _previousTabIndex;
    private int _loadGeneration;
    private bool _stopPending;
    private bool _earlyLoadCompleted;
    private bool _isClosing;
    private static Action<object>? _deferredCallback;

    private CompositeDisposable visibilityDisposables => _visibilityDisposables;

    /// <summary>
    /// Each DataContext change re-reads the window's RenderScaling into the shared scale factor.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        UpdateRenderScaling();
    }

    private void UpdateRenderScaling() => SetRenderScaling(RenderScaling);

    /// <summary>
    /// Static and global: every reader of AppConstraints.ScaleFactor sees the last window scaling
    /// written, e.g. 1.5 on a display scaled to 150%.
    /// </summary>
    private static void SetRenderScaling(double scaleFactor)
    {
        AppConstraints.ScaleFactor = scaleFactor;
    }

    /// <summary>
    /// Resolves ViewModelServices from the app container and passes the control dictionaries by
    /// reference. The result is kept in the field, because the ViewModel property and the handlers
    /// read it there.
    /// </summary>
    private ViewModels.MainWindowViewModel CreateViewModel()
    {
        var services = App.Services.GetRequiredService<ViewModelServices>();
        viewModel = new ViewModels.MainWindowViewModel(services, _toggles, _midiControls, _midiButtons);
        return viewModel;
    }

    /// <summary>
    /// Subscribes to pointer events to start an undoable slider gesture at the drag's start.
    /// Release / capture-lost end the gesture.
    /// </summary>
    private void AttachSliderGestureRecorder()
    {
        // With no undoable dispatch registered, no handlers are added and slider drags are not
        // recorded. The press tunnels so the window sees it before the slider does, and
        // handledEventsToo lets the window still see events a control has already handled. Capture
        // loss shares the release handler, so an interrupted drag still ends its gesture.
        var dispatch = App.Services.GetService<RALBENOR.Mutations.IUndoableDispatch>();
        if (dispatch is null) return;
        AddHandler(InputElement.PointerPressedEvent, OnUndoableSliderPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerReleasedEvent, OnUndoableSliderPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(InputElement.PointerCaptureLostEvent, OnUndoableSliderPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Attaches the view model and subscribes the handlers that need view-only references
    /// (knobs, overlays, toast layer, page intros, right-column layout).
    /// </summary>
    private void AttachViewModelHandlers(ViewModels.MainWindowViewModel vm)
    {
        // The services hold the view model before the bindings read it: the Art-Net receive
        // page's view model, made on the page's binding, takes it from them.
        ApplyViewModel(vm);
        AttachSliderGestureRecorder();

        // Each knob's user changes go to a view model DAW assignment, and only when that key was
        // registered in InitializeComponent.
        if (_midiControls.TryGetValue("SoundLevel", out var soundLevel))
            soundLevel.UserValueChanged += vm.AssignedDawMaster;
        if (_midiControls.TryGetValue("SoundAttack", out var soundAttack))
            soundAttack.UserValueChanged += vm.AssignDawFade;
        if (_midiControls.TryGetValue("SoundRelease", out var soundRelease))
            soundRelease.UserValueChanged += vm.AssignDawColorDelay;

        // The 3-D visualiser is out of the build.
        _shortcutService = new ShortcutService(
            vm);
        // The shortcut service is built from the view model and then stored back on it, so the
        // view model can reach it.
        vm.ShortcutService = _shortcutService;

        // The 3-D visualiser is out of the build.

        // Parameter mapping: each contributor bridges its feature's state into the parameter sources.
        var mergeInit = App.Services.GetRequiredService<RALBENOR.Services.IMergeInitializationService>();
        // Contributors get factories rather than values, so they read vm.ShowManager and the
        // services at the time they use them, not at attach time.
        mergeInit.InitializeProgrammerContributor(() => vm.ShowManager);
        mergeInit.InitializeAudioContributor(() => App.Services.GetRequiredService<RALBENOR.Audio.IAudioLevelSource>());
        var vstInput = App.Services.GetRequiredService<RALBENOR.Output.VstInput.IVstInputService>();
        mergeInit.InitializeVstContributor(() => vm.VstConnector, () => vstInput);
        var midiInput = App.Services.GetRequiredService<RALBENOR.Output.MidiInput.IMidiInputService>();
        mergeInit.InitializeMidiContributor(() => midiInput);
        var artNetReceiver = App.Services.GetRequiredService<RALBENOR.Output.ArtNetReceive.IArtNetReceiver>();
        string? artNetStartFailure = null;
        try
        {
            // If binding fails with a SocketException, the error is logged and its message kept,
            // and the rest of the set-up still runs without a receiver.
            artNetReceiver.Start();
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"[MainWindow] Art-Net receiver bind failed: {ex.SocketErrorCode} — {ex.Message}");
            artNetStartFailure = ex.Message;
        }
        var dmxInput = App.Services.GetRequiredService<RALBENOR.Output.DmxInput.IDmxInputService>();
        mergeInit.InitializeDmxInputContributor(() => vm.ArtNetDmxModeInput);
        // StartAsync is not awaited here. The Closing handler below stops the DMX input.
        dmxInput.StartAsync();

        var notifications = App.Services.GetRequiredService<RALBENOR.Data.Services.INotificationService>();
        var localization = App.Services.GetRequiredService<RALBENOR.ViewModels.ILocalizationViewModel>();
        var uiScheduler = App.Services.GetRequiredService<RALBENOR.Data.Time.IRalbenorSchedulers>().Time;
        // ToastLayer is created only here, which is why it stays null until a view model is
        // attached.
        ToastLayer = new ToastLayerWindow(this);
        ToastLayer.Start(notifications, localization, uiScheduler);

        // Posted after the toast layer has started, so the notification can be shown. It is an
        // Error that lasts 15 seconds, with 6454, Art-Net's standard UDP port, as the message
        // argument.
        if (artNetStartFailure is not null)
            notifications.Notify(new RALBENOR.Data.Services.AppNotification(
                "Err_ArtNetUnavailableTitle", "Err_ArtNetPortInUse",
                RALBENOR.Data.Services.NotificationLevel.Error, TimeSpan.FromSeconds(15),
                new object[] { 6454 }));

        Closing += (_, _) => dmxInput.StopAsync();

        // First-run walkthrough: each page's intro fires once when that page first becomes visible.
        _pageIntroPresenter = new RALBENOR.PageIntros.PageIntroPresenter(
            App.Services.GetRequiredService<RALBENOR.Data.IAppSettings>(),
            localization,
            App.Services.GetRequiredService<RALBENOR.Data.Time.IRalbenorSchedulers>().Time,
            App.Services.GetRequiredService<RALBENOR.Platform.IMotionPreference>(),
            intros: null);
        // The tab index is cast to TabsType so the presenter can tell which page is showing. The
        // subscription is disposed with visibilityDisposables.
        _pageIntroPresenter.Attach(
                this,
                Observable.Select(viewModel.WhenAnyValue(vm => vm.TabSelectedIndex), i => (TabsType)i),
                _initialShowSource.Task)
            .AddToCompositeDisposable(visibilityDisposables);

        // Runs only if the RightColumnPanels stack exists. ReduceMotion is read through a lambda
        // on each use, so a change to the setting while the app runs takes effect.
        if (this.FindControl<StackPanel>("RightColumnPanels") is { } defaultStack)
        {
            var reduceMotion = App.Services.GetRequiredService<RALBENOR.Platform.IMotionPreference>();
            var reorderBehavior = Interaction.GetBehaviors(defaultStack).OfType<PanelColumnReorderBehavior>().FirstOrDefault();
            if (reorderBehavior is not null)
                reorderBehavior.ReduceMotion = () => reduceMotion.ReduceMotion;
            var locSvc = App.Services.GetRequiredService<RALBENOR.ViewModels.ILocalizationViewModel>();
            _rightColumnLayout = new MainRightColumnLayout(
                App.Services.GetRequiredService<RALBENOR.Data.Services.IDockLayoutService>(),
                defaultStack,
                reorderBehavior,
                locSvc.FindLocalizedStringOrReturnTheKey);
            _rightColumnLayout.AddToCompositeDisposable(visibilityDisposables);
        }
    }

    /// <summary>
    /// First init phase: builds the main view model, attaches it and the keyboard navigation.
    /// <paramref name="earlyLoadTask"/> is an already started show load that the initial show reuses.
    /// </summary>
    public async Task CreateViewModelAsync(
        RALBENOR.Utils.ILoadingProgressService? loadingProgress = null,
        Task<RALBENOR.Data.Fixtures.ShowWithBanksState>? earlyLoadTask = null)
        => await Dispatcher.UIThread.InvokeAsync(() =>
        {
            using var _ = PerfTrace.WithScope("CreateViewModelAsync");
            // Skips the whole attach when the DataContext is already a MainWindowViewModel, so
            // calling this again adds no second set of handlers.
            if (DataContext is not RALBENOR.ViewModels.MainWindowViewModel)
            {
                AttachViewModelHandlers(CreateViewModel());
                PerfTrace.Mark("VM constructed");
                _initialShowEarlyTask = earlyLoadTask;
                AttachKeyboardNavigation();
                PerfTrace.Mark("KeyboardNav attached");
            }
        });

    /// <summary>
    /// Second init phase: runs on the UI dispatcher once the window has painted and
    /// starts the initial-show load.
    /// </summary>
    public async Task LoadInitialShowAsync()
        => await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The 3-D visualiser is out of the build.

            _initialShowSource.TrySetResult();

            // Attach the local programmer state before the initial-show load.
            if (this.DataContext is ViewModels.MainWindowViewModel attachVm)
                attachVm.AttachInitialProgrammerState();

            // Steps run in order: the intro signal is set, programmer state is attached, the
            // import picker is primed, and then the initial-show load starts.
            if (this.DataContext is ViewModels.MainWindowViewModel primerVm)
                primerVm.EnqueueImportPickerPriming();

            LoadInitialShowInBackground();

            await Task.CompletedTask;
        });

    private void OnMainWindowActivated(object? sender, EventArgs e)
    {
        // On activation, if the fixture browser has not been built yet, its bindings command runs
        // to build it.
        if (viewModel.FixturesViewModel.NodeBrowserProvider.FixtureBrowser == null)
            RALBENOR.Utils.CommandExecutor.ExecuteCommand(viewModel.FixturesViewModel.NodeBrowserProvider.UpdateBindingsCommand);

        ReleaseTextInputFocus();

        // Tab index 4 is the page backed by LedMappingPageViewModel. OnDeactivated makes the
        // matching deactivation call.
        if (viewModel.TabSelectedIndex == 4)
            viewModel.LedMappingPageViewModel.OnPageActivated();
    }

    private void ReleaseTextInputFocus()
    {
        // Focusing the window moves keyboard focus off the text input.
        if (KeyboardUtility.IsTextInputFocused(FocusManager))
            Focus();
    }

    private void OnFixtureGroupPixelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Acts only on a press on an Ellipse bound to a pixel while the shown attributes have a
        // FaderColorAttributeViewModel RGB manager. Marking the press handled keeps later handlers
        // from acting on it.
        if (sender is Ellipse ellipse
            && ellipse.DataContext is PixelItemViewModel pixel
            && DataContext is ViewModels.MainWindowViewModel vm
            && vm.DisplayedAttributes is { } attributes
            && attributes.RgbManager is FaderColorAttributeViewModel rgb)
        {
            rgb.TogglePixelSelection(pixel);
            e.Handled = true;
        }
    }

    private void InitializeGroupsListKeyNav()
    {
        var list = this.FindControl<ListBox>("ListGroups");
        // If ListGroups is missing, _groupsList stays null and both the key handler and the
        // pointer handler return without acting.
        if (list is null) return;

        _groupsList = list;
        KeyScope.SetOwnsSelectionKeys(list, true);
        KeyScope.SetOwnsEditKeys(list, true);
        // Tunnel routing lets HandleGroupsListKeyDown act before the ListBox handles the keys
        // itself.
        list.AddHandler(InputElement.KeyDownEvent, (_, e) => HandleGroupsListKeyDown(e), RoutingStrategies.Tunnel);

        var popup = this.FindControl<Popup>("GroupMembersPopup");
        if (popup is not null)
        {
            AttachGroupMembersPopupHandlers(popup);
            // The closure remembers the last DataContext, so the popup closes only when the list
            // is bound to a different object, not on a repeated notice of the same one.
            object? previousDataContext = null;
            list.GetObservable(StyledElement.DataContextProperty).Subscribe(dataContext =>
            {
                if (ReferenceEquals(dataContext, previousDataContext)) return;
                previousDataContext = dataContext;
                popup.IsOpen = false;
            });
        }

        // Bubble with handledEventsToo is used because ListBoxItem handles presses itself.
        list.AddHandler(InputElement.PointerPressedEvent, OnGroupsListPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static void AttachGroupMembersPopupHandlers(Popup popup)
    {
        // Expects the popup's child to be a Border wrapping a Border card; any other shape
        // attaches nothing.
        if ((popup.Child as Border)?.Child is not Border card) return;

        // A release inside the card pins its minimum size to its current bounds, e.g. 240×180, so
        // a click that changes the content does not shrink the card under the pointer. The pin is
        // cleared when the pointer leaves, the popup closes, or a layout pass runs with the
        // pointer outside.
        var pointerInside = false;

        void HoldSize()
        {
            card.MinWidth = card.Bounds.Width;
            card.MinHeight = card.Bounds.Height;
        }

        void ReleaseSize()
        {
            card.MinWidth = 0;
            card.MinHeight = 0;
        }

        card.PointerEntered += (_, _) => pointerInside = true;
        card.PointerExited += (_, _) =>
        {
            pointerInside = false;
            ReleaseSize();
        };
        popup.Closed += (_, _) =>
        {
            pointerInside = false;
            ReleaseSize();
        };
        // Tunnel with handledEventsToo makes releases on inner buttons that handle the event still
        // pin the size.
        card.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
        {
            if (pointerInside) HoldSize();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        card.LayoutUpdated += (_, _) =>
        {
            if (!pointerInside) ReleaseSize();
        };
    }

    /// <summary>
    /// Closes an open editor on a press outside it. Presses inside the popup's child or inside any
    /// PopupRoot, such as a dropdown opened from the editor, leave it open.
    /// </summary>
    private void OnGroupMembersEditorOutsidePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var editor = viewModel?.GroupsPanel?.Editor;
        if (editor is null || !editor.IsOpen) return;
        if (e.Source is not Visual source) return;

        var popupChild = this.FindControl<Popup>("GroupMembersPopup")?.Child;
        if (source.GetSelfAndVisualAncestors().Any(v => ReferenceEquals(v, popupChild))) return;
        if (source.GetSelfAndVisualAncestors().Any(v => v is PopupRoot)) return;

        editor.Close();
    }

    private bool HandleGroupsListKeyDown(KeyEventArgs e)
    {
        // Returning false leaves the key to other handlers; this happens when the key is already
        // handled, the list was not found, or there is no groups panel.
        if (e.Handled || _groupsList is null || viewModel?.GroupsPanel is not { } panel) return false;

        if (e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() is not null) return false;

        var focused = FocusManager?.GetFocusedElement() as Visual;
        // Acts only while focus is inside the groups list, and never while focus is on a TextBox,
        // so typing is not taken over.
        if (focused is null || !focused.GetSelfAndVisualAncestors().Contains(_groupsList)) return false;
        if (focused is TextBox) return false;

        // The modifiers must equal the platform's primary modifier exactly, so adding Shift, for
        // example, does not select all.
        if (e.Key == Key.A
            && PlatformShortcuts.HasPrimary(e.KeyModifiers)
            && e.KeyModifiers == PlatformShortcuts.PrimaryFor(PlatformShortcuts.IsMac))
        {
            panel.SelectAllShown();
        }
        else if ((e.Key == Key.Delete || e.Key == Key.Back) && e.KeyModifiers == KeyModifiers.None)
        {
            // With nothing selected, Delete or Backspace deletes nothing, but the key is still
            // marked handled below.
            if (panel.SelectedCount > 0)
                panel.DeleteSelectedGroups();
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            panel.ClearSelection();
        }
        else
        {
            return false;
        }

        // Reached only by the select-all, delete and escape cases.
        e.Handled = true;
        return true;
    }

    private void OnGroupsListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_groupsList is null || viewModel?.GroupsPanel is not { } panel || e.Source is not Visual source) return;
        // Only a left-button press counts. Presses in a text box or scrollbar are left to those
        // controls.
        if (!e.GetCurrentPoint(_groupsList).Properties.IsLeftButtonPressed) return;
        if (source.FindAncestorOfType<TextBox>(true) is not null) return;
        if (source.FindAncestorOfType<ScrollBar>(true) is not null) return;

        var item = source.FindAncestorOfType<ListBoxItem>(true);
        // Focus goes to the pressed item if it can take focus, otherwise to the list, and only
        // when focus is outside the list, so later keys reach HandleGroupsListKeyDown.
        InputElement focusTarget = item is { Focusable: true } ? item : _groupsList;

        var focused = FocusManager?.GetFocusedElement() as Visual;
        if (focused is null || !focused.GetSelfAndVisualAncestors().Contains(_groupsList))
            focusTarget.Focus(NavigationMethod.Pointer);

        // A press on empty list space, with no ListBoxItem above it, clears the selection.
        if (item is null)
            panel.ClearSelection();
    }

    /// <summary>
    /// A press anywhere outside a TextBox or AutoCompleteBox releases text focus. Presses inside
    /// those controls keep focus.
    /// </summary>
    private void OnWindowPointerPressedReleaseTextFocus(object? sender, PointerPressedEventArgs e)
    {
        if (!KeyboardUtility.IsTextInputFocused(FocusManager)) return;
        if (e.Source is TextBox or AutoCompleteBox) return;
        if (e.Source is Visual source
            && (source.FindAncestorOfType<TextBox>() is not null || source.FindAncestorOfType<AutoCompleteBox>() is not null))
            return;

        ReleaseTextInputFocus();
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Clears tracked modifier keys so that modifier state held when the window lost focus does
        // not carry over.
        _keyboardAssistant?.ResetAllModifiers();
        if (viewModel.TabSelectedIndex == 4)
            viewModel.LedMappingPageViewModel.OnPageDeactivated();
    }

    public void OpenRequiredDialog()
    {
        // Runs the devices command with a Unit parameter. The view model command decides whether
        // the dialog is required.
        RALBENOR.Utils.CommandExecutor.ExecuteReactiveCommandWithDefaultUnit(viewModel.OpenDevicesIfRequiredCommand);
    }

    private void SetPreviewPaused(bool paused)
    {
        // A missing render service is skipped and any exception is discarded, so pausing the
        // preview never throws to the caller.
        try
        {
            App.Services.GetService<IMultiCanvasRenderService>()?.SetPreviewPaused(paused);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads the XAML and fills the toggle, knob and button dictionaries, so it must run before
    /// CreateViewModel. Each attribute tab's visibility drives the tab control: if the selected tab
    /// hides while another is shown, selection moves to the first shown tab, and with none shown
    /// the whole control hides. For example, if tab 1 is selected and hides while tabs 2 and 3
    /// show, tab 2 becomes selected. Item templates for palettes, groups, oscillators, attribute
    /// rows, swatches and wheels are set here in code.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        _enable = this.FindControl<RalbenorToggle>("SliderIsLocked");
        App.Logger.LogInfo($"_enable: {_enable}");
        _invert = this.FindControl<RalbenorToggle>("SliderInvert");
        // The view model follows the lock and invert toggles and sets them from the selected fader.
        _toggles.Add(ViewModels.ToggleInstance.IsLocked, _enable!);
        _toggles.Add(ViewModels.ToggleInstance.Invert, _invert!);
        _artNetDmxReceivePage = this.FindControl<ArtNetDmxReceivePage>("ArtNetDmxReceivePage");
        App.Logger.LogInfo($"_artNetDmxReceivePage: {_artNetDmxReceivePage}");

        this.FindControl<Grid>("Main")!.Focus();

        _midiControls.Add("MasterSpeed", this.FindControl<RalbenorKnob>("MasterSpeed"));
        _midiControls.Add("MasterLevel", this.FindControl<RalbenorKnob>("MasterLevel"));
        _midiControls.Add("SoundLevel", this.FindControl<RalbenorKnob>("SoundLevel"));
        _midiControls.Add("SoundAttack", this.FindControl<RalbenorKnob>("SoundAttack"));
        _midiControls.Add("SoundRelease", this.FindControl<RalbenorKnob>("SoundRelease"));
        _midiControls.Add("OscChase", this.FindControl<RalbenorKnob>("OscChase"));
        _midiControls.Add("OscShape", this.FindControl<RalbenorKnob>("OscShape"));
        _midiControls.Add("OscPhase", this.FindControl<RalbenorKnob>("OscPhase"));
        _midiControls.Add("OscAmount", this.FindControl<RalbenorKnob>("OscAmount"));
        _midiControls.Add("BankFade1", this.FindControl<RalbenorKnob>("BankFade1"));

        foreach (var target in NavigationAutomationTargets.All)
            _midiButtons.Add(target.Name, this.FindControl<RalbenorButton>(target.Name));

        var attributeTabs = this.FindControl<RalbenorAttributeTabControl>("AttributeManagerTabs")!;
        AttachTabAnalytics(attributeTabs, AnalyticsEvents.AttributeTabSelected, "attribute_manager");
        // An attribute tab hides while the selection lacks its attributes; the open one hiding gives way to the first shown,
        // and with none shown (nothing selected) the panel hides.
        foreach (var tab in attributeTabs.Items.OfType<Control>())
            tab.GetObservable(IsVisibleProperty).Subscribe(_ =>
            {
                var shown = attributeTabs.Items.OfType<Control>().FirstOrDefault(t => t.IsVisible);
                if (attributeTabs.SelectedItem is Control { IsVisible: false } && shown is not null)
                    attributeTabs.SelectedItem = shown;
                attributeTabs.IsVisible = shown is not null;
            });
        AttachTabAnalytics(this.FindControl<RalbenorAttributeTabControl>("AutomationTabs"), AnalyticsEvents.AutomationTabSelected, "automation");
        // Palette tiles and filter chips, group rows and attribute rows are built in code.
        this.FindControl<ItemsControl>("PaletteTiles")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePaletteTile(), true);
        var paletteFilters = this.FindControl<ItemsControl>("PaletteFilters")!;
        paletteFilters.ItemTemplate = ListTemplates.PaletteFilterTemplate;
        paletteFilters.ItemsPanel = ListTemplates.WrapItemsPanel;
        this.FindControl<ListBox>("ListGroups")!.DataTemplates.Add(new FuncDataTemplate<ViewModels.Show.IFixturesLogicalGroupViewModel>((_, _) => CreateGroupItem(), true));
        // Oscillator and library rows are built in code; the wave shapes are OscillationFunc's values, in its order.
        this.FindControl<ListBox>("Oscillators")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateOscillatorRow(), true);
        this.FindControl<ListBox>("OscillatorLibrary")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOscillatorLibraryItem(), true);
        foreach (var name in new[] { "OscillationType", "LibraryOscillationType" })
            this.FindControl<ComboBox>(name)!.ItemsSource = Enum.GetValues<RALBENOR.Data.Models.OscillationFunc>();
        foreach (var name in new[] { "IntensityAttributes", "BeamAttributes", "GoboAttributes", "MiscAttributes" })
            this.FindControl<ItemsControl>(name)!.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAttributeRangeRow(), true);
        foreach (var name in new[] { "PanAttribute", "TiltAttribute", "PanTiltSpeedAttribute" })
            this.FindControl<ContentControl>(name)!.ContentTemplate = new FuncDataTemplate<object>((_, _) => BuildAttributeRangeRow(), true);
        // A colour row is its fader's row.
        this.FindControl<ItemsControl>("ColourAttributes")!.ItemTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var row = BuildAttributeRangeRow();
            row[!DataContextProperty] = new global::Avalonia.Data.Binding(nameof(ColorFaderInfo.Fader));
            return row;
        }, true);
        foreach (var (name, panel, swatch) in new (string, Func<Control>, Func<Control>)[] { ("GelSwatches", BuildGelSwatchesPanel, BuildGelSwatch),
                     ("MulticolourSwatches", BuildMulticolourPanel, BuildMulticolourButton), ("UserColourSwatches", BuildUserColourPanel, BuildUserColourButton) })
        {
            var swatches = this.FindControl<ItemsControl>(name)!;
            swatches.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)panel());
            swatches.ItemTemplate = new FuncDataTemplate<object>((_, _) => swatch(), true);
        }
        var presets = this.FindControl<ItemsControl>("MiscPresets")!;
        presets.ItemsPanel = PresetGroupsPanelTemplate;
        presets.ItemTemplate = PresetGroupTemplate;
        // Strobe and iris mode buttons, and the wheel panels of the gobo, prism, animation and colour wheels.
        this.FindControl<ItemsControl>("StrobeModes")!.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ModeTemplates.CreateModeButtonGrid(null!));
        this.FindControl<ItemsControl>("IrisModes")!.ItemsPanel = IrisModesPanelTemplate;
        this.FindControl<ItemsControl>("IrisModes")!.ItemTemplate = IrisModeTemplate;
        foreach (var name in new[] { "GoboWheels", "PrismWheels", "AnimationWheels" })
            this.FindControl<ItemsControl>(name)!.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateWheelAttributesPanel(), true);
        this.FindControl<ItemsControl>("ColourWheels")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => new RALBENOR.Avalonia.Views.Editor.Attributes.AttributesWheelView(), true);
        this.FindControl<ListBox>("ProgramsList")!.ItemTemplate = ListTemplates.ProgramListItemTemplate;
        InitializeControlBindings();
    }
}
