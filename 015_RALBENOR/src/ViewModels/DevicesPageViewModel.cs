/*
 * Drives the device patch page. It lists E131, Art-Net and DMX output devices from the patch
 * store, keeps 32 RALBENOR universe descriptions, and lets the user bind device output universes
 * to them. Device rows and node-browser trees are DynamicData pipelines over the store's device
 * configs, joined with runtime states by device id. Selection changes from the device list, the
 * node browser and the patch canvas all end up in SelectedDevice or SelectedUniverseCell, and
 * subscriptions rebuild the lists that hang off those two. Most binding edits dispatch a mutation
 * or command, then call UpdateRequiredFields and run SaveOutputConfigsCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Diagnostics;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Specific;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Universe;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Models;

namespace RALBENOR.ViewModels
{
    public sealed partial class DevicesPageViewModel : RalbenorBaseViewModel, IDevicesPageViewModel
    {
        private readonly RALBENOR.Utils.IRalbenorAssistant          _ralbenorAssistant;
        private readonly ICommand          _configureDeviceCommand;
        private readonly IMainWindowViewModel _mainWindowViewModel;
        /// <summary>
        /// Created and owned here; delete, move and patch operations go through it, and its
        /// selection indices drive DeleteSelectedBindingCommand.
        /// </summary>
        private readonly DevicePatchCanvasViewModel _patchCanvas;
        private readonly ICommand          _navigateToUniverseCommand;
        private readonly INodeBrowserProvider _nodeBrowserProvider;
        private readonly RALBENOR.Output.IOutputService          _outputService;
        /// <summary>
        /// Built with CreateFromTask; its IsExecuting stream is copied into IsScanningForDevices on
        /// the main thread.
        /// </summary>
        private readonly ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> _scanForDevicesCommand;

        [Reactive]
        private bool _isScanningForDevices;

        /// <summary>
        /// Starts true and keeps that value until LicenseChanged compares the licensed universe
        /// count with 32.
        /// </summary>
        [Reactive]
        private bool _showLicenseLimitedTip = true;

        /// <summary>
        /// Holds 32 until LicenseChanged copies the license gate's maximum into it.
        /// </summary>
        [Reactive]
        private int _unlockedUniverseCount = 32;

        /// <summary>
        /// Output universes of the selected device that are not bound anywhere yet;
        /// SetDeviceOutputUniverseNumbers rewrites it on each selection or binding refresh.
        /// </summary>
        [Reactive]
        private ushort[] _deviceOutputUniverseNumbers = Array.Empty<ushort>();

        /// <summary>
        /// Defaults to the first unbound output, or 0 when none is left; OnAddUniverseBinding
        /// checks it against DeviceOutputUniverseNumbers, so a leftover 0 adds nothing.
        /// </summary>
        [Reactive]
        private ushort _selectedDeviceOutputUniverseNumber;

        /// <summary>
        /// Target RALBENOR universe for the Add command; the constructor sets it to 1.
        /// </summary>
        [Reactive]
        private ushort _selectedRalbenorUniverseNumber;

        /// <summary>
        /// Device and universe cell selections exclude each other; the subscriptions in the
        /// constructor and in EnableReactiveBindings keep them apart.
        /// </summary>
        [Reactive]
        private IDeviceListItemViewModel? _selectedDevice;

        /// <summary>
        /// Cell picked on the patch canvas; while it is set, its device list is rebuilt each time
        /// runtime states change.
        /// </summary>
        [Reactive]
        private UniverseCellViewModel? _selectedUniverseCell;

        [Reactive]
        private RalbenorUniverseDescription? _selectedRalbenorUniverse;

        /// <summary>
        /// Filled by the DynamicData pipeline in the constructor; devices with any other output
        /// method never reach this list.
        /// </summary>
        private readonly ReadOnlyObservableCollection<IDeviceListItemViewModel>        _devices;
        /// <summary>
        /// Fixed list of 32 descriptions built once in the constructor; index i holds universe i +
        /// 1.
        /// </summary>
        private readonly ReadOnlyObservableCollection<RalbenorUniverseDescription> _universes;

        /// <summary>
        /// Cold pipeline: each fixture browser that subscribes builds its own join, and every store
        /// update rebuilds the device nodes.
        /// </summary>
        private readonly IObservable<IChangeSet<Node, string>> _ralbenorUniverseTree;
        public readonly ObservableCollection<IDeviceUniverseBindingItemViewModel> _deviceUniverseBindings;

        private readonly ReadOnlyObservableCollection<IDeviceUniverseBindingItemViewModel> _deviceToUniverseNumbers;
        private readonly ReadOnlyObservableCollection<UniverseDeviceBindingViewModel> _universeDeviceBindings;
        /// <summary>
        /// Backing list for the devices bound to the selected universe cell;
        /// UpdateUniverseSelectedDevices clears and refills it.
        /// </summary>
        private readonly ObservableCollection<UniverseDeviceBindingViewModel> _universeDeviceBindingsBacking = new();
        /// <summary>
        /// Keyed by the universe number as text, so a second node with the same number replaces the
        /// first. The key selector casts each node's value, so only nodes built by
        /// CreateUniverseItem can be added.
        /// </summary>
        private readonly SourceCache<Node, string> _ralbenorUniverseSourceCache = new(o => ((DevicesOutputUniverseDescription)o.Value).UniverseNumber.ToString());

        public ICommand AddUniverseBindingCommand    { get; }
        public ICommand DeleteSelectedBindingCommand { get; }

        private void OnDeleteSelectedBinding()
        {
            // Prefer binding cell selection (takes priority over span selection)
            var bindingCellIndex = _patchCanvas.SelectedBindingCellIndex;
            // An index of -1 means no binding cell is selected, which hands the decision to the
            // span selection.
            if (bindingCellIndex >= 0)
            {
                // The canvas cell index is zero-based and RALBENOR universes start at 1, so cell index
                // 0 maps to universe 1 and index 31 to universe 32.
                var bindingUniverseNumber = (ushort)(bindingCellIndex + 1);
                // Only the first binding on that RALBENOR universe is taken, so if several devices
                // share the universe, only one of them is removed here.
                var binding = Services.DevicePatchStore.Current.Bindings
                    .FirstOrDefault(b => b.RalbenorUniverseNumber == bindingUniverseNumber);
                // An empty cell has no binding, so nothing is removed and the selection stays as
                // it is.
                if (binding == null) return;

                List<UniverseBindingState> bindings = [binding];
                // The removal runs through the command manager, and RemoveSingleUniverseBinding is
                // passed in as the per-device refresh callback.
                var cmd = new RemoveBindingCommand(Services.Dispatcher, bindings, RemoveSingleUniverseBinding, _mainWindowViewModel.SaveOutputConfigsCommand,
                    $"Remove binding at Universe {bindingUniverseNumber}");
                // The selection is cleared before the command starts, which also turns canDelete
                // false.
                _patchCanvas.SelectedBindingCellIndex = -1;
                Services.CommandManager.ExecuteAsync(cmd, CancellationToken.None);
            }
            else
            {
                var spanIndex = _patchCanvas.SelectedSpanIndex;
                // A span index outside DeviceSpans does nothing.
                if (spanIndex < 0 || spanIndex >= _patchCanvas.DeviceSpans.Count)
                    return;

                var span = _patchCanvas.DeviceSpans[spanIndex];
                // Takes every binding of the span's device whose RALBENOR universe lies in the
                // inclusive span range; for a span U3-U5 that is universes 3, 4 and 5.
                var bindings = Services.DevicePatchStore.Current.Bindings
                    .Where(b => b.DeviceId == span.DeviceId
                                && b.RalbenorUniverseNumber >= span.StartUniverse
                                && b.RalbenorUniverseNumber <= span.EndUniverse)
                    .ToList();

                if (bindings.Count == 0)
                    return;

                var cmd = new RemoveBindingCommand(Services.Dispatcher, bindings, RemoveSingleUniverseBinding, _mainWindowViewModel.SaveOutputConfigsCommand,
                    $"Remove {span.DeviceName} bindings (U{span.StartUniverse}-U{span.EndUniverse})");
                _patchCanvas.SelectedSpanIndex = -1;
                Services.CommandManager.ExecuteAsync(cmd, CancellationToken.None);
            }
        }

        /// <summary>
        /// Callback for RemoveBindingCommand; a device id that is no longer in Devices is ignored.
        /// </summary>
        private void RemoveSingleUniverseBinding(string deviceId)
        {
            var device = Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null)
                UpdateRequiredFields(device);
        }

        /// <summary>
        /// Called on each node browser selection change; null arrives when the selection is
        /// cleared.
        /// </summary>
        public void SelectedNodeChanged(Node selectedNode)
        {
            if (selectedNode == null)
                return;

            // Only device nodes carry a string value (the device id set in CreateDeviceItem);
            // universe nodes carry a DevicesOutputUniverseDescription and are ignored here.
            if (selectedNode.Value is string deviceId)
            {
                _patchCanvas.SelectedCellIndex = -1;
                SelectedUniverseCell = null;

                // Select the matching device
                SelectedDevice = Devices.FirstOrDefault(d => d.DeviceId == deviceId);

                // The switch to universe mode is queued on the UI thread, so it runs after this
                // handler and the SelectedDevice subscriptions have finished.
                Dispatcher.UIThread.Post(() => CommandExecutor.ExecuteCommand(SwitchToUniverseModeCommand));
            }
        }

        /// <summary>
        /// Runs on every CurrentDisplayMode change, including the first value emitted when
        /// EnableReactiveBindings subscribes.
        /// </summary>
        public void CurrentDisplayModeChanged(FixturesControlDisplayMode mode)
        {
            switch (mode)
            {
                case FixturesControlDisplayMode.Devices:
                    SetNodeBrowserToDeviceMode();
                    break;
                case FixturesControlDisplayMode.DeviceUniverse:
                    SetNodeBrowserToUniverseMode();
                    break;
                default:
                    // Only the two modes this page shows are handled; any other mode throws.
                    throw new NotSupportedException(mode.ToString());
            }
        }

        public ICommand ConfigureDeviceCommand => _configureDeviceCommand;

        /// <summary>
        /// The device is null when the command is invoked without a parameter, and Guard then
        /// throws before the dialog opens.
        /// </summary>
        private async Task ConfigureDevice(IDeviceListItemViewModel? device, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(device);
            await _ralbenorAssistant.OpenConfigureDeviceDialogAsync(device.Config, device.RuntimeState, OutputService, cancellationToken).ConfigureAwait(false);
        }

        public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;
        public DevicePatchCanvasViewModel PatchCanvas => _patchCanvas;

        public ICommand NavigateToUniverseCommand => _navigateToUniverseCommand;

        public INodeBrowserProvider NodeBrowserProvider => _nodeBrowserProvider;

        public IOutputService OutputService => _outputService;

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ScanForDevicesCommand => _scanForDevicesCommand;

        /// <summary>
        /// RALBENOR universes are numbered 1 to 32 here; universe numbers are one-based, and the canvas
        /// index and Universes list are zero-based.
        /// </summary>
        public ushort RalbenorUniverseNumberMin { get; } = 1;

        public ushort RalbenorUniverseNumberMax { get; } = 32;

        public ReadOnlyObservableCollection<IDeviceListItemViewModel> Devices => _devices;

        public ReadOnlyObservableCollection<RalbenorUniverseDescription> Universes => _universes;

        /// <summary>
        /// Clears the Selected flag on every universe and then sets it on the given one, so one
        /// universe is selected at most, and none when null is passed.
        /// </summary>
        public void SelectedRalbenorUniverseChanged(RalbenorUniverseDescription? ralbenorUniverse)
        {
            foreach (var remoteUniverse in Universes)
                remoteUniverse.Selected = false;

            if (ralbenorUniverse is not null)
                ralbenorUniverse.Selected = true;
        }

        public ReadOnlyObservableCollection<IDeviceUniverseBindingItemViewModel> DeviceUniverseBindings => _deviceToUniverseNumbers;

        public ReadOnlyObservableCollection<UniverseDeviceBindingViewModel> UniverseDeviceBindings => _universeDeviceBindings;

        public void SelectedDeviceChanged(IDeviceListItemViewModel? selectedDevice)
        {
            // Every device flag is reset first, so at most one device is shown as selected.
            foreach (var device in Devices)
                device.Selected = false;

            if (selectedDevice != null)
            {
                selectedDevice.Selected = true;
                // Device and universe cell selections are exclusive (the patch detail shows one of
                // them), also for a device picked straight from the page's device list.
                _patchCanvas.SelectedCellIndex = -1;
                SelectedUniverseCell = null;
            }

            // The selected-device binding list, the universes, the RALBENOR universes and the output
            // picker are all refreshed; this matches UpdateRequiredFields.
            UpdateDeviceUniverseBindings(selectedDevice);
            UpdateUniverses(selectedDevice);
            UpdateRalbenorUniverses();
            SetDeviceOutputUniverseNumbers(selectedDevice);
        }

        /// <summary>
        /// For a device with outputs 0-3 where 1 and 3 are bound, the picker gets [0, 2] and 0 is
        /// preselected. With no device, or with nothing unbound, the list is empty and the
        /// selection falls back to 0.
        /// </summary>
        public void SetDeviceOutputUniverseNumbers(IDeviceListItemViewModel? device)
        {
            var outputUniverseNumbers = device != null ? GetUnboundOutputUniverseNumbers(device).ToArray() : Array.Empty<ushort>();
            DeviceOutputUniverseNumbers = outputUniverseNumbers;
            SelectedDeviceOutputUniverseNumber = outputUniverseNumbers.FirstOrDefault();
        }

        /// <summary>
        /// Each universe description is told the current device; when no device is selected, null
        /// is passed through.
        /// </summary>
        public void UpdateUniverses(IDeviceListItemViewModel? device)
        {
            foreach (var universe in Universes)
                universe.UpdateDevice(device);
        }

        /// <summary>
        /// Task behind ScanForDevicesCommand; the command's IsExecuting is true while it runs.
        /// </summary>
        private Task ScanForDevices(CancellationToken cancellationToken)
        {
            return OutputService.ScanForDevicesAsync(cancellationToken);
        }

        private void SetIsScanningForDevices(bool value)
        {
            IsScanningForDevices = value;
        }

        /// <summary>
        /// Handler of NavigateToUniverseCommand; the int parameter is passed on to the fixtures
        /// view model unchanged.
        /// </summary>
        private void NavigateToUniverse(int universe)
        {
            _mainWindowViewModel.FixturesViewModel.NavigateToUniverse(universe);
        }

        /// <summary>
        /// Order of setup: services and canvas, commands, the device list pipeline, the universe
        /// tree, the 32 descriptions and binding collections, then selection-driven commands and
        /// subscriptions, and finally EnableReactiveBindings.
        /// </summary>
        public DevicesPageViewModel(ViewModelServices services, IMainWindowViewModel mainWindowViewModel) : base(services)
        {
            Guard.IsNotNull(mainWindowViewModel);
            _ralbenorAssistant = Services.RalbenorAssistant;

            _patchCanvas = new DevicePatchCanvasViewModel(Services, Services.DevicePatchStore);

            _mainWindowViewModel = mainWindowViewModel;
            var outputService = mainWindowViewModel.OutputService;
            // The main window must already have an output service; Guard throws otherwise.
            Guard.IsNotNull(outputService);
            _outputService = outputService;
            _configureDeviceCommand = this.BuildReactiveCommand<IDeviceListItemViewModel>(ConfigureDevice);

            SwitchToDevicesModeCommand = BuildReactiveCommand(OnSwitchToDevicesMode);
            SwitchToUniverseModeCommand = BuildReactiveCommand(OnSwitchToUniverseMode);

            _scanForDevicesCommand = ReactiveCommand.CreateFromTask(ScanForDevices);
            // ObserveOn makes sure IsScanningForDevices is only set on the main scheduler.
            _scanForDevicesCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetIsScanningForDevices).DisposeWith(Disposables);

            _navigateToUniverseCommand = ReactiveCommand.Create<int>(NavigateToUniverse);

            // Each device config is joined with its runtime state by device id. A config with no
            // runtime state yet gets a fresh state that carries only its id, so the row still
            // appears.
            Services.DevicePatchStore.DeviceConfigs
                .LeftJoin(Services.DevicePatchStore.RuntimeStates, rs => rs.DeviceId,
                    (key, config, runtime) => (
                        config,
                        runtime: runtime.HasValue ? runtime.Value : new DeviceRuntimeState { DeviceId = config.DeviceId }))
                .Filter(t => t.config.Method == OutputMethod.E131 || t.config.Method == OutputMethod.ArtNet || t.config.Method == OutputMethod.Dmx)
                // The store re-sends every row on each update; a row equal to the one listed keeps
                // its item, so the device list's selection (SelectedDevice) is not dropped.
                .IgnoreUpdateWhen((current, previous) => current.Equals(previous))
                .Transform(t => (IDeviceListItemViewModel)new DeviceListItemViewModel(Services, t.config, t.runtime))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _devices)
                .Subscribe()
                .DisposeWith(Disposables);

            // Same join and filter as Devices, but each row becomes a node-browser device node. No
            // update filter is applied, so every store update rebuilds the node.
            _ralbenorUniverseTree =
                Services.DevicePatchStore.DeviceConfigs
                    .LeftJoin(Services.DevicePatchStore.RuntimeStates, rs => rs.DeviceId,
                        (key, config, runtime) => (
                            config,
                            runtime: runtime.HasValue ? runtime.Value : new DeviceRuntimeState { DeviceId = config.DeviceId }))
                    .Filter(t => t.config.Method == OutputMethod.E131 || t.config.Method == OutputMethod.ArtNet || t.config.Method == OutputMethod.Dmx)
                    .Transform(t => CreateDeviceItem(t.config, t.runtime));

            _nodeBrowserProvider = new NodeBrowserViewModel(Services);
            var universes = new ObservableCollection<RalbenorUniverseDescription>();
            // One description is built per RALBENOR universe. Offset i becomes the human-readable
            // number, so 0 to 31 become 1 to 32.
            for (var i = 0; i < RalbenorUniverseNumberMax; i++)
            {
                var universeNumber = Convert.ToUInt16(MidiUtils.ConvertOffsetToHumanReadableIndex(i));
                universes.Add(new RalbenorUniverseDescription(Services, universeNumber));
            }
            // Only this read-only wrapper is kept and the local list is not touched again, so
            // Universes always holds 32 entries.
            _universes = new ReadOnlyObservableCollection<RalbenorUniverseDescription>(universes);
            _deviceUniverseBindings = [];
            _deviceToUniverseNumbers = new ReadOnlyObservableCollection<IDeviceUniverseBindingItemViewModel>(_deviceUniverseBindings);
            _universeDeviceBindings = new ReadOnlyObservableCollection<UniverseDeviceBindingViewModel>(_universeDeviceBindingsBacking);
            // The chosen RALBENOR universe starts at 1, the lowest valid number, rather than at 0.
            SelectedRalbenorUniverseNumber = RalbenorUniverseNumberMin;
            // Fills each universe with its bound outputs now, before any store change triggers the
            // throttled refresh.
            UpdateRalbenorUniverses();

            // Track device selection state for "Add" button enabled state
            var isDeviceSelected = this.WhenAnyValue(x => x.SelectedDevice)
                .Select(d => d != null);
            AddUniverseBindingCommand = BuildReactiveCommand(OnAddUniverseBinding, isDeviceSelected);

            // Delete is enabled while either a binding cell or a span is selected on the canvas,
            // that is, while either index is 0 or higher.
            var canDelete = PatchCanvas.WhenAnyValue(
                x => x.SelectedBindingCellIndex,
                x => x.SelectedSpanIndex,
                (bindingIndex, spanIndex) => bindingIndex >= 0 || spanIndex >= 0);
            DeleteSelectedBindingCommand = BuildReactiveCommand(OnDeleteSelectedBinding, canDelete);

            // WhenAnyValue emits the current value on subscribe, so SelectedDeviceChanged(null)
            // runs once here and clears every selection-driven list.
            this.WhenAnyValue(x => x.SelectedDevice)
                .Subscribe(SelectedDeviceChanged).DisposeWith(Disposables);

            // Initialize node browser for current display mode
            _nodeBrowserProvider.CurrentDisplayMode = FixturesControlDisplayMode.Devices;

            // Enable Reactive Bindings
            EnableReactiveBindings();
        }

        private void EnableReactiveBindings()
        {
            // Update NodeBrowserProvider when Display mode is changed
            _nodeBrowserProvider.WhenAnyValue(a => a.CurrentDisplayMode)
                .Subscribe(CurrentDisplayModeChanged).DisposeWith(Disposables);

            // React on selected node changed to update device selection when user clicks on a device
            _nodeBrowserProvider.WhenAnyValue(a => a.SelectedNode)
                .Subscribe(SelectedNodeChanged).DisposeWith(Disposables);

            // A zero or negative setting is replaced by 1 ms below, so bursts of store updates
            // still merge into one refresh. In the config/runtime join the joined value is thrown
            // away; the join only signals that either side changed.
            var throttleTime = AppConstraints.UserInteractionThrottle;

            //Update UI when device configuration or runtime status changes
            Services.DevicePatchStore.DeviceConfigs
                .LeftJoin(Services.DevicePatchStore.RuntimeStates, rs => rs.DeviceId, (key, config, runtime) => Unit.Default)
                .Throttle(throttleTime > TimeSpan.Zero ? throttleTime : TimeSpan.FromMilliseconds(1), Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(changes => UpdateRalbenorUniverses())
                .DisposeWith(Disposables);

            // Refresh the universe list of the selected device shown in the node browser
            this.WhenAnyValue(x => x.SelectedDevice)
                .Subscribe(device =>
                {
                    // The cache is emptied and refilled inside one Edit, so universe-mode browsers
                    // get a single change set for each device switch.
                    _ralbenorUniverseSourceCache.Edit(updater =>
                    {
                        updater.Clear();
                        // With no device selected the cache stays empty, and universe mode shows
                        // no nodes.
                        if (device is null) return;

                        // Uses the configured output numbers, or the fallback range from
                        // GetOutputUniverseNumbers when none are configured.
                        foreach (var universeNumber in GetOutputUniverseNumbers(device.Config))
                            updater.AddOrUpdate(CreateUniverseItem(universeNumber));
                    });
                })
                .DisposeWith(Disposables);

            this.WhenAnyValue(a => a.SelectedRalbenorUniverse)
                .Subscribe(SelectedRalbenorUniverseChanged).DisposeWith(Disposables);

            // Add default bindings and refresh the selected cell when runtime states change
            Services.DevicePatchStore.StateChanged
                .Select(s => s.RuntimeStates)
                .DistinctUntilChanged()
                .Throttle(throttleTime > TimeSpan.Zero ? throttleTime : TimeSpan.FromMilliseconds(1), Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // DistinctUntilChanged passes only runtime state lists that differ from the
                    // last one, and the throttle merges bursts. Enabled devices without any
                    // binding then get their default binding.
                    PruneStaleBindings();
                    // The selected cell's device list is rebuilt from the current store state.
                    if (SelectedUniverseCell is { } u)
                        UpdateUniverseSelectedDevices(u.UniverseNumber);
                })
                .DisposeWith(Disposables);

            // Observe SelectedSpan changes from the patch canvas
            PatchCanvas.WhenAnyValue(x => x.SelectedSpan)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(span =>
                {
                    // Null means the span selection was cleared; the current device stays
                    // selected.
                    if (span is null) return;
                    SelectedUniverseCell = null;
                    // Selecting a span selects its device, and SelectedDeviceChanged then clears
                    // the canvas cell selection.
                    SelectedDevice = Devices.FirstOrDefault(d => d.DeviceId == span.DeviceId);
                })
                .DisposeWith(Disposables);

            // Observe SelectedCell changes from the patch canvas
            PatchCanvas.WhenAnyValue(x => x.SelectedCell)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(newCell =>
                {
                    if (newCell is null) return;
                    // Clearing SelectedDevice empties the device-driven lists. With a null device
                    // SelectedDeviceChanged leaves the cell alone, so the cell set on the next
                    // line stays selected.
                    SelectedDevice = null;
                    SelectedUniverseCell = newCell;
                    UpdateUniverseSelectedDevices(newCell.UniverseNumber);
                })
                .DisposeWith(Disposables);

        }



        public void LicenseChanged()
        {
            var maxUniverses = Services.LicenseGate.MaxUniverses;
            ClaudeDebugLog.Write(
                $"  [GateCheck] MaxUniverses={maxUniverses} caller=DevicesPage.LicenseChanged");
            // Description i (universe i + 1) is enabled only when i is below the licensed maximum.
            // With a maximum of 8, universes 1 to 8 are enabled and 9 to 32 are disabled, and the
            // tip is shown because 8 is below 32.
            for (ushort i = 0; i < Universes.Count; i++)
                Universes[i].Enabled = i < maxUniverses;
            UnlockedUniverseCount = maxUniverses;
            ShowLicenseLimitedTip = maxUniverses < RalbenorUniverseNumberMax;
        }

        /// <summary>
        /// Builds a device node whose value is the device id, which SelectedNodeChanged relies on
        /// to tell device nodes from universe nodes.
        /// </summary>
        private Node CreateDeviceItem(DeviceConfigState config, DeviceRuntimeState runtime)
        {
            // Only configurable devices get a configure command. When it runs, it looks the list
            // item up by id and does nothing if the device has left Devices.
            ICommand? configureCommand = config.IsConfigurable
                ? this.BuildReactiveCommand(async ct =>
                {
                    var device = Devices.FirstOrDefault(d => d.DeviceId == config.DeviceId);
                    if (device is null)
                        return;
                    await ConfigureDevice(device, ct).ConfigureAwait(false);
                })
                : null;
            // The output address is shown when it is set; an empty one falls back to the plain
            // address.
            var displayAddress = config.AddressForOutput.Length > 0 ? config.AddressForOutput : config.Address;
            // Art-Net devices get the web configuration tooltip, other configurable devices get
            // the settings tooltip, and devices that cannot be configured get an empty text.
            var configureTooltip = config.IsConfigurable
                ? config.Method == OutputMethod.ArtNet
                    ? Localization.FindLocalizedStringOrReturnTheKey(key: "DevicesOpenWebConfigToolTip")
                    : Localization.FindLocalizedStringOrReturnTheKey(key: "DevicesOpenDeviceSettingsToolTip")
                : "";

            // Active copies the runtime connection flag when the node is built; later changes
            // arrive as a rebuilt node from the tree pipeline.
            var node = new Node(value: config.DeviceId)
            {
                Name = config.DisplayName + " (" + displayAddress + ")",
                Tooltip = config.Address,
                ConfigureCommand = configureCommand,
                ConfigureTooltip = configureTooltip,
                Active = runtime.IsConnected
            };
            return node;
        }

        private Node CreateUniverseItem(ushort universeNumber)
        {
            string universeString = Localization.FindLocalizedStringOrReturnTheKey("Universe");

            // The node value carries this view model along with the number, and the number also
            // becomes the source cache key.
            var node = new Node(value: new DevicesOutputUniverseDescription(universeNumber, this))
            {
                Name = $"{universeString} {universeNumber}"
            };
            return node;
        }

        private static IReadOnlyList<ushort> GetOutputUniverseNumbers(DeviceConfigState config)
        {
            IReadOnlyList<ushort> universes = config.OutputUniverseNumbers;
            // With no configured outputs, E131 and Art-Net devices get 0..UniverseCount-1, which
            // is empty for a count of 0. DMX devices with a count above 0 get the same range, and
            // a DMX device with count 0 gets the single universe 1. A count of 3 gives 0, 1, 2.
            if (universes.Count == 0)
            {
                var method = config.Method;
                var isNetworkOutput = method == OutputMethod.E131 || method == OutputMethod.ArtNet;
                universes = isNetworkOutput || config.UniverseCount > 0
                    ? Enumerable.Range(0, config.UniverseCount).Select(x => (ushort)x).ToArray()
                    : [1];
            }
            return universes;
        }

        /// <summary>
        /// Yields one selectable entry for each output of each device that is bound to the given
        /// RALBENOR universe; a device with two outputs there appears twice. The sequence is lazy.
        /// </summary>
        public IEnumerable<SelectableDeviceOutputUniverseDescription> GetOutputUniverses(RalbenorUniverseDescription ralbenorUniverseDescription, IEnumerable<IDeviceListItemViewModel> devices)
        {
            Guard.IsNotNull(devices);

            foreach (var device in devices)
            {
                // ToArray reads the store's current bindings once per device.
                var boundUniverses = GetBoundOutputUniverseNumbers(device, ralbenorUniverseDescription.UniverseNumber).ToArray();
                foreach (var item in boundUniverses)
                {
                    yield return new SelectableDeviceOutputUniverseDescription(new DeviceOutputUniverseDescription(Services, item, device, this));
                }
            }
        }

        /// <summary>
        /// Gets the output universe numbers for a device that are not currently bound to any RALBENOR universe.
        /// </summary>
        private IEnumerable<ushort> GetUnboundOutputUniverseNumbers(IDeviceListItemViewModel device)
        {
            var config = Services.DevicePatchStore.Current;
            IReadOnlyList<ushort> configOutputUniverses = device.Config.OutputUniverseNumbers;
            // Unlike GetOutputUniverseNumbers there is no fallback to universe 1, so a device with
            // no configured outputs and a count of 0 has nothing to bind.
            if (configOutputUniverses.Count == 0)
                configOutputUniverses = Enumerable.Range(0, device.Config.UniverseCount).Select(x => (ushort)x).ToArray();

            var bindings = config.Bindings.Where(b => b.DeviceId == device.DeviceId);
            // Bindings are matched on the output number alone, whatever RALBENOR universe they sit on.
            // An output bound anywhere is not offered again.
            var boundOutputUniverseNumbers = bindings.Select(b => b.OutputUniverseNumber).ToHashSet();
            // Outputs 0-3 with bindings for outputs 1 and 3 give [0, 2]. ToArray fixes the result,
            // so later store changes do not affect it.
            return configOutputUniverses.Where(x => !boundOutputUniverseNumbers.Contains(x)).ToArray();
        }

        /// <summary>
        /// Gets the output universe numbers of a device that are bound to the given RALBENOR universe.
        /// </summary>
        private IEnumerable<ushort> GetBoundOutputUniverseNumbers(IDeviceListItemViewModel device, ushort ralbenorUniverseNumber)
        {
            // Lazy: the store's current bindings are read when the caller enumerates, not when
            // this method is called.
            return Services.DevicePatchStore.Current.Bindings
                .Where(b => b.DeviceId == device.DeviceId && b.RalbenorUniverseNumber == ralbenorUniverseNumber)
                .Select(b => b.OutputUniverseNumber);
        }

        private void UpdateUniverseSelectedDevices(ushort universeNumber)
        {
            // The list is cleared first, so a universe number with no cell in the store leaves it
            // empty.
            _universeDeviceBindingsBacking.Clear();
            var state = Services.DevicePatchStore.Current;
            var cell = state.UniverseCells.FirstOrDefault(u => u.UniverseNumber == universeNumber);
            if (cell == null)
                return;
            foreach (var deviceBinding in cell.DeviceBindings)
            {
                // A binding whose device is not in Devices, such as one with a filtered-out output
                // method, shows the raw device id as its name.
                var deviceName = Devices.FirstOrDefault(d => d.DeviceId == deviceBinding.DeviceId)
                                     ?.Config.DisplayName
                                 ?? deviceBinding.DeviceId;

                _universeDeviceBindingsBacking.Add(new UniverseDeviceBindingViewModel
                {
                    DeviceId = deviceBinding.DeviceId,
                    DeviceName = deviceName,
                    OutputUniverseNumber = deviceBinding.OutputUniverseNumber
                });
            }
        }

        /// <summary>
        /// Counts the outputs that are not bound anywhere; 0 means every output of the device is
        /// patched.
        /// </summary>
        public int GetUnpatchedOutputUniverseCount(IDeviceListItemViewModel device)
        {
            return GetUnboundOutputUniverseNumbers(device).Count();
        }

        public void PatchDeviceToCanvasUniverse(IDeviceListItemViewModel deviceListItem, ushort targetUniverse)
        {
            // An empty result returns before any change, notification or save.
            var universesToPatch = GetUnboundOutputUniverseNumbers(deviceListItem).ToArray();
            if (universesToPatch.Length == 0)
                return;

            // A positive return value is the number of outputs that did not fit, and it is
            // reported together with the 32-universe limit.
            var overflow = _patchCanvas.ExecuteSequentialPatch(universesToPatch, targetUniverse, deviceListItem);
            if (overflow > 0)
            {
                DialogManager.ShowNotification(
                    Localization.FindLocalizedStringOrReturnTheKey("Warning"),
                    string.Format(Localization.FindLocalizedStringOrReturnTheKey("DevicesPatchOverflowWarning"), overflow, RalbenorUniverseNumberMax),
                    null);
            }

            // The refresh and the save run whether or not anything overflowed.
            UpdateRequiredFields(deviceListItem);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }


        public void PatchUniversesToCanvas(OutputUniverseDescriptions universeDescriptions, ushort targetUniverse, IDeviceListItemViewModel device)
        {
            Guard.IsNotNull(device, nameof(device));

            // Dropped outputs are passed on as given, without checking whether they are bound
            // already; an empty drop returns before any change or save.
            var universesToPatch = universeDescriptions.Descriptions.Select(u => u.UniverseNumber).ToArray();
            if (universesToPatch.Length == 0)
                return;

            _patchCanvas.AddOrUpdateBindings(universesToPatch, targetUniverse, device);
            UpdateRequiredFields(device);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        /// <summary>
        /// Moves the whole span to a new start universe.
        /// </summary>
        public void MoveSpanToUniverse(DeviceSpanViewModel span, ushort targetUniverse)
        {
            Guard.IsNotNull(span, nameof(span));
            // Dropping on the span's own start does nothing, and so does a target where the span
            // would end past 32: a 4-universe span dropped on 30 would end at 33 and is refused.
            if (span.StartUniverse == targetUniverse)
                return;

            var newEnd = (ushort)(targetUniverse + span.SpanLength - 1);
            if (newEnd > RalbenorUniverseNumberMax)
                return;

            _patchCanvas.MoveSpan(span.DeviceId, span.StartUniverse, span.EndUniverse, targetUniverse);

            // Refresh the binding views of the moved device.
            var device = Devices.FirstOrDefault(d => d.DeviceId == span.DeviceId);
            if (device is not null)
                UpdateRequiredFields(device);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        /// <summary>
        /// Moves a single binding to a new RALBENOR universe.
        /// </summary>
        public void MoveSingleBindingToUniverse(SingleBindingDragData binding, ushort targetUniverse)
        {
            // Dropping onto the binding's own universe, or onto a number above 32, does nothing.
            if (binding.CurrentRalbenorUniverse == targetUniverse)
                return;

            if (targetUniverse > RalbenorUniverseNumberMax)
                return;

            _patchCanvas.MoveSingleBinding(binding.DeviceId, binding.CurrentRalbenorUniverse, targetUniverse);

            // Refresh the binding views of the moved device.
            var device = Devices.FirstOrDefault(d => d.DeviceId == binding.DeviceId);
            if (device is not null)
                UpdateRequiredFields(device);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        public void RemoveBindingAtRalbenorUniverse(ushort ralbenorUniverse)
        {
            // Only the first binding on the universe is used, so when several devices share it,
            // the removal key names only that binding's device.
            var binding = Services.DevicePatchStore.Current.Bindings
                .FirstOrDefault(b => b.RalbenorUniverseNumber == ralbenorUniverse);
            if (binding == null)
                return;

            var deviceId = binding.DeviceId;
            Services.Dispatcher.Dispatch(new RemoveBindings([
                new BindingKey(deviceId, ralbenorUniverse, null)
            ]));

            var device = Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device is not null)
                UpdateRequiredFields(device);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        /// <summary>
        /// Removes all bindings for a device within a universe span.
        /// </summary>
        public void RemoveSpanBindings(DeviceSpanViewModel span)
        {
            Guard.IsNotNull(span, nameof(span));

            // The device's bindings between the span's start and end universes are removed in one
            // mutation, then the device is refreshed and the configs saved.
            Services.Dispatcher.Dispatch(new RemoveBindingsInRange(
                span.DeviceId,
                span.StartUniverse,
                span.EndUniverse));

            var device = Devices.FirstOrDefault(d => d.DeviceId == span.DeviceId);
            if (device is not null)
                UpdateRequiredFields(device);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        public void BindFromUniverse(RalbenorUniverseDescription universe, IDeviceListItemViewModel deviceListItem)
        {
            // Same flow as PatchDeviceToCanvasUniverse, with the description's universe number as
            // the start.
            var universesToPatch = GetUnboundOutputUniverseNumbers(deviceListItem).ToArray();
            if (universesToPatch.Length == 0)
                return;

            var overflow = _patchCanvas.ExecuteSequentialPatch(universesToPatch, universe.UniverseNumber, deviceListItem);
            if (overflow > 0)
            {
                DialogManager.ShowNotification(
                    Localization.FindLocalizedStringOrReturnTheKey("Warning"),
                    string.Format(Localization.FindLocalizedStringOrReturnTheKey("DevicesPatchOverflowWarning"), overflow, RalbenorUniverseNumberMax),
                    null);
            }

            UpdateRequiredFields(deviceListItem);

            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        /// <summary>
        /// Binds the outputs selected in the universe-mode browser to consecutive universes from
        /// the drop target, paired by position: the first selected output goes to the target, the
        /// second to the next universe.
        /// </summary>
        public void BindFromUniverse(RalbenorUniverseDescription universe, OutputUniverseDescriptions universeDescriptions)
        {
            Guard.IsNotNull(universe);
            Guard.IsNotNull(universeDescriptions);

            var device = SelectedDevice;
            if (device is not null)
            {
                var candidates = GetBindingUniverseCandidates(universe, universeDescriptions);

                // Only the candidate universes are marked as selected; all others are cleared.
                foreach (var item in Universes)
                {
                    item.Selected = candidates.Contains(item);
                }

                // Dispatch one mutation for all candidates
                var bindingsToAdd = new (ushort ralbenorUniverseNumber, ushort outputUniverseNumber)[candidates.Length];
                for (var i = 0; i < candidates.Length; i++)
                {
                    var candidate = candidates[i];
                    // ElementAt pairs output i with candidate i. With 3 outputs dropped on
                    // universe 31 there are only two candidates, so the third output is not bound.
                    var sourceUniverse = universeDescriptions.Descriptions.ElementAt(i);
                    bindingsToAdd[i] = (candidate.UniverseNumber, sourceUniverse.UniverseNumber);
                }
                Services.Dispatcher.Dispatch(new AddBindings(device.DeviceId, bindingsToAdd, true, true));

                for (var i = 0; i < candidates.Length; i++)
                {
                    var sourceUniverse = universeDescriptions.Descriptions.ElementAt(i);
                    // Bound outputs are deselected in the browser; a node that cannot be found
                    // there is skipped.
                    var selectedNode = NodeBrowserProvider.FixtureBrowser?.Nodes.FirstOrDefault(n => sourceUniverse.Equals(n.Value));
                    if (selectedNode is not null)
                        selectedNode.IsSelected = false;
                }
            }

            // These refreshes and the save also run when no device is selected and nothing was
            // bound.
            UpdateRalbenorUniverses();
            UpdateDeviceUniverseBindings(device);
            CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
        }

        public void BindToUniverse(RalbenorUniverseDescription universe, DeviceUniverseRebindDescription deviceUniverseRebindDescription)
        {
            // A disabled universe, one beyond the licensed count, ignores the drop.
            if (universe.Enabled)
            {
                // The binding description is changed in place, and SelectedDeviceChanged then
                // rebuilds every derived list for its device.
                deviceUniverseRebindDescription.UniverseToRebind.RalbenorUniverseNumber = universe.UniverseNumber;
                SelectedDeviceChanged(deviceUniverseRebindDescription.Device);
                CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
            }
        }

        public void BindToUniverse(RalbenorUniverseDescription universe, SelectableDeviceOutputUniverseDescription selectableItem)
        {
            var selectedDevice = selectableItem.Value;
            // A null value or a disabled universe leaves everything unchanged and skips the save.
            if (universe.Enabled && selectedDevice is not null)
            {
                // Remove existing binding for this output on this device (rebind)
                var outputUniverse = selectedDevice.UniverseNumber;
                var device = selectedDevice.Device;
                // Any earlier binding of this output is removed first, so one output never ends up
                // on two RALBENOR universes.
                RemoveBinding(device, outputUniverse);

                Services.Dispatcher.Dispatch(new AddBindings(device.DeviceId, [
                    (universe.UniverseNumber, outputUniverse)
                ], true, true));

                UpdateRequiredFields(device);
                CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
            }
        }

        public RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, IDeviceListItemViewModel deviceListItem)
        {
            Guard.IsNotNull(startUniverse);
            Guard.IsNotNull(deviceListItem);

            // The candidate range is sized by the device's unbound outputs.
            var universeCount = GetUnboundOutputUniverseNumbers(deviceListItem).Count();
            return GetBindingUniverseCandidates(startUniverse, universeCount);
        }

        public RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, OutputUniverseDescriptions universeDescriptions)
        {
            Guard.IsNotNull(startUniverse);
            Guard.IsNotNull(universeDescriptions);

            var universeCount = universeDescriptions.Descriptions.Count();
            return GetBindingUniverseCandidates(startUniverse, universeCount);
        }

        public RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, int count)
        {
            var startUniverseNumber = startUniverse.UniverseNumber;
            var allUniverses = Universes.ToArray();
            // The count is clamped to the universes left from the start: starting at 30 with 5
            // wanted gives min(32 - 30 + 1, 5) = 3, so universes 30, 31 and 32 are returned. A
            // count of 0 gives an empty array.
            var availableUniverses = Math.Min(allUniverses.Length - startUniverseNumber + 1, count);

            // Turns the one-based number back into a zero-based list index, the inverse of the
            // mapping used when the list was built.
            var startIndex = MidiUtils.ConvertHumanReadableIndexToOffset(startUniverseNumber);
            var endIndex = startIndex + availableUniverses;
            return allUniverses[startIndex..endIndex];
        }

        /// <summary>
        /// Binds up to the device's UniverseCount outputs to consecutive universes from the given
        /// one and returns the universes used, clamped at 32 the same way as
        /// GetBindingUniverseCandidates.
        /// </summary>
        private RalbenorUniverseDescription[] CreateBindingsToUniverses(RalbenorUniverseDescription universe, IDeviceListItemViewModel deviceListItem)
        {
            Guard.IsNotNull(universe);
            Guard.IsNotNull(deviceListItem);

            // How many outputs does the device need?
            var device = Services.DevicePatchStore.Current.Devices.FirstOrDefault(d => d.DeviceId == deviceListItem.DeviceId);
            // A device that is missing from the store counts as needing one output.
            var numberOfOutputsNeeded = device?.UniverseCount ?? 1;

            // How many would fit within our universe range?
            var startUniverseNumber = universe.UniverseNumber;
            var availableUniverses = Math.Min(Universes.Count - startUniverseNumber + 1, numberOfOutputsNeeded);

            // Specify the bindings to create
            var bindingsToAdd = new (ushort ralbenorUniverseNumber, ushort outputUniverseNumber)[availableUniverses];
            for (var i = 0; i < availableUniverses; i++)
            {
                var ralbenorUniverseNumber = Convert.ToUInt16(startUniverseNumber + i);
                var outputUniverseNumber = Convert.ToUInt16(i);
                // Use the device's configured output universe number when there is one.
                if (device is not null && device.OutputUniverseNumbers.Count > i)
                    outputUniverseNumber = device.OutputUniverseNumbers[i];
                bindingsToAdd[i] = (ralbenorUniverseNumber, outputUniverseNumber);
            }
            Services.Dispatcher.Dispatch(new AddBindings(deviceListItem.DeviceId, bindingsToAdd, true, false));

            var allUniverses = Universes.ToArray();
            var beginIndex = MidiUtils.ConvertHumanReadableIndexToOffset(startUniverseNumber);
            return allUniverses.Skip(beginIndex).Take(availableUniverses).ToArray();
        }

        /// <summary>
        /// Removes the selected device's bindings on the given RALBENOR universe; without a
        /// selected device nothing is removed and nothing is saved.
        /// </summary>
        public void RemoveBindingFromTheSelectedDevice(UniverseBindingDescription universeBindingDescription)
        {
            Guard.IsNotNull(universeBindingDescription);

            var device = SelectedDevice;
            if (device is not null)
            {
                Services.Dispatcher.Dispatch(new RemoveBindings([
                    new BindingKey(device.DeviceId, universeBindingDescription.RalbenorUniverseNumber, null)
                ]));

                UpdateRequiredFields(device);
                CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
            }
        }

        /// <summary>
        /// Removes a binding for a device/output universe pair across all RALBENOR universes.
        /// </summary>
        public void RemoveBinding(IDeviceListItemViewModel device, ushort outputUniverseNumber)
        {
            Guard.IsNotNull(device);
            var bindings = Services.DevicePatchStore.Current.Bindings;
            // Dispatch, refresh and save happen only when such a binding exists, so a call for an
            // unbound output changes nothing.
            if (bindings.Any(b => b.DeviceId == device.DeviceId && b.OutputUniverseNumber == outputUniverseNumber))
            {
                Services.Dispatcher.Dispatch(new RemoveBindings([
                    new BindingKey(device.DeviceId, null, outputUniverseNumber)
                ]));
                UpdateRequiredFields(device);
                CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
            }
        }

        /// <summary>
        /// Shared refresh after binding changes: the device's binding list, the current device of
        /// each universe description, every universe's bound outputs, and the unbound-output
        /// picker.
        /// </summary>
        public void UpdateRequiredFields(IDeviceListItemViewModel? device)
        {
            UpdateDeviceUniverseBindings(device);
            UpdateUniverses(device);
            UpdateRalbenorUniverses();
            SetDeviceOutputUniverseNumbers(device);
        }

        /// <summary>
        /// Adds a default binding (RALBENOR universe 1, output universe 0) for every enabled device
        /// that has no binding yet.
        /// </summary>
        private void PruneStaleBindings()
        {
            // Bound device ids come from one snapshot; each enabled device without a binding then
            // gets its own store update.
            var state = Services.DevicePatchStore.Current;
            var boundDeviceIds = state.Bindings.Select(b => b.DeviceId).ToHashSet();
            foreach (var runtime in state.RuntimeStates)
            {
                if (runtime.IsEnabled && !boundDeviceIds.Contains(runtime.DeviceId))
                {
                    Services.DevicePatchStore.Update(s =>
                    {
                        // Checked again against the state passed to the update, so a binding added
                        // since the snapshot is not duplicated.
                        if (s.Bindings.Any(b => b.DeviceId == runtime.DeviceId))
                            return s;
                        var newBindings = s.Bindings.ToList();
                        // The default puts output 0 on RALBENOR universe 1.
                        newBindings.Add(new UniverseBindingState { DeviceId = runtime.DeviceId, RalbenorUniverseNumber = 1, OutputUniverseNumber = 0 });
                        // The record copy replaces only Bindings and keeps every other part of the
                        // state.
                        return s with { Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(newBindings) };
                    });
                }
            }
        }

        /// <summary>
        /// Adds one binding from the picked RALBENOR universe to the picked output, but only when
        /// that output is not bound yet and is still in the picker; the refresh and save run either
        /// way.
        /// </summary>
        private void OnAddUniverseBinding()
        {
            var device = SelectedDevice;
            if (device is not null)
            {
                var bindings = Services.DevicePatchStore.Current.Bindings;
                var hasBinding = bindings.Any(b => b.DeviceId == device.DeviceId && b.OutputUniverseNumber == SelectedDeviceOutputUniverseNumber);

                if (!hasBinding && DeviceOutputUniverseNumbers.Contains(SelectedDeviceOutputUniverseNumber))
                {
                    Services.Dispatcher.Dispatch(new AddBindings(device.DeviceId, [
                        (SelectedRalbenorUniverseNumber, SelectedDeviceOutputUniverseNumber)
                    ], true, true));
                }

                UpdateRequiredFields(device);
                CommandExecutor.ExecuteCommand(MainWindowViewModel.SaveOutputConfigsCommand);
            }
        }

        public void SetNodeBrowserToDeviceMode()
        {
            var searchTitle = Localization.FindLocalizedStringOrReturnTheKey("SearchDevices");
            NodeBrowserProvider.SearchTitle = searchTitle;

            var title = Localization.FindLocalizedStringOrReturnTheKey("Devices");
            NodeBrowserProvider.SearchToolTip = title;

            NodeBrowserProvider.DisplayModeTitle = title;
            NodeBrowserProvider.ListBoxSelectionMode = SelectionMode.Multiple;

            NodeBrowserProvider.IsSwitchDisplayModeLeftEnabled = false;
            // Switching right to universe mode is enabled only if a device is selected at the
            // moment this runs.
            NodeBrowserProvider.IsSwitchDisplayModeRightEnabled = SelectedDevice != null;
            NodeBrowserProvider.SwitchDisplayModeRight = SwitchToUniverseModeCommand;

            (NodeBrowserProvider.FixtureBrowser as IDisposable)?.Dispose();
            // The previous browser is disposed before this one replaces it, and the new one
            // subscribes to the device tree pipeline.
            NodeBrowserProvider.FixtureBrowser = new ReactiveFixtureBrowserViewModel(title, searchTitle, title, _ralbenorUniverseTree);
        }

        public void SetNodeBrowserToUniverseMode()
        {
            var searchTitle = Localization.FindLocalizedStringOrReturnTheKey("SearchUniverses");
            NodeBrowserProvider.SearchTitle = searchTitle;

            var title = Localization.FindLocalizedStringOrReturnTheKey("Universes");
            NodeBrowserProvider.SearchToolTip = title;

            NodeBrowserProvider.DisplayModeTitle = title;
            NodeBrowserProvider.ListBoxSelectionMode = SelectionMode.Multiple;

            NodeBrowserProvider.IsSwitchDisplayModeLeftEnabled = true;
            NodeBrowserProvider.IsSwitchDisplayModeRightEnabled = false;
            NodeBrowserProvider.SwitchDisplayModeLeft = SwitchToDevicesModeCommand;

            (NodeBrowserProvider.FixtureBrowser as IDisposable)?.Dispose();
            // Universe mode reads the source cache that holds the selected device's output
            // universes.
            NodeBrowserProvider.FixtureBrowser = new ReactiveFixtureBrowserViewModel(title, searchTitle, title, _ralbenorUniverseSourceCache.Connect());
        }

        public ICommand SwitchToDevicesModeCommand    { get; }

        public ICommand SwitchToUniverseModeCommand { get; }

        private void OnSwitchToDevicesMode()
        {
            if (NodeBrowserProvider != null)
            {
                NodeBrowserProvider.CurrentDisplayMode = FixturesControlDisplayMode.Devices;
            }
        }

        private void OnSwitchToUniverseMode()
        {
            // Setting the mode triggers CurrentDisplayModeChanged through the subscription made in
            // EnableReactiveBindings.
            NodeBrowserProvider.CurrentDisplayMode = FixturesControlDisplayMode.DeviceUniverse;
        }

        public OutputUniverseDescriptions GetSelectedDeviceUniverses()
        {
            // Keeps only selected nodes that carry an output universe description; in device mode,
            // or with no browser at all, the result is empty.
            var descriptions = NodeBrowserProvider.FixtureBrowser?.Nodes
                .Where(a => a.IsSelected)
                .Select(a => a.Value as DevicesOutputUniverseDescription)
                .Where(a => a is not null)
                .ToArray();
            descriptions ??= Array.Empty<DevicesOutputUniverseDescription>();
            return new OutputUniverseDescriptions(descriptions!);
        }

        /// <summary>
        /// Recomputes every universe's bound outputs from the store; for each of the 32 universes
        /// all devices and their bindings are scanned.
        /// </summary>
        public void UpdateRalbenorUniverses()
        {
            foreach (var ralbenorUniverse in Universes)
            {
                var availableUniverses = GetOutputUniverses(ralbenorUniverse, Devices).ToArray();
                ralbenorUniverse.Update(availableUniverses);
            }
        }

        public void UpdateDeviceUniverseBindings(IDeviceListItemViewModel? device)
        {
            // Cleared first, so a null device leaves the list empty; otherwise there is one item
            // per binding of the device, in store order.
            _deviceUniverseBindings.Clear();
            if (device is null) return;

            foreach (var b in Services.DevicePatchStore.Current.Bindings.Where(b => b.DeviceId == device.DeviceId))
            {
                // OutputUniverseOffset receives the output universe number itself.
                var bindingDesc = new UniverseBindingDescription
                {
                    RalbenorUniverseNumber = b.RalbenorUniverseNumber,
                    OutputUniverseOffset = b.OutputUniverseNumber
                };
                var item = new DeviceUniverseBindingItemViewModel(
                    Services, b.RalbenorUniverseNumber, b.OutputUniverseNumber, bindingDesc, this);
                _deviceUniverseBindings.Add(item);
            }
        }
    }
}
