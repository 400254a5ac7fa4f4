/*
 * Lists the backup files in a store and presents them as row view models, split between the
 * connected unit and other units, and runs take, apply, undo, rename, delete, export and import on
 * those rows. Disk and device work runs through background work. Each operation reports either
 * through the shared Result or through the row's Outcome, and most then call RefreshAsync, which
 * rebuilds the row collections from a fresh listing and reuses rows whose text is unchanged.
 * BeginWork and EndWork bracket take, apply and undo: they set IsBusy, mark the running row, dim
 * the others and recompute CanAct, which gates the unit-facing commands. Disposal cancels a shared
 * token, so late continuations stop writing.
 */
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.DependencyInjection;
using RALBENOR.Helpers;
using RALBENOR.Services;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.RecycleBin;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.ViewModels.DinPixieV2
{
    /// <summary>
    /// The settings backups of one DIN Pixie v2 unit: this unit's backups at the top, the other
    /// units' below. Takes named backups, applies a backup after an automatic safety backup, undoes
    /// that apply, and renames, deletes, exports and imports backup files.
    /// </summary>
    public sealed partial class DinPixieV2BackupsViewModel : RalbenorBaseViewModel
    {
        /// <summary>
        /// Every dependency below is required, except the scheduler, which falls back to the main
        /// thread scheduler in the constructor.
        /// </summary>
        private readonly IDinPixieUnit unit;
        private readonly IDinPixieConfigClient client;
        private readonly DinPixieConfigSchema schema;
        private readonly IDinPixieUnitBackups backups;
        private readonly DinPixieUnitBackupStore store;
        private readonly string usbSerial;
        private readonly IDinPixieBackupTarget target;
        private readonly IDinPixieFirmwareUpdates updates;
        private readonly IScheduler ui;
        /// <summary>
        /// Cancelled only by Dispose. Every command links its own token to this one, and
        /// RefreshAsync and the delete handlers check it after awaits, so work finishing after
        /// disposal does not touch the collections.
        /// </summary>
        private readonly CancellationTokenSource scope = new CancellationTokenSource();
        /// <summary>
        /// Holds the running delete handlers until they finish. It is guarded by a lock because
        /// Track removes finished tasks from a thread-pool continuation.
        /// </summary>
        private readonly HashSet<Task> deletes = new HashSet<Task>();
        /// <summary>
        /// Paths taken, imported or used as safety backups during this view model's life. Every
        /// later sweep marks rows with these paths as IsNew. The comparison ignores case, as the
        /// path index in RefreshAsync does.
        /// </summary>
        private readonly HashSet<string> justTaken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The unit id used by the last sweep that completed. The unit's Changed handler compares
        /// against it to decide whether a new sweep is needed.
        /// </summary>
        private string? localUniqueId;

        // Bumped per sweep, so a late completion cannot overwrite a newer one.
        private int refreshGeneration;
        /// <summary>
        /// The listing from the last sweep that was still current. RunningShowName and the import
        /// duplicate check read it.
        /// </summary>
        private IReadOnlyList<DinPixieBackupInfo> inventory = Array.Empty<DinPixieBackupInfo>();
        /// <summary>
        /// The row BeginWork marked as applying; EndWork clears its flag and this field.
        /// </summary>
        private DinPixieV2BackupRowViewModel? running;

        [Reactive] private string _newName = string.Empty;
        [Reactive] private bool _isBusy;
        [Reactive] private string? _statusText;
        [Reactive] private DinPixieV2SaveResult? _result;
        /// <summary>
        /// Written only by UpdateCanAct. It is true when nothing is busy, the unit snapshot is a V2
        /// unit and no transfer is running.
        /// </summary>
        [Reactive] private bool _canAct;
        [Reactive] private bool _hasThisUnit;
        [Reactive] private bool _hasOtherUnits;
        [Reactive] private bool _isEmpty = true;
        [Reactive] private string _thisUnitHeading = string.Empty;
        [Reactive] private bool _isRecording;
        [Reactive] private string _otherUnitsHeading = string.Empty;
        [Reactive] private string _footnote = string.Empty;
        [Reactive] private bool _hasThisUnitSaved;
        [Reactive] private bool _hasThisUnitAuto;

        /// <summary>
        /// Takes the scheduler and the recording stream as optional arguments, rejects the other
        /// missing dependencies, builds the commands, subscribes to the event sources and starts
        /// the first sweep.
        /// </summary>
        public DinPixieV2BackupsViewModel(
            ViewModelServices services,
            IDinPixieUnit unit,
            IDinPixieConfigClient client,
            DinPixieConfigSchema schema,
            IDinPixieUnitBackups backups,
            DinPixieUnitBackupStore store,
            string usbSerial,
            IDinPixieBackupTarget target,
            IDinPixieFirmwareUpdates updates,
            IScheduler? ui = null,
            IObservable<bool>? recording = null)
            : base(services)
        {
            this.ui = ui ?? RxApp.MainThreadScheduler;
            this.updates = updates ?? throw new ArgumentNullException(nameof(updates));
            this.unit = unit ?? throw new ArgumentNullException(nameof(unit));
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.schema = schema ?? throw new ArgumentNullException(nameof(schema));
            this.backups = backups ?? throw new ArgumentNullException(nameof(backups));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            // The USB serial must be non-empty: it chooses the backup folder, and it is compared
            // with each parsed backup in BelongsToTarget.
            ArgumentException.ThrowIfNullOrEmpty(usbSerial);
            this.usbSerial = usbSerial;
            this.target = target ?? throw new ArgumentNullException(nameof(target));

            // Taking needs CanAct. Import is gated only by IsBusy, so it works while no V2 unit is
            // connected or while a transfer runs.
            TakeCommand = BuildReactiveCommand(TakeAsync, this.WhenAnyValue(x => x.CanAct));
            DismissResultCommand = BuildReactiveCommand(() => Result = null);
            ImportCommand = BuildReactiveCommand(ImportAsync, this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy));

            // Every unit change can alter the snapshot kind that CanAct depends on. ObserveOn
            // keeps the sweep's collection changes on the UI scheduler.
            Observable
                .FromEventPattern(h => unit.Changed += h, h => unit.Changed -= h)
                .ObserveOn(this.ui)
                .Subscribe(_ =>
                {
                    UpdateCanAct();

                    // Re-sweep only when the unit's id changes.
                    if (!string.Equals(this.unit.Snapshot?.UniqueId, localUniqueId, StringComparison.Ordinal))
                        LogFaults(RefreshAsync());
                })
                .DisposeWith(Disposables);

            // A running transfer blocks acting, so every transfer change recomputes CanAct.
            Observable
                .FromEventPattern(h => unit.Transfers.Changed += h, h => unit.Transfers.Changed -= h)
                .ObserveOn(this.ui)
                .Subscribe(_ => UpdateCanAct())
                .DisposeWith(Disposables);

            // Only on a change of the running show, not on every state frame.
            Observable
                .FromEventPattern(h => unit.StateChanged += h, h => unit.StateChanged -= h)
                .Select(_ => RunningShowCrc())
                .DistinctUntilChanged()
                .ObserveOn(this.ui)
                .Subscribe(_ => ReevaluateMatches())
                .DisposeWith(Disposables);

            // New device values can make a backup's settings match or stop matching, so the match
            // flags are recomputed.
            Observable
                .FromEventPattern(h => target.DeviceValuesChanged += h, h => target.DeviceValuesChanged -= h)
                .ObserveOn(this.ui)
                .Subscribe(_ => ReevaluateMatches())
                .DisposeWith(Disposables);

            // Skip(1) drops the value delivered on subscription, because the constructor already
            // sweeps below. A later language change re-sweeps, and rows whose title or details
            // text changes are rebuilt by RefreshAsync.
            this.WhenAnyValue(x => x.LocalizationStrings)
                .Skip(1)
                .Subscribe(_ => LogFaults(RefreshAsync()))
                .DisposeWith(Disposables);

            // While recording, no show can be applied.
            if (recording is not null)
                recording
                    .DistinctUntilChanged()
                    .ObserveOn(this.ui)
                    .Subscribe(isRecording =>
                    {
                        // Existing cards are locked here; rows built later copy IsRecording in
                        // BuildRow.
                        IsRecording = isRecording;
                        foreach (var card in ThisUnit.Concat(OtherUnits))
                            card.IsShowLocked = isRecording;
                    })
                    .DisposeWith(Disposables);

            // CanAct starts from the unit's current state before any event arrives.
            UpdateCanAct();
            LogFaults(RefreshAsync());
        }

        /// <summary>This unit's backups.</summary>
        public ObservableCollection<DinPixieV2BackupRowViewModel> ThisUnit { get; } = new();

        /// <summary>This unit's saved named backups.</summary>
        public ObservableCollection<DinPixieV2BackupRowViewModel> ThisUnitSaved { get; } = new();

        /// <summary>This unit's automatic backups.</summary>
        public ObservableCollection<DinPixieV2BackupRowViewModel> ThisUnitAuto { get; } = new();

        /// <summary>Backups of the other units.</summary>
        public ObservableCollection<DinPixieV2BackupRowViewModel> OtherUnits { get; } = new();

        public ReactiveCommand<Unit, Unit> TakeCommand { get; }

        public ReactiveCommand<Unit, Unit> DismissResultCommand { get; }

        public ReactiveCommand<Unit, Unit> ImportCommand { get; }

        /// <summary>
        /// Waits until no tracked delete is in flight, including deletes started while waiting.
        /// </summary>
        public async Task WhenDeletesHandled()
        {
            while (true)
            {
                Task[] pending;

                // The snapshot is taken under the lock, because Track's removal continuation can
                // run on a pool thread at the same time.
                lock (deletes)
                    pending = deletes.Where(t => !t.IsCompleted).ToArray();

                if (pending.Length == 0)
                    return;

                foreach (var task in pending)
                {
                    try { await task; }
                    catch (Exception)
                    {
                        // Faults are logged where the delete is tracked.
                    }
                }
            }
        }

        public override void Dispose()
        {
            // Cancellation comes first, so a sweep or delete handler resuming afterwards sees the
            // token and stops before it reaches the disposed rows.
            scope.Cancel();

            // ThisUnitSaved and ThisUnitAuto hold the same row objects as ThisUnit, so disposing
            // ThisUnit and OtherUnits covers every row.
            foreach (var card in ThisUnit.Concat(OtherUnits))
                card.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Adds the handler to the tracked set before attaching the removal continuation. A task
        /// that has already completed is therefore still removed right after being added. Faults
        /// are logged through LogFaults.
        /// </summary>
        private void Track(Task delete)
        {
            lock (deletes)
                deletes.Add(delete);

            LogFaults(delete);

            delete.ContinueWith(t =>
            {
                lock (deletes)
                    deletes.Remove(t);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private async Task RefreshAsync()
        {
            // Each sweep takes the next generation number. If sweep 3's listing arrives after
            // sweep 4 has started, 3 no longer equals 4, and the older listing is dropped instead
            // of overwriting the newer one.
            var generation = ++refreshGeneration;
            IReadOnlyList<DinPixieBackupInfo> listed = Array.Empty<DinPixieBackupInfo>();

            // Only the store listing runs in the background; everything after this await touches
            // the collections on the caller's context.
            await Services.BackgroundWork.Run(() => { listed = store.List(); });

            if (generation != refreshGeneration || scope.IsCancellationRequested)
                return;

            inventory = listed;
            var uniqueId = unit.Snapshot?.UniqueId;
            localUniqueId = uniqueId;

            // Indexes the current rows by file path, ignoring case and keeping the first row for
            // each path, so a file that is still listed can keep its row.
            var previous = ThisUnit.Concat(OtherUnits)
                .GroupBy(r => r.Info.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var kept = new HashSet<DinPixieV2BackupRowViewModel>();

            // Both lists are cleared and refilled in listing order. Rows that are not reused are
            // disposed after the loop.
            ThisUnit.Clear();
            OtherUnits.Clear();
            // Counts new rows of other units. These are inserted at the front of OtherUnits, in
            // listing order.
            var newOthers = 0;

            foreach (var info in listed)
            {
                var isLocal = BelongsToTarget(info, uniqueId);

                // Other units' automatic backups are not listed.
                if (!isLocal && info.Backup?.Kind == DinPixieBackupKind.Auto)
                    continue;

                // A row is reused only when its text and named flag are unchanged; otherwise a
                // fresh row with fresh commands is built.
                var presentation = RowPresentation(info, isLocal);
                var row = previous.TryGetValue(info.Path, out var existing) && CanUpdateInPlace(existing, info, presentation)
                    ? existing
                    : BuildRow(info, presentation);

                // When a row is replaced, its apply outcome and undo state move to the new row, so
                // a sweep caused by a rename or a language change does not lose a pending undo.
                if (existing is not null && !ReferenceEquals(row, existing))
                {
                    row.Outcome = existing.Outcome;
                    row.OutcomeSummary = existing.OutcomeSummary;
                    row.UndoPath = existing.UndoPath;
                    row.UndoApply = existing.UndoApply;
                    row.UndoPlaysShow = existing.UndoPlaysShow;
                }

                // IsNew is recomputed on every sweep from justTaken, not kept from the previous
                // row.
                row.IsNew = justTaken.Contains(info.Path);
                row.Strings = LocalizationStrings;
                kept.Add(row);

                // For other units, listing [x, new1, y, new2] gives OtherUnits [new1, new2, x, y].
                // This unit's rows stay in listing order.
                if (!isLocal && row.IsNew)
                    OtherUnits.Insert(newOthers++, row);
                else
                    (isLocal ? ThisUnit : OtherUnits).Add(row);
            }

            // Rows for files that are gone, or that were rebuilt, are disposed, which also
            // disposes the commands attached to them.
            foreach (var stale in previous.Values.Where(r => !kept.Contains(r)))
                stale.Dispose();

            // The saved and automatic lists are rebuilt as subsets of ThisUnit, split by each
            // row's IsAuto.
            ThisUnitSaved.Clear();
            ThisUnitAuto.Clear();
            foreach (var row in ThisUnit)
                (row.IsAuto ? ThisUnitAuto : ThisUnitSaved).Add(row);

            HasThisUnitSaved = ThisUnitSaved.Count > 0;
            HasThisUnitAuto = ThisUnitAuto.Count > 0;
            HasThisUnit = ThisUnit.Count > 0;
            HasOtherUnits = OtherUnits.Count > 0;
            IsEmpty = !HasThisUnit && !HasOtherUnits;
            // The heading counts only this unit's saved backups, not its automatic ones.
            ThisUnitHeading = T("DinPixieV2_Backups_ThisUnitCount", ThisUnitSaved.Count);
            OtherUnitsHeading = T("DinPixieV2_Backups_OtherUnitsCount", OtherUnits.Count);
            Footnote = T("DinPixieV2_Backups_Footnote", 5);

            // New rows start without a match flag, so every card is checked again against the
            // current device values and show.
            ReevaluateMatches();
        }

        /// <summary>
        /// A damaged file has no parsed backup. It belongs to this unit when its folder equals the
        /// folder the store computes for this serial and id. For a parsed backup, a stamped serial
        /// is compared by serial; otherwise the unique ids are compared, and a unit without an id
        /// owns no parsed backups.
        /// </summary>
        private bool BelongsToTarget(DinPixieBackupInfo info, string? uniqueId)
        {
            var backup = info.Backup;
            if (backup is null)
                return string.Equals(info.Folder, DinPixieUnitBackupStore.FolderFor(usbSerial, uniqueId), StringComparison.OrdinalIgnoreCase);

            return DinPixieSerial.IsStamped(usbSerial)
                ? string.Equals(backup.UsbSerial, usbSerial, StringComparison.OrdinalIgnoreCase)
                : uniqueId is not null && string.Equals(backup.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The text a row shows. If any of it changes, the caller replaces the card instead of
        /// reusing it.
        /// </summary>
        private (string Title, string Details, string? DamageDetail) RowPresentation(DinPixieBackupInfo info, bool isLocal)
        {
            // A damaged file shows a title taken from its file name, empty details and the damage
            // text. A readable backup has no damage text.
            var backup = info.Backup;
            if (backup is null)
                return (FileTitle(info.Path), string.Empty, Damage(info));

            return (DisplayName(backup), Detail(backup), null);
        }

        /// <summary>
        /// Compares the text ordinally and also requires the named flag to be unchanged, because
        /// BuildRow sets the kind tip once when the row is created.
        /// </summary>
        private static bool CanUpdateInPlace(
            DinPixieV2BackupRowViewModel row,
            DinPixieBackupInfo info,
            (string Title, string Details, string? DamageDetail) presentation)
        {
            var current = presentation;

            return string.Equals(row.Title, current.Title, StringComparison.Ordinal)
                   && string.Equals(row.Details, current.Details, StringComparison.Ordinal)
                   && string.Equals(row.DamageDetail, current.DamageDetail, StringComparison.Ordinal)
                   && row.IsNamed == (info.Backup?.Kind == DinPixieBackupKind.Named);
        }

        /// <summary>
        /// The row's text is fixed when it is built, and each command is disposed with the row.
        /// Apply and undo need CanAct. Rename, delete and export need only that nothing is busy, so
        /// they also work while no V2 unit is connected.
        /// </summary>
        private DinPixieV2BackupRowViewModel BuildRow(DinPixieBackupInfo info, (string Title, string Details, string? DamageDetail) presentation)
        {
            var row = new DinPixieV2BackupRowViewModel(info, presentation.Title, presentation.Details, presentation.DamageDetail);

            var backup = info.Backup;
            // A damaged file has no kind, so it gets the automatic tip.
            row.KindTip = T(backup?.Kind == DinPixieBackupKind.Named
                ? "DinPixieV2_Backups_NamedTip"
                : "DinPixieV2_Backups_AutoTip");
            row.ApplyNote = NoteFor(info);
            row.IsShowLocked = IsRecording;

            var idle = this.WhenAnyValue(x => x.CanAct);
            var other = this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy);

            // Apply is disabled for damaged rows; the scope argument chooses settings, show or
            // both.
            row.ApplyCommand = BuildReactiveCommand<DinPixieBackupApplyScope>(
                (applyScope, token) => ApplyAsync(row, applyScope, token),
                idle.Select(x => x && !row.IsDamaged)).DisposeWith(row.Disposables);

            // Undo is enabled only while the row holds the path of its last safety backup.
            row.UndoCommand = BuildReactiveCommand(
                token => UndoAsync(row, token),
                idle.CombineLatest(row.WhenAnyValue(r => r.UndoPath), (x, u) => x && u is not null)).DisposeWith(row.Disposables);

            // Renaming starts from the current title as the draft.
            row.StartRenameCommand = BuildReactiveCommand(() =>
            {
                row.NameDraft = row.Title;
                row.IsRenaming = true;
            }, other.Select(rename => rename && !row.IsDamaged)).DisposeWith(row.Disposables);
            row.CancelRenameCommand = BuildReactiveCommand(() => row.IsRenaming = false).DisposeWith(row.Disposables);
            // Rename needs a non-blank draft, and is never enabled for a damaged row.
            row.RenameCommand = BuildReactiveCommand(
                token => RenameAsync(row, token),
                other.CombineLatest(row.WhenAnyValue(r => r.NameDraft), (x, n) => x && !row.IsDamaged && !string.IsNullOrWhiteSpace(n))).DisposeWith(row.Disposables);
            // Delete is the one file action left enabled on damaged rows.
            row.DeleteCommand = BuildReactiveCommand(token => DeleteAsync(row, token), other).DisposeWith(row.Disposables);
            row.ExportCommand = BuildReactiveCommand(token => ExportAsync(row, token), other.Select(rename => rename && !row.IsDamaged)).DisposeWith(row.Disposables);

            row.DismissOutcomeCommand = BuildReactiveCommand(() =>
            {
                row.Outcome = null;
                row.OutcomeSummary = null;
            }).DisposeWith(row.Disposables);

            return row;
        }

        /// <summary>
        /// A stored name wins. Without one, the recorded reason chooses the text, and an unknown or
        /// missing reason gives the untitled text.
        /// </summary>
        private string DisplayName(DinPixieUnitBackup backup)
        {
            return backup.Name ?? backup.Reason switch
            {
                "firmware-update" => T("DinPixieV2_Backups_BeforeFirmwareUpdate"),
                "before-apply" => T("DinPixieV2_Backups_BeforeApply"),
                "before-rename" => T("DinPixieV2_Backups_BeforeRename"),
                _ => T("DinPixieV2_Backups_Untitled"),
            };
        }

        /// <summary>
        /// When the backup was taken, then which show it carries, if any.
        /// </summary>
        private string Detail(DinPixieUnitBackup backup)
        {
            // A carried show without a title still shows the show label, filled with the
            // untitled-show text.
            var show = backup.Show is { } s
                ? T("DinPixieV2_Backups_ShowLabel", s.Title ?? T("DinPixieV2_Backups_UntitledShow"))
                : T("DinPixieV2_Backups_NoShow");

            return $"{Moment(backup.TakenUtc)} · {show}";
        }

        /// <summary>
        /// Differences under one minute in either direction read as just now. Otherwise, the same
        /// local day reads as today, the day before as yesterday, and older times as day and month,
        /// with the year only when it differs. For example, a backup taken at 23:30 and viewed at
        /// 00:10 the next day reads as yesterday, at 23:30 in the current culture's short time
        /// format.
        /// </summary>
        private string Moment(DateTime takenUtc)
        {
            // Forces the Utc kind, because ConvertTimeFromUtc rejects a value whose kind is Local.
            var utc = DateTime.SpecifyKind(takenUtc, DateTimeKind.Utc);
            var reference = Services.Clock.GetLocalNow();

            if ((reference.UtcDateTime - utc).Duration() < TimeSpan.FromMinutes(1))
                return T("DinPixieV2_Backups_JustNow");

            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, Services.Clock.LocalTimeZone);
            var time = local.ToString("t", CultureInfo.CurrentCulture);
            if (local.Date == reference.Date) return T("DinPixieV2_Backups_Today", time);
            if (local.Date == reference.Date.AddDays(-1)) return T("DinPixieV2_Backups_Yesterday", time);

            var date = local.ToString(local.Year == reference.Year ? "d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
            return $"{date} {time}";
        }

        /// <summary>
        /// Used for damaged files. When the first 19 characters of the file name parse with the
        /// yyyyMMdd-HHmmss-fff pattern as UTC, the title is that moment in local day, month and
        /// time inside the damaged-title text. Shorter or unparseable names are shown as the bare
        /// name without extension.
        /// </summary>
        private string FileTitle(string path)
        {
            var body = Path.GetFileNameWithoutExtension(path);
            if (body.Length < 19
                || !DateTime.TryParseExact(
                    body.Substring(0, 19),
                    "yyyyMMdd-HHmmss-fff",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var moment))
            {
                return body;
            }

            var local = TimeZoneInfo.ConvertTimeFromUtc(moment, Services.Clock.LocalTimeZone);
            var date = local.ToString("d MMM", CultureInfo.CurrentCulture);
            var time = local.ToString("t", CultureInfo.CurrentCulture);
            return T("DinPixieV2_Backups_DamagedTitle", $"{date} {time}");
        }

        private string Damage(DinPixieBackupInfo info)
        {
            // A missing damage text becomes an empty cause line.
            var cause = info.Damage ?? string.Empty;
            var prefix = $"'{info.Path}'";

            // When the cause starts with the quoted path followed by a colon and a space, only the
            // text after the separator is kept, so the dialog does not show the path twice.
            if (cause.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var separator = cause.IndexOf(": ", prefix.Length, StringComparison.Ordinal);
                if (separator >= 0)
                    cause = cause.Substring(separator + 2);
            }

            return T("DinPixieV2_Backups_DamagedFile", Path.GetFileName(info.Path)) + "\n" + cause;
        }

        /// <summary>
        /// A damaged file gets no note. A backup whose configuration is not generation 2 gets the
        /// no-settings note; otherwise the note depends on whether a show is carried.
        /// </summary>
        private string NoteFor(DinPixieBackupInfo info)
        {
            var backup = info.Backup;
            if (backup is null) return string.Empty;

            return backup.Config.Generation != 2
                ? T("DinPixieV2_Backups_ApplyNoSettingsNote")
                : backup.Show is not null ? T("DinPixieV2_Backups_ApplyNote") : T("DinPixieV2_Backups_ApplyNoShowNote");
        }

        /// <summary>
        /// The length and checksum of the show the unit reports, or nothing if it reports none.
        /// </summary>
        private (uint Length, uint Crc32)? RunningShowCrc()
        {
            // A missing or invalid show image counts as no running show.
            var running = unit.State?.ShowImage;
            if (running is null || !running.IsValid) return null;
            return (running.Length, running.Crc32);
        }

        private void ReevaluateMatches()
        {
            // The device values and the running show are read once and shared by every card in
            // this pass.
            var values = target.DeviceValues;
            var shows = RunningShowCrc();
            foreach (var card in ThisUnit.Concat(OtherUnits))
                card.IsMatch = Matches(card.Info.Backup, values, shows);
        }

        /// <summary>
        /// Whether the unit already holds every setting of this backup and runs the backup's show
        /// (or none, if the backup carries none).
        /// </summary>
        private static bool Matches(DinPixieUnitBackup? backup, IReadOnlyDictionary<DinPixieConfigKey, uint> device, (uint Length, uint Crc32)? shows)
        {
            // Only generation 2 configurations can match. An empty value set from the device
            // matches nothing, because there is nothing to compare with.
            if (backup is not { Config.Generation: 2 }) return false;
            if (device.Count == 0) return false;
            // Each stored setting must be present under the same id and output with an equal
            // value. Extra device settings do not matter.
            if (!backup.Config.Values.All(v => device.TryGetValue(new DinPixieConfigKey(v.Id, v.Output), out var value) && value == v.Value))
                return false;

            // A backup with a show matches only when the running show has the same length and CRC.
            // A backup without one matches only when the unit reports no show.
            return backup.Show is { } s
                ? shows is { } r && r.Length == s.Length && r.Crc32 == s.Crc32
                : shows is null;
        }

        private async Task TakeAsync(CancellationToken stop)
        {
            // Checked again because the command can be invoked after CanAct turns false.
            if (!CanAct) return;

            // A trimmed typed name wins. Otherwise the title of a listed backup carrying the
            // running show is used, then the default name.
            var name = !string.IsNullOrWhiteSpace(NewName)
                ? NewName.Trim()
                : RunningShowName() ?? T("DinPixieV2_Backups_DefaultName");

            // No row is passed, so no card is dimmed or marked as applying during a take.
            BeginWork(T("DinPixieV2_Backups_Taking"), null);

            try
            {
                var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

                try
                {
                    // The backup gets the named kind with reason manual. Cancellation comes from
                    // either the command or disposal.
                    var outcome = await BackUpAsync(
                        new DinPixieBackupRequest(DinPixieBackupKind.Named, name, "manual"),
                        subscription.Token);

                    // The failure detail goes only to the log; the user sees a generic backup
                    // error.
                    if (!outcome.Succeeded) UiLogger.LogInfo($"DIN Pixie {usbSerial}: backup not taken: {outcome.Failure}");

                    Result = outcome.Succeeded
                        ? Success(T("DinPixieV2_Backups_Taken", name))
                        : Error(T("DinPixieV2_Backups_TakeFailed", T("DinPixieV2_Error_Backup")));

                    if (outcome.Succeeded)
                    {
                        // A successful take always carries a path. It is remembered so the next
                        // sweep marks the row as new.
                        justTaken.Add(outcome.Path!);
                        NewName = string.Empty;
                    }
                }
                finally { subscription.Dispose(); }
            }
            finally
            {
                EndWork();
            }

            // The sweep runs after EndWork, so the new row is built while nothing is busy.
            await RefreshAsync();
        }

        private string? RunningShowName()
        {
            // Searches the last listing in order and takes the first backup whose show has the
            // running length and CRC and a non-blank title.
            if (RunningShowCrc() is not { } running) return null;

            return inventory
                .Select(info => info.Backup?.Show)
                .FirstOrDefault(show => show is not null
                    && show.Length == running.Length
                    && show.Crc32 == running.Crc32
                    && !string.IsNullOrWhiteSpace(show.Title))
                ?.Title;
        }

        /// <summary>
        /// Take and apply both go through the same V2 backup call, which also receives the firmware
        /// state read from the unit snapshot.
        /// </summary>
        private Task<DinPixieBackupResult> BackUpAsync(DinPixieBackupRequest request, CancellationToken stop) =>
            backups.BackUpV2Async(
                unit,
                client,
                usbSerial,
                DinPixieFirmwareUpdater.SeenOf(unit.Snapshot),
                request,
                stop);

        private async Task ApplyAsync(DinPixieV2BackupRowViewModel row, DinPixieBackupApplyScope applyScope, CancellationToken stop)
        {
            // The scope subtracts from what the row carries. ShowOnly on a row with settings and a
            // show gives settings false and show true.
            var settings = applyScope != DinPixieBackupApplyScope.ShowOnly && row.HasSettings;
            var show = applyScope != DinPixieBackupApplyScope.SettingsOnly && row.HasShow;

            // Applying a show is refused while recording; a settings-only apply still goes ahead.
            if (!CanAct || row.IsDamaged || !(settings || show) || show && IsRecording) return;

            // Unsaved editor changes block a settings apply, so they are not silently overwritten.
            if (settings && target.HasUnsavedChanges)
            {
                Result = Error(T("DinPixieV2_ApplyUnsaved"));
                return;
            }

            var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

            try
            {
                // Every card's outcome is cleared, so only this apply's outcome is shown, and this
                // row's earlier undo is dropped before a new safety backup replaces it.
                foreach (var other in ThisUnit.Concat(OtherUnits))
                {
                    other.Outcome = null;
                    other.OutcomeSummary = null;
                }
                row.UndoPath = null;

                // The backup step always comes first at index 0. Restore steps start at index 1,
                // matching the first step index given to RestoreAsync.
                var steps = new List<string> { T("DinPixieV2_Backups_StepBackingUp") };
                if (settings) steps.Add(T("DinPixieV2_Backups_StepSettings"));
                if (show) steps.Add(T("DinPixieV2_Backups_StepShow"));
                BeginWork(null, row, steps);

                try
                {
                    await ApplyBackupAsync(row, settings, show, subscription.Token);
                }
                finally { EndWork(); }

                // The sweep after the apply shows the new safety backup. The row's outcome and
                // undo state survive it, even if the row is rebuilt.
                await RefreshAsync();
            }
            finally { subscription.Dispose(); }
        }

        /// <summary>
        /// Takes a safety backup of the unit, which the undo puts back, then applies the chosen
        /// backup.
        /// </summary>
        private async Task ApplyBackupAsync(DinPixieV2BackupRowViewModel row, bool settings, bool show, CancellationToken stop)
        {
            // The chosen backup is re-read from disk instead of trusting the listing. A failure
            // marks step 0 as stopped and ends the apply.
            var backup = await LoadBackupAsync(row, row.Info.Path, 0);
            if (backup is null) return;

            // Applying a before-apply automatic backup keeps its title for the new safety backup,
            // instead of wrapping the name a second time.
            var name = backup.Kind == DinPixieBackupKind.Auto && backup.Reason == "before-apply"
                ? row.Title
                : T("DinPixieV2_Backups_BeforeApplyNamed", row.Title);

            var safety = await BackUpAsync(new DinPixieBackupRequest(DinPixieBackupKind.Auto, name, "before-apply"), stop);
            // Without a safety backup nothing is applied, so no change on the unit is left without
            // an undo.
            if (!safety.Succeeded)
            {
                row.Stopped(0);
                UiLogger.LogInfo($"DIN Pixie {usbSerial}: backup before applying not taken: {safety.Failure}");
                row.Outcome = Error(T("DinPixieV2_Backups_NotBackedUp", T("DinPixieV2_Error_Backup")));
                return;
            }

            // The undo path is stored as soon as the safety backup exists, before the restore
            // starts, together with what the undo should put back.
            justTaken.Add(safety.Path!);
            row.UndoPath = safety.Path;
            row.UndoApply = settings;
            row.UndoPlaysShow = show;

            // The safety backup's settings, keyed by id and output, are handed to RestoreAsync.
            var values = safety.Backup!.Config.Values
                .ToDictionary(v => new DinPixieConfigKey(v.Id, v.Output), v => v.Value);

            var result = await RestoreAsync(row, backup, settings, show, values, 1, stop);
            if (result is not null)
            {
                // Runs only when RestoreAsync returns a result. The row's headline is then
                // replaced with the applied text.
                updates.KeepAsIs(usbSerial);
                row.Outcome = result with { Headline = T("DinPixieV2_Backups_Applied", row.Title) };
            }
        }

        private void StopApply(DinPixieV2BackupRowViewModel row, int step, IReadOnlyList<DinPixieV2SaveResultLine> lines)
        {
            row.Stopped(step);
            row.Outcome = new DinPixieV2SaveResult(T("DinPixieV2_Backups_ApplyStopped"), DinPixieV2SaveResultSeverity.Error, lines, false);
        }

        /// <summary>
        /// Reads the file in the background. Read, IO and access errors are logged and turned into
        /// an error key. A null load keeps the damaged key. In both cases the row is stopped at the
        /// given step. Other exceptions propagate.
        /// </summary>
        private async Task<DinPixieUnitBackup?> LoadBackupAsync(DinPixieV2BackupRowViewModel row, string path, int step)
        {
            DinPixieUnitBackup? backup = null;
            var reason = "DinPixieV2_Error_Damaged";

            try
            {
                await Services.BackgroundWork.Run(() => { backup = DinPixieUnitBackupStore.Load(path); });
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                UiLogger.LogInfo($"DIN Pixie backup {path} could not be read: {ex.Message}");
                reason = DinPixieErrorText.KeyFor(ex);
            }

            if (backup is null)
            {
                row.Stopped(step);
                row.Outcome = Error(T("DinPixieV2_Backups_Damaged", T(reason)));
            }

            return backup;
        }

        /// <summary>
        /// Puts back the safety backup taken by the last apply of this card.
        /// </summary>
        private async Task UndoAsync(DinPixieV2BackupRowViewModel row, CancellationToken stop)
        {
            // Does nothing unless CanAct is true and the row still holds a safety backup path from
            // its last apply.
            if (!CanAct || row.UndoPath is not { } undoPath) return;

            var settings = row.UndoApply;
            // Putting settings back would overwrite unsaved editor changes, so the same guard as
            // apply applies.
            if (settings && target.HasUnsavedChanges)
            {
                Result = Error(T("DinPixieV2_ApplyUnsaved"));
                return;
            }

            var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

            try
            {
                // Step -1 is passed to Stopped when the safety backup cannot be read.
                var backup = await LoadBackupAsync(row, undoPath, -1);
                if (backup is null) return;

                // The show is replayed only when the apply changed it and the safety backup
                // carries one.
                var show = row.UndoPlaysShow && backup.Show is not null;

                var steps = new List<string>();
                if (settings) steps.Add(T("DinPixieV2_Backups_StepSettings"));
                if (show) steps.Add(T("DinPixieV2_Backups_StepShow"));

                row.Outcome = null;
                row.OutcomeSummary = null;
                BeginWork(null, row, steps);

                try
                {
                    // The current device values are passed here, and the step numbering starts at
                    // 0 because no backup step precedes the restore.
                    var result = await RestoreAsync(row, backup, settings, show, target.DeviceValues, 0, subscription.Token);
                    if (result is not null)
                    {
                        updates.KeepAsIs(usbSerial);
                        // The undo path is cleared only on a result, so an undo that gives none
                        // can be tried again.
                        row.UndoPath = null;
                        row.Outcome = result with { Headline = T("DinPixieV2_Backups_Undone", row.Title) };
                    }
                }
                finally { EndWork(); }

                await RefreshAsync();
            }
            finally { subscription.Dispose(); }
        }

        private async Task RenameAsync(DinPixieV2BackupRowViewModel row, CancellationToken stop)
        {
            // The draft is trimmed first; the rename command only runs with a non-blank draft.
            var name = row.NameDraft.Trim();

            try
            {
                // On failure the rename editor stays open with the draft, and the error goes to
                // the shared Result.
                await Services.BackgroundWork.Run(() => store.Rename(row.Info.Path, name));
                row.IsRenaming = false;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                UiLogger.LogInfo($"DIN Pixie backup {row.Info.Path} not renamed: {ex.Message}");
                Result = Error(T("DinPixieV2_Backups_RenameFailed", T(DinPixieErrorText.KeyFor(ex))));
            }

            // Cancellation is checked only after the rename attempt. The following sweep picks up
            // the new title and rebuilds the row.
            stop.ThrowIfCancellationRequested();
            await RefreshAsync();
        }

        private async Task DeleteAsync(DinPixieV2BackupRowViewModel row, CancellationToken stop)
        {
            var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

            try
            {
                var keeps = T("DinPixieV2_Backups_DeleteKeeps");

                // The body text depends on whether the app runs on macOS. A backup that the
                // backups service reports as pending restore gets an extra warning before the
                // usual note.
                var confirmed = await Services.DialogManager.ShowConfirmationAsync(
                    T("DinPixieV2_Backups_DeleteTitle", row.Title),
                    T(OperatingSystem.IsMacOS() ? "DinPixieV2_Backups_DeleteBodyMac" : "DinPixieV2_Backups_DeleteBody"),
                    Services.TimingProvider,
                    subscription.Token,
                    backups.IsPendingRestore(row.Info.Path) ? T("DinPixieV2_Backups_DeletePending") + "\n\n" + keeps : keeps,
                    true,
                    T("DinPixieV2_Backups_DeleteConfirm"));

                if (!confirmed) return;

                // Recycling is tried first; a permanent delete follows only through
                // ConfirmPermanentDeleteAsync.
                await StartDeleteAsync(row, false);
            }
            finally { subscription.Dispose(); }
        }

        /// <summary>
        /// Starts the recycle or permanent delete, tracks its handler and refreshes the listing.
        /// </summary>
        private async Task StartDeleteAsync(DinPixieV2BackupRowViewModel row, bool permanent)
        {
            Task<RecycleOutcome>? run = null;
            var path = row.Info.Path;

            await Services.BackgroundWork.Run(() =>
            {
                run = permanent ? backups.DeletePermanentlyAsync(path) : backups.RecycleAsync(path);
            });

            // The task is set inside the awaited background call, so it is assigned by this point.
            Track(HandleDeleteAsync(row, run!, permanent));
            await RefreshAsync();
        }

        private async Task HandleDeleteAsync(DinPixieV2BackupRowViewModel row, Task<RecycleOutcome> run, bool permanent)
        {
            // Logs every outcome with its reason when one is given. A moved file only needs a
            // sweep, and only while the view model is live.
            var outcome = await run;

            UiLogger.LogInfo($"DIN Pixie backup {row.Info.Path} delete: {outcome.Result}{(outcome.Reason is null ? "" : $" ({outcome.Reason})")}");

            if (outcome.Result == RecycleResult.Moved)
            {
                if (!scope.IsCancellationRequested)
                    await RefreshAsync();

                return;
            }

            // Failures are not reported once the view model is disposed or the app is closing.
            if (scope.IsCancellationRequested || Services.ShowManager.IsAppClosing)
                return;

            await RefreshAsync();

            try
            {
                // A recycle the bin refused leads to the permanent-delete prompt. A refused
                // permanent delete falls through to the error text.
                if (outcome.Result == RecycleResult.CantRecycle && !permanent)
                {
                    await ConfirmPermanentDeleteAsync(row);
                    return;
                }

                var reason = T(outcome.Result == RecycleResult.InUse ? "DinPixieV2_Error_InUse" : "DinPixieV2_Error_TryAgain");

                // While another operation is busy, the failure is only logged, so the running
                // operation keeps the shared Result.
                if (IsBusy)
                {
                    UiLogger.LogInfo($"DIN Pixie backup {row.Info.Path} not deleted while a run owns the result: {reason}");
                    return;
                }

                Result = Error(T("DinPixieV2_Backups_DeleteFailed", reason));
            }
            catch (OperationCanceledException) when (scope.IsCancellationRequested) { }
        }

        /// <summary>
        /// The recycle bin could not take the backup; asks before deleting it permanently.
        /// </summary>
        private async Task ConfirmPermanentDeleteAsync(DinPixieV2BackupRowViewModel row)
        {
            var confirmed = await RecycleBinPrompts.AskToDeletePermanentlyAsync(
                Services.DialogManager,
                T,
                Services.TimingProvider,
                row.Title,
                "DinPixieV2_Backups_DeleteConfirm",
                scope.Token);

            if (!confirmed || scope.IsCancellationRequested || Services.ShowManager.IsAppClosing)
                return;

            await StartDeleteAsync(row, true);
        }

        private async Task ExportAsync(DinPixieV2BackupRowViewModel row, CancellationToken stop)
        {
            var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

            try
            {
                // The suggested file name is the row's title after passing through the file name
                // sanitizer. An empty result means the dialog was cancelled.
                var save = await Services.DialogManager.ShowSaveFileDialogAsync(
                    T("DinPixieV2_Backups_ExportTitle"),
                    "pixiebackup",
                    FileNameSanitizer.Sanitize(row.Title),
                    subscription.Token);

                if (string.IsNullOrEmpty(save)) return;

                try
                {
                    // Loads the backup again from its file and writes the export in the
                    // background. A failed read or write reports the exception message.
                    await Services.BackgroundWork.Run(() => DinPixieUnitBackupStore.ExportAsync(
                        DinPixieUnitBackupStore.Load(row.Info.Path), save, subscription.Token));

                    Result = Success(T("DinPixieV2_Backups_Exported", row.Title, Path.GetFileName(save)));
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    Result = Error(T("DinPixieV2_Backups_ExportFailed", ex.Message));
                }
            }
            finally { subscription.Dispose(); }
        }

        /// <summary>
        /// Loads the chosen file, marks it as named, refuses a backup already listed, saves it into
        /// the store and sweeps. The sweep also runs after a failed save.
        /// </summary>
        private async Task ImportAsync(CancellationToken stop)
        {
            var subscription = CancellationTokenSource.CreateLinkedTokenSource(stop, scope.Token);

            try
            {
                var path = await Services.DialogManager.ShowBrowseFileDialogAsync(
                    T("DinPixieV2_Backups_ImportTitle"),
                    "pixiebackup",
                    subscription.Token);

                if (string.IsNullOrEmpty(path)) return;

                DinPixieUnitBackup? loaded = null;

                try
                {
                    await Services.BackgroundWork.Run(() => { loaded = DinPixieUnitBackupStore.Load(path); });
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    Result = Error(T("DinPixieV2_Backups_ImportFailed", ex.Message));
                    return;
                }

                // An imported backup is always a named one; a blank name takes the file's.
                var incoming = loaded! with
                {
                    Kind = DinPixieBackupKind.Named,
                    Name = string.IsNullOrWhiteSpace(loaded.Name)
                        ? Path.GetFileNameWithoutExtension(path)
                        : loaded.Name,
                };

                // The check uses the last listing, so the same backup under another name or file
                // is still refused, as a warning.
                if (inventory.Any(info => info.Backup is { } existing && IsSameBackup(existing, incoming)))
                {
                    Result = new DinPixieV2SaveResult(
                        T("DinPixieV2_Backups_AlreadyHere", incoming.Name),
                        DinPixieV2SaveResultSeverity.Warning, Array.Empty<DinPixieV2SaveResultLine>(), false);
                    return;
                }

                try
                {
                    string saved = string.Empty;
                    // The saved path is remembered so the next sweep marks the imported row as
                    // new.
                    await Services.BackgroundWork.Run(async () => saved = await store.SaveAsync(incoming, subscription.Token));
                    justTaken.Add(saved);

                    Result = Success(T("DinPixieV2_Backups_Imported", incoming.Name));
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    Result = Error(T("DinPixieV2_Backups_ImportFailed", ex.Message));
                }

                await RefreshAsync();
            }
            finally { subscription.Dispose(); }
        }

        /// <summary>
        /// Two backups are the same when serial and unique id match, ignoring case, and they were
        /// taken at the same UTC moment. Name and kind are ignored.
        /// </summary>
        private static bool IsSameBackup(DinPixieUnitBackup a, DinPixieUnitBackup b) =>
            string.Equals(a.UsbSerial, b.UsbSerial, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.UniqueId, b.UniqueId, StringComparison.OrdinalIgnoreCase)
            && a.TakenUtc.ToUniversalTime() == b.TakenUtc.ToUniversalTime();

        /// <summary>
        /// Clears the shared Result. When a row is given, it starts that row's steps, marks it as
        /// applying and dims every other card. Ends by recomputing CanAct, which is now false.
        /// </summary>
        private void BeginWork(string? status, DinPixieV2BackupRowViewModel? row, IEnumerable<string>? steps = null)
        {
            IsBusy = true;
            StatusText = status;
            Result = null;
            running = row;

            if (row is not null)
            {
                row.BeginSteps(steps ?? Array.Empty<string>());
                row.IsApplying = true;

                foreach (var card in ThisUnit.Concat(OtherUnits))
                    card.IsDimmed = !ReferenceEquals(card, row);
            }

            UpdateCanAct();
        }

        /// <summary>
        /// Undoes BeginWork: the running row stops applying, every card is undimmed and CanAct is
        /// recomputed.
        /// </summary>
        private void EndWork()
        {
            IsBusy = false;
            StatusText = null;

            if (running is not null)
            {
                running.IsApplying = false;
                running = null;
            }

            foreach (var card in ThisUnit.Concat(OtherUnits))
                card.IsDimmed = false;

            UpdateCanAct();
        }

        /// <summary>
        /// All three conditions must hold: nothing busy, a V2 snapshot and no current transfer.
        /// </summary>
        private void UpdateCanAct() =>
            CanAct = !IsBusy && unit.Snapshot is { Kind: DinPixieUnitKind.V2 } && unit.Transfers.Current is null;

        private static DinPixieV2SaveResultSeverity Worse(DinPixieV2SaveResultSeverity a, DinPixieV2SaveResultSeverity b) =>
            Rank(a) < Rank(b) ? b : a;

        private static int Rank(DinPixieV2SaveResultSeverity severity) => severity switch
        {
            DinPixieV2SaveResultSeverity.Error => 3,
            DinPixieV2SaveResultSeverity.Warning => 2,
            DinPixieV2SaveResultSeverity.Success => 1,
            _ => 0,
        };

        private static DinPixieV2SaveResult Success(string title) =>
            new DinPixieV2SaveResult(title, DinPixieV2SaveResultSeverity.Success, Array.Empty<DinPixieV2SaveResultLine>(), false);

        private static DinPixieV2SaveResult Error(string title) =>
            new DinPixieV2SaveResult(title, DinPixieV2SaveResultSeverity.Error, Array.Empty<DinPixieV2SaveResultLine>(), false);

        /// <summary>
        /// Only faulted tasks are logged, as their innermost exception. Successful and cancelled
        /// tasks are ignored.
        /// </summary>
        private void LogFaults(Task task) =>
            task.ContinueWith(
                t => UiLogger.LogException(t.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        /// <summary>
        /// Falls back to the key itself when no strings are loaded or the entry is missing or
        /// empty, so missing text shows the key instead of a blank.
        /// </summary>
        private string T(string key)
        {
            var strings = LocalizationStrings;
            if (strings is null || !strings.TryGetValue(key, out var text) || string.IsNullOrEmpty(text))
                return key;

            return text;
        }

        /// <summary>
        /// When the key falls back to itself and has no placeholders, string.Format returns it
        /// unchanged and ignores the arguments.
        /// </summary>
        private string T(string key, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, T(key), args);

        private sealed class ActionProgress<TValue> : IProgress<TValue>
        {
            private readonly Action<TValue> report;

            public ActionProgress(Action<TValue> report)
            {
                this.report = report;
            }

            public void Report(TValue value) => report(value);
        }
    }
}
