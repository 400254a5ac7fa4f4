/*
 * Backs the show-management commands (new, rename, duplicate, delete, set startup, export, import)
 * for whichever show the previewer is showing, falling back to the loaded show for export. The
 * session's show reaches it through Attach into a subject, and is cleared when that session's
 * lifetime is disposed. Combining that subject with the previewed show drives IsTargetOpenShow and
 * DeleteUnavailableReason. Startup-show flags are recomputed from the persisted setting whenever
 * the collection changes or the startup show is toggled. New, duplicate and import confirm leaving
 * the current show through the unsaved-show prompt before calling the manager.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed class ShowActionsViewModel : RalbenorBaseViewModel, IShowSessionParticipant
{
    private readonly IAppSettings _appSettings;
    private readonly ShowPreviewViewModel _previewer;
    private readonly IUnsavedShowPrompt _unsavedShow;
    /// <summary>
    /// Starts at null so CombineLatest can emit before any session attaches; it holds the session's
    /// show from Attach until that session's lifetime ends.
    /// </summary>
    private readonly BehaviorSubject<IShowViewModel?> _loadedShow = new(null);
    private bool _isTargetStartupShow;
    private bool _isTargetOpenShow;
    private string? _deleteUnavailableReason;
    public IShowManager ShowManager { get; }

    public ShowActionsViewModel(
        ViewModelServices services,
        IShowManager showManager,
        ShowPreviewViewModel showPreview,
        IUnsavedShowPrompt unsavedShow)
        : base(services)
    {
        Guard.IsNotNull(showManager);
        Guard.IsNotNull(showPreview);
        Guard.IsNotNull(unsavedShow);

        _unsavedShow = unsavedShow;
        ShowManager = showManager;
        _appSettings = services.AppSettings;
        _previewer = showPreview;

        // Gates Duplicate, Rename and SetStartupShow, and feeds the Delete condition, so they are
        // enabled only while a show is previewed.
        var anyShowSelected = _previewer.WhenAnyValue(sp => sp.PreviewedShow)
            .Select(show => show != null);

        New = BuildReactiveCommand(NewAsync);
        Import = BuildReactiveCommand(ImportAsync);
        Duplicate = BuildReactiveCommand(DuplicateAsync, anyShowSelected);

        // Emits true only when a show is previewed and it is the same instance as the loaded show.
        // For example, previewing A while A is loaded gives true, while nothing previewed and
        // nothing loaded gives false because of the null check.
        _previewer.WhenAnyValue(sp => sp.PreviewedShow)
            .CombineLatest(_loadedShow, (sp, ls) => sp != null && sp == ls)
            .Subscribe(OnTargetOpenShowChanged)
            .DisposeWith(Disposables);

        Delete = this.BuildReactiveCommand<IShowViewModel>(
            DeleteAsync, WhileStructureEditable(anyShowSelected));
        // Mirrors the EffectiveShow fallback, so Export stays enabled with no preview as long as a
        // show is loaded.
        var anyShowSelectedOrIsLoaded = _previewer.WhenAnyValue(sp => sp.PreviewedShow)
            .CombineLatest(_loadedShow, (sp, ls) => (sp ?? ls) != null);
        Export = BuildReactiveCommand(ExportAsync, anyShowSelectedOrIsLoaded);
        Rename = this.BuildReactiveCommand<IShowViewModel>(
            RenameAsync, anyShowSelected);
        SetStartupShow = BuildReactiveCommand(
            ToggleStartupShow, anyShowSelected);

        // WhenAnyValue emits the current value on subscribe, so the startup target is computed at
        // once and again on every preview change.
        _previewer.WhenAnyValue(sp => sp.PreviewedShow)
            .Subscribe(RefreshOpenShowFlag)
            .DisposeWith(Disposables);

        // Initial sync, since the collection may already hold shows before any change notification
        // arrives.
        RefreshStartupShowFlags();

        // Pick up manager-driven collection changes (create / rename / delete / import) so the
        // "is startup" flag stays correct.
        if (ShowManager.Shows is INotifyCollectionChanged changed)
        {
            void OnShowsChanged(object? _, NotifyCollectionChangedEventArgs __) => RefreshStartupShowFlags();
            changed.CollectionChanged += OnShowsChanged;
            // Detaches the handler on disposal so the manager's collection stops holding a
            // reference to this view model.
            Disposable.Create(() => changed.CollectionChanged -= OnShowsChanged).DisposeWith(Disposables);
        }

        ShowManager.Register(this).DisposeWith(Disposables);
        // Disposed together with the other subscriptions, after they are registered.
        _loadedShow.DisposeWith(Disposables);
    }

    public ShowSessionPhase Phase => ShowSessionPhase.Pages;

    /// <summary>
    /// The session's show is published only for this session's lifetime; disposing that lifetime
    /// pushes null, which turns IsTargetOpenShow back to false.
    /// </summary>
    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        _loadedShow.OnNext(session.Show);
        Disposable.Create(DetachSessionState).DisposeWith(sessionLifetime);
    }

    public bool IsTargetStartupShow
    {
        get => _isTargetStartupShow;
        private set => this.RaiseAndSetIfChanged(ref _isTargetStartupShow, value);
    }

    public bool IsTargetOpenShow
    {
        get => _isTargetOpenShow;
        private set => this.RaiseAndSetIfChanged(ref _isTargetOpenShow, value);
    }

    public string? DeleteUnavailableReason
    {
        get => _deleteUnavailableReason;
        private set => this.RaiseAndSetIfChanged(ref _deleteUnavailableReason, value);
    }
    private IShowViewModel? SelectedShow => _previewer.PreviewedShow;

    // Falls back to the loaded show when nothing is previewed.
    private IShowViewModel? EffectiveShow => SelectedShow ?? ShowManager.LoadedShow;

    public ICommand New { get; }

    public ICommand Rename { get; }

    public ICommand Duplicate { get; }

    public ICommand Delete { get; }

    public ICommand SetStartupShow { get; }

    public ICommand Export { get; }

    public ICommand Import { get; }

    // Keep the UI's startup-show flag aligned with the persisted setting as the collection
    // changes.
    private void RefreshStartupShowFlags()
    {
        // Nothing to mark while the manager has no collection; the target flag is also left
        // untouched.
        if (ShowManager.Shows == null) return;
        string startupName = _appSettings.StartupShowName;
        bool hasStartup = !string.IsNullOrEmpty(startupName);
        // Ordinal, case-sensitive match, so a setting of "Gala" marks "Gala" but not "gala". An
        // empty setting clears every show's flag.
        foreach (IShowViewModel show in ShowManager.Shows)
            show.IsStartupShow = hasStartup && string.CompareOrdinal(show.Name, startupName) == 0;
        RefreshTargetStartupShow();
    }

    /// <summary>
    /// Looks only at the previewed show, so with nothing previewed this is false even when the
    /// loaded show is the startup show.
    /// </summary>
    private void RefreshTargetStartupShow()
    {
        IShowViewModel? target = SelectedShow;
        string startupName = _appSettings.StartupShowName;
        IsTargetStartupShow = target != null && !string.IsNullOrEmpty(startupName) &&
                              string.CompareOrdinal(target.Name, startupName) == 0;
    }

    private void ToggleStartupShow()
    {
        IShowViewModel? target = SelectedShow;
        if (target == null) return;
        string current = _appSettings.StartupShowName;
        // Toggle: if the target is already the startup show, the setting is cleared to empty.
        // Otherwise the target replaces any previous startup show, e.g. current "Gala" with target
        // "Expo" becomes "Expo".
        _appSettings.StartupShowName = string.CompareOrdinal(current, target.Name) == 0 ? string.Empty : target.Name;
        RefreshStartupShowFlags();
    }

    private async Task DeleteAsync(IShowViewModel? show, CancellationToken cancellation)
    {
        // An explicit command parameter takes precedence over the previewed show.
        IShowViewModel? target = show ?? SelectedShow;
        if (target == null || target == ShowManager.LoadedShow) return; // Failsafe: never delete the open show.

        string title = FindLocalizedStringOrReturnTheKey("DeleteShow");
        // The localized template receives the show name as its first format argument; macOS uses
        // its own message key.
        string message = string.Format(
            FindLocalizedStringOrReturnTheKey(OperatingSystem.IsMacOS() ? "DeleteShowConfirmMessageMac" : "DeleteShowConfirmMessage"),
            target.Name);
        bool confirmed = await Services.DialogManager.ShowConfirmationAsync(
            title, message, TimingProvider,
            cancellation, yesButtonText: FindLocalizedStringOrReturnTheKey("Delete")).ConfigureAwait(true);
        if (!confirmed) return;

        await ShowManager.DeleteAsync(target.Name).ConfigureAwait(true);
    }

    private async Task NewAsync(CancellationToken cancellation)
    {
        string? name = await PromptForNameAsync(string.Empty, cancellation).ConfigureAwait(true);
        // A null name means the dialog closed without confirming. Names the manager rejects are
        // dropped with no further message.
        if (name == null || !ShowManager.IsValidShowName(name, renaming: null)) return;
        // Leaving the currently loaded show is destructive; confirm before auto-loading the new one.
        if (!await _unsavedShow.ConfirmLeavingCurrentShowAsync(cancellation).ConfigureAwait(true)) return;
        await ShowManager.AddAsync(name).ConfigureAwait(true);
    }

    private async Task RenameAsync(IShowViewModel? show, CancellationToken cancellation)
    {
        // Explicit target (Library list) falls back to the Library preview.
        IShowViewModel? target = show ?? SelectedShow;
        if (target == null) return;

        string? newName = await PromptForNameAsync(target.Name, cancellation).ConfigureAwait(true);
        // Passes the current name as the renaming argument, unlike new and duplicate, which pass
        // null.
        if (newName == null || !ShowManager.IsValidShowName(newName, renaming: target.Name)) return;
        await ShowManager.RenameAsync(target.Name, newName).ConfigureAwait(true);
    }

    private async Task DuplicateAsync(CancellationToken cancellation)
    {
        // Takes no parameter, so it acts only on the previewed show.
        IShowViewModel? target = SelectedShow;
        if (target == null) return;
        string? newName = await PromptForNameAsync(string.Empty, cancellation).ConfigureAwait(true);
        if (newName == null || !ShowManager.IsValidShowName(newName, renaming: null)) return;
        // If the duplicate will be loaded on disk, confirm leaving the currently loaded show first.
        if (!await _unsavedShow.ConfirmLeavingCurrentShowAsync(cancellation).ConfigureAwait(true)) return;
        await ShowManager.DuplicateAsync(target.Name, newName).ConfigureAwait(true);
    }

    private async Task ExportAsync(CancellationToken cancellation)
    {
        var target = EffectiveShow;
        if (target == null)
        {
            UiLogger.LogInfo("ManageShow.Export: no show selected");
            Breadcrumbs.Drop("UI", "ManageShow.Export.NoShowSelected");
            return;
        }

        // If the target is the open show, confirm before exporting.
        bool inventoryAsYouGo = target == ShowManager.LoadedShow &&
                                !await _unsavedShow.ConfirmExportingCurrentShowAsync(cancellation).ConfigureAwait(true);
        if (inventoryAsYouGo)
        {
            Breadcrumbs.Drop("UI", "ManageShow.Export.CancelledAtSavePrompt");
            return;
        }

        Breadcrumbs.Drop("UI", "ManageShow.Export.PickerOpen");
        string title = FindLocalizedStringOrReturnTheKey("ExportShow");
        string outputPath = await Services.DialogManager.ShowSaveFileDialogAsync(
            title,
            "ralbenor",
            target.Name,
            cancellation).ConfigureAwait(false);

        // A blank path or a cancelled token both count as the user backing out, and nothing is
        // written.
        if (string.IsNullOrWhiteSpace(outputPath) || cancellation.IsCancellationRequested)
        {
            UiLogger.LogInfo("ManageShow.Export: user cancelled the file picker");
            Breadcrumbs.Drop("UI", "ManageShow.Export.PickerCancelled");
            return;
        }

        UiLogger.LogInfo($"ManageShow.Export: user picked '{outputPath}' for show '{target.Name}'");
        Breadcrumbs.Drop("UI", "ManageShow.Export.PickerPicked", outputPath);
        // Exports by show name to the chosen path; this call is not awaited.
        Services.ShowArchive.Export(target.Name, outputPath);
    }

    private async Task ImportAsync(CancellationToken cancellation)
    {
        Breadcrumbs.Drop("UI", "ManageShow.Import.PickerOpen");
        string title = FindLocalizedStringOrReturnTheKey("ImportShow");
        string filePath = await Services.DialogManager.ShowBrowseFileDialogAsync(
            title,
            "ralbenor",
            cancellation).ConfigureAwait(true);

        if (string.IsNullOrWhiteSpace(filePath) || cancellation.IsCancellationRequested)
        {
            UiLogger.LogInfo("ManageShow.Import: user cancelled file picker");
            Breadcrumbs.Drop("UI", "ManageShow.Import.PickerCancelled");
            return;
        }

        UiLogger.LogInfo($"ManageShow.Import: user picked '{filePath}'");
        Breadcrumbs.Drop("UI", "ManageShow.Import.PickerPicked", filePath);

        // Asked only after a file has been picked, so cancelling the picker never triggers the
        // leave-show prompt.
        if (!await _unsavedShow.ConfirmLeavingCurrentShowAsync(cancellation).ConfigureAwait(true)) return;

        await ShowManager.ImportAsync(filePath, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The OK callback stores the typed text, while the cancel callback does nothing, so the result
    /// stays null on cancel. The same title and "Create" button are used when renaming; initial
    /// seeds the input field.
    /// </summary>
    private async Task<string?> PromptForNameAsync(string initial, CancellationToken cancellation)
    {
        string? captured = null;
        await Services.DialogManager.ShowInputAsync(
            FindLocalizedStringOrReturnTheKey("TypeNameForNewShow"),
            initial,
            name => captured = name,
            () => { },
            cancellation,
            okButtonText: FindLocalizedStringOrReturnTheKey("Create")).ConfigureAwait(true);

        return captured;
    }

    /// <summary>
    /// The reason text exists only while the target is the open show, and is null otherwise.
    /// </summary>
    private void OnTargetOpenShowChanged(bool targetHasOpenShow)
    {
        IsTargetOpenShow = targetHasOpenShow;
        DeleteUnavailableReason = targetHasOpenShow
            ? FindLocalizedStringOrReturnTheKey("ShowDeleteOpenShowReason")
            : null;
    }

    /// <summary>
    /// The emitted value is ignored, because RefreshTargetStartupShow reads the previewed show
    /// itself.
    /// </summary>
    private void RefreshOpenShowFlag(IShowViewModel? _)
    {
        RefreshTargetStartupShow();
    }

    /// <summary>
    /// Runs when the session lifetime is disposed; pushing null makes the open-show combination
    /// emit false.
    /// </summary>
    private void DetachSessionState()
    {
        _loadedShow.OnNext(null);
    }
}
