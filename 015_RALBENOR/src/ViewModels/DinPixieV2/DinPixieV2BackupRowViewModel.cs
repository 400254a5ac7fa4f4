using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.ViewModels.Firmware;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// One row in the node's Show History and/or Device presets browse.
/// Driven purely by the header's <see cref="DinPixieBackupInfo"/> -
/// never reads non-header JSON.
/// </summary>
public sealed partial class DinPixieV2BackupRowViewModel : ReactiveObject, IDisposable
{
    private readonly DinPixieBackupInfo _info;
    private readonly string _title;
    private readonly string _details;
    private readonly string _damageDetail;

    /// <summary>Resolved once at construction - the row's shape never
    /// changes, and this is read by more than half the derived
    /// properties below.</summary>
    private readonly bool _hasShow;
    private readonly bool _hasSettings;

    public DinPixieV2BackupRowViewModel(
        DinPixieBackupInfo info, string title, string details,
        string damageDetail)
    {
        // Info is the only required argument; title, details and damageDetail are stored as given,
        // and a null damageDetail is what marks the row as undamaged.
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _title = title;
        _details = details;
        _damageDetail = damageDetail;
        _hasShow = info.Backup?.Show != null;
        // Settings count as present only for a generation-2 config; any other generation, or a
        // null Backup, leaves HasSettings false even if the file carries a config.
        _hasSettings = info.Backup?.Config.Generation == 2;
        // The draft starts equal to the title, so entering rename mode shows the current name, and
        // saving it unchanged keeps that name.
        _nameDraft = title;

        // Update CanUndo any time UndoPath changes.
        Disposables.Add(
            this.WhenAnyValue<DinPixieV2BackupRowViewModel, string?>(x => x.UndoPath)
                .Skip(1)
                .Subscribe(_ =>
                    this.RaisePropertyChanged(nameof(CanUndo))));
        // Skip(1) drops the initial value WhenAnyValue emits on subscribe, so nothing is raised
        // during construction; only real flips re-evaluate the apply buttons.
        Disposables.Add(
            this.WhenAnyValue(x => x.IsShowLocked).Skip(1)
                .Subscribe(_ =>
                {
                    // Lock state enables/disables Apply Show +
                    // Apply Both. Re-evaluate them when IsShowLocked
                    // flips so the disabled-while-locked semantics take
                    // effect on the same tick the user clicks LOCK.
                    this.RaisePropertyChanged(nameof(CanApplyBoth));
                    // Raising the derived names is the only way bindings learn of the change,
                    // because these are computed getters with no backing field of their own.
                    this.RaisePropertyChanged(nameof(CanApplyShow));
                    // Default's CanExecute also reads IsShowLocked
                    // - re-evaluate it on the same tick.
                    this.RaisePropertyChanged(nameof(CanApplyDefault));
                }));
    }

    public DinPixieBackupInfo Info => _info;
    public string Title => _title;
    public string Details => _details;
    public string? DamageDetail => _damageDetail;

    public bool IsDamaged => _damageDetail != null;
    public bool IsNamed =>
        !IsDamaged && _info.Backup?.Kind == DinPixieBackupKind.Named;
    /// <summary>
    /// A damaged row is neither named nor auto, so the three flags never overlap; a null Backup on
    /// an undamaged row counts as auto.
    /// </summary>
    public bool IsAuto => !IsDamaged && !IsNamed;

    public string KindTip { get; init; } = string.Empty;

    public bool HasShow => _hasShow;
    public bool HasSettings => _hasSettings;

    /// <summary>True when both scopes are applicable AND the show is not
    /// locked. The screen's apply-both button reads this directly.</summary>
    public bool CanApplyBoth => HasSettings && HasShow && !IsShowLocked;

    /// <summary>True when the row can apply its settings portion at all
    /// (independent of lock state - locking only blocks the show half).</summary>
    public bool CanApplySettings => HasSettings;

    /// <summary>Single-scope show apply. Disabled while <see cref="IsShowLocked"/>
    /// so the operator can't accidentally clobber a locked show from a
    /// per-row Apply Show.</summary>
    public bool CanApplyShow => HasShow && !IsShowLocked;

    /// <summary>Eligibility for the default action - single-button Apply
    /// on the row. A Settings-only target stays enabled even on a locked
    /// node; any default scope that touches the show is blocked while the
    /// node's show is locked. Re-evaluates on IsShowLocked
    /// flips via the subscription in the constructor.</summary>
    public bool CanApplyDefault =>
        !IsShowLocked || DefaultScope == DinPixieBackupApplyScope.SettingsOnly;

    /// <summary>The scope the row's default Apply button (Enter key) uses.
    /// Both-capable rows default to applying everything; a Settings-only
    /// row applies settings, anything else falls back to ShowOnly.</summary>
    public DinPixieBackupApplyScope DefaultScope =>
        HasSettings && HasShow
            ? DinPixieBackupApplyScope.SettingsAndShow
            : (HasSettings
                ? DinPixieBackupApplyScope.SettingsOnly
                : DinPixieBackupApplyScope.ShowOnly);

    /// <summary>
    /// Init-only, like KindTip, so it is fixed when the row is built and never raises change
    /// notification.
    /// </summary>
    public string ApplyNote { get; init; } = string.Empty;

    /// <summary>One row per planned step. Drives the inline per-step rail
    /// so the operator sees each step's status update on the row itself;
    /// empty when no run is in flight.</summary>
    public ObservableCollection<FirmwareStepViewModel> Steps { get; } = new();

    /// <summary>Per-row subscription container - disposed when the row is
    /// disposed so no stale WhenAnyValue subscription holds us alive past
    /// our usefulness.</summary>
    public CompositeDisposable Disposables { get; } = new();

    /// <summary>
    /// Disposing the container also drops the constructor's two subscriptions; a disposed
    /// CompositeDisposable disposes anything added to it later straight away.
    /// </summary>
    public void Dispose() => Disposables.Dispose();

    /// <summary>
    /// UndoPath is the only source; the constructor's subscription raises CanUndo because this
    /// getter has no change notification of its own.
    /// </summary>
    public bool CanUndo => UndoPath != null;

    internal bool RenameExitHandled { get; set; }

    internal bool RenameSavePending { get; set; }

    // --- row commands --------------------------------------------------
    // Commands the operator fires from each row; assigned after
    // construction by the owning browse view model.

    [Reactive] private IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();

    /// <summary>Drives the new-row corner dot and the
    /// <c>.backup-tile.is-new</c> accent border.</summary>
    [Reactive] private bool _isNew;

    /// <summary>Show-lock state. While the node's show is locked,
    /// <see cref="CanApplyShow"/> and <see cref="CanApplyBoth"/> are
    /// disabled (the operator must unlock first), and
    /// <see cref="CanApplySettings"/> stays available.</summary>
    [Reactive] private bool _isShowLocked;

    /// <summary>Filter result - when a filter is active and this row does
    /// NOT match, the view fades it.</summary>
    [Reactive] private bool _isMatch;

    /// <summary>Fades the row while a different row's Apply is running
    /// (only one device operation runs at a time).</summary>
    [Reactive] private bool _isDimmed;

    /// <summary>Set on the ROW while this row's Apply is running - what
    /// gives the tile its indeterminate glow.</summary>
    [Reactive] private bool _isApplying;

    /// <summary>The latest apply's result - drives the .backup-apply-result
    /// block's tile body. Cleared when the operator dismisses the card.</summary>
    [Reactive] private DinPixieV2SaveResult? _outcome;

    /// <summary>Compact one-line summary of <see cref="Outcome"/> for the
    /// tile's result body. Null when no result is shown.</summary>
    [Reactive] private string? _outcomeSummary;

    /// <summary>The path of the previous node backup still sitting on the
    /// device, or null when there is nothing to restore. The source of
    /// <see cref="CanUndo"/>.</summary>
    [Reactive] private string? _undoPath;

    /// <summary>Rename inline-edit mode. While true, the row's name area
    /// is swapped for a TextBox bound to <see cref="NameDraft"/>.</summary>
    [Reactive] private bool _isRenaming;

    /// <summary>Draft name, seeded from the row's title.</summary>
    [Reactive] private string _nameDraft;

    /// <summary>Damage-strip expansion (the expandable reason line for
    /// damaged files).</summary>
    [Reactive] private bool _isDamageExpanded;

    /// <summary>
    /// The parameter picks which scope to apply, so one command serves the default, settings, show
    /// and both buttons.
    /// </summary>
    public ReactiveCommand<DinPixieBackupApplyScope, Unit> ApplyCommand { get; set; }

    /// <summary>Undo: re-applies the pre-effect safety backup the
    /// <see cref="UndoPath"/> points at.</summary>
    public ReactiveCommand<Unit, Unit> UndoCommand { get; set; }

    public ReactiveCommand<Unit, Unit> StartRenameCommand { get; set; }

    /// <summary>Exits rename mode with no save.</summary>
    public ReactiveCommand<Unit, Unit> CancelRenameCommand { get; set; }

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

    public ReactiveCommand<Unit, Unit> DeleteCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ExportCommand { get; set; }

    /// <summary>Clears <see cref="Outcome"/> / <see cref="OutcomeSummary"/> /
    /// <see cref="UndoPath"/> back to the tile's idle state. Bound to the
    /// success card's close X.</summary>
    public ReactiveCommand<Unit, Unit> DismissOutcomeCommand { get; set; }

    /// <summary>Fresh step rows from the resolved step names.</summary>
    internal void SetSteps(IEnumerable<string> names)
    {
        // Clearing first means a new run never inherits statuses or details from the previous
        // run's rows.
        Steps.Clear();
        foreach (var name in names)
            Steps.Add(new FirmwareStepViewModel(name));
    }

    /// <summary>Step <paramref name="current"/> is in flight, everything
    /// before it is done, everything after is pending.</summary>
    internal void ApplyStepStates(int current)
    {
        for (int i = 0; i < Steps.Count; i++)
        {
            // For example, with 4 steps and current = 2 the statuses become Done, Done, Active,
            // Pending. A current of -1 marks every step Pending, and a current at or past Count
            // marks every step Done with none Active.
            Steps[i].Status = i < current
                ? FirmwareStepStatus.Done
                : i == current ? FirmwareStepStatus.Active : FirmwareStepStatus.Pending;
        }
    }

    internal void MarkStepFailed(int index)
    {
        // Out-of-range indexes are ignored rather than thrown, so a late or stray step report from
        // the device run cannot fault the row.
        if (index >= 0 && index < Steps.Count)
            Steps[index].Status = FirmwareStepStatus.Failed;
    }

    /// <summary>
    /// A null detail is stored as given, so callers can clear an earlier detail the same way they
    /// set one.
    /// </summary>
    internal void SetStepDetail(int index, string? detail)
    {
        if (index >= 0 && index < Steps.Count)
            Steps[index].Detail = detail;
    }
}
