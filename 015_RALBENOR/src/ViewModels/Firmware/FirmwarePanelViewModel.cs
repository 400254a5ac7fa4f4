/*
 * Shows a device's firmware panel. Each immutable FirmwarePanelState passed to the public Apply
 * becomes Current, and almost every displayed property is computed on read from Current,
 * SelectedOption and the localization table. A change to any of those three runs Refresh, which
 * raises change notifications so bindings read the derived values again. Step rows in Steps are
 * reused while their labels match, and only their status and detail are rewritten. The update and
 * import work is done by callbacks passed in. The commands are disabled while Updating or when the
 * state's flags forbid them. When the installed version matches an option, that option becomes the
 * selection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Firmware;

public sealed partial class FirmwarePanelViewModel : RalbenorBaseViewModel
{
    [Reactive] private FirmwarePanelState _current = new(default, null, null, null, 0, null, null, null, false, true, null);

    /// <summary>
    /// UpdateCommand passes this value to the update callback. It starts as the first option, or
    /// null when there are none, and is later replaced by the option matching the installed version
    /// or by the picker.
    /// </summary>
    [Reactive] private FirmwareOption? _selectedOption;

    private readonly FirmwareDeviceProfile _profile;

    private readonly IReadOnlyList<FirmwareTool> _tools;

    private readonly IReadOnlyList<FirmwareOption> _options;

    public ObservableCollection<FirmwareStepViewModel> Steps { get; } = new();

    public ReactiveCommand<Unit, Unit> UpdateCommand { get; }

    public ReactiveCommand<Unit, Unit> ImportCommand { get; }

    public FirmwarePanelViewModel(
        ViewModelServices services,
        FirmwareDeviceProfile profile,
        Func<FirmwareOption?, Task> update,
        Func<Task> import,
        IReadOnlyList<FirmwareOption>? options = null,
        IReadOnlyList<FirmwareTool>? tools = null)
        : base(services)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(import);

        _profile = profile;
        _options = options ?? Array.Empty<FirmwareOption>();
        // This assigns the backing field, not the generated property, so no change notification is
        // raised before the subscriptions below exist.
        _selectedOption = _options.FirstOrDefault();

        var panel = this.WhenAnyValue(o => o.Current);

        // SelectedOption is read each time the command runs, not captured here. Can-execute is
        // false while Updating or while the state's CanUpdate is false.
        UpdateCommand = ReactiveCommand.CreateFromTask(() => update(SelectedOption), panel.Select(p => p.State != FirmwareRingState.Updating && p.CanUpdate));
        ImportCommand = ReactiveCommand.CreateFromTask(import, panel.Select(p => p.State != FirmwareRingState.Updating && p.CanImport));
        _tools = tools ?? Array.Empty<FirmwareTool>();

        // When the installed version changes, this selects the option with the same Version. For
        // example, with options 1.2 and 1.3 and installed 1.3, the selection becomes 1.3, so
        // IsSwitch is false. A version with no matching option leaves the selection unchanged.
        this.WhenAnyValue(o => o.Current.InstalledVersion)
            .DistinctUntilChanged()
            .Select(v => _options.FirstOrDefault(o => o.Version == v))
            .Where(o => o != null)
            .Subscribe(o => SelectedOption = o)
            .DisposeWith(Disposables);

        // WhenAnyValue emits the current values on subscription, so Refresh also runs once during
        // construction.
        this.WhenAnyValue(o => o.Current, o => o.SelectedOption, o => o.LocalizationStrings)
            .Subscribe(_ => Refresh())
            .DisposeWith(Disposables);
    }

    public FirmwareDeviceProfile Profile { get => _profile; }

    public string DeviceName => Profile.Name;

    public string DeviceArt => Profile.ArtPath;

    public string ImportHint => Reading(Profile.ImportHint);

    private void Apply(IReadOnlyList<FirmwareStep> steps)
    {
        // Step view models are rebuilt only when the count or the label sequence differs. Labels
        // [Download, Verify] against existing [Download, Verify] keep the same instances, while
        // [Download, Flash] clears and rebuilds them.
        if (steps.Count != Steps.Count || !steps.Select(s => s.Label).SequenceEqual(Steps.Select(s => s.Label)))
        {
            Steps.Clear();
            foreach (var step in steps)
            {
                Steps.Add(new FirmwareStepViewModel(step.Label));
            }
        }

        // After the check above, Steps has exactly steps.Count entries, so every index here is in
        // range.
        for (var index = 0; index < steps.Count; index++)
        {
            Steps[index].Status = steps[index].Status;
            Steps[index].Detail = steps[index].Detail;
        }
    }

    public void Apply(FirmwarePanelState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Steps are updated before Current is assigned, so the Refresh that the assignment
        // triggers computes StepCounterText from the new step statuses.
        Apply(state.StepList);
        Current = state;
    }

    private void Refresh()
    {
        this.RaisePropertyChanged(nameof(State));
        this.RaisePropertyChanged(nameof(Percent));
        this.RaisePropertyChanged(nameof(InstalledVersion));
        this.RaisePropertyChanged(nameof(TargetVersion));
        this.RaisePropertyChanged(nameof(Body));
        this.RaisePropertyChanged(nameof(Notes));
        this.RaisePropertyChanged(nameof(Actions));
        this.RaisePropertyChanged(nameof(HasNotes));
        this.RaisePropertyChanged(nameof(Releases));
        this.RaisePropertyChanged(nameof(HasReleases));
        this.RaisePropertyChanged(nameof(HasActions));
        this.RaisePropertyChanged(nameof(ActionsArePair));
        this.RaisePropertyChanged(nameof(ActionsAreTriple));
        this.RaisePropertyChanged(nameof(TripleFirst));
        this.RaisePropertyChanged(nameof(TripleSecond));
        this.RaisePropertyChanged(nameof(TripleThird));
        this.RaisePropertyChanged(nameof(PairFirst));
        this.RaisePropertyChanged(nameof(PairSecond));
        this.RaisePropertyChanged(nameof(StackedActions));
        this.RaisePropertyChanged(nameof(HasStackedActions));
        this.RaisePropertyChanged(nameof(HasButtons));
        this.RaisePropertyChanged(nameof(NotesAreError));
        this.RaisePropertyChanged(nameof(NotesAreWarning));
        this.RaisePropertyChanged(nameof(NotesAreSuccess));
        this.RaisePropertyChanged(nameof(IsAvailable));
        this.RaisePropertyChanged(nameof(IsUpdating));
        this.RaisePropertyChanged(nameof(IsUpToDate));
        this.RaisePropertyChanged(nameof(IsFailed));
        this.RaisePropertyChanged(nameof(ShowsPicker));
        this.RaisePropertyChanged(nameof(IsSwitch));
        this.RaisePropertyChanged(nameof(IsReadyToInstall));
        this.RaisePropertyChanged(nameof(OffersUpdate));
        this.RaisePropertyChanged(nameof(HasButtons));
        this.RaisePropertyChanged(nameof(ShowsTarget));
        this.RaisePropertyChanged(nameof(Title));
        this.RaisePropertyChanged(nameof(PrimaryText));
        this.RaisePropertyChanged(nameof(TargetLabel));
        this.RaisePropertyChanged(nameof(StepCounterText));
        this.RaisePropertyChanged(nameof(ImportHint));
        this.RaisePropertyChanged(nameof(Tools));
    }

    /// <summary>
    /// A key with no translation is returned unchanged, so a missing entry shows the raw key.
    /// </summary>
    private string Reading(string key) =>
        LocalizationStrings.TryGetValue(key, out var value) ? value : key;

    private string Reading(string key, params object[] args)
    {
        // The translated text is the format string, and args fill its placeholders using the
        // current culture.
        return string.Format(CultureInfo.CurrentCulture, Reading(key), args);
    }

    public IReadOnlyList<FirmwareToolCard> Tools
    {
        get
        {
            // A new list is built on every read. The import card always comes first, and the extra
            // tool cards are left out while State is Failed.
            var cards = new List<FirmwareToolCard>();
            cards.Add(
                new FirmwareToolCard(
                    "fa-solid fa-upload",
                    Reading("Firmware_Import"),
                    $"{Profile.FileExtension} · {ImportHint}",
                    Reading("Firmware_ChooseFile"),
                    ImportCommand,
                    "FirmwarePanel.Import"));

            cards.AddRange(State == FirmwareRingState.Failed ? Array.Empty<FirmwareToolCard>() : _tools.Select(ToolCard));

            return cards;
        }
    }

    private FirmwareToolCard ToolCard(FirmwareTool tool)
    {
        // Only the title, hint and button keys go through Reading. The icon, command and
        // automation id are passed through unchanged.
        return new FirmwareToolCard(
            tool.Icon,
            Reading(tool.TitleKey),
            Reading(tool.HintKey),
            Reading(tool.ButtonKey),
            tool.Command,
            tool.AutomationId);
    }

    public IReadOnlyList<FirmwareOption> Options => _options;

    /// <summary>
    /// A picker needs more than one option, so a single option still counts as no choice. This flag
    /// switches TargetVersion, Title, PrimaryText and TargetLabel.
    /// </summary>
    public bool HasOptions => Options.Count > 1;

    public bool ShowsPicker => HasOptions && !IsUpdating;

    public FirmwareRingState State => Current.State;

    public double Percent => Current.Percent;

    public string? InstalledVersion => Current.InstalledVersion;

    public string? Body => Current.Body;

    public IReadOnlyList<FirmwareNote> Notes => Current.NoteList;

    public IReadOnlyList<FirmwareAction> Actions => Current.ActionList;

    public bool HasNotes => Current.NoteList.Count > 0;

    public IReadOnlyList<FirmwareRelease> Releases => Current.ReleaseList;

    public bool HasReleases => Current.ReleaseList.Count > 0;

    public bool HasActions => Current.ActionList.Count > 0;

    /// <summary>
    /// The layout depends on the action count: exactly two fill the pair slots and exactly three
    /// fill the triple slots. Any other count above zero goes to StackedActions. For example, four
    /// actions leave every pair and triple slot null and stack all four.
    /// </summary>
    public bool ActionsArePair => Current.ActionList.Count == 2;

    public bool ActionsAreTriple => Current.ActionList.Count == 3;

    public bool HasStackedActions => HasActions && !ActionsArePair && !ActionsAreTriple;

    public bool HasButtons => OffersUpdate || HasActions;

    public FirmwareAction? PairFirst => ActionsArePair ? Current.ActionList[0] : null;

    public FirmwareAction? PairSecond => ActionsArePair ? Current.ActionList[1] : null;

    public FirmwareAction? TripleFirst => ActionsAreTriple ? Current.ActionList[0] : null;

    public FirmwareAction? TripleSecond => ActionsAreTriple ? Current.ActionList[1] : null;

    public FirmwareAction? TripleThird => ActionsAreTriple ? Current.ActionList[2] : null;

    public IReadOnlyList<FirmwareAction> StackedActions => ActionsArePair || ActionsAreTriple ? Array.Empty<FirmwareAction>() : Current.ActionList;

    public bool NotesAreError => IsFailed;

    /// <summary>
    /// Failed takes priority as error. Otherwise any warning note makes the notes a warning.
    /// </summary>
    public bool NotesAreWarning => !IsFailed && Current.NoteList.Any(o => o.IsWarning);

    /// <summary>
    /// This is true when up to date with no warning notes, including when there are no notes at
    /// all.
    /// </summary>
    public bool NotesAreSuccess => IsUpToDate && !Current.NoteList.Any(o => o.IsWarning);

    /// <summary>
    /// With a picker the target is the selected option's version; otherwise it is the state's own
    /// target version.
    /// </summary>
    public string? TargetVersion => HasOptions ? SelectedOption?.Version : Current.TargetVersion;

    public bool IsAvailable => State == FirmwareRingState.UpdateAvailable;

    public bool IsUpdating => State == FirmwareRingState.Updating;

    public bool IsUpToDate => State == FirmwareRingState.UpToDate;

    public bool IsFailed => State == FirmwareRingState.Failed;

    /// <summary>
    /// Up to date, yet the picker selects another version. For example, installed 1.2 with 1.3
    /// selected gives true, which makes IsReadyToInstall, OffersUpdate and, with a target,
    /// ShowsTarget true as well.
    /// </summary>
    public bool IsSwitch => IsUpToDate && HasOptions && SelectedOption != null && SelectedOption.Version != InstalledVersion;

    public bool IsReadyToInstall => IsAvailable || IsSwitch;

    public bool OffersUpdate => IsReadyToInstall || IsFailed;

    public bool ShowsTarget => (!IsUpToDate || IsSwitch) && TargetVersion != null;

    /// <summary>
    /// Arm order matters: guarded arms precede the unguarded arm for the same state, and the switch
    /// case is checked before the plain picker case. IsSwitch already requires a non-null
    /// SelectedOption.
    /// </summary>
    public string Title => State switch
    {
        FirmwareRingState.UpdateAvailable when HasOptions => Reading("Firmware_ChooseTitle", DeviceName),
        FirmwareRingState.UpdateAvailable => Reading("Firmware_UpdateTitle", DeviceName),
        FirmwareRingState.UpToDate when IsSwitch => Reading("Firmware_SwitchTitle", DeviceName, SelectedOption!.Label),
        FirmwareRingState.UpToDate when HasOptions => Reading("Firmware_OnVersionTitle", DeviceName, InstalledVersion ?? string.Empty),
        FirmwareRingState.UpToDate => Reading("Firmware_UpToDateTitle", DeviceName),
        FirmwareRingState.Updating => Reading("Firmware_UpdatingTitle", DeviceName),
        FirmwareRingState.Failed => Reading("Firmware_FailedTitle", DeviceName),
        _ => DeviceName,
    };

    /// <summary>
    /// Failed shows the retry text with no version. Otherwise the text depends on whether there is
    /// a picker, with the target version, or empty when it is null, as the argument.
    /// </summary>
    public string PrimaryText => IsFailed ? Reading("Firmware_TryAgain") : Reading(HasOptions ? "Firmware_InstallVersion" : "Firmware_UpdateTo", TargetVersion ?? string.Empty);

    public string TargetLabel => Reading(HasOptions ? "Firmware_Selected" : "Firmware_Latest");

    public string? StepCounterText
    {
        get
        {
            // This finds the 1-based position of the first current step. For example, three steps
            // with the second current format Firmware_StepOf with 2 and 3. It is null unless
            // Updating with more than one step and some step current.
            var index = Steps.ToList().FindIndex(s => s.IsCurrent);
            return IsUpdating && Steps.Count > 1 && index >= 0 ? Reading("Firmware_StepOf", index + 1, Steps.Count) : null;
        }
    }
}
