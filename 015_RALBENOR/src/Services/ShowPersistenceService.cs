using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Models;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels.Show;
using Sentry;

namespace RALBENOR.Services;

/// <summary>
/// Default <see cref="IShowPersistenceService"/>. Owns disk writes and the dirty subject in one place so
/// no ViewModel or UI handler needs to subscribe to <c>LogChanged</c> directly.
///
/// <see cref="IShowManager"/> and <see cref="IMutationDispatcher"/> are taken as Lazy&lt;&gt; dependencies.
/// </summary>
public sealed class ShowPersistenceService : IShowPersistenceService, IDisposable
{
    private readonly IConfigurationStore config;
    private readonly IDevicePatchStore patches;
    private readonly IFixtureStore fixtures;
    private readonly Lazy<IShowManager> showManagerLazy;
    private readonly Lazy<IMutationDispatcher> dispatcherLazy;
    private readonly IStorageService storage;
    private readonly IRalbenorLogger logger;
    private readonly IDisposable logSubscription;
    // Mutations written at once persist the show's masters as soon as they are committed.
    private readonly IDisposable completeSubscription;

    private readonly Subject<Unit> persisted = new();
    private readonly Subject<Unit> isAnyDirtyChanged = new();

    public ShowPersistenceService(
        IConfigurationStore config,
        IDevicePatchStore patches,
        IFixtureStore fixtures,
        Lazy<IShowManager> showManagerLazy,
        Lazy<IMutationDispatcher> dispatcherLazy,
        IStorageService storage,
        IRalbenorLogger logger)
    {
        // Every dependency is checked here because the dispatcher subscriptions below run in the
        // constructor.
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        this.patches = patches ?? throw new ArgumentNullException(nameof(patches));
        this.fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        this.showManagerLazy = showManagerLazy ?? throw new ArgumentNullException(nameof(showManagerLazy));
        this.dispatcherLazy = dispatcherLazy ?? throw new ArgumentNullException(nameof(dispatcherLazy));
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // IMutationDispatcher.LogChanged is the dispatcher's "an edit happened" signal.
        logSubscription = this.dispatcherLazy.Value.LogChanged.Subscribe(OnDispatcherLogChanged);
        // Both subscriptions are held so Dispose can detach them from the dispatcher.
        completeSubscription = this.dispatcherLazy.Value.WrittenAtOnce.Subscribe(OnCompletedWritten);
    }

    private void OnCompletedWritten(IWrittenAtOnceShowMutation _) => PersistShowMasters();

    // Writes the committed masters of the loaded show to disk.
    private void PersistShowMasters()
    {
        var show = showManagerLazy.Value.LoadedShow;
        // With no show loaded there is nowhere to write the masters, so the commit is not
        // persisted.
        if (show is null) return;

        var committed = config.Committed;
        try
        {
            storage.SaveShowMasters(show.Name, BuildMasters(committed));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogException(ex);
        }
    }

    private static MastersState BuildMasters(ShowState committed) => new(committed.MasterLevel, committed.MasterSpeed)
    {
        Automation = AutomationSwitches.Of(committed),
    };

    /// <summary>
    /// Dirtiness is read live from the dispatcher rather than stored here, so it cannot drift from
    /// the edit log.
    /// </summary>
    public bool IsAnyDirty => dispatcherLazy.Value.HasUnsavedChanges;

    public IObservable<Unit> IsAnyDirtyChanged => isAnyDirtyChanged.AsObservable();

    public IObservable<Unit> Persisted => persisted.AsObservable();

    public void Dispose()
    {
        logSubscription.Dispose();
        completeSubscription.Dispose();
        // Completing both subjects tells subscribers no further notifications will come.
        persisted.OnCompleted();
        isAnyDirtyChanged.OnCompleted();
    }

    /// <summary>
    /// Bundles every component of the current show into a single archive. The show must already
    /// be loaded (<see cref="IShowManager.LoadedShow"/> non-null); the loaded view model owns the
    /// in-memory state that the memento captures.
    /// </summary>
    public Task SaveAsync(CancellationToken ct = default)
    {
        var transaction = SentrySdk.StartTransaction("show.save.persist", "show");
        SentrySdk.ConfigureScope(scope => { scope.Transaction = transaction; });
        try
        {
            var show = showManagerLazy.Value.LoadedShow;
            if (show is null)
                throw new InvalidOperationException("Cannot save: no show is selected.");

            var patch = patches.Current;

            var outputs = OutputConfigXmlAdapter.ToXmlDtos(patch);
            var knownDeviceIds = OutputConfigXmlAdapter.KnownDeviceIds(patch);
            // Output settings are appended to the show before the memento is taken, so the
            // snapshot includes the current patch.
            show.AppendOutputSettings(outputs, knownDeviceIds);
            var memento = show.CreateMemento();
            var committed = config.Committed;

            Breadcrumbs.Drop("Show", "PersistShow", $"banks={committed.Banks.Count}");

            // Banks are shaped for the file against the committed fixtures, not the live editing
            // state.
            var banksForFile = PaletteLinks.BanksForFile(committed, fixtures.Committed.Fixtures.Values);

            storage.SaveShowWithBanks(memento, banksForFile, committed.ShowAutomations,
                committed.UseSharedRigLayout,
                committed.RigLayout,
                BuildMasters(committed),
                committed.VisualiserLayout,
                committed.Palettes);

            // Reset attribution: from here forward, any dirty per-bank write is a change made after this save.
            dispatcherLazy.Value.ClearDirtyTracking();

            // Notify the save-state channel. IsAnyDirty remains HasUnsavedChanges.
            persisted.OnNext(Unit.Default);
            // Raised after clearing tracking so listeners re-reading IsAnyDirty see the post-save
            // value.
            isAnyDirtyChanged.OnNext(Unit.Default);

            transaction.Finish();
        }
        catch
        {
            // A transaction already finished is not finished again; the original exception is
            // rethrown unchanged.
            if (!transaction.IsFinished)
                transaction.Finish(SpanStatus.InternalError);
            throw;
        }

        // The save runs synchronously; the returned task is already complete and cancellation is
        // never observed.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every dispatcher log change is forwarded as a dirty-state change; listeners re-read
    /// IsAnyDirty.
    /// </summary>
    private void OnDispatcherLogChanged(Unit _) => isAnyDirtyChanged.OnNext(Unit.Default);
}
