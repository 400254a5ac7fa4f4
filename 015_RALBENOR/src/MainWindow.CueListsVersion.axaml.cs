using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
#if DEBUG
using Avalonia.Diagnostics;
#endif
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Services;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Avalonia.Views.Dialogs;
using RALBENOR.Avalonia.Views.Windows;
using RALBENOR.Fixtures;
using RALBENOR.Midi;
using RALBENOR.Models;
using Microsoft.Extensions.DependencyInjection;
using Splat;
using Velopack;
using Velopack.Sources;
using Button = Avalonia.Controls.Button;
using ComboBox = Avalonia.Controls.ComboBox;
using KeyGesture = Avalonia.Input.KeyGesture;
using MessageBox = RALBENOR.Models.MessageBox;
using MessageBoxButton = RALBENOR.Models.MessageBoxButton;
using MessageBoxImage = RALBENOR.Models.MessageBoxImage;
using MessageBoxResult = RALBENOR.Models.MessageBoxResult;
using Orientation = Avalonia.Layout.Orientation;

namespace RALBENOR;

/// <summary>
/// Main application window displaying the fixture patch list,
/// attribute controls, output monitoring, and overall application menu.
/// </summary>
[RequiresUnreferencedCode("XAML code")]
public partial class MainWindow : Window
{
    #region Fields

    private bool _isCheckingForUpdates;

    private readonly MainVM _vm;
    private readonly FixtureListVM _fvm;
    private readonly IToastService? _toastService;
    private readonly AppSettings _appSettings;

    private bool _shortcutHelpOpen;

    /// <summary>
    /// View model providing main window data and commands.
    /// </summary>
    public MainVM Vm => _vm;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// Loads UI settings and configures platform key bindings.
    /// </summary>
    public MainWindow()
        : this(
            Ioc.Default.GetService<IDeviceService>() ?? throw new InvalidOperationException("DeviceService is not registered."),
            Ioc.Default.GetService<IFixtureLibraryService>() ?? throw new InvalidOperationException("FixtureLibraryService is not registered."),
            Ioc.Default.GetService<ISettingsService>() ?? throw new InvalidOperationException("SettingsService is not registered."),
            Ioc.Default.GetService<IUiSettingsService>() ?? throw new InvalidOperationException("UiSettingsService is not registered."),
            Ioc.Default.GetService<IOutputService>() ?? throw new InvalidOperationException("OutputService is not registered."),
            Ioc.Default.GetService<ImportersConfigViewModel>() ?? throw new InvalidOperationException("ImportersConfigViewModel is not registered."),
            Ioc.Default.GetService<DmxDebugViewModel>() ?? throw new InvalidOperationException("DmxDebugViewModel is not registered."),
            Ioc.Default.GetService<CueListsViewModel>() ?? throw new InvalidOperationException("CueListsViewModel is not registered."),
            Ioc.Default.GetService<ActiveCueViewModel>() ?? throw new InvalidOperationException("ActiveCueViewModel is not registered."),
            Ioc.Default.GetService<PreviewViewModel>() ?? throw new InvalidOperationException("PreviewViewModel is not registered."),
            Ioc.Default.GetService<FixtureProgrammingViewModel?>(),
            Ioc.Default.GetService<GdtfLibraryViewModel>() ?? throw new InvalidOperationException("LibraryStorageVM is not registered."),
            Ioc.Default.GetService<SequencesViewModel>() ?? throw new InvalidOperationException("SequencesViewModel is not registered."),
            Ioc.Default.GetService<EffectsViewModel>() ?? throw new InvalidOperationException("EffectsViewModel is not registered."),
            Ioc.Default.GetService<IAutomationService>() ?? throw new InvalidOperationException("AutomationService is not registered."),
            Ioc.Default.GetRequiredService<IToastService>(),
            Ioc.Default.GetService<ILocalizationService>() ?? throw new InvalidOperationException("LocalizationService is not registered."),
            Ioc.Default.GetService<IPinService>() ?? throw new InvalidOperationException("PinService is not registered."),
            Ioc.Default.GetService<Data.ViewModelDataFacade>() ?? throw new InvalidOperationException("ViewModelDataFacade is not registered."),
            Ioc.Default.GetService<ITemplateStorageService>() ?? throw new InvalidOperationException("TemplateService is not registered."))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class with explicit dependencies.
    /// Loads UI settings and configures platform key bindings.
    /// </summary>
    /// <param name="deviceService">Service providing device communication for plugin configuration.</param>
    /// <param name="libraryService">Service providing access to the fixture library.</param>
    /// <param name="settingsService">Service exposing application configuration state.</param>
    /// <param name="uiSettingsService">Service exposing UI state persistence.</param>
    /// <param name="outputService">Service for DMX output and monitoring.</param>
    /// <param name="importersConfigVM">View model for importer configuration.</param>
    /// <param name="dmxDebugVM">View model for DMX debugging display.</param>
    /// <param name="cueListsVM">View model for cue list management.</param>
    /// <param name="activeCueVM">View model for active cue playback.</param>
    /// <param name="previewVM">View model for 3D preview rendering—null if not available.</param>
    /// <param name="fixtureProgrammingVm">View model for fixture-specific programming and selection.</param>
    /// <param name="gdtfLibraryVm">View model for library storage operations.</param>
    /// <param name="sequencesVM">View model for sequences.</param>
    /// <param name="effectsVM">View model for effects.</param>
    /// <param name="automationService">Service for managing automation scroll.</param>
    /// <param name="toastService">Service for presenting toast notifications.</param>
    /// <param name="localizationService">Service for localized strings.</param>
    /// <param name="pinService">Service for PIN-gated actions.</param>
    /// <param name="dataFacade">Data facade for local database access.</param>
    /// <param name="templateService">Template storage service.</param>
    public MainWindow(
        IDeviceService deviceService,
        IFixtureLibraryService libraryService,
        ISettingsService settingsService,
        IUiSettingsService uiSettingsService,
        IOutputService outputService,
        ImportersConfigViewModel importersConfigVM,
        DmxDebugViewModel dmxDebugVM,
        CueListsViewModel cueListsVM,
        ActiveCueViewModel activeCueVM,
        PreviewViewModel? previewVM,
        FixtureProgrammingViewModel? fixtureProgrammingVm,
        GdtfLibraryViewModel gdtfLibraryVm,
        SequencesViewModel sequencesVM,
        EffectsViewModel effectsVM,
        IAutomationService automationService,
        IToastService toastService,
        ILocalizationService localizationService,
        IPinService pinService,
        Data.ViewModelDataFacade dataFacade,
        ITemplateStorageService templateService)
    {
        ArgumentNullException.ThrowIfNull(automationService);

        InitializeComponent();

        var programmingVm = fixtureProgrammingVm ?? new FixtureProgrammingViewModel(deviceService, libraryService, toastService, dataFacade, settingsService);
        _vm = new MainVM(deviceService, libraryService, settingsService, outputService,
            importersConfigVM, dmxDebugVM, cueListsVM, activeCueVM, previewVM, programmingVm, gdtfLibraryVm, sequencesVM, effectsVM, localizationService, pinService, templateService);
        _appSettings = settingsService.GetAppSettings();

        var settings = uiSettingsService.LoadUiSettings();

        _toastService = toastService;

        Width = settings.WindowWidth;
        Height = settings.WindowHeight;
        DataContext = _vm;

        _fvm = new FixtureListVM(deviceService, libraryService, previewVM, toastService, dataFacade, settingsService);

#if DEBUG
        this.AttachDevTools(new KeyGesture(Key.F12), true);
#endif

        OperatingSystem os = Environment.OSVersion;
        switch (os.Platform)
        {
            case PlatformID.Win32NT:
                break;
            case PlatformID.Unix:
            case PlatformID.MacOSX:
                SettingsTabNavigator.ContentWidth = 765;
                break;
        }

        KeyDown += (_, args) => HandleGlobalKeyDown(this, args);

        HiddenLicenseyPushButton.PointerPressed += (_, args) =>
        {
            var properties = args.GetCurrentPoint(null).Properties;

            if (properties.IsMiddleButtonPressed && properties.IsLeftButtonPressed && properties.IsRightButtonPressed)
            {
                EnterLicenseVM.Enter(this);
                EnterLicenseVM.Revoke();
            }
        };

        HelpCue1x1Layout.PointerPressed += (_, _) =>
        {
            SynchronizationContext? ctx = SynchronizationContext.Current;

            if (ctx is null)
                return;

            Task.Run(async () =>
            {
                try
                {
                    var options = new global::Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        AllowMultiple = false,
                        FileTypeFilter = [
                            new global::Avalonia.Platform.Storage.FilePickerFileType(LocalizationService.T("FileTypeFilterCue1x1Syntax")),
                        ],
                        Title = LocalizationService.T("FileLoadCue1x1SyntaxTitle"),
                    };

                    ctx.Post(async _ =>
                    {
                        try
                        {
                            var result = await StorageProvider.OpenFilePickerAsync(options);

                            if (result.Count == 1)
                            {
                                await _vm.CueListsVM.LoadCueList1x1Syntax(result[0].Path.LocalPath);
                            }
                            else
                            {
                                MessageBox.Show(LocalizationService.T("MsgWarningCue1x1SyntaxCount"),
                                LocalizationService.T("MsgWarningCue1x1SyntaxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(LocalizationService.T("MsgCue1x1InvalidTemplate") + ' ' + ex.Message,
                            LocalizationService.T("MsgCue1x1InvalidTemplateTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    ctx.Post(_ =>
                    {
                        MessageBox.Show(LocalizationService.T("MsgInvalidCue1x1SyntaxTemplateFile") + ' ' + ex.Message,
                            LocalizationService.T("MsgInvalidCue1x1SyntaxTemplateTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }, null);
                }
            });
        };

        AnimationControl.Classes.Add("oscillate");
    }

    #endregion

    /// <inheritdoc/>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        try
        {
            await _vm.RefreshWheelConfiguration();
        }
        catch(Exception ex)
        {
            OutputConsoleWriter.PrintMessage(typeof(MainWindow), $"Failed to configure initial wheel: {ex.Message}.");
            await _vm.RefreshWheelConfigurationAsync();
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Show the gesture overlay popup if the user has not been introduced yet.
            if (_vm.GestureOverlayPopupVisible)
                ShowHelloOnIntroduction();
        }, DispatcherPriority.Background);
    }

    /// <inheritdoc/>
    protected override void OnClosed(EventArgs e)
    {
        _vm.Dispose();
        _fvm.Dispose();

        if (localizationChanged)
            SettingsService.Singleton.Instance.SetLanguage(_vm.SelectedLanguage);

        base.OnClosed(e);
    }

    private void ShowHelloOnIntroduction()
    {
        if (_appSettings.HasBeenIntroduced)
            return;

        // Display the gesture guide, and remember the answer without blocking app startup.
        HelloGestureWindow window = new(_vm.Localization);

        window.Closed += (_, _) =>
        {
            // Whether the gesture guide should display on startup again, as chosen by the end user.
            _appSettings.HasBeenIntroduced = window.ShouldDisplayNextTime;
        };

        window.Show(this);
    }

    #region Commands

    /// <summary>
    /// Clear waiting cues immediately (UI only).
    /// </summary>
    private void ClearActiveCues_Click(object? sender, RoutedEventArgs e)
        => _vm.CueListsVM.ActiveCueVM.ClearWaitingCuesImmediately();

    #endregion

    #region Command Palette

    private void HandleGlobalKeyDown(Window sender, KeyEventArgs e)
    {
        // Keyboard shortcut windows are checked before content focus.
        if (_vm.MagicQKeyboardEnabled) OpenQWindow(e);

        // Application and DMX commands must reach the central handler even when a child control handled pointer input first.
        DevNavComboBoxChannel_KeyDown(sender, e);
        Cue1x1TemplateModel_KeyDown(sender, e);
        Cue1x1UserInterfaceConvention_KeyDown(sender, e);
        DevNavComboBoxProtocol_KeyDown(sender, e);
        DmxUniverseResolution_KeyDown(sender, e);
        NetworkingComboBoxTypes_KeyDown(sender, e);
        AddAttributes_KeyDown(sender, e);
        GdtfLibraryAttributeFilter_KeyDown(sender, e);
        DevNavComboBoxDevices_KeyDown(sender, e);
        Protocol_KeyDown(sender, e);
        RemoveActiveCue_KeyDown(sender, e);
        ShowConsole_KeyDown(sender, e);
        ImportModel_KeyDown(sender, e);
        ShowPropertyDock_KeyDown(sender, e);
        PatchColumnAdd_KeyDown(sender, e);
        Properties_KeyDown(sender, e);
        Fixtures_KeyDown(sender, e);
        FixturePatch_KeyDown(sender, e);
        FileOpen_KeyDown(sender, e);
        FileClosed_KeyDown(sender, e);
        ApplyDmx_KeyDown(sender, e);
        Programmer_KeyDown(sender, e);
        ProgrammerClear_KeyDown(sender, e);
        BlackOut_KeyDown(sender, e);
        CueRun_KeyDown(sender, e);
        CueStop_KeyDown(sender, e);
        CueGo_KeyDown(sender, e);
        MblCueImmediateGo_KeyDown(sender, e);
        MblCueGoDown_KeyDown(sender, e);
        MblCueGoUp_KeyDown(sender, e);
        MblAvailableCueGoDown_KeyDown(sender, e);
        MblAvailableCueGoUp_KeyDown(sender, e);
        MblAvailableCuePreviewGoDown_KeyDown(sender, e);
        MblAvailableCuePreviewGoUp_KeyDown(sender, e);
        MblCueStopDown_KeyDown(sender, e);
        MblCueStopUp_KeyDown(sender, e);
        ApplyDmxBeforeSend_KeyDown(sender, e);
        ShowPatch_KeyDown(sender, e);
        Universes_KeyDown(sender, e);
        Devices_KeyDown(sender, e);
        EditDeviceClone_KeyDown(sender, e);
        EditDeviceDelete_KeyDown(sender, e);
        EditDeviceRename_KeyDown(sender, e);
        ExportModel_KeyDown(sender, e);
        ExportCueListModel_KeyDown(sender, e);
        CustomSerialClose_KeyDown(sender, e);
        CustomSerialOpen_KeyDown(sender, e);
        TemplateImport_KeyDown(sender, e);
        GdtfTiles_KeyDown(sender, e);
        GdtfSearchFixture_KeyDown(sender, e);
        GdtfLibraryManufacturerFilter_KeyDown(sender, e);
        GdtfLibraryModeFilter_KeyDown(sender, e);
        GdtfLibrarySetModeFilter_KeyDown(sender, e);
        GdtfLibraryFixtureTypeFilter_KeyDown(sender, e);
        GdtfLibrarySearchFilter_KeyDown(sender, e);
        GdtfLibraryTilesMode_KeyDown(sender, e);
        GdtfLibraryClearFilters_KeyDown(sender, e);
        RecordFrameButton_KeyDown(sender, e);
        InitializeGdtfTiles_KeyDown(sender, e);
        GdtfLibrarySort_KeyDown(sender, e);
        GdtfLibraryTilesSearch_KeyDown(sender, e);
        GdtfTilesTileDisplayMode_KeyDown(sender, e);
        GdtfTilesSetMode_KeyDown(sender, e);
        GdtfTilesViewGdtfProperties_KeyDown(sender, e);
        GdtfLibraryStorage_KeyDown(sender, e);
        GdtfTileActions_KeyDown(sender, e);
        InitializeGdtfLibraryTile_KeyDown(sender, e);
        Automations_KeyDown(sender, e);
        AssignNewFixture_KeyDown(sender, e);
        NetworkAdapter_KeyDown(sender, e);
        NetworkRemoteAdapter_KeyDown(sender, e);
        NetworkArtNetUniverse_KeyDown(sender, e);
        NetworkUnicast_KeyDown(sender, e);
        NetworkUnicastIp_KeyDown(sender, e);
        NetworkUnicastPort_KeyDown(sender, e);
        NetworkSacnUniverse_KeyDown(sender, e);
        SerialPort_KeyDown(sender, e);
        SerialUnOpenOnIdle_KeyDown(sender, e);
        EditDeviceFull_KeyDown(sender, e);
        ApplyDmxConfigEditDevice_KeyDown(sender, e);
        CloseDmxConfig_KeyDown(sender, e);
        ShowGdtfBrowser_KeyDown(sender, e);
        ShowGdtfLibrarySettings_KeyDown(sender, e);
        InitializeGdtfTilesGrid_KeyDown_11(sender, e);
        InitializeGdtfTilesGrid_KeyDown(sender, e);
        InitializeGdtfLibrary_KeyDown(sender, e);
        InitializeFixtures_KeyDown(sender, e);
        InitializeFixturePatch_KeyDown(sender, e);
        InitializeDmxUniverseDebug_KeyDown(sender, e);
    }

    private void ShowCuePages_KeyDown(object? sender, KeyEventArgs e)
{
    var key = e.Key;
    var mods = e.KeyModifiers;

    bool pressed =
        (key == Key.None) &&
        (
            mods.HasFlag(KeyModifiers.Meta)
            || (mods.HasFlag(KeyModifiers.Shift) && mods.HasFlag(KeyModifiers.Meta))
        );

    if (!pressed) return;

    _vm.ShowCuePagesCommand.Execute(null);
}
    #endregion

    #region Dialogs

    private async Task NavigateToAndSelectTreeViewItemAsync(string name, StackPanel treeView)
    {
        if (treeView is null)
        {
            throw new InvalidOperationException("Automation or other layout is missing.");
        }

        StackPanel panel = treeView;

        NavigationButton? selected = GetSelectedTreeViewItem(panel, tab => tab.Text == name);

        if (selected is not null)
        {
            selected.IsSelected = true;
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Gets the selected settings tab from the tab stack panel with depth tolerance for first-child property panels.
    /// </summary>
    private NavigationButton? GetSelectedTreeViewItem(
        StackPanel tabStackPanel, Func<NavigationButton, bool> predicate)
    {
        int selectedCount = 0;

        foreach (Control control in tabStackPanel.Children)
        {
            if (control is not NavigationButton button) continue;
            if (predicate(button)) return button;
            if (!button.IsSelected || ++selectedCount != 2) continue;
            MessageBox.Show(LocalizationService.T("MessageBoxAutomationMultipleSelectionError"), LocalizationService.T("MessageBoxAutomationMultipleSelectionTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);

        }

        // First-child fallback: check if the first child is a property panel wrapper
        if (tabStackPanel.Children.Count > 0 && tabStackPanel.Children[0] is StackPanel firstChild)
        {
            return GetSelectedTreeViewItem(firstChild, predicate);
        }

        return null;
    }

    /// <summary>
    /// Called from the <c>SurfaceWindow_LockChanged</c> handler.
    /// </summary>
    private void OnSurfaceWindowLockChanged()
    {
        OutputConsoleWriter.PrintMessage(typeof(MainWindow), LocalizationService.T("MessageConsoleSurfaceLocked"));
    }

    /// <summary>
    /// Called from the <c>ShutDown_Click</c> handler — no UI opening here; shutdown
    /// is still initiated from the handler before this method is invoked.
    /// </summary>
    private void OnShutDown()
    {
    }

    /// <summary>
    /// Called from the <c>HowToFindDevices_OnClick</c> handler.
    /// </summary>
    private static void OnHowToFindDevices()
    {
        OutputConsoleWriter.PrintMessage(typeof(MainWindow), LocalizationService.T("MessageConsoleHowToFind"));
    }

    // Keep a single instance around
    private static readonly ConcurrentSequenceWindow _seqWindow = new();

    private void OnConcurrentSequence()
    {
        if (!_seqWindow.IsVisible)
        {
            _seqWindow.Show();
            _seqWindow.Activate();
        }
        else
        {
            // Bring it to front if already open
            _seqWindow.Activate();
        }

        OutputConsoleWriter.PrintMessage(typeof(MainWindow), LocalizationService.T("MessageConsoleConcurrentSequence"));
    }

    #endregion

    #region Wheel template

    /// <summary>
    /// Builds the attribute wheel panel: wheel name, tiles, mode buttons, speed fader and rotation direction buttons.
    /// </summary>
    private Control BuildWheelPanel()
    {
        return new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsAvailable"),
            Orientation = Orientation.Vertical,
            Children =
            {
                new Grid
                {
                    Margin = new Thickness(0, 4, 0, 4),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Classes = { "info" },
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Primary.Brush"),
                            [!TextBlock.TextProperty] = new Binding("WheelName"),
                        },
                    },
                },
                new RalbenorWheelControl
                {
                    [AutomationProperties.AutomationIdProperty] = "Attributes.Wheel.Tiles",
                    Margin = new Thickness(0, 4, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [!RalbenorWheelControl.ItemsSourceProperty] = new Binding("Tiles"),
                },
                new ItemsControl
                {
                    Margin = new Thickness(-5, 4, 0, 4),
                    [!Visual.IsVisibleProperty] = new Binding("HasModeButtons"),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableModes"),
                    ItemsPanel = CreateWheelModesItemsPanel(),
                    ItemTemplate = CreateWheelModeItemTemplate(),
                },
                new StackPanel
                {
                    Margin = new Thickness(0, 4, 0, 8),
                    [!Visual.IsVisibleProperty] = new Binding("IsSpeedFaderVisible"),
                    Orientation = Orientation.Vertical,
                    Children =
                    {
                        new TextBlock
                        {
                            Margin = new Thickness(0, 0, 0, 4),
                            Classes = { "info" },
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Primary.Brush"),
                            [!TextBlock.TextProperty] = new Binding("FaderLabel"),
                        },
                        new Grid
                        {
                            Margin = new Thickness(10, 0, 10, 4),
                            ColumnDefinitions = new ColumnDefinitions("56,*,56"),
                            RowDefinitions = new RowDefinitions("Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    [Grid.RowProperty] = 0,
                                    [Grid.ColumnProperty] = 0,
                                    Margin = new Thickness(4),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Classes = { "centered", "info" },
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Primary.Brush"),
                                    [!TextBlock.TextProperty] = new Binding("FaderDisplayTextLower"),
                                },
                                new RalbenorRangeSlider
                                {
                                    [AutomationProperties.AutomationIdProperty] = "Attributes.Wheel.Speed",
                                    [Grid.RowProperty] = 0,
                                    [Grid.ColumnProperty] = 1,
                                    Margin = new Thickness(4, 0, 4, 0),
                                    [!RalbenorRangeSlider.HeaderTextProperty] = new Binding("$parent[Window].DataContext.LocalizationStrings[MidiHeader]") { Mode = BindingMode.OneWay },
                                    [!RalbenorRangeSlider.IsMidiLearnProperty] = new Binding("$parent[Window].DataContext.AutomationLearning") { Mode = BindingMode.OneWay },
                                    [!RalbenorRangeSlider.IsMidiMaximumSelectedProperty] = new Binding("MidiHi.IsSelected") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.IsMidiMediumSelectedProperty] = new Binding("MidiMedium.IsSelected") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.IsMidiMinimumSelectedProperty] = new Binding("MidiLow.IsSelected") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.LowerSelectedValueProperty] = new Binding("SpeedPercent") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.MaximumProperty] = new Binding("PercentMax") { Mode = BindingMode.OneWay },
                                    [!RalbenorRangeSlider.MidiMaximumTextProperty] = new Binding("MidiHi.Text") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.MidiMediumTextProperty] = new Binding("MidiMedium.Text") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.MidiMinimumTextProperty] = new Binding("MidiLow.Text") { Mode = BindingMode.TwoWay },
                                    [!RalbenorRangeSlider.MinimumProperty] = new Binding("PercentMin") { Mode = BindingMode.OneWay },
                                    Orientation = Orientation.Horizontal,
                                    [!RalbenorRangeSlider.ThumbBackgroundProperty] = new DynamicResourceExtension("Accent.Primary.Brush"),
                                    [!RalbenorRangeSlider.UpperSelectedValueProperty] = new Binding("SpeedPercentUpper") { Mode = BindingMode.TwoWay },
                                },
                                new TextBlock
                                {
                                    [Grid.RowProperty] = 0,
                                    [Grid.ColumnProperty] = 2,
                                    Margin = new Thickness(4),
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    Classes = { "centered", "info" },
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Primary.Brush"),
                                    [!TextBlock.TextProperty] = new Binding("FaderDisplayTextUpper"),
                                },
                            },
                        },
                    },
                },
                new StackPanel
                {
                    Margin = new Thickness(-5, 0, 0, 8),
                    [!Visual.IsVisibleProperty] = new Binding("IsCwCcwVisible"),
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new RalbenorButton
                        {
                            [AutomationProperties.AutomationIdProperty] = "Attributes.Wheel.Cw",
                            Margin = new Thickness(5, 0, 5, 0),
                            Classes = { "sm" },
                            FontSize = 12,
                            [!RalbenorButton.CommandProperty] = new Binding("SelectCwCommand"),
                            [!RalbenorButton.IsToggledProperty] = new Binding("IsCwSelected"),
                            Mode = RalbenorButtonMode.Toggle,
                            [!RalbenorButton.TextProperty] = new Binding("$parent[Window].DataContext.LocalizationStrings[MainAttributesWheelCw]") { Mode = BindingMode.OneWay },
                        },
                        new RalbenorButton
                        {
                            [AutomationProperties.AutomationIdProperty] = "Attributes.Wheel.Ccw",
                            Margin = new Thickness(5, 0, 5, 0),
                            Classes = { "sm" },
                            FontSize = 12,
                            [!RalbenorButton.CommandProperty] = new Binding("SelectCcwCommand"),
                            [!RalbenorButton.IsToggledProperty] = new Binding("!IsCwSelected"),
                            Mode = RalbenorButtonMode.Toggle,
                            [!RalbenorButton.TextProperty] = new Binding("$parent[Window].DataContext.LocalizationStrings[MainAttributesWheelCcw]") { Mode = BindingMode.OneWay },
                        },
                    },
                },
            },
        };
    }

    #endregion

    #region OSD

    /// <summary>Currently displayed OSD window.</summary>
    private Models.OsdWindow? _osdWindow;

    /// <summary>Timer that auto-dismisses the OSD after its timeout.</summary>
    private DispatcherTimer? _osdTimer;

    /// <summary>Animation timer at 60 fps.</summary>
    private DispatcherTimer? _osdAnimTimer;

    /// <summary>Elapsed seconds since the OSD was created.</summary>
    private static double _osdElapsed;

    /// <summary>Current opacity value for alpha targets (0.0–1.0).</summary>
    private static double _osdOpacity = 1.0;

    /// <summary>Current scale value for scale targets.</summary>
    private static double _osdScale = 1.0;

    /// <summary>Duration of the fade-in animation.</summary>
    private static readonly double _osdFadeInDuration = 0.25;

    /// <summary>Duration of the fade-out animation.</summary>
    private static readonly double _osdFadeOutDuration = 0.25;

    /// <summary>Duration of the scale animation.</summary>
    private static readonly double _osdScaleDuration = 0.25;

    /// <summary>
    /// Displays an OSD overlay using the specified parameters.
    /// </summary>
    /// <param name="title">The OSD title displayed in large bold text.</param>
    /// <param name="position">The position where the OSD appears.</param>
    /// <param name="entryAnimation">The entry animation type.</param>
    /// <param name="exitAnimation">The exit animation type.</param>
    /// <param name="messageAnimation">The message animation type.</param>
    /// <param name="timeout">Auto-dismiss timeout in seconds; set to 0 for no auto-dismiss.</param>
    public void ShowOverlay(string title, Models.OsdPosition position, Models.OsdAnimation entryAnimation, Models.OsdAnimation exitAnimation, Models.OsdAnimation messageAnimation, double timeout)
    {
        _osdAnimTimer?.Stop();
        _osdTimer?.Stop();
        _osdWindow?.Close();
        _osdWindow = new Models.OsdWindow
        {
            Title = title,
            EntryAnimation = entryAnimation,
            ExitAnimation = exitAnimation,
            MessageAnimation = messageAnimation,
            WindowTimeout = timeout,
            IsActive = true,
        };

        _osdElapsed = 0;
        _osdOpacity = 0;
        _osdScale = 0.8;

        var screen = screenToOSDRemap(position);
        _osdWindow.Position = position!;
        _osdWindow.Height = screen.Height * 0.15;
        _osdWindow.Width = position is Models.OsdPosition.Top or Models.OsdPosition.Bottom ? screen.Width : screen.Width / 3;

        _osdWindow.Show();

        // Compute initial animation based on element types
        updateAnimation(true);

        // Start animation timer
        _osdAnimTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16), // ~60 fps
        };
        _osdAnimTimer.Tick += animationTick;
        _osdAnimTimer.Start();

        // Start auto-dismiss timer
        if (timeout > 0)
        {
            _osdTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(timeout),
            };
            _osdTimer.Tick += (_, _) => hideOsd();
            _osdTimer.Start();
        }
    }
    /// <summary>
    /// Hides the currently displayed OSD overlay immediatelly.
    /// </summary>
    public void HideOverlay()
    {
        _osdAnimTimer?.Stop();
        _osdAnimTimer = null;
        _osdTimer?.Stop();
        _osdTimer = null;
        _osdWindow?.SetExitState();
        _osdWindow?.Close();
        _osdWindow = null;
    }
    private static (double Width, double Height) screenToOSDRemap(Models.OsdPosition position)
    {
        return position switch
        {
            Models.OsdPosition.TopLeft or Models.OsdPosition.Top =>
                (SystemParameters.PrimaryScreenWidth / 3d,
                 SystemParameters.PrimaryScreenHeight / 3d * 2),

            Models.OsdPosition.TopRight or Models.OsdPosition.Bottom =>
                (SystemParameters.PrimaryScreenWidth / 3d,
                 SystemParameters.PrimaryScreenHeight),

            Models.OsdPosition.BottomLeft or Models.OsdPosition.BottomRight =>
                (SystemParameters.PrimaryScreenWidth,
                 SystemParameters.PrimaryScreenHeight / 3d),

            _ => (0, 0),
        };
    }
    /// <summary>
    /// Updates the animation progress based on the current elapsed time.
    /// </summary>
    /// <param name="entry">True if the animation is for the entry transition.</param>
    private void updateAnimation(bool entry)
    {
        var message = _osdWindow!.MessageAnimation;
        var transition = entry ? _osdWindow.EntryAnimation : _osdWindow.ExitAnimation;

        // 1. First element sets the animation: slide/scale > alpha > message
        // 2. Using Scale + Slide: both run in parallel. For alpha, we check both elements.
        // The element sets the animation if it has a non-None type.
        var elementSets = transition is not Models.OsdAnimation.None;

        // Resolve animation type — only message animations carry over to subsequent actions
        var animType = entry ? Models.OsdAnimation.FadeIn : Models.OsdAnimation.FadeOut;
        var duration = entry ? _osdFadeInDuration : _osdFadeOutDuration;

        // 1. Alpha: first element sets it, second element if message is None and overlay animation active
        if (elementSets)
        {
            animType = transition;
            duration = entry ? _osdFadeInDuration : _osdFadeOutDuration;
        }
        else if (message is not Models.OsdAnimation.None)
        {
            animType = message;
            duration = entry ? _osdFadeInDuration : _osdFadeOutDuration;
        }

        // Alpha takes first available element type: slide/scale > alpha > message
        double targetAlpha;
        bool entering;

        switch (animType)
        {
            case Models.OsdAnimation.FadeIn:
            case Models.OsdAnimation.FadeOut:
                var progress = Math.Min(1.0, _osdElapsed / duration);
                var factor = animType == Models.OsdAnimation.FadeIn ? progress : 1.0 - progress;
                targetAlpha = ease(factor);
                entering = animType == Models.OsdAnimation.FadeIn;
                break;

            default:
                targetAlpha = 1.0;
                entering = true;
                break;
        }

        _osdOpacity = targetAlpha;
        _osdWindow.OpacityValue = (float)_osdOpacity;
        _osdWindow.Entering = entering;

        // 2. Scale and Slide: scale/slide type = entire window resizes to current value over duration.
        // Both can run simultaneously — check them independently in the same frame.
        var scaleType = entry ? _osdWindow.EntryAnimation : _osdWindow.ExitAnimation;
        var slideType = entry ? _osdWindow.EntryAnimation : _osdWindow.ExitAnimation;

        // Scale: independent check
        if (scaleType is Models.OsdAnimation.Scale)
        {
            var progress = Math.Min(1.0, _osdElapsed / _osdScaleDuration);
            var factor = entry ? progress : 1.0 - progress;
            _osdScale = 0.8 + ease(factor) * 0.2;
            _osdWindow.ScaleValue = (float)_osdScale;
        }

        // Slide: independent check
        if (slideType is Models.OsdAnimation.Slide)
        {
            var progress = Math.Min(1.0, _osdElapsed / _osdScaleDuration);
            var factor = entry ? progress : 1.0 - progress;
            _osdWindow.OffsetValue = (float)((1.0 - ease(factor)) * 40.0);
        }
    }

    /// <summary>
    /// Easing function using cubic ease-out curve.
    /// </summary>
    /// <param name="t">Elapsed progress ratio.</param>
    /// <returns>The eased value.</returns>
    private static double ease(double t)
    {
        return 1.0 - Math.Pow(1.0 - t, 3);
    }

    /// <summary>
    /// Animation timer tick handler updating alpha and transform per frame.
    /// </summary>
    private void animationTick(object? sender, EventArgs e)
    {
        if (_osdWindow is null)
        {
            return;
        }

        _osdElapsed += 0.016;
        updateAnimation(_osdWindow.Entering);
    }

    /// <summary>
    /// Hides the OSD overlay with a fade-out effect then closes the window.
    /// </summary>
    private void hideOsd()
    {
        if (_osdWindow is null)
        {
            return;
        }

        _osdTimer?.Stop();
        _osdTimer = null;

        _osdElapsed = 0;
        _osdOpacity = 1.0;
        _osdScale = 1.0;

        // Fast-forward to exit states so transitions reach 0% in _osdFadeOutDuration
        _osdElapsed = _osdFadeOutDuration + _osdScaleDuration;
        updateAnimation(false);

        _osdAnimTimer?.Stop();
        _osdAnimTimer = null;

        _osdWindow.Close();
        _osdWindow = null;
    }
    #endregion
}
