using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Models;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2
{
    /// <summary>
    /// The device configuration page: one tab per output. Edits stay on the page as a draft,
    /// are checked against the device as they are made, and are written when the user saves.
    /// </summary>
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// How long the page waits after the last edit before it asks the device about the
        /// rest. Held off a little so a spin box's hold-to-repeat does not ask on every step.
        /// </summary>
        public static readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(300);

        // Fields

        [Reactive]
        private bool isFirmwareTabSelected;

        /// <summary>
        /// Opens the firmware tab, leaving what is shown behind it.
        /// </summary>
        public void ShowFirmwareTab()
        {
            // Only opens the tab. Nothing else on the page is cleared or reset, so the tab the
            // user came from keeps its state.
            IsFirmwareTabSelected = true;
        }

        private readonly IDinPixieUnit dinPixieUnit;
        /// <summary>
        /// Holds the outputs the patch routes universes to. RefreshRouting replaces the whole set
        /// each time rather than editing it.
        /// </summary>
        private IReadOnlySet<byte> routedOutputs = new HashSet<byte>();
        private readonly IDinPixieConfigClient configClient;
        private readonly DinPixieConfigSchema schema;
        private readonly CancellationTokenSource teardown = new();
        private readonly Subject<CheckRequest> checkRequests = new();
        private readonly IReadOnlyList<DinPixieV2SettingRowViewModel> allRows;
        private readonly SerialDisposable linkWatch = new();

        /// <summary>
        /// The values as the device last reported them. Compared against to find out what was
        /// changed. Replaced as a whole, never edited.
        /// </summary>
        private Dictionary<DinPixieConfigKey, uint> savedValues = new();
        /// <summary>
        /// The values on the page now, edits included.
        /// </summary>
        private Dictionary<DinPixieConfigKey, uint> draftValues = new();
        /// <summary>
        /// Settings that do not apply to the values on the page, as the last read or check
        /// reported them.
        /// </summary>
        private IReadOnlySet<DinPixieConfigKey> notApplicable = new HashSet<DinPixieConfigKey>();
        /// <summary>
        /// Settings that do not apply to the device's own values.
        /// </summary>
        private IReadOnlySet<DinPixieConfigKey> deviceNotApplicable = new HashSet<DinPixieConfigKey>();
        /// <summary>
        /// What the last check said the changes come to, and why. Settings it did not mention
        /// stand where what was asked for puts them.
        /// </summary>
        private IReadOnlyList<DinPixieClamp> clamps = [];
        /// <summary>
        /// The device's configuration revision the saved values belong to.
        /// </summary>
        private uint savedRevision;
        /// <summary>
        /// Counts the changes to the page. A check can only take effect while it still belongs
        /// to the newest change; anything older is left by.
        /// </summary>
        private int newestReload;
        /// <summary>
        /// Set only by the user read and the after-save read. A background read never takes it, so
        /// it can run alongside either of them.
        /// </summary>
        private bool reading;
        /// <summary>
        /// Bumped by every read and every save. When a read's answer comes back, it is dropped if
        /// this number has moved on since the read began.
        /// </summary>
        private int readLoad;
        /// <summary>
        /// The device revision last noticed, so each change on the device is acted on once.
        /// </summary>
        private uint? noticedRevision;
        private DinPixieV2PortViewModel? selectedPort;
        private string? bannerTemplate;
        private string? bannerArgument;
        private bool bannerIsRejection;
        private string? readMessage;
        /// <summary>
        /// The last IsUnsettled value RefreshLive saw. It is kept so the rows are recomputed only
        /// when scanning starts or stops, not on every state tick.
        /// </summary>
        private bool wasSettling;

        // Events

        /// <summary>
        /// Raised when a read brings in the device's own values. The overview follows this,
        /// not what is on the page, so leaving with unsaved changes does not move it.
        /// </summary>
        public event EventHandler? DeviceValuesChanged;

        // Constructor

        /// <summary>
        /// Builds the page for one device.
        /// </summary>
        public DinPixieV2PageViewModel(
            ViewModelServices services,
            DeviceConfigState config,
            IDinPixieUnit unit,
            IDinPixieConfigClient client,
            DinPixieConfigSchema schema,
            IDinPixieShowRecordings recordings,
            string recordingKey,
            DinPixieFirmwareViewModel firmware,
            IScheduler? checkScheduler = null,
            DinPixieV2BackupsServices? backups = null
            )
            : base(services)
        {
            // The firmware, services and recordings arguments are not checked here. Only these
            // four are.
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(unit);
            ArgumentNullException.ThrowIfNull(client);
            ArgumentNullException.ThrowIfNull(schema);

            this.Config = config;
            this.dinPixieUnit = unit;
            this.configClient = client;
            this.schema = schema;
            this.Firmware = firmware;

            // Builds one port per output the schema declares. With zero outputs the list is empty
            // and SelectedPort ends up null.
            this.Ports = [.. Enumerable.Range(0, schema.Outputs).Select(a => this.NewPort((byte)a))];
            // A flat list of every port's rows. The refresh loops and the value formatting walk
            // this instead of the port tree.
            this.allRows = [.. this.Ports.SelectMany(a => a.Settings)];
            // The page always shows exactly two DMX inputs, numbered from 1 in their titles.
            this.DmxInputs = [.. Enumerable.Range(0, 2).Select(a => new DinPixieV2DmxInputViewModel(a, this.Format("DinPixieV2_DmxInputTitle", a + 1)))];
            this.SelectedPort = this.Ports.FirstOrDefault();

            // Send must exist before RefreshTestAvailability runs. Until then, that method just
            // returns.
            this.Send = new(services, unit, schema, this.Ports, checkScheduler);

            this.RefreshTestAvailability();

            // Backing up from the standalone tab is offered only when backup services were given.
            // Otherwise the callback is null.
            this.Standalone = new(
                services,
                unit,
                new DinPixieV2ShowDevice(unit, client, schema),
                schema,
                recordings,
                recordingKey,
                backups is { } restore ? (request, token) => restore.Backups.BackUpV2Async(unit, client, restore.UsbSerial, DinPixieFirmwareUpdater.SeenOf(unit.Snapshot), request, token) : null);

            // The backups tab is null when there are no backup services.
            this.Backups = backups is not { } two ? null : new(
                services,
                unit,
                client,
                schema,
                two.Backups,
                two.Store,
                two.UsbSerial,
                this,
                two.Updates,
                null,
                this.Standalone.Record.WhenAnyValue(a => a.IsRecording));

            // Reload stays offered only while no save is running.
            IObservable<bool> carryingOn = this.WhenAnyValue(x => x.IsSaving).Select(a => !a);

            this.RevertCommand = BuildReactiveCommand(this.Revert, this.WhenAnyValue(x => x.HasUnsavedChanges, x => x.IsSaving, (a, b) => a && !b));

            this.ReloadCommand = BuildReactiveCommand(token => this.Read(UserRead, token), carryingOn);
            this.SaveCommand = BuildReactiveCommand(this.Save, this.WhenAnyValue(x => x.CanSave));

            this.DismissSaveResultCommand = BuildReactiveCommand(() => this.SaveResult = null);

            // Every change puts the page behind. Held off a little so a spin box's
            // hold-to-repeat does not ask on every step; older steps are left by once a newer
            // one comes.
            this.checkRequests
                .Throttle(DinPixieV2PageViewModel.CheckDelay, checkScheduler ?? RxApp.TaskpoolScheduler)
                .Select(request => Observable.FromAsync(token => this.configClient.CheckAsync(request.Changes, token))
                    .Select(result => (request.Generation, Result: result))
                    .Catch((Exception ex) =>
                    {
                        // A failed check is logged and swallowed, so the check pipeline stays
                        // alive for the next edit.
                        this.UiLogger.LogException(ex);
                        return Observable.Empty<(int Generation, DinPixieConfigQueryResult Result)>();
                    }))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(a => this.OnCheckCompleted(a.Generation, a.Result))
                .DisposeWith(this.Disposables);

            // linkWatch holds the background reload. Disposing it with the page stops a reload
            // that is still running.
            this.linkWatch.DisposeWith(this.Disposables);

            // Follows IsLinkLost on whichever save progress page is current. When there is none,
            // the value is false.
            this.WhenAnyValue(x => x.Saving)
                .Select(a => a?.WhenAnyValue(x => x.IsLinkLost) ?? Observable.Return(false))
                .Switch()
                .Subscribe(a => this.IsSavingLinkLost = a)
                .DisposeWith(this.Disposables);

            // Skip(1) ignores the current value. Only a real language change restates the texts.
            this.WhenAnyValue(x => x.LocalizationStrings)
                .Skip(1)
                .Subscribe(_ => this.RetranslateCertain())
                .DisposeWith(this.Disposables);

            // Leaving the firmware tab clears its last read result.
            this.WhenAnyValue(x => x.IsFirmwareTabSelected)
                .Skip(1)
                .Where(a => !a)
                .Subscribe(_ => this.Firmware?.DismissReadResult())
                .DisposeWith(this.Disposables);

            // What the send tab drives changes which outputs need a USB source.
            this.Send.WhenAnyValue(a => a.DrivenOutputs)
                .Skip(1)
                .Subscribe(_ => this.RefreshSetupNotes())
                .DisposeWith(this.Disposables);

            // Unit events arrive off the UI thread, so they are moved onto the main scheduler
            // before any bound property is touched.
            Observable.FromEventPattern(a => this.dinPixieUnit.Changed += a, a => this.dinPixieUnit.Changed -= a)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => this.RefreshLink())
                .DisposeWith(this.Disposables);

            Observable.FromEventPattern(a => this.dinPixieUnit.StateChanged += a, a => this.dinPixieUnit.StateChanged -= a)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => this.RefreshLive())
                .DisposeWith(this.Disposables);

            // The patch's routing decides which outputs are routed to this device.
            services.DevicePatchStore.StateChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(a => this.RefreshRouting(a.Routing))
                .DisposeWith(this.Disposables);

            // Brings the page's state up to date straight away rather than waiting for the first
            // event. Routing goes first because RefreshLink reads routedOutputs through
            // RefreshSetupNotes.
            this.RefreshRouting(services.DevicePatchStore.Current.Routing);
            this.RefreshLink();
            this.RefreshLive();
            this.RefreshActions();

            // The first read starts as soon as the page is built. A failure shows up as the Failed
            // phase, and an exception is only logged.
            Observable.FromAsync(token => this.Read(UserRead, token))
                .Subscribe(_ => { }, this.UiLogger.LogException)
                .DisposeWith(this.Disposables);
        }

        // Properties

        /// <summary>
        /// The device this page is for.
        /// </summary>
        public DeviceConfigState Config { get; }

        /// <summary>
        /// The DMX inputs.
        /// </summary>
        public IReadOnlyList<DinPixieV2DmxInputViewModel> DmxInputs { get; }
        /// <summary>
        /// The outputs, in order, as tabs.
        /// </summary>
        public IReadOnlyList<DinPixieV2PortViewModel> Ports { get; }
        /// <summary>
        /// Puts a patch together and holds it on the device, without leaving the page.
        /// </summary>
        public DinPixieV2SendViewModel Send { get; }
        /// <summary>
        /// Lets the device go it alone, and starts a show from a recording.
        /// </summary>
        public DinPixieV2StandaloneViewModel Standalone { get; }
        /// <summary>
        /// The backups tab, owned by the whole page; null without backup services.
        /// </summary>
        public DinPixieV2BackupsViewModel? Backups { get; }
        /// <summary>
        /// The firmware tab, owned and disposed by the page.
        /// </summary>
        public DinPixieFirmwareViewModel Firmware { get; }
        /// <summary>
        /// Brings in what the device holds as its own.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ReloadCommand { get; }
        /// <summary>
        /// Drops the changes, back to the device's values.
        /// </summary>
        public ReactiveCommand<Unit, Unit> RevertCommand { get; }
        /// <summary>
        /// Saves the changes.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        /// <summary>
        /// Dismisses the save result.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DismissSaveResultCommand { get; }

        /// <summary>
        /// The values as the device last reported them.
        /// </summary>
        public IReadOnlyDictionary<DinPixieConfigKey, uint> DeviceValues => this.savedValues;

        /// <summary>
        /// The port whose settings are shown.
        /// </summary>
        public DinPixieV2PortViewModel? SelectedPort
        {
            // The reference check stops a repeated set from touching every port and the send
            // target.
            get => this.selectedPort;
            set
            {
                if (ReferenceEquals(this.selectedPort, value))
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref this.selectedPort, value);

                foreach (DinPixieV2PortViewModel port in this.Ports)
                {
                    // Exactly one port is marked selected. None are if the value is null.
                    port.IsSelected = ReferenceEquals(port, value);
                }

                this.RefreshTestAvailability();
            }
        }

        /// <summary>
        /// The link's state in words, shown above the tabs.
        /// </summary>
        [Reactive]
        private string linkSummary = string.Empty;
        /// <summary>
        /// Whether the unit's snapshot is out of date.
        /// </summary>
        [Reactive]
        private bool isStale;
        /// <summary>
        /// What stands in for the page until the read has brought values in.
        /// </summary>
        [Reactive]
        private DinPixieV2PagePhase phase;
        /// <summary>
        /// The words attached to the current read phase.
        /// </summary>
        [Reactive]
        private string phaseMessage;
        /// <summary>
        /// Banner for the page.
        /// </summary>
        [Reactive]
        private string banner;
        /// <summary>
        /// Whether there is a read to carry out again.
        /// </summary>
        [Reactive]
        private bool canReload;
        /// <summary>
        /// Whether a save is under way.
        /// </summary>
        [Reactive]
        private bool isSaving;
        /// <summary>
        /// Whether a reload runs under values already shown.
        /// </summary>
        [Reactive]
        private bool isRefreshing;
        /// <summary>
        /// The save's progress page while the device works on it; null otherwise.
        /// </summary>
        [Reactive]
        private DinPixieV2LoadingPageViewModel? saving;
        /// <summary>
        /// Whether the link was lost while saving.
        /// </summary>
        [Reactive]
        private bool isSavingLinkLost;
        /// <summary>
        /// Whether it is possible to save now.
        /// </summary>
        [Reactive]
        private bool canSave;
        /// <summary>
        /// Whether the page holds values the device does not.
        /// </summary>
        [Reactive]
        private bool hasUnsavedChanges;
        /// <summary>
        /// How many settings still need sending.
        /// </summary>
        [Reactive]
        private int unsavedCount;
        /// <summary>
        /// The unsaved changes banner, for the page level.
        /// </summary>
        [Reactive]
        private string unsavedText;
        /// <summary>
        /// Whether the advanced sections are expanded.
        /// </summary>
        [Reactive]
        private bool isAdvancedOpen;
        /// <summary>
        /// Why saving is not offered right now; null when it would be.
        /// </summary>
        [Reactive]
        private string saveBlockedMessage;
        /// <summary>
        /// What the last save said; null while the page has nothing to report.
        /// </summary>
        [Reactive]
        private DinPixieV2SaveResult? saveResult;
        /// <summary>
        /// Why the overview is not speaking the same language as the device; null when it is.
        /// </summary>
        [Reactive]
        private string? schemaMismatchMessage;

        // Private methods

        private bool IsWired(DinPixieConfigKey key)
        {
            // A key can be edited only if the device reported it and the schema marks it as
            // wire-writable. Keys missing from savedValues are never written.
            return this.savedValues.ContainsKey(key)
                && this.schema.FindSetting(key.Id) is { IsWireWritable: true };
        }

        /// <summary>
        /// Restates the page's texts after the language changes, without fetching anything.
        /// </summary>
        private void RetranslateCertain()
        {
            foreach (DinPixieV2PortViewModel port in this.Ports)
            {
                port.Title = this.Format("DinPixieV2_OutputTitle", port.Output + 1);

                foreach (DinPixieV2SectionViewModel section in port.Sections)
                {
                    section.Title = this.Translate(section.Layout.LabelKey);

                    foreach (DinPixieV2SettingRowViewModel row in section.Rows)
                    {
                        row.Label = this.Translate(DinPixieV2Layout.SettingLabelKey(row.SettingId));
                    }
                }
            }

            foreach (DinPixieV2DmxInputViewModel input in this.DmxInputs)
            {
                input.Title = this.Format("DinPixieV2_DmxInputTitle", input.Input + 1);
            }

            this.RefreshLink();
            this.RefreshLive();
            this.RefreshActions();
        }

        /// <summary>
        /// Saves a set of values straight to the device, as long as the page holds no unsaved
        /// changes; values the device already has are left out.
        /// </summary>
        public async Task<DinPixieV2SaveResult?> ApplySettingsAsync(IReadOnlyDictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken)
        {
            // Runs for callers outside the page. A page holding unsaved changes declines rather
            // than mixing its draft in.
            ArgumentNullException.ThrowIfNull(changes);

            if (this.HasUnsavedChanges)
            {
                return DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_ApplyUnsaved"));
            }

            if (this.Phase is not DinPixieV2PagePhase.Ready || this.IsSaving || this.IsUnsettled)
            {
                return DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_ApplyNotReady"));
            }

            // Collects only the values that differ from the device's, plus keys the device never
            // reported. For example, {A:5, B:7} against saved {A:5} keeps just B.
            Dictionary<DinPixieConfigKey, uint> length = [];

            foreach ((DinPixieConfigKey key, uint value) in changes)
            {
                if (!this.savedValues.TryGetValue(key, out uint saved) || saved != value)
                {
                    length[key] = value;
                }
            }

            // When nothing differs, this reports success without talking to the device.
            if (length.Count == 0)
            {
                return new(this.Translate("DinPixieV2_ApplyNoChange"), DinPixieV2SaveResultSeverity.Success, [], false);
            }

            // SaveChanges returning null is turned into a disconnected result, so callers always
            // get an answer.
            return await this.SaveChanges(length, cancellationToken) ?? DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_SaveDisconnected"));
        }
    }
}
