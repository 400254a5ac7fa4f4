/*
 * Drives a standalone show device: it records DMX or ArtNet frames, turns them into device bytes,
 * writes them to the device, reads the header or the whole show back, imports and exports show
 * files, erases the device memory and starts or stops playback. RecordedBytes is the shared
 * buffer. Converting a recording, importing from a file, importing from the device and parsing all
 * fill it, and writing to the device and exporting read it. Three EshowParametersViewModel
 * instances hold the settings for the recording, for an imported show and for the show found on
 * the device. Long operations take their token from ProManagerViewModel's current task source,
 * which the stop command cancels. Reactive pipelines turn the commands' IsExecuting streams into
 * IsWorkingWithDevice, which in turn disables the other device commands while one is running.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Models.StandaloneShow;
using RALBENOR.Models.Universe;
using RALBENOR.Output;
using RALBENOR.Output.Models;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls
{
    public sealed partial class StandaloneShowControlViewModel : RalbenorBaseViewModel, IStandaloneShowControlViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Taken from Services in the constructor. Used to read show files on import and to write
        /// them on export.
        /// </summary>
        private readonly RALBENOR.Utils.IFilesystemProvider filesystemProvider;

        /// <summary>
        /// Obtained from ProManagerViewModel.OutputService in the constructor, which throws through
        /// Guard if it is null. It supplies the ArtNet input device list and creates the receivers
        /// used for recording.
        /// </summary>
        private readonly RALBENOR.Output.IOutputService outputService;
        private readonly IStandaloneShowDevice standaloneShowDevice;
        private readonly RALBENOR.Dialogs.IProManagerDialogViewModel proManagerViewModel;
        /// <summary>
        /// A copy of the ArtNet input devices taken once in the constructor. Both the record type
        /// list and CreateReceiverForArtNetRecording work from this copy, so devices that appear
        /// later are neither listed nor matched.
        /// </summary>
        private readonly List<IDeviceDescription> artNetInputDevices;
        private readonly IStandaloneShowCustomization customization;
        private readonly IEshowSerializer eshowSerializer;
        /// <summary>
        /// The record type entry for DMX input. It is also the value that ShowSelectedRecordType is
        /// compared against to pick the DMX receiver and to hide the universe id.
        /// </summary>
        private readonly string dmxInput = "DMX";
        /// <summary>
        /// Prefix of every ArtNet record type string built by
        /// ToArtNetDescriptionStringForLocalDestination.
        /// </summary>
        private readonly string localDestinationArtNet = "ArtNet";

        /// <summary>
        /// Set from SetupCommandExecutedHandlers to the OR of four of the command-executing flags.
        /// </summary>
        [Reactive]
        private bool isCancellableCommandExecuting;

        /// <summary>
        /// Public resource keys. The values are lookup keys, not display text.
        /// </summary>
        public const string SelectSavedStandaloneShowStringResourceName = "SelectSavedStandaloneShow";
        public const string ShowImportToDeviceStringResourceName = "ImportShowToDevice";
        public const string ShowWritingMessageResourceName = "ShowIsWritingToTheDevice";
        public const string ShowHasBeenWrittenSuccessfullyMessageResourceName = "ShowHasBeenWrittenToTheDevice";
        public const string ShowExportResourceName = "Export";
        public const string SelectFileToExportShow = "SelectFileToExportShow";
        public const string ShowExportingMessageResourceName = "ShowExportingMessageResourceName";
        public const string ShowHasBeenExportedSucessfullyMessageResourceName = "ShowHasBeenExportedSucessfullyMessageResourceName";

        [Reactive]
        private uint standaloneShowDurationSeconds = 100;

        /// <summary>
        /// Every helper starts as Default(false), so the matching Executing properties read false
        /// before any command exists. The Create...Command methods replace the non-readonly ones
        /// through the out argument of ToProperty.
        /// </summary>
        private readonly global::ReactiveUI.ObservableAsPropertyHelper<bool> getStandaloneShowCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private readonly global::ReactiveUI.ObservableAsPropertyHelper<bool> showQueryCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showStartCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showStopCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showRecordCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showWriteShowDataToDeviceExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showImportFromDeviceCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showImportHeaderFromDeviceCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);
        private global::ReactiveUI.ObservableAsPropertyHelper<bool> showEraseMemoryCommandExecuting = ReactiveUI.ObservableAsPropertyHelper<bool>.Default(false);

        /// <summary>
        /// Exposed as ShowNameMaxLength.
        /// </summary>
        private readonly int showNameMaxLength = 128;

        [Reactive]
        private int showRecordingProgress;

        /// <summary>
        /// Localized "Forever" label, and also the play count that means endless looping.
        /// GetEshowParameters turns it into showPlayCountMax, and SetShowParametersValues turns
        /// showPlayCountMax back into this label.
        /// </summary>
        private string showPlayCountForever;
        /// <summary>
        /// A loop count of 65535 (ushort.MaxValue) stands for "Forever" in EshowParameters.
        /// </summary>
        private readonly ushort showPlayCountMax = ushort.MaxValue;

        [Reactive]
        private bool showIsRecording;

        [Reactive]
        private int standaloneShowManagementOperationProgress;

        [Reactive]
        private bool showStandaloneShowManagementOperationProgress;

        [Reactive]
        private bool showPlaying;

        /// <summary>
        /// Holds "Forever" followed by "1" to "100", 101 entries, shared by all three parameter
        /// view models.
        /// </summary>
        private readonly ReadOnlyObservableCollection<string> showPlayCounts;
        /// <summary>
        /// Parameters of the live capture. Its DmxChannelsForRecord and output port drive the
        /// maximum-frames and universe calculations.
        /// </summary>
        private readonly EshowParametersViewModel showRecordingParameters;
        /// <summary>
        /// Filled from a show file header or from parsed RecordedBytes.
        /// </summary>
        private readonly EshowParametersViewModel showImportingParameters;
        /// <summary>
        /// Filled from the header read off the device when it is valid. Its ShowRecordName is the
        /// default file name on export.
        /// </summary>
        private readonly EshowParametersViewModel showOnDeviceParameters;
        private readonly ReadOnlyObservableCollection<string> showRecordTypes;

        [Reactive]
        private string showSelectedRecordType;
        /// <summary>
        /// Each entry's InitialValue is the output port byte. The first entry is the default for
        /// recordings and is used whenever a header has OutputPortBackup set.
        /// </summary>
        private readonly ReadOnlyObservableCollection<LocalizedValue<byte>> showOutputPortValues;

        /// <summary>
        /// When true, recording waits for a trigger value on TriggerChannel
        /// (FrameRecorderWithTrigger). Otherwise it records from the first frame.
        /// </summary>
        [Reactive]
        private bool recordingControl;
        /// <summary>
        /// ChannelValue is kept within 0..255 by these bounds. It starts at 0.
        /// </summary>
        private readonly byte channelValueMin;
        private readonly byte channelValueMax;

        [Reactive]
        private byte channelValue;
        private readonly ushort dmxChannelsMin;

        /// <summary>
        /// Mirrored into all three parameter view models by DmxChannelsMaxChanged.
        /// </summary>
        [Reactive]
        private ushort dmxChannelsMax;

        /// <summary>
        /// A human-readable index. SetupOperationOnFramesAsync converts it to an offset with
        /// MidiUtils before it reaches the recorder.
        /// </summary>
        [Reactive]
        private ushort triggerChannel;
        private readonly ushort universeIdMin;

        /// <summary>
        /// Starts at 32767. SetUniverseIdMax lowers it so that the last universe of a
        /// multi-universe frame still fits under 32767.
        /// </summary>
        [Reactive]
        private ushort universeIdMax;

        [Reactive]
        private ushort universeId;

        [Reactive]
        private bool showUniverseId;

        /// <summary>
        /// Set false at the start of every header import and true only when the header is Valid. It
        /// enables export and suppresses HasCapturePendingUpload.
        /// </summary>
        [Reactive]
        private bool showExistsOnDevice;

        /// <summary>
        /// Frames from the last recording or parse. Null means nothing has been captured;
        /// DiscardRecordedShow resets it to null.
        /// </summary>
        [Reactive]
        private IEnumerable<StandaloneShowFrame>? showRecordedFrames;

        /// <summary>
        /// End timestamp handed to the serializer. Recording sets it to the current time when it
        /// finishes, and parsing sets it from the show's EndUtc only when that has a value;
        /// otherwise the previous value stays.
        /// </summary>
        private DateTimeOffset showLastFrameTimestamp;

        /// <summary>
        /// Wraps ShowMaxFramesCountSetAsync. It runs whenever the recording channel count or output
        /// port changes.
        /// </summary>
        private readonly ICommand showMaxFramesCountSetCommand;

        /// <summary>
        /// Non-empty only while a write or an erase is running.
        /// </summary>
        [Reactive]
        private string sendingDisabledMessage = string.Empty;

        #region OObservableAsPropertyHelpers and their counterparts in ReactiveUI VM

        /// <summary>
        /// These form a chain: pending upload feeds CanActOnCapture, which feeds HasPinnedFooter.
        /// See SetupCaptureStateMonitor.
        /// </summary>
        private ObservableAsPropertyHelper<bool> hasCapturePendingUpload = ObservableAsPropertyHelper<bool>.Default(false);
        private ObservableAsPropertyHelper<bool> canActOnCapture = ObservableAsPropertyHelper<bool>.Default(false);
        private ObservableAsPropertyHelper<bool> hasPinnedFooter = ObservableAsPropertyHelper<bool>.Default(false);
        private ObservableAsPropertyHelper<bool> isCapturingFrames = ObservableAsPropertyHelper<bool>.Default(false);
        private ObservableAsPropertyHelper<string> recordStatusMessage = ObservableAsPropertyHelper<string>.Default(string.Empty);

        #endregion

        /// <summary>
        /// Builds the shared lists first, because the three parameter view models receive them. It
        /// then fills the record types, creates every command and only then subscribes the
        /// monitors, since several monitors read command state or run commands right away.
        /// </summary>
        public StandaloneShowControlViewModel(
            ViewModelServices services,
            IStandaloneShowDevice standaloneShowDevice,
            IProManagerDialogViewModel proManagerViewModel,
            IEnumerable<LocalizedValue<byte>> showOutputPortValues,
            ushort dmxChannelsMin,
            ushort dmxChannelsMax,
            IStandaloneShowCustomization customization)
            : base(services)
        {
            // Each Guard throws ArgumentNullException for a null argument.
            Guard.IsNotNull(standaloneShowDevice, nameof(standaloneShowDevice));
            Guard.IsNotNull(proManagerViewModel, nameof(proManagerViewModel));
            Guard.IsNotNull(customization, nameof(customization));

            this.standaloneShowDevice = standaloneShowDevice;
            this.proManagerViewModel = proManagerViewModel;
            this.customization = customization;

            var outputService = ProManagerViewModel.OutputService;
            Guard.IsNotNull(outputService);
            this.outputService = outputService;
            filesystemProvider = Services.FilesystemProvider;
            eshowSerializer = StandaloneShowDevice.EshowSerializer;

            // Range(1, 100) yields "1" to "100". Forever is then inserted at index 0, so it is the
            // first choice.
            var obsPlayCounts = new ObservableCollection<string>(Enumerable.Range(start: 1, count: 100).Select(x => x.ToString()));
            ShowPlayCountForever = FindLocalizedStringOrReturnTheKey("Forever");
            obsPlayCounts.Insert(0, ShowPlayCountForever);
            showPlayCounts = new ReadOnlyObservableCollection<string>(obsPlayCounts);

            // Copies the caller's sequence into its own collection behind a read-only wrapper.
            var outputPortValues = new ObservableCollection<LocalizedValue<byte>>(showOutputPortValues);
            this.showOutputPortValues = new ReadOnlyObservableCollection<LocalizedValue<byte>>(outputPortValues);
            this.dmxChannelsMin = dmxChannelsMin;
            // Assigned before the parameter view models are built, so they receive this value
            // directly. The Skip(1) subscription later forwards only changes after construction.
            DmxChannelsMax = dmxChannelsMax;
            TriggerChannel = DmxChannelsMin;

            // Init order is important
            showOnDeviceParameters = new EshowParametersViewModel(
                Services,
                ShowPlayCounts,
                ShowOutputPortValues,
                DmxChannelsMin,
                DmxChannelsMax,
                Customization.EshowParametersLocalization);
            showImportingParameters = new EshowParametersViewModel(
                Services,
                ShowPlayCounts,
                ShowOutputPortValues,
                DmxChannelsMin,
                DmxChannelsMax,
                Customization.EshowParametersLocalization);
            // Recording starts with the localized "Unknown" name, the device's slots per frame,
            // Forever and the first output port. First() throws if no output port values were
            // passed.
            showRecordingParameters = new EshowParametersViewModel(
                Services,
                ShowPlayCounts,
                ShowOutputPortValues,
                DmxChannelsMin,
                DmxChannelsMax,
                Customization.EshowParametersLocalization)
            {
                ShowRecordName = FindLocalizedStringOrReturnTheKey("Unknown"),
                DmxChannelsForRecord = StandaloneShowDevice.ShowSlotsPerFrame,
                ShowPlayCountSelectedString = ShowPlayCountForever,
                ShowOutputPortSelectedValue = ShowOutputPortValues.First()
            };

            // Queried once; the result is copied into artNetInputDevices.
            var artNetInputDevices = OutputService.GetArtNetInputDevices();
            this.artNetInputDevices = new List<IDeviceDescription>(artNetInputDevices);
            var recordTypes = new ObservableCollection<string>();

            // When enabled, DMX comes first and so becomes the initial selection.
            if (Customization.DmxInputSupport)
            {
                recordTypes.Add(DmxInput);
            }

            // Cast throws InvalidCastException if any input device is not an
            // ArtNetDeviceDescription. Each device is listed as "ArtNet (address:port)".
            foreach (var desc in ArtNetDescriptions.Cast<ArtNetDeviceDescription>())
            {
                recordTypes.Add(ToArtNetDescriptionStringForLocalDestination(desc));
            }

            showRecordTypes = new ReadOnlyObservableCollection<string>(recordTypes);
            // The selection is empty when DMX input is off and no ArtNet devices are found.
            ShowSelectedRecordType = recordTypes.FirstOrDefault() ?? string.Empty;

            // Channel value bounds for the trigger; the value starts at the minimum.
            channelValueMin = 0;
            channelValueMax = 255;
            ChannelValue = ChannelValueMin;

            // UniverseId starts at 0. The output-port subscription can lower UniverseIdMax as soon
            // as it is set up.
            universeIdMin = 0;
            UniverseIdMax = 32767;

            UniverseId = UniverseIdMin;

            // Commands are created before SetupWhenAnyPropertiesChangedHandlers, because that
            // method reads their Executing flags and executes ShowMaxFramesCountSetCommand at
            // once.
            ShowStartCommand = CreateShowStartCommand();
            ShowStopCommand = CreateShowStopCommand();

            ShowRecordCommand = CreateShowRecordCommand();
            ShowStopRecordingCommand = CreateShowStopRecordingCommand();
            ShowConvertRecordedShowToDeviceBytesCommand = CreateShowConvertRecordedShowToDeviceBytesCommand();

            ShowWriteShowDataToDeviceCommand = CreateShowWriteShowDataToDeviceCommand();

            ShowImportFromDeviceCommand = CreateShowImportFromDeviceCommand();

            ShowImportHeaderFromDeviceCommand = CreateShowImportHeaderFromDeviceCommand();

            ShowDataParseCommand = CreateShowDataParseCommand();
            ShowExportRecordedShowToFileCommand = CreateShowExportRecordedShowToFileCommand();

            ShowImportRecordedShowFromFileCommand = CreateShowImportRecordedShowFromFileCommand();

            ShowStopCurrentOperationCommand = CreateShowStopCurrentOperationCommand();

            ShowEraseMemoryCommand = CreateShowEraseMemoryCommand();

            ShowDiscardRecordedShowCommand = CreateShowDiscardRecordedShowCommand();

            // Must be assigned before SetupMaxFramesInRecordingMonitor, whose WhenAnyValue emits
            // the current value on subscription and so executes this command during construction.
            showMaxFramesCountSetCommand = BuildReactiveCommand(ShowMaxFramesCountSetAsync);

            SetupWhenAnyPropertiesChangedHandlers();
        }

        /// <summary>
        /// The same format builds the record type list and finds the device again in
        /// CreateReceiverForArtNetRecording, so the two stay in step only while both use this
        /// method.
        /// </summary>
        private string ToArtNetDescriptionStringForLocalDestination(ArtNetDeviceDescription desc)
        {
            return $"{LocalDestinationArtNet} ({desc.NetworkAddress}:{desc.Port})";
        }

        private IFilesystemProvider FilesystemProvider
        {
            get => filesystemProvider;
        }

        private IOutputService OutputService
        {
            get => outputService;
        }

        private IStandaloneShowDevice StandaloneShowDevice
        {
            get => standaloneShowDevice;
        }

        /// <summary>
        /// Null means there are no bytes. A non-empty array enables the write command through
        /// CanWriteShowDataToDevice.
        /// </summary>
        [Reactive]
        private partial byte[]? RecordedBytes { get; set; }

        private List<IDeviceDescription> ArtNetDescriptions
        {
            get => artNetInputDevices;
        }

        private IEshowSerializer EshowSerializer
        {
            get => eshowSerializer;
        }

        private string DmxInput
        {
            get => dmxInput;
        }

        private string LocalDestinationArtNet
        {
            get => localDestinationArtNet;
        }

        /// <summary>
        /// Wires every reactive rule of the view model. Each subscription is tied to Disposables.
        /// </summary>
        private void SetupWhenAnyPropertiesChangedHandlers()
        {
            SetupCommandExecutedHandlers();
            SetupOperationProgressMonitor();
            SetupRecordingMonitor();
            SetupUniverseIdVisibilityMonitor();
            SetupCommandChangedHandlers();
            SetupMaxFramesInRecordingMonitor();
            SetupSendingEnabledMonitor();
            SetupCaptureStateMonitor();

            // Skip(1) drops the value WhenAnyValue emits on subscription, because the constructor
            // already handed that value to the parameter view models.
            this.WhenAnyValue(o => o.DmxChannelsMax)
                .Skip(1)
                .Subscribe(DmxChannelsMaxChanged)
                .DisposeWith(Disposables);
        }

        /// <summary>
        /// Each of the five properties below is derived from earlier ones; HasCapturePendingUpload
        /// and CanActOnCapture feed the later ones. For example, frames captured, nothing on the
        /// device and no operation running give Pending true, CanAct true and Footer true. Starting
        /// a write then makes CanAct false while Footer stays true.
        /// </summary>
        private void SetupCaptureStateMonitor()
        {
            // Pending means at least one captured frame and no valid show header on the device.
            this.WhenAnyValue(
                    o => o.ShowRecordedFrames,
                    o => o.ShowExistsOnDevice,
                    (frames, existsOnDevice) => frames != null && frames.Any() && !existsOnDevice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasCapturePendingUpload, out hasCapturePendingUpload)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(
                    o => o.HasCapturePendingUpload,
                    o => o.ShowStandaloneShowManagementOperationProgress,
                    (a, b) => a && !b)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CanActOnCapture, out canActOnCapture)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(
                    o => o.CanActOnCapture,
                    o => o.ShowStandaloneShowManagementOperationProgress,
                    (a, b) => a || b)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasPinnedFooter, out hasPinnedFooter)
                .AddToCompositeDisposable(Disposables);

            // True only after at least one frame has arrived while recording, not while still
            // waiting for input or a trigger.
            this.WhenAnyValue(
                    o => o.ShowIsRecording,
                    o => o.ShowRecordingParameters.ShowRecordedFramesCount,
                    (isRecording, recordedFramesCount) => isRecording && recordedFramesCount > 0)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.IsCapturingFrames, out isCapturingFrames)
                .AddToCompositeDisposable(Disposables);

            // Recomputed whenever any of the six recording inputs changes.
            this.WhenAnyValue(
                    o => o.ShowIsRecording,
                    o => o.RecordingControl,
                    o => o.ShowRecordingParameters.ShowRecordedFramesCount,
                    o => o.ShowRecordingParameters.ShowMaxFramesToRecord,
                    o => o.TriggerChannel,
                    o => o.ChannelValue,
                    GetRecordStatusMessage)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.RecordStatusMessage, out recordStatusMessage)
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Checks, in order: not recording gives an empty string; frames already captured gives
        /// "count of max", for example 12 and 5000; no trigger gives the waiting-for-input text;
        /// otherwise the trigger text with channel and value, for example 3 and 255.
        /// </summary>
        private string GetRecordStatusMessage(bool isRecording, bool recordingControl, int recordedFramesCount, int maxFramesToRecord, ushort triggerChannel, byte channelValue)
        {
            if (!isRecording)
            {
                return string.Empty;
            }

            if (recordedFramesCount > 0)
            {
                return string.Format(FindLocalizedStringOrReturnTheKey("RecordCapturingFormat"), recordedFramesCount, maxFramesToRecord);
            }

            if (!recordingControl)
            {
                return FindLocalizedStringOrReturnTheKey("RecordWaitingForInput");
            }

            return string.Format(FindLocalizedStringOrReturnTheKey("RecordWaitingForTriggerFormat"), triggerChannel, channelValue);
        }

        /// <summary>
        /// A write or an erase sets the localized disabled message; when neither runs it is
        /// cleared.
        /// </summary>
        private void SetupSendingEnabledMonitor()
        {
            this.WhenAnyValue(o => o.ShowWriteShowDataToDeviceExecuting, o => o.ShowEraseMemoryCommandExecuting, (a, b) => a || b)
                .Subscribe(UpdateSendingDisabledMessage)
                .DisposeWith(Disposables);
        }

        /// <summary>
        /// Keeps all three parameter view models on the same channel limit.
        /// </summary>
        private void DmxChannelsMaxChanged(ushort newValue)
        {
            ShowOnDeviceParameters.DmxChannelsMax = newValue;
            ShowImportingParameters.DmxChannelsMax = newValue;
            ShowRecordingParameters.DmxChannelsMax = newValue;
        }

        /// <summary>
        /// Both subscriptions fire once on subscription and then on each change. Each firing
        /// queries the device memory size again through the command.
        /// </summary>
        private void SetupMaxFramesInRecordingMonitor()
        {
            ShowRecordingParameters.WhenAnyValue(x => x.DmxChannelsForRecord)
                .Subscribe(_ => CommandExecutor.ExecuteCommand(ShowMaxFramesCountSetCommand))
                .DisposeWith(Disposables);
            ShowRecordingParameters.WhenAnyValue(x => x.ShowOutputPortSelectedValue)
                .Subscribe(_ => CommandExecutor.ExecuteCommand(ShowMaxFramesCountSetCommand))
                .DisposeWith(Disposables);
        }

        private void SetupCommandExecutedHandlers()
        {
            // Lots of commands could lead to conflicting operations, so any command suspends all other commands.
            this.WhenAnyValue(
                    o => o.GetStandaloneShowCommandExecuting,
                    o => o.ShowImportFromDeviceCommandExecuting,
                    o => o.ShowQueryCommandExecuting,
                    o => o.ShowWriteShowDataToDeviceExecuting,
                    (a, b, c, d) => a || b || c || d)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(y => IsCancellableCommandExecuting = y)
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Any selection other than DMX shows the universe id, including the empty selection when
        /// no record type exists.
        /// </summary>
        private void SetupUniverseIdVisibilityMonitor()
        {
            this.WhenAnyValue(o => o.ShowSelectedRecordType)
                .Select(selectedType => DmxInput != null && !DmxInput.Equals(selectedType))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(isArtNetEnabled => ShowUniverseId = isArtNetEnabled)
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Changing the record type resets UniverseId to 0. Changing the output port recomputes
        /// UniverseIdMax and may clamp UniverseId.
        /// </summary>
        private void SetupCommandChangedHandlers()
        {
            this.WhenAnyValue(o => o.ShowSelectedRecordType)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => UniverseId = UniverseIdMin)
                .AddToCompositeDisposable(Disposables);

            this.WhenAnyValue(o => o.ShowRecordingParameters.ShowOutputPortSelectedValue)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => SetUniverseIdMax(this))
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Only the argument's universe count is used; the bounds set are this instance's. Example:
        /// 4 universes per frame gives 3, so the maximum is 32764 and ids 32764 to 32767 are used.
        /// A count of 0 gives 32768. A UniverseId above the new maximum is pulled down to it.
        /// </summary>
        public void SetUniverseIdMax(IStandaloneShowControlViewModel viewModel)
        {
            var universeTotalCount = viewModel.GetUniverseCountInTheFrame() - 1;
            var subtraction = 32767 - universeTotalCount;
            UniverseIdMax = Convert.ToUInt16(subtraction);

            if (UniverseId > UniverseIdMax)
            {
                UniverseId = UniverseIdMax;
            }
        }

        /// <summary>
        /// IsWorkingWithDevice is true while recording or while any write, import, header import or
        /// erase runs. The record, import, header import, write, convert and discard commands all
        /// stop being executable while it is true.
        /// </summary>
        private void SetupRecordingMonitor()
        {
            this.WhenAnyValue(
                    o => o.ShowIsRecording,
                    o => o.ShowWriteShowDataToDeviceExecuting,
                    o => o.ShowImportFromDeviceCommandExecuting,
                    o => o.ShowImportHeaderFromDeviceCommandExecuting,
                    o => o.ShowEraseMemoryCommandExecuting,
                    (a, b, c, d, e) => a || b || c || d || e)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(y => ProManagerViewModel.IsWorkingWithDevice = y)
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Marshals the frame count and duration onto the UI thread for the recording parameters.
        /// </summary>
        private Task SetMaxNumFramesToParameterViewModels(int value, TimeSpan duration, CancellationToken cancellationToken)
        {
            return TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                ShowRecordingParameters.ShowRecordedFramesCount = value;
                ShowRecordingParameters.ShowRecordedFramesDuration = duration;
            }, cancellationToken);
        }

        /// <summary>
        /// The progress area is shown while any of the four device management commands runs.
        /// </summary>
        private void SetupOperationProgressMonitor()
        {
            this.WhenAnyValue(
                    o => o.ShowWriteShowDataToDeviceExecuting,
                    o => o.ShowImportFromDeviceCommandExecuting,
                    o => o.ShowImportHeaderFromDeviceCommandExecuting,
                    o => o.ShowEraseMemoryCommandExecuting,
                    (a, b, c, d) => a || b || c || d)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(y => ShowStandaloneShowManagementOperationProgress = y)
                .AddToCompositeDisposable(Disposables);
        }

        /// <summary>
        /// Also passed to device calls as their progress callback, so the device reports
        /// percentages straight into StandaloneShowManagementOperationProgress.
        /// </summary>
        private Task SetShowProgressPercents(int percents, CancellationToken cancellationToken)
        {
            return TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                StandaloneShowManagementOperationProgress = percents;
            }, cancellationToken);
        }

        /// <summary>
        /// Returns the selected output port byte (held in the local named universeCount), the
        /// power-up flag, and a backup flag that is false here. A null view model throws
        /// ArgumentNullException; no selected port throws NullReferenceException.
        /// </summary>
        private static (byte outputPort, bool startPowerup, bool mapBackup) GetShowOnDeviceRecordDetailsFromViewModel(EshowParametersViewModel viewModel)
        {
            if (viewModel is null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }
            var universeCount = viewModel.ShowOutputPortSelectedValue?.InitialValue ?? throw new NullReferenceException(nameof(viewModel.ShowOutputPortSelectedValue));
            var startPowerup = viewModel.ShowPlayOnPowerup;
            var mapBackup = false;
            return (universeCount, startPowerup, mapBackup);
        }

        /// <summary>
        /// Single throws InvalidOperationException when the selection matches no ArtNet device,
        /// such as the DMX entry, or matches more than one device with the same address and port.
        /// </summary>
        private IUniverseReceiver CreateReceiverForArtNetRecording()
        {
            var desc = ArtNetDescriptions.Where(x => x is ArtNetDeviceDescription)
                .Select(x => (ArtNetDeviceDescription)x)
                .Where(desc => ToArtNetDescriptionStringForLocalDestination(desc).Equals(ShowSelectedRecordType))
                .Single();
            Guard.IsNotNull(desc);
            return OutputService.CreateReceiver(desc);
        }

        /// <summary>
        /// Loop count: "Forever" gives 65535; a null or empty selection parses as "0" and gives 0;
        /// "25" gives 25. FramesCount comes from enumerating the frames once with Count().
        /// </summary>
        public IEshowParameters GetEshowParameters(EshowParametersViewModel viewModel, IEnumerable<StandaloneShowFrame> frames)
        {
            Guard.IsNotNull(frames, nameof(frames));
            var (outputPort, startPowerupFlag, mapBackupFlag) = GetShowOnDeviceRecordDetailsFromViewModel(viewModel);
            var showName = viewModel.ShowRecordName;
            var durationInSeconds = viewModel.ShowLoopDelayInSeconds;
            var loopCountString = string.IsNullOrEmpty(viewModel.ShowPlayCountSelectedString) ? 0.ToString() : viewModel.ShowPlayCountSelectedString;
            var loopCount = ShowPlayCountForever == viewModel.ShowPlayCountSelectedString ? showPlayCountMax : ushort.Parse(loopCountString);
            var dmxChannelsCount = viewModel.DmxChannelsForRecord;
            var framesCount = Convert.ToUInt32(frames.Count());

            var parameters = new EshowParameters
            {
                OutputPortNumber = outputPort,
                DmxChannelsCount = dmxChannelsCount,
                FramesCount = framesCount,
                LoopCount = loopCount,
                Name = showName,
                DelayBeforeLooping = durationInSeconds,
                StartOnPowerup = startPowerupFlag,
                OutputPortBackup = mapBackupFlag
            };
            return parameters;
        }

        /// <summary>
        /// Bound to the OR of the write and erase executing flags; see SetupSendingEnabledMonitor.
        /// </summary>
        public void UpdateSendingDisabledMessage(bool showWritingOnDevice)
        {
            var disabledMessage = showWritingOnDevice
                ? FindLocalizedStringOrReturnTheKey("SendingDisabledDuringStandaloneShowUploading")
                : string.Empty;
            SendingDisabledMessage = disabledMessage;
        }

        /// <summary>
        /// The customization passed to the constructor. It supplies the parameter localization and
        /// the DMX input switch.
        /// </summary>
        public IStandaloneShowCustomization Customization => customization;

        public IProManagerDialogViewModel ProManagerViewModel => proManagerViewModel;

        public EshowParametersViewModel ShowRecordingParameters => showRecordingParameters;

        public EshowParametersViewModel ShowImportingParameters => showImportingParameters;

        public EshowParametersViewModel ShowOnDeviceParameters => showOnDeviceParameters;

        public ReadOnlyObservableCollection<string> ShowPlayCounts => showPlayCounts;

        /// <summary>
        /// Each of these reads the current value of its helper. A helper not connected to a command
        /// keeps the Default(false) value.
        /// </summary>
        public bool GetStandaloneShowCommandExecuting => getStandaloneShowCommandExecuting.Value;

        public bool ShowQueryCommandExecuting => showQueryCommandExecuting.Value;

        public bool ShowStartCommandExecuting => showStartCommandExecuting.Value;
        public bool ShowStopCommandExecuting => showStopCommandExecuting.Value;

        public bool ShowRecordCommandExecuting => showRecordCommandExecuting.Value;

        public bool ShowWriteShowDataToDeviceExecuting => showWriteShowDataToDeviceExecuting.Value;

        public bool ShowImportFromDeviceCommandExecuting => showImportFromDeviceCommandExecuting.Value;

        public bool ShowImportHeaderFromDeviceCommandExecuting => showImportHeaderFromDeviceCommandExecuting.Value;

        public bool ShowEraseMemoryCommandExecuting => showEraseMemoryCommandExecuting.Value;

        public int ShowNameMaxLength => showNameMaxLength;

        /// <summary>
        /// Set once in the constructor to the localized Forever label.
        /// </summary>
        public string ShowPlayCountForever
        {
            get => showPlayCountForever;
            private set => showPlayCountForever = value;
        }

        public ushort ShowPlayCountMax => showPlayCountMax;

        public ReadOnlyObservableCollection<string> ShowRecordTypes => showRecordTypes;

        public ReadOnlyObservableCollection<LocalizedValue<byte>> ShowOutputPortValues => showOutputPortValues;

        public byte ChannelValueMin => channelValueMin;

        public byte ChannelValueMax => channelValueMax;

        public ushort DmxChannelsMin => dmxChannelsMin;

        public ushort UniverseIdMin => universeIdMin;

        public bool HasCapturePendingUpload => hasCapturePendingUpload.Value;

        public bool CanActOnCapture => canActOnCapture.Value;
        public bool HasPinnedFooter => hasPinnedFooter.Value;
        public bool IsCapturingFrames => isCapturingFrames.Value;
        public string RecordStatusMessage => recordStatusMessage.Value;

        /// <summary>
        /// Each command property is assigned once in the constructor by its Create method.
        /// </summary>
        public ICommand ShowStartCommand { get; private set; }

        public ICommand ShowStopCommand { get; private set; }

        public ICommand ShowRecordCommand { get; private set; }

        public ICommand ShowStopRecordingCommand { get; private set; }

        public ICommand ShowWriteShowDataToDeviceCommand { get; private set; }

        public ICommand ShowConvertRecordedShowToDeviceBytesCommand { get; private set; }

        public ICommand ShowImportFromDeviceCommand { get; private set; }

        public ICommand ShowImportHeaderFromDeviceCommand { get; private set; }

        public ICommand ShowDataParseCommand { get; private set; }

        public ICommand ShowExportRecordedShowToFileCommand { get; private set; }

        public ICommand ShowImportRecordedShowFromFileCommand { get; private set; }

        public ICommand ShowStopCurrentOperationCommand { get; private set; }

        public ICommand ShowEraseMemoryCommand { get; private set; }

        public ICommand ShowDiscardRecordedShowCommand { get; private set; }

        /// <summary>
        /// Asks for confirmation first; declining returns without touching the device. The token is
        /// reset only after confirmation, so the stop command cancels this erase. After erasing,
        /// the local capture is discarded on the UI thread. When the command completes, its
        /// subscription re-reads the header.
        /// </summary>
        private async Task PerformEraseMemoryTaskAsync(CancellationToken cancellationToken)
        {
            var confirmed = await Services.DialogManager.ShowConfirmationAsync(
                FindLocalizedStringOrReturnTheKey("DeleteConfirmation"),
                FindLocalizedStringOrReturnTheKey("EraseShowOnDeviceConfirmation"),
                TimingProvider,
                cancellationToken,
                FindLocalizedStringOrReturnTheKey("EraseShowOnDeviceBackupHint"),
                true,
                "Delete").ConfigureAwait(false);

            if (!confirmed)
            {
                return;
            }

            cancellationToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            await SetShowProgressPercents(0, cancellationToken).ConfigureAwait(false);
            await StandaloneShowDevice.ShowEraseMemoryAsync(SetShowProgressPercents, cancellationToken).ConfigureAwait(false);
            await TimingProvider.ExecuteInUIThreadAsync(DiscardRecordedShow, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only clears the local capture after confirmation. It does not touch the device and does
        /// not reset the shared token.
        /// </summary>
        private async Task PerformDiscardRecordedShowTaskAsync(CancellationToken cancellationToken)
        {
            var confirmed = await Services.DialogManager.ShowConfirmationAsync(
                FindLocalizedStringOrReturnTheKey("DeleteConfirmation"),
                FindLocalizedStringOrReturnTheKey("DiscardRecordedShowConfirmation"),
                TimingProvider,
                cancellationToken,
                FindLocalizedStringOrReturnTheKey("DiscardRecordedShowUploadHint"),
                true,
                "Discard").ConfigureAwait(false);

            if (!confirmed)
            {
                return;
            }

            await TimingProvider.ExecuteInUIThreadAsync(DiscardRecordedShow, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Clearing frames and bytes makes HasCapturePendingUpload false and disables the write
        /// command. The frame count of 0 disables conversion.
        /// </summary>
        private void DiscardRecordedShow()
        {
            ShowRecordedFrames = null;
            RecordedBytes = null;
            ShowRecordingParameters.ShowRecordedFramesCount = 0;
            ShowRecordingParameters.ShowRecordedFramesDuration = TimeSpan.Zero;
        }

        /// <summary>
        /// Cancels the token of whichever task last reset the shared source, then puts progress
        /// back to 0. The returned task is not awaited.
        /// </summary>
        private void PerformCancelCurrentTask()
        {
            ProManagerViewModel.CurrentTaskCancellationTokenSource.Cancel();
            SetShowProgressPercents(0, CancellationToken.None);
        }

        /// <summary>
        /// A null or empty path, as when the dialog is cancelled, leaves everything unchanged. If
        /// either deserialize call throws, the exception leaves the method before the importing
        /// parameters or RecordedBytes change. On success the bytes from the file become
        /// RecordedBytes as they are, which enables writing them to the device.
        /// </summary>
        private async Task PerformImportFromFileTaskAsync(CancellationToken cancellationToken)
        {
            cancellationToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            var title = FindLocalizedStringOrReturnTheKey("SelectShowFileTitle");
            var filePath = await Services.DialogManager.ShowBrowseFileDialogAsync(title, EshowSerializer.FileExtension, cancellationToken).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(filePath))
            {
                var data = await FilesystemProvider.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);

                // Try to parse the data
                var header = EshowSerializer.DeserializeHeader(data, StandaloneShowDevice.ShowHeaderSize, StandaloneShowDevice.ShowCrcSize);
                EshowSerializer.Deserialize(data);

                await TimingProvider.ExecuteInUIThreadAsync(() =>
                {
                    SetShowParametersValues(ShowImportingParameters, header);
                }, cancellationToken).ConfigureAwait(false);
                RecordedBytes = data;
            }
        }

        /// <summary>
        /// Copies a show header into a parameter view model. A loop count of 65535 becomes the
        /// Forever label, and any other value becomes its number, for example 3 becomes "3".
        /// Convert.ToInt32 throws OverflowException for a frame count above int.MaxValue.
        /// </summary>
        private void SetShowParametersValues(EshowParametersViewModel viewModel, IEshowParameters parameters)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));
            Guard.IsNotNull(parameters, nameof(parameters));

            viewModel.ShowLoopDelayInSeconds = parameters.DelayBeforeLooping;
            viewModel.DmxChannelsForRecord = parameters.DmxChannelsCount;
            viewModel.ShowRecordedFramesCount = Convert.ToInt32(parameters.FramesCount);
            viewModel.ShowPlayCountSelectedString = parameters.LoopCount == showPlayCountMax ? showPlayCountForever : parameters.LoopCount.ToString();
            viewModel.ShowRecordName = parameters.Name;

            // Output Port
            if (parameters.OutputPortBackup)
            {
                viewModel.ShowOutputPortSelectedValue = ShowOutputPortValues.First();
            }
            else
            {
                viewModel.ShowOutputPortSelectedValue = ShowOutputPortValues.Single(x => x.InitialValue.Equals(parameters.OutputPortNumber));
            }
            viewModel.ShowPlayOnPowerup = parameters.StartOnPowerup;
        }

        /// <summary>
        /// Exports by importing the whole show from the device and saving the result. The save
        /// dialog proposes the on-device show name. RecordedBytes is cleared first, so the loop
        /// below waits for fresh bytes. The first delay gives the import time to start, so that its
        /// Executing flag is already true when the loop checks it.
        /// </summary>
        private async Task PerformExportToFileTaskAsync(CancellationToken cancellationToken)
        {
            var currentTaskToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            await TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                Message = string.Empty;
            }, CancellationToken.None).ConfigureAwait(true);

            var title = FindLocalizedStringOrReturnTheKey("SelectShowFileTitle");
            var filePath = await Services.DialogManager.ShowSaveFileDialogAsync(title, EshowSerializer.FileExtension, ShowOnDeviceParameters.ShowRecordName, currentTaskToken).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(filePath))
            {
                RecordedBytes = null;
                CommandExecutor.ExecuteCommand(ShowImportFromDeviceCommand);
                await TimingProvider.DelayAsync(
                    AppConstraints.UsbDeviceReadWriteTimeout,
                    cancellationToken).ConfigureAwait(false);

                // The import resets the shared source, so the token is read again here to follow
                // the import's cancellation.
                currentTaskToken = ProManagerViewModel.CurrentTaskCancellationTokenSource.Token;

                // This polls until the import command puts bytes in RecordedBytes. It ends when
                // bytes arrive, the token is cancelled, or the import is no longer running.
                while (RecordedBytes is null && ShowImportFromDeviceCommandExecuting)
                {
                    try
                    {
                        await TimingProvider.DelayAsync(
                            AppConstraints.UsbDeviceReadWriteTimeout,
                            currentTaskToken).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException ex)
                    {
                        // The cancellation text is shown to the user before the exception is
                        // rethrown.
                        await TimingProvider.ExecuteInUIThreadAsync(
                            () =>
                            {
                                Message = ex.Message;
                            },
                            CancellationToken.None).ConfigureAwait(false);
                        throw;
                    }
                }

                // Reached when the import stopped without producing bytes, for example after an
                // error.
                var exportedBytes = RecordedBytes ?? throw new InvalidOperationException("The show could not be read from the device.");
                await FilesystemProvider.WriteAllDataAsync(filePath, exportedBytes, currentTaskToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rebuilds frames and parameters from RecordedBytes; null bytes are parsed as an empty
        /// array. Duration is the last minus the first frame time, so frames at 0 s and 12.5 s give
        /// 12.5 s. The parsed content is then serialized again into RecordedBytes, and the frame
        /// limits are recomputed.
        /// </summary>
        private async Task PerformParseDataTaskAsync(CancellationToken cancellationToken)
        {
            var data = RecordedBytes ?? Array.Empty<byte>();
            var show = EshowSerializer.Deserialize(data, StandaloneShowDevice.ShowFrameTimestampSize, StandaloneShowDevice.ShowCrcSize, StandaloneShowDevice.ShowHeaderSize);

            ShowRecordedFrames = show.Frames;

            if (ShowRecordedFrames.Any())
            {
                var duration = ShowRecordedFrames.Last().ReceivedAtUtc - ShowRecordedFrames.First().ReceivedAtUtc;
                ShowImportingParameters.ShowRecordedFramesDuration = duration;
            }

            var parameters = show.Parameters;
            SetShowParametersValues(ShowImportingParameters, parameters);
            var endUtc = show.EndUtc;

            if (endUtc.HasValue)
            {
                showLastFrameTimestamp = endUtc.Value;
            }

            RecordedBytes = EshowSerializer.Serialize(parameters, ShowRecordedFrames, show.EndUtc);
            await ShowMaxFramesCountSetAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads only the show header. ShowExistsOnDevice is cleared first, so export stays
        /// disabled until the header proves valid. A Valid header fills ShowOnDeviceParameters and
        /// sets the flag. A Malformed header is only logged, and any other status leaves the flag
        /// false. Progress goes 0 then 100.
        /// </summary>
        private async Task PerformImportHeaderFromDeviceTaskAsync(CancellationToken cancellationToken)
        {
            await TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                ShowExistsOnDevice = false;
            }, cancellationToken).ConfigureAwait(false);

            await SetShowProgressPercents(0, cancellationToken).ConfigureAwait(false);
            var currentTaskToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);

            await ShowMaxFramesCountSetAsync(currentTaskToken).ConfigureAwait(false);

            // The progress callback does nothing here; only the final 0 and 100 are shown.
            var header = await StandaloneShowDevice.ShowReadAsync((_, _) => Task.CompletedTask, 256, cancellationToken).ConfigureAwait(false);

            var headerResult = EshowSerializer.TryDeserializeHeader(header);

            switch (headerResult.Status)
            {
                case StandaloneShowHeaderStatus.Valid:
                    SetShowParametersValues(ShowOnDeviceParameters, headerResult.Parameters);
                    await TimingProvider.ExecuteInUIThreadAsync(() =>
                    {
                        ShowExistsOnDevice = true;
                    }, currentTaskToken).ConfigureAwait(false);
                    break;

                case StandaloneShowHeaderStatus.Malformed:
                    UiLogger.LogInfo($"Standalone show header on the device is unreadable: {headerResult.Diagnostic}");
                    break;
            }

            await SetShowProgressPercents(100, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The bytes read replace RecordedBytes. The assignment happens on the thread the device
        /// call resumes on, because of ConfigureAwait(false).
        /// </summary>
        private async Task PerformImportFromDeviceTaskAsync(CancellationToken cancellationToken)
        {
            cancellationToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            await SetShowProgressPercents(0, cancellationToken).ConfigureAwait(false);

            RecordedBytes = await StandaloneShowDevice.ShowReadAsync(SetShowProgressPercents, cancellationToken).ConfigureAwait(false);

            await SetShowProgressPercents(100, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Any write exception is held until progress is set to 100, then rethrown with its
        /// original stack through ExceptionDispatchInfo. Null RecordedBytes skips the write, but
        /// progress still goes 0 then 100.
        /// </summary>
        private async Task PerformWriteShowDataToDeviceTaskAsync(CancellationToken cancellationToken)
        {
            Exception? lastException = null;

            cancellationToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            await SetShowProgressPercents(0, cancellationToken).ConfigureAwait(false);

            try
            {
                if (RecordedBytes is not null)
                {
                    await StandaloneShowDevice.ShowWriteAsync(RecordedBytes, SetShowProgressPercents, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
            await SetShowProgressPercents(100, cancellationToken).ConfigureAwait(false);

            if (lastException is not null)
            {
                ExceptionDispatchInfo.Capture(lastException).Throw();
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. A null ShowRecordedFrames throws
        /// NullReferenceException from SendShowData. An empty frame list writes nothing, so
        /// RecordedBytes becomes an empty array, which the write command rejects.
        /// </summary>
        private Task PerformConvertToDeviceBytesTaskAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            SendShowData(ShowRecordingParameters, writer);
            stream.Seek(0, SeekOrigin.Begin);

            RecordedBytes = stream.ToArray();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Serializes the recording parameters and frames with showLastFrameTimestamp as the end
        /// time, and writes the result to the stream.
        /// </summary>
        private void SendShowData(EshowParametersViewModel viewModel, BinaryWriter writer)
        {
            var frames = ShowRecordedFrames ?? throw new NullReferenceException(nameof(ShowRecordedFrames));

            if (!frames.Any())
            {
                return;
            }

            var parameters = GetEshowParameters(viewModel, frames);
            var eshowBytes = EshowSerializer.Serialize(parameters, frames, showLastFrameTimestamp);
            writer.Write(eshowBytes);
            writer.Flush();
        }

        /// <summary>
        /// The recording loop reads this flag on each pass, stops and keeps the frames captured so
        /// far.
        /// </summary>
        private void PerformStopRecordingTask()
        {
            ShowIsRecording = false;
        }

        [SuppressMessage("Usage", "CA1806:Do not ignore method results", Justification = "Any exception is handled separately")]
        private async Task PerformRecordOnFramesTaskAsync(CancellationToken cancellationToken)
        {
            ShowIsRecording = true;
            var currentTaskToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            IUniverseReceiver receiver;

            if (DmxInput.Equals(ShowSelectedRecordType))
            {
                receiver = OutputService.CreateReceiver(StandaloneShowDevice as IDmxUsbDevice);
                var message = FindLocalizedStringOrReturnTheKey("DeviceOutputDisabledDuringDmxInput");
                await SetMessageAsync(message, currentTaskToken).ConfigureAwait(false);
            }
            else
            {
                // Throws from CreateReceiverForArtNetRecording when no single device matches the
                // selection.
                receiver = CreateReceiverForArtNetRecording();
            }

            Exception? lastException = null;

            try
            {
                await ShowMaxFramesCountSetAsync(currentTaskToken).ConfigureAwait(false);
                await SetMaxNumFramesToParameterViewModels(0, TimeSpan.Zero, currentTaskToken).ConfigureAwait(false);

                var frameRecorder = await SetupOperationOnFramesAsync(cancellationToken).ConfigureAwait(false);
                // The listener is attached before StartAsync, so the recorder is in place before
                // reception starts.
                receiver.UniverseListener = frameRecorder;
                await receiver.StartAsync(currentTaskToken).ConfigureAwait(false);

                while (!frameRecorder.Done && ShowIsRecording && !currentTaskToken.IsCancellationRequested)
                {
                    // Each pass waits one USB read/write timeout and then publishes the running
                    // count and duration.
                    await TimingProvider.DelayAsync(AppConstraints.UsbDeviceReadWriteTimeout, currentTaskToken).ConfigureAwait(false);
                    var timeSpan = GetTimeSpanOfFrames(frameRecorder);
                    await SetMaxNumFramesToParameterViewModels(frameRecorder.RecordedFramesCount, timeSpan, currentTaskToken).ConfigureAwait(false);
                }

                // The recording's end time, used later as the serializer's end timestamp.
                showLastFrameTimestamp = TimingProvider.GetNowUtc();

                var finalTimeSpan = GetTimeSpanOfFrames(frameRecorder);
                await SetMaxNumFramesToParameterViewModels(frameRecorder.RecordedFramesCount, finalTimeSpan, currentTaskToken).ConfigureAwait(false);

                await TimingProvider.ExecuteInUIThreadAsync(() =>
                {
                    ShowRecordedFrames = frameRecorder.RecordedFrames;
                }, currentTaskToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lastException = ex;
            }

            // These run without the task token, so a cancelled task still clears the messages
            // before the receiver is disposed.
            await SetMessageAsync(string.Empty, CancellationToken.None).ConfigureAwait(false);
            await SetRecordingMessageAsync(string.Empty, CancellationToken.None).ConfigureAwait(false);

            // Dispose of the receiver
            receiver.Dispose();
            ShowIsRecording = false;

            if (lastException is not null)
            {
                ExceptionDispatchInfo.Capture(lastException).Throw();
            }
        }

        /// <summary>
        /// Marshals the text onto the UI thread into the recording parameters.
        /// </summary>
        private Task SetRecordingMessageAsync(string message, CancellationToken cancellationToken)
        {
            return TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                ShowRecordingParameters.ShowRecordingMessage = message;
            }, cancellationToken);
        }

        /// <summary>
        /// Uses the recording frame limit, the universe count per frame and the current UniverseId.
        /// Example: id 5 with 3 universes expects ids 5, 6 and 7, shown as "5, 6, 7". A universe
        /// count of 0 makes Aggregate throw InvalidOperationException on the empty range.
        /// </summary>
        private async Task<IFrameRecorder> SetupOperationOnFramesAsync(CancellationToken cancellationToken)
        {
            var recordedFramesCount = ShowRecordingParameters.ShowMaxFramesToRecord;
            var universeCount = GetUniverseCountInTheFrame();
            var universeId = UniverseId;
            IFrameRecorder frameRecorder;

            if (!RecordingControl)
            {
                frameRecorder = new FrameRecorder(recordedFramesCount, universeId, universeCount);
            }
            else
            {
                frameRecorder = new FrameRecorderWithTrigger(
                    recordedFramesCount,
                    Convert.ToUInt16(MidiUtils.ConvertHumanReadableIndexToOffset(TriggerChannel)),
                    ChannelValue,
                    universeId,
                    universeCount);
            }

            // show message

            var format = FindLocalizedStringOrReturnTheKey("ExpectingUniversesIdForAFrameFormat");
            var expectedUniverses = Enumerable.Range(universeId, universeCount).Select(x => x.ToString()).Aggregate((x, y) => $"{x}, {y}");
            var message = string.Format(format, expectedUniverses);
            await SetRecordingMessageAsync(message, cancellationToken).ConfigureAwait(false);
            return frameRecorder;
        }

        /// <summary>
        /// With no output port selected it passes 0. The device maps the port byte to the number of
        /// universes in each frame.
        /// </summary>
        public byte GetUniverseCountInTheFrame()
        {
            var secondParameter = ShowRecordingParameters.ShowOutputPortSelectedValue?.InitialValue ?? 0;
            var universeCount = StandaloneShowDevice.ConvertOutputPortToCountOfUniversesInTheFrame(secondParameter);
            return universeCount;
        }

        public ICommand ShowMaxFramesCountSetCommand => showMaxFramesCountSetCommand;

        /// <summary>
        /// frame = (timestamp size + channels) × universes, and max = (memory − header − CRC) ÷
        /// (frame + CRC). Example: sizes 4 and 512 with 2 universes give 1032; with CRC 2, header
        /// 100 and memory 1,000,000 the result is 999,898 ÷ 1034 = 967. Memory smaller than header
        /// plus CRC gives a negative count. A zero divisor leaves 0. The result goes to all three
        /// parameter view models.
        /// </summary>
        public async Task ShowMaxFramesCountSetAsync(CancellationToken cancellationToken)
        {
            var showMemorySize = await StandaloneShowDevice.GetMemorySizeInBytesAsync(cancellationToken).ConfigureAwait(false);

            UiLogger.LogInfo($"Memory size: {showMemorySize}");
            var parameters = ShowRecordingParameters;

            var universeCount = GetUniverseCountInTheFrame();

            var sizeOfFrameWithoutCrc = StandaloneShowDevice.ShowFrameTimestampSize + parameters.DmxChannelsForRecord;
            sizeOfFrameWithoutCrc *= universeCount;
            var sizeOfCrc = StandaloneShowDevice.ShowCrcSize;

            var maxFramesCount = 0;

            if (sizeOfFrameWithoutCrc + sizeOfCrc > 0)
            {
                maxFramesCount = (int)(((long)showMemorySize - (StandaloneShowDevice.ShowHeaderSize + sizeOfCrc)) / (sizeOfFrameWithoutCrc + sizeOfCrc));
            }

            await TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                ShowRecordingParameters.ShowMaxFramesToRecord = maxFramesCount;
                ShowImportingParameters.ShowMaxFramesToRecord = maxFramesCount;
                ShowOnDeviceParameters.ShowMaxFramesToRecord = maxFramesCount;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Zero when there are no frames or only one; otherwise the last frame time minus the
        /// first.
        /// </summary>
        private static TimeSpan GetTimeSpanOfFrames(IFrameRecorder frameRecorder)
        {
            var timeSpan = TimeSpan.Zero;

            if (frameRecorder.RecordedFrames.Any())
            {
                var firstFrame = frameRecorder.RecordedFrames.First();
                var lastFrame = frameRecorder.RecordedFrames.Last();
                timeSpan = lastFrame.ReceivedAtUtc - firstFrame.ReceivedAtUtc;
            }

            return timeSpan;
        }

        /// <summary>
        /// Resets the shared source so that the stop command can cancel the start request.
        /// </summary>
        private Task PerformStartCommandTaskAsync(CancellationToken cancellationToken)
        {
            CancellationToken discardableToken = ProManagerViewModel.ResetCurrentTaskCancellationTokeSource(cancellationToken);
            return StandaloneShowDevice.ShowStartAsync(discardableToken);
        }

        private async Task ShowStopAsync(CancellationToken cancellationToken)
        {
            await StandaloneShowDevice.ShowStopAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// No canExecute is given. Each successful completion, including a declined confirmation,
        /// runs the header import. The null check skips that while the header command is not
        /// assigned.
        /// </summary>
        private ICommand CreateShowEraseMemoryCommand()
        {
            var command = ReactiveCommand.CreateFromTask(PerformEraseMemoryTaskAsync);
            command.IsExecuting.ToProperty(this, x => x.ShowEraseMemoryCommandExecuting, out showEraseMemoryCommandExecuting);
            command.Where(_ => ShowImportHeaderFromDeviceCommand != null)
                .Subscribe(_ => CommandExecutor.ExecuteCommand(ShowImportHeaderFromDeviceCommand))
                .AddToCompositeDisposable(Disposables);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Enabled only while a capture is pending upload and no device work is running.
        /// </summary>
        private ICommand CreateShowDiscardRecordedShowCommand()
        {
            var canExecute = this.WhenAnyValue(
                o => o.HasCapturePendingUpload,
                o => o.ProManagerViewModel.IsWorkingWithDevice,
                (hasCapture, isWorking) => hasCapture && !isWorking);
            var command = ReactiveCommand.CreateFromTask(PerformDiscardRecordedShowTaskAsync, canExecute);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// No canExecute, so the stop command can be used while any other command runs.
        /// </summary>
        private ICommand CreateShowStopCurrentOperationCommand()
        {
            var command = ReactiveCommand.Create(PerformCancelCurrentTask);
            this.LogExceptions(command);
            return command;
        }

        private ICommand CreateShowImportRecordedShowFromFileCommand()
        {
            var command = ReactiveCommand.CreateFromTask(PerformImportFromFileTaskAsync);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Enabled only after a header import found a valid show on the device.
        /// </summary>
        private ICommand CreateShowExportRecordedShowToFileCommand()
        {
            var canExecute = this.WhenAnyValue(o => o.ShowExistsOnDevice);
            var command = ReactiveCommand.CreateFromTask(PerformExportToFileTaskAsync, canExecute);
            this.LogExceptions(command);
            return command;
        }

        private ICommand CreateShowDataParseCommand()
        {
            var command = ReactiveCommand.CreateFromTask(PerformParseDataTaskAsync);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Disabled while any device work runs, as reported by ProManagerViewModel.
        /// </summary>
        private ICommand CreateShowImportHeaderFromDeviceCommand()
        {
            var canExecute = ProManagerViewModel.WhenAnyValue(o => o.IsWorkingWithDevice).Select(isWorking => !isWorking);
            var command = ReactiveCommand.CreateFromTask(PerformImportHeaderFromDeviceTaskAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowImportHeaderFromDeviceCommandExecuting, out showImportHeaderFromDeviceCommandExecuting);
            this.LogExceptions(command);
            return command;
        }

        private ICommand CreateShowImportFromDeviceCommand()
        {
            var canExecute = ProManagerViewModel.WhenAnyValue(o => o.IsWorkingWithDevice).Select(isWorking => !isWorking);
            var command = ReactiveCommand.CreateFromTask(PerformImportFromDeviceTaskAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowImportFromDeviceCommandExecuting, out showImportFromDeviceCommandExecuting)
                .AddToCompositeDisposable(Disposables);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Enabled only when there are bytes to send and the device is idle.
        /// </summary>
        private ICommand CreateShowWriteShowDataToDeviceCommand()
        {
            var canExecute = this.WhenAnyValue(
                o => o.RecordedBytes,
                o => o.ProManagerViewModel.IsWorkingWithDevice,
                CanWriteShowDataToDevice);
            var command = ReactiveCommand.CreateFromTask(PerformWriteShowDataToDeviceTaskAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowWriteShowDataToDeviceExecuting, out showWriteShowDataToDeviceExecuting)
                .AddToCompositeDisposable(Disposables);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Null or empty data gives false, as does an ongoing device operation.
        /// </summary>
        private static bool CanWriteShowDataToDevice(byte[]? showData, bool isWorkingWithDevice)
        {
            return showData != null && showData.Any() && !isWorkingWithDevice;
        }

        /// <summary>
        /// Enabled once at least one frame is recorded and the device is idle.
        /// </summary>
        private ICommand CreateShowConvertRecordedShowToDeviceBytesCommand()
        {
            var canExecute = this.WhenAnyValue(
                o => o.ShowRecordingParameters.ShowRecordedFramesCount,
                o => o.ProManagerViewModel.IsWorkingWithDevice,
                (recordedFramesCount, isWorking) => recordedFramesCount > 0 && !isWorking);
            var command = ReactiveCommand.CreateFromTask(PerformConvertToDeviceBytesTaskAsync, canExecute);
            this.LogExceptions(command);
            return command;
        }

        private ICommand CreateShowStopRecordingCommand()
        {
            var command = ReactiveCommand.Create(PerformStopRecordingTask);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// ReactiveCommand emits only after a successful run, so a failed recording does not
        /// trigger conversion.
        /// </summary>
        private ICommand CreateShowRecordCommand()
        {
            var canExecute = ProManagerViewModel.WhenAnyValue(o => o.IsWorkingWithDevice).Select(isWorking => !isWorking);
            var command = ReactiveCommand.CreateFromTask(PerformRecordOnFramesTaskAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowRecordCommandExecuting, out showRecordCommandExecuting)
                .AddToCompositeDisposable(Disposables);
            command.Subscribe(_ => CommandExecutor.ExecuteCommand(ShowConvertRecordedShowToDeviceBytesCommand))
                .AddToCompositeDisposable(Disposables);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Disabled while ShowPlaying is true. A successful start sets ShowPlaying on the main
        /// thread, which in turn enables the stop command.
        /// </summary>
        private ICommand CreateShowStartCommand()
        {
            var canExecute = this.WhenAnyValue(o => o.ShowPlaying).Select(playing => !playing);
            var command = ReactiveCommand.CreateFromTask(PerformStartCommandTaskAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowStartCommandExecuting, out showStartCommandExecuting)
                .AddToCompositeDisposable(Disposables);
            command.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => ShowPlaying = true)
                .AddToCompositeDisposable(Disposables);
            this.LogExceptions(command);
            return command;
        }

        /// <summary>
        /// Enabled only while ShowPlaying is true. A successful stop clears ShowPlaying, which in
        /// turn enables the start command again.
        /// </summary>
        private ICommand CreateShowStopCommand()
        {
            var canExecute = this.WhenAnyValue(o => o.ShowPlaying);
            var command = ReactiveCommand.CreateFromTask(ShowStopAsync, canExecute);
            command.IsExecuting.ToProperty(this, x => x.ShowStopCommandExecuting, out showStopCommandExecuting)
                .AddToCompositeDisposable(Disposables);
            command.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => ShowPlaying = false);
            this.LogExceptions(command);
            return command;
        }
    }
}
