/*
 * Lets the user preview a show other than the loaded one and then load it. Setting PreviewedShow
 * cancels any earlier outline read, clears the bank list and starts an asynchronous read of the
 * new show's outline, whose banks and failure flag are applied on the UI thread. The view model
 * registers with the show manager as a Pages-phase participant; Attach resets the preview to the
 * loaded show, and a subscription to the manager's show collection falls back to the loaded show
 * when the previewed one is removed. LoadCommand, enabled only while the last read did not fail,
 * asks for confirmation before loading the previewed show.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public sealed partial class ShowPreviewViewModel : RalbenorBaseViewModel, IShowSessionParticipant
{
    private readonly IShowManager _showManager;
    private readonly IUnsavedShowPrompt _unsavedShow;
    /// <summary>
    /// Belongs to the latest read started by ResetPreviewState; it is cancelled and replaced on
    /// every preview change and cancelled on disposal, so a superseded read returns before touching
    /// the collection.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private IShowViewModel? _previewedShow;
    /// <summary>
    /// Task of the latest outline read, or a completed task when nothing is previewed.
    /// </summary>
    private Task _waitForPreviewTask = Task.CompletedTask;

    /// <summary>
    /// Set when the outline reports a failed read or the read throws; while true, LoadCommand
    /// cannot run.
    /// </summary>
    [Reactive]
    private bool _previewReadFailed;

    public ShowPreviewViewModel(RALBENOR.DependencyInjection.ViewModelServices services, IShowManager showManager, IUnsavedShowPrompt unsavedShow) : base(services)
    {
        Guard.IsNotNull(showManager, nameof(showManager));
        Guard.IsNotNull(unsavedShow, nameof(unsavedShow));

        _showManager = showManager;
        _unsavedShow = unsavedShow;
        // Assigned to the field rather than through the setter, so construction starts no outline
        // read.
        _previewedShow = showManager.LoadedShow;

        SetupShowLifecycleSubscription();

        LoadCommand = BuildReactiveCommand(LoadAsync,
            this.WhenAnyValue(vm => vm.PreviewReadFailed).Select(failed => !failed));

        // Cancels a pending outline read when the view model is disposed.
        Disposable.Create(DisposeSessionResources).DisposeWith(Disposables);

        _showManager.Register(this).DisposeWith(Disposables);
    }

    public ShowSessionPhase Phase => ShowSessionPhase.Pages;

    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // Captured now so a deferred update applies the show loaded when Attach ran.
        var loadedShow = _showManager.LoadedShow;

        // On the UI thread the update runs at once; otherwise it is posted and not awaited.
        if (Services.UiThreadScheduler.CheckAccess())
        {
            ApplyLoadedShow();
            return;
        }

        Utils.Utils.FireAndForget(Services.UiThreadScheduler.RunOnUiThreadAsync(ApplyLoadedShow));

        void ApplyLoadedShow()
        {
            // A posted update can run after the view model or the session was disposed, and then
            // does nothing.
            if (Disposables.IsDisposed || sessionLifetime.IsDisposed) { return; }

            try
            {
                PreviewedShow = loadedShow;
                // Raised even when the setter returns early on the same reference, because the
                // loaded show, on which IsPreviewing depends, may have changed.
                this.RaisePropertyChanged(nameof(IsPreviewing));
            }
            catch(Exception exception)
            {
                UiLogger.LogException(exception);
            }
        }
    }

    /// <summary>
    /// Does nothing if the manager has no show collection; otherwise the collection is cast to
    /// INotifyCollectionChanged.
    /// </summary>
    private void SetupShowLifecycleSubscription()
    {
        var currentShows = _showManager.Shows;

        if (currentShows is null) { return; }

        // Change events may arrive on any thread, so the handling is posted to the UI thread.
        NotifyCollectionChangedEventHandler onShowsChanged = (_, _) => Services.UiThreadScheduler.Post(OnCollectionChanged);
        ((INotifyCollectionChanged)currentShows).CollectionChanged += onShowsChanged;

        // Removes the handler from the same captured collection it was added to.
        Disposable.Create(() => ((INotifyCollectionChanged)currentShows).CollectionChanged -= onShowsChanged).DisposeWith(Disposables);

        void OnCollectionChanged()
        {
            if (Disposables.IsDisposed) { return; }

            try
            {
                var currentPreviewed = PreviewedShow;

                // A null preview is left alone; for example, previewing show B and removing B
                // switches the preview back to the loaded show.
                if (currentPreviewed is not null && !_showManager.Shows.Contains(currentPreviewed))
                {
                    PreviewedShow = _showManager.LoadedShow;
                }
            }
            catch(Exception exception)
            {
                UiLogger.LogException(exception);
            }
        }
    }

    public IShowViewModel? PreviewedShow
    {
        get => _previewedShow;
        set
        {
            // Assigning the same show again starts no new read.
            if (ReferenceEquals(_previewedShow, value)) { return; }

            this.RaiseAndSetIfChanged(ref _previewedShow, value);
            this.RaisePropertyChanged(nameof(IsPreviewing));

            // Every change, including to null, cancels the running read and clears its results.
            ResetPreviewState(value);
        }
    }

    /// <summary>
    /// True whenever the previewed and loaded shows are different references, including when
    /// exactly one of them is null; both null gives false.
    /// </summary>
    public bool IsPreviewing => !ReferenceEquals(PreviewedShow, _showManager.LoadedShow);

    public ObservableCollection<PreviewBankItem> PreviewBanks { get; } = [];

    public PreviewBankItem? SelectedPreviewBank
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ICommand LoadCommand { get; }

    /// <summary>
    /// The checks are repeated after the confirmation prompt because the previewed or loaded show
    /// may change while it is open. A refused prompt does nothing, and a failed read shows a
    /// warning instead of loading.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (PreviewedShow is not null && IsPreviewing)
        {
            bool isConfirmed = await _unsavedShow.ConfirmLeavingCurrentShowAsync(cancellationToken);

            if (isConfirmed && PreviewedShow is { } previewedShow && IsPreviewing)
            {
                if (PreviewReadFailed)
                {
                    await Services.DialogManager.ShowNotificationAsync(
                        FindLocalizedStringOrReturnTheKey("Warning"),
                        FindLocalizedStringOrReturnTheKey("PreviewedShowCouldNotBeLoaded"),
                        cancellationToken);
                }
                else
                {
                    _showManager.Load(previewedShow);
                }
            }
        }
    }

    /// <summary>
    /// Returns the read current at the time of the call; a later preview change replaces it.
    /// </summary>
    public Task WaitForPreviewAsync() => _waitForPreviewTask;

    private void ResetPreviewState(IShowViewModel? showToPreview)
    {
        // Cancelling before disposal lets the superseded read see the cancellation.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = null;

        // Cleared synchronously, so the old show's banks disappear before the new read finishes.
        PreviewBanks.Clear();
        SelectedPreviewBank = null;
        PreviewReadFailed = false;

        if (showToPreview is null)
        {
            _waitForPreviewTask = Task.CompletedTask;
            return;
        }

        var currentToken = new CancellationTokenSource();
        _previewCancellation = currentToken;
        _waitForPreviewTask = LoadShowPreviewAsync(showToPreview, currentToken.Token);
    }

    private async Task LoadShowPreviewAsync(IShowViewModel showViewModel, CancellationToken cancellationToken)
    {
        try
        {
            var showOutline = await _showManager.GetShowOutlineAsync(showViewModel, cancellationToken).ConfigureAwait(false);

            // The continuation may run off the UI thread, so results are marshalled back below.
            if (cancellationToken.IsCancellationRequested) { return; }

            var bankItems = showOutline.Banks.Select(static b => new PreviewBankItem(b.Name, b.Programs.Select(static p => new PreviewProgramItem(p.Name)).ToList())).ToList();

            await Services.UiThreadScheduler.RunOnUiThreadAsync(() =>
            {
                // Checked again on the UI thread, where a newer show may have been set in the
                // meantime.
                if (cancellationToken.IsCancellationRequested) { return; }

                PreviewBanks.Clear();
                foreach (PreviewBankItem bank in bankItems)
                {
                    PreviewBanks.Add(bank);
                }

                // The first bank is selected; an empty outline leaves no selection.
                SelectedPreviewBank = PreviewBanks.Count > 0 ? PreviewBanks[0] : null;
                // The outline can report a failed read without throwing.
                PreviewReadFailed = showOutline.ReadFailed;
            }).ConfigureAwait(false);
        }
        catch(OperationCanceledException)
        {
        }
        catch(Exception exception)
        {
            // Cancellation is ignored above; any other failure is logged and, if this read is
            // still current, marks the preview as failed.
            UiLogger.LogException(exception);

            await Services.UiThreadScheduler.RunOnUiThreadAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested) { return; }
                PreviewReadFailed = true;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same cancellation as ResetPreviewState, without clearing the bank list.
    /// </summary>
    private void DisposeSessionResources()
    {
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = null;
    }
}
