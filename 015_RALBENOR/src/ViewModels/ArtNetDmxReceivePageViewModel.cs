using RALBENOR.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using DynamicData.Binding;
using RALBENOR.Data;
using RALBENOR.Data.Models.Network;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Models;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Models.Universe;
using RALBENOR.Output.DmxInput;
using RALBENOR.Services;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using OxyPlot;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RalvoVo.Contracts.Analytics;

namespace RALBENOR.ViewModels
{
    /// <summary>
    /// ViewModel for the Art-Net/DMX receive page. Listens on the selected input device, lists the
    /// nodes that send data, shows the selected node's universe and keeps a history buffer
    /// used to plot selected channels over time.
    /// </summary>
    public partial class ArtNetDmxReceivePageViewModel : RalbenorBaseViewModel, IArtNetDmxReceivePageViewModel
    {
        /// <summary>
        /// Standard Art-Net UDP port that the listening interface is opened on.
        /// </summary>
        private const ushort ArtNetPort = 6454;

        /// <summary>
        /// Sets the plot timer period: Math.Ceiling(1000 / 20) gives a 50 ms tick.
        /// </summary>
        private readonly int _updatesPerSecond = 20;

        /// <summary>
        /// Divisor of <see cref="_updatesPerSecond"/> that sets how often a received universe is redrawn.
        /// </summary>
        private readonly int _receiveSpeed = 7;

        private readonly IDmxInputService _dmxInputService;
        private IUniverse? _previousUniverse = null;
        private System.Net.IPAddress? _activeArtNetInterface;

        private readonly List<IUniverse> _universesForPlotFromHistoryResult = [];

        [Reactive] private uint _selectChannelsCount;
        [Reactive] private bool _showSelectChannelsCountTip;
        private readonly IMainWindowViewModel _mainWindowViewModel;
        [Reactive] private bool _holdPlotsFromUpdating;
        [Reactive] private byte _net;
        [Reactive] private byte _subnet;
        [Reactive] private byte _universeNumber;
        [Reactive] private DateTimeOffset _receivedAt;
        [Reactive] private UniverseViewModel _universe;
        private readonly ObservableCollection<UniverseChannel> _selectedUniverseChannels;
        [Reactive] private UniverseChannel _selectedUniverseChannel;

        /// <summary>
        /// Per-channel history committed by the most recent plot-update tick.
        /// </summary>
        private ConcurrentDictionary<UniverseChannel, IEnumerable<DataPoint>> _universeChannelHistoryValues;

        /// <summary>
        /// Universe input device selections. This list only contains Art-Net Input Devices and
        /// Serial Input Devices (from serial port supported device)
        /// </summary>
        [Reactive] private ReadOnlyObservableCollection<IUniverseInputDeviceDescription> _universeInputDeviceDescriptions;

        [Reactive] private IUniverseInputDeviceDescription _selectedUniverseInputDeviceDescription;

        /// <summary>
        /// The measured update rate (in Hz) of the selected node's universe. 0 when no node is selected.
        /// </summary>
        [Reactive] private double _universeUpdateSpeedHz;

        private SelectableItem<NodeDescription>? _nodeSelected;

        /// <summary>
        /// Nodes (source and universe) that input was received from.
        /// </summary>
        [Reactive]private ObservableCollection<SelectableItem<NodeDescription>> _nodes = [];

        private List<IUniverse> _history;
        private readonly object _historyLock = new();
        /// <summary>
        /// Number of received universes to store in history.
        /// </summary>
        private uint _historySize = 4096;
        /// <summary>
        /// Max number of channels supported for plotting history data.
        /// </summary>
        private readonly uint _channelPlotsMaxSupported = 1;
        /// <summary>
        /// The current plots history (window) that can be plotted. Derived from <see cref="_historyPlotWindowSeconds"/>
        /// </summary>
        private TimeSpan _historyPlotWindow;

        /// <summary>
        /// Seconds of history shown on the plots.
        /// </summary>
        [Reactive] private ushort _historyPlotWindowSeconds;
        private readonly ushort _historyPlotWindowSecondsMin = 2;
        private readonly ushort _historyPlotWindowSecondsMax = 60;

        /// <summary>
        /// Start plots history time for selected channel values.
        /// <para/>Time is formatted as Local time (derived from Utc time).
        /// </summary>
        [Reactive] private DateTimeOffset _channelValuesStart;
        /// <summary>
        /// End plots history time for selected channel values.
        /// <para/>Time is formatted as Local time (derived from Utc time).
        /// </summary>
        [Reactive] private DateTimeOffset _channelValuesEnd;

        /// <summary>
        /// Counts received universes so only every n-th one is redrawn.
        /// </summary>
        private int _fillUniverseCommandCounter = -1;

        private bool _updateChannelValuesIsBusy;

        private readonly Dictionary<UniverseChannel, List<DataPoint>> _universeChannelHistoryResult = new();

        public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;
        public ObservableCollection<UniverseChannel> SelectedUniverseChannels => _selectedUniverseChannels;

        public IEnumerable<KeyValuePair<UniverseChannel, IEnumerable<DataPoint>>> UniverseChannelHistoryValues =>
            _universeChannelHistoryValues;

        public SelectableItem<NodeDescription> NodeSelected
        {
            get => _nodeSelected!;
            // The prior item is cleared before the new one is assigned, so at most one node shows
            // as selected.
            set
            {
                if (_nodeSelected != null)
                {
                    // Unselect prior
                    _nodeSelected.IsSelected = false;
                }

                this.RaiseAndSetIfChanged(ref _nodeSelected, value);
                if (_nodeSelected != null)
                {
                    // Mark next as selected
                    _nodeSelected.IsSelected = true;
                }
            }
        }

        public IEnumerable<IUniverse> History => _history;

        public uint HistorySize
        {
            get => _historySize;
            set
            {
                _historySize = value;
            }
        }

        public uint ChannelPlotsMaxSupported => _channelPlotsMaxSupported;
        public TimeSpan HistoryPlotWindow
        {
            get => _historyPlotWindow;
            set
            {
                _historyPlotWindow = value;
            }
        }

        public ushort HistoryPlotWindowSecondsMin => _historyPlotWindowSecondsMin;
        public ushort HistoryPlotWindowSecondsMax => _historyPlotWindowSecondsMax;

        public ICommand ClearNodesCommand { get; private set; }
        public ICommand ClearHistoryCommand { get; private set; }

        public ICommand FillUniverseCommand { get; private set; }

        public ICommand SetHistoryPlotWindowFromSecondsCommand { get; private set; }

        public ICommand SetHistoryWindowSizeCommand { get; private set; }

        /// <summary>
        /// The standard Art-Net port, shown as the default by the input device settings.
        /// </summary>
        public ushort ArtNetDefaultPort => ArtNetPort;

        /// <summary>
        /// Puts the selected Art-Net input device's port back to <see cref="ArtNetDefaultPort"/>.
        /// </summary>
        public ICommand SetArtNetDefaultPortToSelectedInputDeviceCommand { get; private set; }

        public ICommand SetShowSelectChannelsCountTipCommand => _setShowSelectChannelsCountTipCommand;

        public ICommand UpdateSelectedChannelValuesCommand { get; private set; }

        public ICommand ChangeColorForSelectedUniverseChannelsCommand => _changeColorForSelectedUniverseChannelsCommand;

        public ICommand CleanSelectedUniverseChannelsCommand => _cleanSelectedUniverseChannelsCommand;

        private IDmxInputService DmxInputService => _dmxInputService;


        /// <summary>
        /// Order matters: the universe and the selected-channels collection must exist before the
        /// change handlers subscribe. The commands must exist before the handlers too, because
        /// WhenAnyValue fires at once on subscription and runs them. Input devices are set up last
        /// so that selecting the first device starts listening with the handlers already wired.
        /// </summary>
        public ArtNetDmxReceivePageViewModel(DependencyInjection.ViewModelServices services, bool startPlotUpdatingTimer = true) : base(services)
        {
            UiLogger.LogInfo($"ArtNetDmxReceivePageViewModel");

            _mainWindowViewModel = Services.MainWindowViewModel;
            Guard.IsNotNull(MainWindowViewModel);
            _dmxInputService = App.ServiceProvider.GetRequiredService<IDmxInputService>();

            InitTestUniverse();
            _selectedUniverseChannels = new ObservableCollection<UniverseChannel>();
            InitVars();
            InitCommands();
            _changeColorForSelectedUniverseChannelsCommand = CreateChangeColorForSelectedUniverseChannelsCommand();
            _cleanSelectedUniverseChannelsCommand = CreateCleanSelectedUniverseChannelsCommand();
            _setShowSelectChannelsCountTipCommand = CreateSetShowSelectChannelsCountTipCommand();
            InitChangeHandlers();

            // Execute initial commands
            CommandExecutor.ExecuteCommand(SetHistoryPlotWindowFromSecondsCommand, HistoryPlotWindowSeconds);
            CommandExecutor.ExecuteCommand(SetHistoryWindowSizeCommand);
            CommandExecutor.ExecuteCommand(SetShowSelectChannelsCountTipCommand);

            InitInputDevices();

            if (startPlotUpdatingTimer)
            {
                // Ticks run on the task pool, not the UI thread, so the work they start marshals
                // UI changes through TimingProvider. Passing false for startPlotUpdatingTimer
                // leaves ticks to be driven by hand.
                Observable.Interval(TimeSpan.FromMilliseconds(Math.Ceiling(1000d / _updatesPerSecond)), RxApp.TaskpoolScheduler)
                    .Subscribe(OnUpdateTimerTick)
                    .AddToCompositeDisposable(Disposables);
            }
        }

        private void OnUpdateTimerTick(long _)
        {
            UpdateNodesAndHistory();
            CommandExecutor.ExecuteCommand(UpdateSelectedChannelValuesCommand);
        }

        public override void Dispose()
        {
            GC.SuppressFinalize(this);
            base.Dispose();
        }

        #region Initializers

        private void InitTestUniverse()
        {
            Universe = new UniverseViewModel(0);
        }

        private void InitVars()
        {
            SelectChannelsCount = 1;

            HistoryPlotWindowSeconds = 33; // default

            _history = [];
            _universeChannelHistoryValues = new ConcurrentDictionary<UniverseChannel, IEnumerable<DataPoint>>();
        }

        private void InitInputDevices()
        {
            // Get input devices
            var universeInputDevices = new List<IUniverseInputDeviceDescription>();
            IEnumerable<IDeviceDescription>? artnetInputDevices = Services.OutputService.GetArtNetInputDevices();
            if (artnetInputDevices != null)
            {
                var inputDeviceDetailsCombinations =
                    artnetInputDevices.Select(o => new ArtNetUniverseInputDeviceDescription(o as ArtNetDeviceDescription, "RALBENOR"));
                universeInputDevices.AddRange(inputDeviceDetailsCombinations);
            }

            var serialInputDevices = Services.OutputService.GetDmxInputDevices();
            if (serialInputDevices != null)
            {
                var serialInputDevicesCombinations =
                    serialInputDevices.OfType<DmxInputDeviceDescription>()
                    .Select(o => new DmxUniverseInputDeviceDescription(o));
                universeInputDevices.AddRange(serialInputDevicesCombinations);
            }

            UniverseInputDeviceDescriptions = new ReadOnlyObservableCollection<IUniverseInputDeviceDescription>(new(universeInputDevices));

            // With no input devices, nothing is selected and no listener or serial input is
            // started.
            if (UniverseInputDeviceDescriptions.Any())
            {
                // When setting the object reference, is hooked up to ArtNetReceiver. Resulting in auto starting the receiver
                SelectedUniverseInputDeviceDescription = UniverseInputDeviceDescriptions.First();
            }
        }

        /// <summary>
        /// Wires up reactive handlers for the history plot window seconds, the selected universe
        /// channels, the selected node, the selected input device and the plot hold.
        /// </summary>
        private void InitChangeHandlers()
        {
            this.WhenAnyValue(o => o.HistoryPlotWindowSeconds)
                .Subscribe(OnHistoryPlotWindowSecondsChanged)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(o => o.HistoryPlotWindowSeconds)
                .Subscribe((_) => CommandExecutor.ExecuteCommand(SetHistoryWindowSizeCommand))
                .AddToCompositeDisposable(Disposables);

            SelectedUniverseChannels.ToObservableChangeSet()
                .Subscribe(OnSelectedUniverseChannelsChanged)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(o => o.NodeSelected)
                .Subscribe(OnNodeSelected)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(o => o.SelectedUniverseInputDeviceDescription)
                .Where(o => o != null)
                .Subscribe(OnSelectedUniverseInputDeviceDescription)
                .AddToCompositeDisposable(Disposables);

            // Skip(1) keeps the value present at subscription from being tracked, so only user
            // toggles are reported.
            this.WhenAnyValue(o => o.HoldPlotsFromUpdating)
                // Skip initial value as it is handled in the initializer
                .Skip(1)
                .Subscribe(holdActive =>
                    Track(AnalyticsEvents.HoldToggled, "playback", new Dictionary<string, object> { ["enabled"] = holdActive }))
                .AddToCompositeDisposable(Disposables);

            // Skip(1) drops the initial value; the null filter keeps resets done on device change
            // or clear from being tracked as a selection.
            this.WhenAnyValue(o => o.NodeSelected)
                .Skip(1)
                .Where(o => o != null)
                .Subscribe(_ => Track(AnalyticsEvents.SourceNodeSelected, "input_device"))
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Switches the input service to the selected device: stops the prior Art-Net interface
        /// and serial input, then starts listening on the new one and resets nodes and history.
        /// </summary>
        private void OnSelectedUniverseInputDeviceDescription(IUniverseInputDeviceDescription description)
        {
            // The prior interface is removed before a new one is added, so only one Art-Net
            // interface listens at a time.
            if (_activeArtNetInterface != null)
            {
                DmxInputService.RemoveListeningInterface(_activeArtNetInterface);
                _activeArtNetInterface = null;
            }

            DmxInputService.RemoveSerialInput();
            // Clearing the store stops universes from the prior device from showing up as nodes
            // for the new one.
            DmxInputService.SnapshotStore.Clear();

            string kind = "other";
            if (description is ArtNetUniverseInputDeviceDescription { InputDevice: ArtNetDeviceDescription artNetDevice })
            {
                // IPAddress.Parse throws FormatException if the device reports an address or mask
                // that is not valid.
                var address = IPAddress.Parse(artNetDevice.NetworkAddress);
                var mask = IPAddress.Parse(artNetDevice.NetworkMask);
                DmxInputService.AddListeningInterface(address, mask, ArtNetPort);
                _activeArtNetInterface = address;
                kind = "artnet";
            }
            else if (description is DmxUniverseInputDeviceDescription dmxDescription)
            {
                var receiver = Services.OutputService.CreateReceiver(dmxDescription.InputDevice);
                DmxInputService.AddSerialInput(receiver);
                kind = "dmx_usb";
            }

            // Nodes and history belong to the prior device, so they are reset here.
            NodeSelected = null!;
            Nodes = [];
            lock (_historyLock) { _history.Clear(); }

            Track(AnalyticsEvents.InputDeviceChanged, "input_device", new Dictionary<string, object> { ["kind"] = kind });
        }

        /// <summary>
        /// Adds newly seen active nodes to <see cref="Nodes"/> and appends the selected node's
        /// current universe to the history buffer.
        /// </summary>
        private void UpdateNodesAndHistory()
        {
            foreach (ushort universeId in DmxInputService.ActiveUniverses)
            {
                var snapshot = DmxInputService.SnapshotStore.TryGet(universeId);
                // Skips universes with no snapshot and those that IsActive(2000) reports as not
                // active, so stale sources are not listed.
                if (snapshot == null || !snapshot.IsActive(2000))
                {
                    continue;
                }

                string source = snapshot.Source;
                // A node is keyed by source and universe id, compared ordinally. Empty sources are
                // never listed, but their data can still reach history if the selected node
                // matches.
                if (!string.IsNullOrEmpty(source) &&
                    Nodes.FirstOrDefault(o => o.Value.Source.Equals(source, StringComparison.Ordinal) &&
                                              o.Value.UniverseId.Equals(universeId)) == null)
                {
                    TimingProvider.ExecuteInUIThreadAsync(() =>
                    {
                        var node = new SelectableItem<NodeDescription>(new NodeDescription(source, universeId));
                        Nodes.Add(node);

                        var orderedNodes = Nodes
                            .Where(o => o?.Value != null)
                            .OrderBy(o => o.Value.Source)
                            .ThenBy(o => o.Value.UniverseId);
                        // The collection is rebuilt in sorted order (source, then universe id) instead
                        // of inserting in place. The constructor materialises the query before the
                        // property is replaced.
                        Nodes = new ObservableCollection<SelectableItem<NodeDescription>>(orderedNodes);

                        // The first node that appears is auto-selected.
                        if (NodeSelected == null)
                        {
                            NodeSelected = node;
                        }
                    }, CancellationToken.None).GetAwaiter().GetResult();
                }

                var selectedNode = NodeSelected?.Value;
                if (selectedNode != null &&
                    selectedNode.Source.Equals(source, StringComparison.Ordinal) &&
                    selectedNode.UniverseId.Equals(universeId))
                {
                    var universe = new RALBENOR.Data.Models.Network.Universe
                    {
                        Id = universeId,
                        Source = source,
                        ReceivedAtUtc = DateTimeOffset.UtcNow
                    };
                    snapshot.CopyTo(universe.Channels);
                    lock (_historyLock)
                    {
                        _history.Add(universe);

                        // Drops the oldest entries first. A smaller HistorySize takes effect on the
                        // next append, when the buffer is trimmed all at once.
                        while (_history.Count > HistorySize)
                        {
                            _history.RemoveAt(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the history plot window to match the new seconds value.
        /// </summary>
        private void OnHistoryPlotWindowSecondsChanged(ushort newSeconds)
        {
            CommandExecutor.ExecuteCommand(SetHistoryPlotWindowFromSecondsCommand, newSeconds);
        }

        /// <summary>
        /// Recolors the selected universe channels whenever the collection changes.
        /// </summary>
        private void OnSelectedUniverseChannelsChanged(DynamicData.IChangeSet<UniverseChannel> changeSet)
        {
            CommandExecutor.ExecuteCommand(ChangeColorForSelectedUniverseChannelsCommand);
        }

        /// <summary>
        /// Clears the shown universe and the history when another node is selected.
        /// </summary>
        private void OnNodeSelected(SelectableItem<NodeDescription> node)
        {
            // FillUniverseCommand with null zeroes the shown channels and sets the universe id to
            // 0.
            CommandExecutor.ExecuteCommand(FillUniverseCommand, null);
            CommandExecutor.ExecuteCommand(ClearHistoryCommand);
        }

        #endregion // Initializers

        /// <summary>
        /// Gets universes input from history and returns the value. This value contains all history max window (possibly cutoff).
        /// </summary>
        /// <returns>Universes for plotting</returns>
        public virtual IEnumerable<IUniverse> GetUniversesForPlotFromHistory()
        {
            _universesForPlotFromHistoryResult.Clear();
            lock (_historyLock)
            {
                for (int index = 0; index < _history.Count; index++)
                {
                    // Return all values, then filter by TimeSpan in plot method used
                    var historyUniverse = _history[index];
                    _universesForPlotFromHistoryResult.Add(historyUniverse);
                }
            }

            return _universesForPlotFromHistoryResult;
        }

        #region Commands

        private readonly ICommand _changeColorForSelectedUniverseChannelsCommand;
        private readonly ICommand _cleanSelectedUniverseChannelsCommand;

        private void InitCommands()
        {
            CreateClearHistoryCommand();
            CreateClearNodesCommand();
            CreateFillUniverseCommand();
            CreateSetHistoryPlotWindowFromSecondsCommand();
            CreateSetHistoryWindowSizeCommand();
            CreateUpdateSelectedChannelsCommand();
            CreateSetArtNetDefaultPortToSelectedInputDeviceCommand();
        }

        private ICommand CreateChangeColorForSelectedUniverseChannelsCommand()
        {
            return BuildReactiveCommand(OnChangeColorForSelectedUniverseChannels);
        }

        private ICommand CreateCleanSelectedUniverseChannelsCommand()
        {
            return BuildReactiveCommand(ct => TimingProvider.ExecuteInUIThreadAsync(OnCleanSelectedUniverseChannels, ct));
        }

        /// <summary>
        /// Marks and colors the most recently selected channels (up to <see cref="SelectChannelsCount"/>)
        /// and clears the selection of all other universe channels.
        /// </summary>
        private void OnChangeColorForSelectedUniverseChannels()
        {
            // Reverse plus Take keeps the most recently added channels. For example, with a count
            // of 1 only the last added channel stays selected.
            var selectedChannels = SelectedUniverseChannels
                .Reverse()
                .Take(Convert.ToInt32(SelectChannelsCount))
                .ToList();

            foreach (var channel in selectedChannels)
            {
                // A channel that is already selected keeps its color, so colors do not flicker on
                // every change.
                if (!channel.IsSelected)
                {
                    channel.IsSelected = true;
                    channel.SelectedColor = new SolidColorBrush(ConstColors.Instance.GetRandomColor(), 1d);
                }
            }

            // The null-forgiving operator hides that this is null when no channel is selected.
            SelectedUniverseChannel = selectedChannels.FirstOrDefault()!;

            foreach (var channel in Universe.Channels)
            {
                if (!selectedChannels.Contains(channel))
                {
                    channel.IsSelected = false;
                    channel.SelectedColor = new SolidColorBrush(Colors.Transparent, 1d);
                }
            }
        }

        /// <summary>
        /// Removes channels that are no longer selected from <see cref="SelectedUniverseChannels"/>.
        /// </summary>
        private void OnCleanSelectedUniverseChannels()
        {
            for (int index = 0; index < Universe.Channels.Length; index++)
            {
                var channel = Universe.Channels[index];
                if (!channel.IsSelected)
                {
                    SelectedUniverseChannels.Remove(channel);
                }
            }
        }

        private readonly ICommand _setShowSelectChannelsCountTipCommand;
        private ICommand CreateSetShowSelectChannelsCountTipCommand()
        {
            return BuildReactiveCommand(() =>
            {
                var maxChannels = Services.LicenseGate.InputChannelsForSelection;
                ClaudeDebugLog.Write($"  [GateCheck] InputChannelsForSelection={maxChannels} caller=ArtNetDmxReceivePage");
                // Clamped because SelectChannelsCount is later passed through Convert.ToInt32,
                // which throws OverflowException above int.MaxValue.
                SelectChannelsCount = maxChannels > int.MaxValue ? int.MaxValue : maxChannels;
                // The tip shows when the allowed selection is one channel or none.
                ShowSelectChannelsCountTip = SelectChannelsCount <= 1;
            });
        }

        private void CreateUpdateSelectedChannelsCommand()
        {
            UpdateSelectedChannelValuesCommand = BuildReactiveCommand(OnUpdateSelectedChannelsAsync);
        }

        private void CreateClearNodesCommand()
        {
            var m = ReactiveCommand.Create(() =>
            {
                NodeSelected = null!;
                Nodes = [];
            });
            LogExceptions(m);
            ClearNodesCommand = m;
        }

        /// <summary>
        /// Clears the received history on a background thread.
        /// </summary>
        private void CreateClearHistoryCommand()
        {
            // Runs on the task pool; the lock keeps it from overlapping the tick that appends to _history.
            var m = ReactiveCommand.CreateFromTask(ct => Task.Run(() => { lock (_historyLock) { _history.Clear(); } }, ct));
            LogExceptions(m);
            ClearHistoryCommand = m;
        }    

        private void CreateSetHistoryWindowSizeCommand()
        {
            var m = ReactiveCommand.Create(() =>
            {
                // Four entries per second over the window, times 60, times the number of plottable
                // channels. With the default 33 s and one channel this is 4 * 33 * 60 * 1 = 7920.
                HistorySize = (uint)(4 * HistoryPlotWindowSeconds * 60 * ChannelPlotsMaxSupported);
            });
            LogExceptions(m);
            SetHistoryWindowSizeCommand = m;
        }

        private void CreateSetHistoryPlotWindowFromSecondsCommand()
        {
            var m = ReactiveCommand.Create<ushort>(seconds =>
            {
                HistoryPlotWindow = TimeSpan.FromSeconds(seconds);
            });
            LogExceptions(m);
            SetHistoryPlotWindowFromSecondsCommand = m;
        }

        private void CreateSetArtNetDefaultPortToSelectedInputDeviceCommand()
        {
            var m = ReactiveCommand.Create(() =>
            {
                if (SelectedUniverseInputDeviceDescription is ArtNetUniverseInputDeviceDescription artNetDescription)
                {
                    artNetDescription.Port = ArtNetPort;
                }
            });
            LogExceptions(m);
            SetArtNetDefaultPortToSelectedInputDeviceCommand = m;
        }

        private void CreateFillUniverseCommand()
        {
            var m = ReactiveCommand.Create<IUniverse>(OnFillUniverse);
            LogExceptions(m);
            FillUniverseCommand = m;
        }

        private static byte GetDmxValue(byte[] dmxData, ushort channel)
        {
            byte value = Convert.ToByte(0);
            // Data that is null, or an offset at or past the array end, yields 0 rather than
            // throwing.
            int offset = MidiUtils.ConvertHumanReadableIndexToOffset(channel);
            if (dmxData != null && offset < dmxData.Length)
            {
                value = dmxData[offset];
            }
            return value;
        }

        private void OnFillUniverse(IUniverse parameter)
        {
            ushort parameterId = 0;
            if (parameter != null)
            {
                // Splits the 15-bit Art-Net port address: bits 8–14 give the net, 4–7 the subnet
                // and 0–3 the universe. For example, 0x1234 gives net 18, subnet 3 and universe 4.
                byte net = Convert.ToByte((parameter.Id & 0x7F00) >> 8);
                byte subnet = Convert.ToByte((parameter.Id & 0x00F0) >> 4);
                byte universeNumber = Convert.ToByte((parameter.Id & 0x000F));

                Net = net;
                Subnet = subnet;
                UniverseNumber = universeNumber;

                // With a null parameter, Net, Subnet, UniverseNumber and ReceivedAt keep their
                // last values.
                DateTimeOffset receivedAt = TimingProvider.ConvertToLocalTime(parameter.ReceivedAtUtc);
                ReceivedAt = receivedAt;

                parameterId = parameter.Id;
            }

            // Only every n-th call redraws the universe to limit the work on the UI thread.
            _fillUniverseCommandCounter++;
            // Integer division: 20 / 7 = 2, so every second call redraws. The counter starts at
            // -1, so the first call, at 0, always redraws. Null calls advance the counter too.
            int updatesSkipCount = _updatesPerSecond / _receiveSpeed;
            if (_fillUniverseCommandCounter % updatesSkipCount != 0)
            {
                return;
            }

            // Refill the existing channel instances in place.
            var newRoot = Universe;
            newRoot.Id = parameterId;

            for (int i = 0; i < newRoot.Channels.Length; i++)
            {
                var channel = newRoot.Channels[i];

                byte dmxValue = GetDmxValue(parameter?.Channels, channel.Id);
                channel.Value = dmxValue;
                // Maps 0–255 to 0–1. For example, 128 gives about 0.502.
                channel.Opacity = dmxValue / (double)byte.MaxValue;
                channel.IsSelected = Universe.Channels![i].IsSelected;
            }

            // Same instance as before. It is assigned back so the universe property is set again.
            Universe = newRoot;
        }

        /// <summary>
        /// Refreshes the shown universe and the plotted history of the selected channels
        /// for the selected node, unless the plots are held or a refresh is still running.
        /// </summary>
        private async Task OnUpdateSelectedChannelsAsync(CancellationToken ct)
        {
            // Ticks can arrive while the previous refresh is still awaiting the UI thread. The
            // flag makes such ticks skip, and holding the plots freezes both the universe view and
            // the history shown.
            if (_updateChannelValuesIsBusy || HoldPlotsFromUpdating)
            {
                return;
            }

            _updateChannelValuesIsBusy = true;
            try
            {
                var utcNow = TimingProvider.GetNowUtc();
                // The window ends at the current time. With a 33 s window, universes received in the
                // last 33 s are plotted.
                var beginDate = utcNow - HistoryPlotWindow;

                IEnumerable<IUniverse> usefulUniverses = GetUniversesForPlotFromHistory();

                usefulUniverses = SelectUsefulUniversesFromHistory(usefulUniverses, beginDate, utcNow);

                await FillUniverseFromLatestAsync(usefulUniverses).ConfigureAwait(false);

                //Set globals for channel values
                UpdateUniverseUpdateSpeedHz();

                // Drops deselected channels from SelectedUniverseChannels before the selected ones are
                // gathered for plotting.
                CommandExecutor.ExecuteCommand(CleanSelectedUniverseChannelsCommand);

                var selectChannelsCount = Convert.ToInt32(SelectChannelsCount);
                IEnumerable<UniverseChannel> selectedUniverseChannels =
                    Universe.Channels!.Where(o => o.IsSelected).Take(selectChannelsCount);

                // The result dictionary is reused across ticks, so it must be emptied first. The
                // plotting method skips channels already present.
                _universeChannelHistoryResult.Clear();
                _channelPlottingMethod(usefulUniverses, selectedUniverseChannels, _universeChannelHistoryResult);

                _setValues(_universeChannelHistoryResult);

                // End is set from this thread while start is set on the UI thread; both come from the
                // same utcNow.
                ChannelValuesEnd = TimingProvider.ConvertToLocalTime(utcNow);

                await TimingProvider.ExecuteInUIThreadAsync(() => UpdateChannelValuesStart(beginDate), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Cleared even if an earlier step throws, so later refreshes still run.
                _updateChannelValuesIsBusy = false;
            }
        }

        private void UpdateChannelValuesStart(DateTimeOffset frozenDate)
        {
            ChannelValuesStart = TimingProvider.ConvertToLocalTime(frozenDate);
        }

        /// <summary>
        /// Shows the newest history universe, or an empty universe when there is none.
        /// </summary>
        private async Task FillUniverseFromLatestAsync(IEnumerable<IUniverse> universes)
        {
            if (!universes.Any())
            {
                await TimingProvider.ExecuteInUIThreadAsync(
                        () => CommandExecutor.ExecuteCommand(FillUniverseCommand, null), CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }

            // The input is sorted newest first, so this is the latest universe.
            var latestUniverse = universes.FirstOrDefault();
            // The same instance as last time means nothing new arrived, so the redraw is skipped.
            if (latestUniverse == null || ReferenceEquals(latestUniverse, _previousUniverse))
            {
                return;
            }

            _previousUniverse = latestUniverse;
            await TimingProvider.ExecuteInUIThreadAsync(
                    () => CommandExecutor.ExecuteCommand(FillUniverseCommand, _previousUniverse), CancellationToken.None)
                .ConfigureAwait(false);
        }

        private void UpdateUniverseUpdateSpeedHz()
        {
            var nodeDescription = NodeSelected?.Value;
            // Reports 0 when no node is selected.
            UniverseUpdateSpeedHz = nodeDescription is not null
                ? _dmxInputService.GetUniverseRate(nodeDescription.UniverseId)
                : 0;
        }

        /// <summary>
        /// Filters <paramref name="sourceHistoryUniverses"/> to only keep entries within the
        /// <paramref name="beginDate"/> → <paramref name="endDate"/> window. Pure function — no
        /// instance state touched.
        /// </summary>
        private static List<IUniverse> SelectUsefulUniversesFromHistory(
            IEnumerable<IUniverse> sourceHistoryUniverses,
            DateTimeOffset beginDate, DateTimeOffset endDate)
        {
            // Both bounds are inclusive. The descending sort puts the newest first, which
            // FillUniverseFromLatestAsync relies on.
            return sourceHistoryUniverses
                .Where(usefulHistoryUniverse => usefulHistoryUniverse.ReceivedAtUtc <= endDate &&
                                                usefulHistoryUniverse.ReceivedAtUtc >= beginDate)
                .OrderByDescending(usefulHistoryUniverse => usefulHistoryUniverse.ReceivedAtUtc)
                .ToList();
        }

        /// <summary>
        /// Builds a per-channel history of (time, value) points from the supplied universes for
        /// each selected channel not yet present in <paramref name="result"/>.
        /// </summary>
        private void _channelPlottingMethod(IEnumerable<IUniverse> usefulUniversesInput,
            IEnumerable<UniverseChannel> plot, Dictionary<UniverseChannel, List<DataPoint>> result)
        {
            var plotCount = plot.Count();
            for (int index = 0; index < plotCount; index++)
            {
                try
                {
                    var selectedChannel = plot.ElementAt(index);

                    // A channel that appears twice in the plot set gets only one history.
                    if (!result.ContainsKey(selectedChannel))
                    {
                        var channelHistory = new List<DataPoint>();

                        var universesCount = usefulUniversesInput.Count();
                        for (int index2 = 0; index2 < universesCount; index2++)
                        {
                            var usefulUniverseInput = usefulUniversesInput.ElementAt(index2);

                            // Get history points for that one channel
                            var value = GetDmxValue(usefulUniverseInput.Channels, selectedChannel.Id);
                            DateTime dt = TimingProvider.ConvertToLocalTime(usefulUniverseInput.ReceivedAtUtc).DateTime;
                            DataPoint dp = new DataPoint(OxyPlot.Axes.Axis.ToDouble(dt), value);
                            channelHistory.Add(dp);
                        }

                        result.Add(selectedChannel, channelHistory);
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Operation on selected channel failed due to no plots or missing selectedChannel property from plot collection
                }
            }
        }

        /// <summary>
        /// Replaces the committed per-channel history with <paramref name="result"/>.
        /// </summary>
        private void _setValues(Dictionary<UniverseChannel, List<DataPoint>> result)
        {
            // Clear followed by adds is not atomic, so a reader of UniverseChannelHistoryValues
            // can briefly see it empty or partly filled.
            _universeChannelHistoryValues.Clear();
            foreach (var keyval in result)
            {
                // The keys are unique after Clear, so the update delegate that keeps the existing
                // value should not run.
                _universeChannelHistoryValues.AddOrUpdate(keyval.Key,
                    keyval.Value, (_, existing) => existing);
            }
        }

        #endregion Commands

        private static void Track(AnalyticsEventDef analyticsEvent, string group, Dictionary<string, object>? properties = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["page"] = "receive",
                    ["group"] = group
                };

                // Caller properties with the same key override "page" and "group".
                if (properties != null)
                {
                    foreach (var property in properties)
                    {
                        payload[property.Key] = property.Value;
                    }
                }

                App.ServiceProvider.GetRequiredService<IAnalyticsService>().Track(analyticsEvent, payload, null);
            }
            catch
            {
            }
        }
    }
}
