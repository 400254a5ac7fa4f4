using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.Windows;
using RalvoVo.Contracts.Analytics;

namespace RALBENOR;

/// <summary>
/// The window's constructor and the members the current code-behind pieces (.axaml.cs,
/// .InputAndShutdown, .StartupShowAndDialogs) call, joined over this version's fields.
/// </summary>
public partial class MainWindow : Window
{
    // The InputAndShutdown and StartupShowAndDialogs pieces name this version's fields otherwise.
    private IAppSettings _appSettings => _settings;
    // The 3-D visualiser is out of the build.
    private int _consecutiveEPresses;
    private int _consecutiveLPresses;
    // Set once closing is confirmed (quit during a firmware update, or a close without prompts).
    private bool _quitConfirmed;
    private bool _skipFirmwareUpdateCheck;
    private Task<ShowWithBanksState>? _pendingShowLoad;
    private readonly ViewModelServices _localizationSource;
    private bool _sliderGestureOpen;

    public MainWindow()
    {
        _settings = App.Services.GetRequiredService<IAppSettings>();
        _commandManager = App.Services.GetRequiredService<ICommandManager>();
        _keyboardAssistant = AvaloniaKeyboardProvider.Instance;
        _localizationSource = App.Services.GetRequiredService<ViewModelServices>();

        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        Opened += OnWindowOpened;
        Activated += OnMainWindowActivated;
        Activated += OnWindowActivated;
        Deactivated += OnDeactivated;
        Deactivated += OnWindowDeactivated;
        Closing += OnWindowClosing;
    }

    private MainWindowViewModel GetMainViewModel() => DataContext as MainWindowViewModel ?? viewModel;

    private void ApplyViewModel(MainWindowViewModel vm)
    {
        LateBoundServices.MainWindowViewModel = vm;
        DataContext = vm;
    }

    /// <summary>
    /// Wires the controls that need no view model: the groups list keys and the automation
    /// targets (knobs, navigation buttons, program and bank selectors).
    /// </summary>
    private void InitializeControlBindings()
    {
        InitializeGroupsListKeyNav();
        SetupAutomationWiring();
    }

    /// <summary>
    /// Keyboard and pointer handling that works on the view model, attached once it exists.
    /// </summary>
    private void AttachKeyboardNavigation()
    {
        LateBoundServices.MainWindowViewModel = viewModel;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressedReleaseTextFocus, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerPressedEvent, OnGroupMembersEditorOutsidePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void AttachTabAnalytics(RalbenorAttributeTabControl tabControl, AnalyticsEventDef attributePickedEvent, string tabKind)
        => SetupAnalyticsTracking(tabControl, attributePickedEvent, tabKind);

    /// <summary>
    /// Applies the show load started before the window existed (if any), then selects the
    /// startup show. Runs without blocking the caller; failures are logged.
    /// </summary>
    private async void LoadInitialShowInBackground()
    {
        var generation = ++_loadGeneration;
        try
        {
            if (_initialShowEarlyTask is { } early)
                await ApplyPreloadedShowAsync(early).ConfigureAwait(true);
            if (generation != _loadGeneration)
                return;
            await SelectStartupShowAsync().ConfigureAwait(true);
            _earlyLoadCompleted = true;
        }
        catch (Exception ex)
        {
            App.Logger.LogException(ex);
        }
    }

    private Task ConfirmCloseDuringFirmwareUpdateAsync(ITimingProvider timingProvider) => ConfirmQuitAsync(timingProvider);

    /// <summary>
    /// Owned windows (dialogs, tool windows) stay above the main window only while it is active,
    /// so they do not cover other applications.
    /// </summary>
    private void UpdateOwnedWindowState(bool active)
    {
        foreach (var owned in OwnedWindows)
            owned.Topmost = active;
    }

    /// <summary>
    /// A press on a slider opens one undo gesture; its release (or lost capture) closes it, so a
    /// whole drag undoes as one step.
    /// </summary>
    private void OnUndoableSliderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_sliderGestureOpen || e.Source is not Visual source || source.FindAncestorOfType<Slider>(true) is null)
            return;
        App.Services.GetService<RALBENOR.Mutations.IUndoableDispatch>()?.BeginGesture();
        _sliderGestureOpen = true;
    }

    private void OnUndoableSliderPointerReleased(object? sender, RoutedEventArgs e)
    {
        if (!_sliderGestureOpen)
            return;
        _sliderGestureOpen = false;
        App.Services.GetService<RALBENOR.Mutations.IUndoableDispatch>()?.EndGesture();
    }

    /// <summary>
    /// A click on the tab strip selects the page through the view model, as the top bar's buttons do,
    /// so the page hooks (LED page entry and exit, fader visibility, attribute lists) run.
    /// </summary>
    private void OnTabsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.Source == sender && sender is TabControl tabs && DataContext is RALBENOR.ViewModels.MainWindowViewModel vm
            && tabs.SelectedIndex >= 0 && tabs.SelectedIndex != vm.TabSelectedIndex)
            vm.SelectTabAsync(tabs.SelectedIndex, CancellationToken.None);
    }

    /// <summary>
    /// Mac keyboards have no forward Delete key; there Backspace runs the Delete shortcuts first,
    /// so the ones bound to Delete only (such as removing automation) are reachable.
    /// </summary>
    private bool TryHandleBackspace(KeyEventArgs e)
    {
        if (!PlatformShortcuts.IsMac || _shortcutService is null)
            return false;
        var asDelete = new KeyEventArgs
        {
            RoutedEvent = e.RoutedEvent,
            Source = e.Source,
            Key = Key.Delete,
            KeyModifiers = e.KeyModifiers,
        };
        if (!_shortcutService.TryExecuteShortcut(asDelete, (TabsType)viewModel.TabSelectedIndex))
            return false;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Find: brings the Faders page forward and goes to the target of the selected automation
    /// mapping there.
    /// </summary>
    private async Task HandleFindShortcutAsync()
    {
        if (viewModel.TabSelectedIndex != (int)TabsType.Faders)
            await viewModel.SelectTabAsync((int)TabsType.Faders, CancellationToken.None).ConfigureAwait(true);
        if (viewModel.FindSelectedMidiMappingCommand.CanExecute(null))
            viewModel.FindSelectedMidiMappingCommand.Execute(null);
    }

    /// <summary>
    /// Closing with unsaved work: Yes saves and then closes, No closes without saving, Cancel
    /// keeps the window open.
    /// </summary>
    private async void PromptUnsavedChangesBeforeClose()
    {
        var localization = _localizationSource.Localization;
        var result = await App.Services.GetRequiredService<IDialogManager>().ShowYesNoCancelDialogAsync(
            localization.FindLocalizedStringOrReturnTheKey("SaveShow"),
            localization.FindLocalizedStringOrReturnTheKey("OverwriteCurrentShowBeforeExit"),
            CancellationToken.None,
            true).ConfigureAwait(true);
        if (result is DialogResult.Yes)
        {
            await viewModel.SaveForCloseAsync().ConfigureAwait(true);
            Close();
        }
        else if (result is DialogResult.No)
        {
            CloseWithoutPrompt();
        }
    }

    private Task RunBackgroundTasksAsync() => RunStartupPopupsAsync();

    /// <summary>
    /// Shows the release notes of a version not seen yet, once no other dialog is open. Failures
    /// are logged; they never stop the window.
    /// </summary>
    public async Task RunStartupPopupsAsync()
    {
        try
        {
            var notes = await App.Services.GetRequiredService<IWhatsNewService>()
                .FindNotesToShowAsync(CancellationToken.None).ConfigureAwait(true);
            if (notes != null)
                await App.Services.GetRequiredService<IDialogService>()
                    .ShowWhenIdleAsync(new WhatsNewWindow(new WhatsNewWindowViewModel(notes))).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<IRalbenorLogger>().LogException(ex);
        }
    }
}
