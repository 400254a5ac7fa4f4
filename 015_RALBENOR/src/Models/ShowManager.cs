/*
 * Keeps the list of shows and opens one at a time. A load reads the show's saved state, ends the
 * previous session, refills the fixture, configuration and device-patch stores from that state,
 * and starts a new session to which every registered participant is attached in phase order. Loads
 * are serialized under one lock: a load requested while another runs is queued and run by the same
 * call, and WhenIdle reports when loads and any background work handed in through the session have
 * finished, failing with the first error seen. A failed load notifies the user, tries to reopen
 * the previous show or clears the stores, and is rethrown as ShowLoadFailedException. Deletes take
 * the show out of the list at once and hand its folder to the recycle bin; add, duplicate, rename
 * and import wait for a running delete of the same name before checking it, and loads,
 * registration and deletes must run on the thread that loaded the first show.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Shows;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.RecycleBin;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

using Microsoft.Extensions.DependencyInjection;

using ReactiveUI;

using Sentry;

namespace RALBENOR.Models
{
    /// <summary>
    /// Serves both as the show list for the UI and as the host that session participants register
    /// with; the only participant it registers itself is the presenter cache, when one is supplied.
    /// </summary>
    public class ShowManager : ReactiveObject, IShowManager, IService, IDisposable, RALBENOR.Data.Services.IShowSessionHost
    {
        private readonly IStorageService storageService;
        private readonly IRecycleBinQueue recycleBin;
        private readonly Lazy<IModeService> modeService;
        /// <summary>
        /// Each lowercase property forwards to the private property below it, so the rest of the
        /// class reads every dependency through one name; the LED-mapping one goes through a Lazy
        /// and is built on first read.
        /// </summary>
        IRalbenorLogger logger { get { return this._logger; } }
        private IRalbenorLogger _logger { get; }
        IAppSettings appSettings { get { return this._appSettings; } }
        private IAppSettings _appSettings { get; }
        IRalbenorDataConverter ralbenorConverter { get { return this._ralbenorConverter; } }
        private IRalbenorDataConverter _ralbenorConverter { get; }
        ILocalizationViewModel localization { get { return this._localization; } }
        private ILocalizationViewModel _localization { get; }
        IAssistant assistantService { get { return this._assistantService; } }
        private IAssistant _assistantService { get; }
        ILedMappingAssistant ledMappingAssistant { get { return this._ledMappingAssistant.Value; } }
        private Lazy<ILedMappingAssistant> _ledMappingAssistant { get; }
        IFaderUserValueHandlerFabric faderUserValueHandlerFabric { get { return this._faderUserValueHandlerFabric; } }
        private IFaderUserValueHandlerFabric _faderUserValueHandlerFabric { get; }
        ITimingProvider timingProvider { get { return this._timingProvider; } }
        private ITimingProvider _timingProvider { get; }
        private readonly IDialogManager dialogManager;
        private readonly IDataFabric dataFabric;
        private readonly IConfigurationStore configurationStore;
        private readonly IProgrammerState programmerState;
        private readonly IFixtureStore fixtureStore;
        private readonly IDevicePatchStore devicePatchStore;
        /// <summary>
        /// The services declared nullable here may be absent; each use either goes through a null
        /// check or a null-conditional call, or hands the value on unchanged.
        /// </summary>
        private readonly IFixturePresenterCache? presenterCache;
        private readonly IUiTickService? uiTicker;
        private readonly INotificationService? notificationService;
        private readonly Lazy<IMutationDispatcher>? dispatcherLazy;
        private readonly IShowArchive? showArchive;
        private readonly RALBENOR.Utils.TalvoliaLibrary? _talvoliaLibrary;
        /// <summary>
        /// The mutable backing list behind Shows; only this class adds, removes or reorders
        /// entries.
        /// </summary>
        private readonly RangeObservableCollection<IShowViewModel> shows;
        private IShowViewModel? loadedShow;

        /// <summary>Guards the load queue, the idle signal and the counters below.</summary>
        private readonly object loadSerializationLock = new();
        /// <summary>Loads requested while another load is running; they run after it, in order.</summary>
        private readonly Queue<(IShowViewModel Source, ShowWithBanksState? Preloaded, ShowSelection? Selection)> openQueue = new();
        /// <summary>What `WhenIdle` returns while anything is loading or running, `null` once idle.</summary>
        private TaskCompletionSource? idleSignal;
        /// <summary>Whether a load is running.</summary>
        private bool loadBusy;
        /// <summary>Background work the open session handed in that has not completed yet.</summary>
        private int inFlightLoads;
        /// <summary>The first failure since the last idle point; the idle signal fails with it.</summary>
        private Exception? failureWaitingForTheUiThread;
        /// <summary>The thread the first show was loaded on; zero until then.</summary>
        private int openThreadId;

        /// <summary>Every registered lifecycle object, by `IShowSessionParticipant.Phase` then registration.</summary>
        private readonly List<IShowSessionParticipant> participants = new();
        /// <summary>Each registered object's live attachment to the open session.</summary>
        private readonly Dictionary<IShowSessionParticipant, CompositeDisposable> attachments = new(ReferenceEqualityComparer.Instance);
        /// <summary>Whether a session is being started or ended right now.</summary>
        private SessionTransition transition;
        /// <summary>
        /// Incremented before each new session, so the first session is numbered 1 and each later
        /// one gets the next number.
        /// </summary>
        private int sessionSequence;
        /// <summary>Deletes still running, by show name.</summary>
        private readonly Dictionary<string, Task> pendingDeletes = new(FolderNames.Comparer);
        /// <summary>
        /// Set by OnAppClosing and never cleared; once set, delete outcomes are only logged and an
        /// answered permanent-delete prompt is skipped.
        /// </summary>
        private bool isAppClosing;

        public ShowManager(
            IServiceProvider serviceProvider,
            IRalbenorLogger logger,
            IAppSettings appSettings,
            IRalbenorDataConverter ralbenorDataConverter,
            ILocalizationViewModel localization,
            IRalbenorAssistant assistant,
            IDataFabric dataFabric,
            ITimingProvider timingProvider,
            IDialogManager dialogManager,
            IStorageService storageService,
            IRecycleBinQueue recycleBin,
            IConfigurationStore configurationStore,
            IProgrammerState programmerState,
            IFixtureStore fixtureStore,
            IDevicePatchStore devicePatchStore,
            IFixturePresenterCache? presenterCache = null,
            INotificationService? notificationService = null,
            Lazy<IMutationDispatcher>? dispatcherLazy = null,
            IUiTickService? uiTicker = null,
            IShowArchive? showArchive = null)
        {
            this._logger = logger;
            this._appSettings = appSettings;
            this._ralbenorConverter = ralbenorDataConverter;
            this._localization = localization;
            this._assistantService = assistant;
            // ViewModelServices is only requested from the provider the first time the assistant
            // is read, which happens when a ShowViewModel is constructed.
            this._ledMappingAssistant = new Lazy<ILedMappingAssistant>(() => new RALBENOR.Utils.LedMapping.LedMappingAssistant(serviceProvider.GetRequiredService<ViewModelServices>(), dataFabric));
            this._faderUserValueHandlerFabric = new RALBENOR.Utils.Faders.CompositeColorHandlerFabric(null, null);
            this._timingProvider = timingProvider;
            this.dialogManager = dialogManager;
            this.dataFabric = dataFabric;
            this.configurationStore = configurationStore;
            this.programmerState = programmerState;
            this.fixtureStore = fixtureStore;
            this.devicePatchStore = devicePatchStore;
            this.presenterCache = presenterCache;
            this.uiTicker = uiTicker;
            this.notificationService = notificationService;
            this.dispatcherLazy = dispatcherLazy;
            this.showArchive = showArchive;
            // GetService, unlike GetRequiredService, returns null when the library isn't
            // registered; fixtures are then built with a null library.
            this._talvoliaLibrary = serviceProvider.GetService<RALBENOR.Utils.TalvoliaLibrary>();
            this.storageService = storageService;
            // recycleBin is the only constructor argument checked for null here.
            this.recycleBin = recycleBin ?? throw new ArgumentNullException(nameof(recycleBin));
            // IModeService is resolved on first use, which is when a failed recycle asks about a
            // permanent delete.
            this.modeService = new Lazy<IModeService>(() => serviceProvider.GetRequiredService<IModeService>());
            this.shows = new RangeObservableCollection<IShowViewModel>();
            this.Shows = new ReadOnlyObservableCollection<IShowViewModel>(this.shows);
            // openThreadId is still zero here, so this registration passes the thread check on
            // whatever thread builds the manager; no session is open yet, so nothing is attached.
            if (presenterCache != null)
            {
                this.Register(presenterCache);
            }
        }

        public ReadOnlyObservableCollection<IShowViewModel> Shows { get; }

        public IShowViewModel? LoadedShow => this.loadedShow;

        /// <summary>Completes once no load is running and no session work is pending; fails with the first failure since the last idle point.</summary>
        public Task WhenIdle()
        {
            lock (this.loadSerializationLock)
            {
                // Every caller during one busy period gets the same task; after it settles,
                // callers get an already completed task until the next load or tracked work
                // creates a new signal.
                return this.idleSignal?.Task ?? Task.CompletedTask;
            }
        }

        /// <summary>Creates `WhenIdle`'s signal if none is pending. Call under `loadSerializationLock`.</summary>
        private void AddSignal()
        {
            // The ??= keeps one signal per busy period, so a load and background work starting
            // together share it; asynchronous continuations keep awaiters from running on the
            // thread that completes it.
            this.idleSignal ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>Once nothing is running, takes the pending idle signal and the failure to complete it with. Call under `loadSerializationLock`.</summary>
        private (TaskCompletionSource Signal, Exception? Failure)? TakeSettledSignal()
        {
            // Example: a load finishes while one background task is still counted; this returns
            // null and the signal stays, so the last OnWorkCompleted call completes it instead.
            if (this.loadBusy || this.inFlightLoads > 0 || this.idleSignal is not { } settled)
            {
                return null;
            }

            // The failure is cleared together with the signal, so the next busy period starts
            // without an earlier error.
            var failure = this.failureWaitingForTheUiThread;
            this.idleSignal = null;
            this.failureWaitingForTheUiThread = null;
            return (settled, failure);
        }

        /// <summary>Completes a signal `TakeSettledSignal` returned, or skips a `null` one.</summary>
        private static void CompleteSignal((TaskCompletionSource Signal, Exception? Failure)? settled)
        {
            // Callers invoke this after releasing loadSerializationLock, passing the pair
            // TakeSettledSignal returned under it.
            if (settled is not { } taken)
            {
                return;
            }

            if (taken.Failure == null)
            {
                taken.Signal.TrySetResult();
                return;
            }

            taken.Signal.TrySetException(taken.Failure);
        }

        /// <summary>Tracks session work so `WhenIdle` waits for it.</summary>
        private void Enqueue(Task work)
        {
            // Passed to each ShowSession as its callback for background work. Counter and signal
            // are set under the lock before the continuation is attached, so a task that has
            // already finished still decrements a count that was raised first.
            lock (this.loadSerializationLock)
            {
                this.inFlightLoads++;
                this.AddSignal();
            }

            // With CancellationToken.None and no OnlyOn flags the continuation runs whether the
            // work succeeds, faults or is cancelled; a cancelled task is counted down but not
            // recorded as a failure.
            work.ContinueWith(this.OnWorkCompleted, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void OnWorkCompleted(Task work)
        {
            (TaskCompletionSource Signal, Exception? Failure)? settled;
            lock (this.loadSerializationLock)
            {
                this.inFlightLoads--;
                if (work.IsFaulted && this.failureWaitingForTheUiThread == null)
                {
                    // Only the first fault is kept. A task faulting with one exception surfaces
                    // that exception itself; one with several keeps the whole AggregateException.
                    this.failureWaitingForTheUiThread = work.Exception!.InnerExceptions.Count == 1 ? work.Exception.InnerException : work.Exception;
                }

                settled = this.TakeSettledSignal();
            }

            CompleteSignal(settled);
        }

        private void VerifyOnOpenThread(string caller)
        {
            var current = Environment.CurrentManagedThreadId;
            // Before the first load pins openThreadId any thread passes; afterwards a call from
            // another thread throws at once, before anything is changed.
            if (this.openThreadId != 0 && current != this.openThreadId)
            {
                throw new InvalidOperationException($"ShowManager.{caller} ran on thread {current}; shows are opened on thread {this.openThreadId} (the UI thread), and so is every registration.");
            }
        }

        /// <summary>The open show's session; `null` while nothing is open.</summary>
        public RALBENOR.Data.Services.ShowSession? CurrentSession { get; private set; }

        /// <summary>Registers a lifecycle object: it is attached to every show session opened from now on, and to the open one if there is one.</summary>
        public IDisposable Register(IShowSessionParticipant participant)
        {
            ArgumentNullException.ThrowIfNull(participant);
            this.VerifyOnOpenThread("Register");
            // Uses the list's default equality, so registering the same object twice throws.
            if (this.participants.Contains(participant))
                throw new InvalidOperationException(participant.GetType().Name + " is already registered with the show session host.");
            // After the last participant of its phase, so their registration order is the order they run in.
            this.participants.Insert(this.participants.FindLastIndex(x => x.Phase <= participant.Phase) + 1, participant);
            // During Starting the OpenSession loop attaches the newcomer; during Ending it is only
            // listed and joins the next session.
            if (transition == SessionTransition.None && CurrentSession is { } open)
                AttachLateJoiner(open, participant);
            // Disposing the returned handle unlists and detaches the participant, again only on
            // the open thread; a second dispose finds nothing left to remove.
            return Disposable.Create(() =>
            {
                this.VerifyOnOpenThread("Register(…).Dispose");
                this.participants.Remove(participant);
                this.Detach(participant);
            });
        }

        /// <summary>Ends the open session: every participant's attachment is disposed in reverse order, then the session itself. A no-op with nothing open.</summary>
        private void EndSession()
        {
            var session = this.CurrentSession;
            if (session == null)
            {
                return;
            }

            // Marking Ending makes Register list, but not attach, anything registered while
            // participants are being detached.
            this.transition = SessionTransition.Ending;
            try
            {
                // Reverse list order, so later phases and later registrations are detached before
                // the ones they were attached after.
                for (var index = this.participants.Count - 1; index >= 0; index--)
                {
                    this.Detach(this.participants[index]);
                }

                // A second sweep over a copy of the keys catches any attachment the first loop did
                // not reach; the copy is needed because Detach removes entries while iterating.
                foreach (var attached in this.attachments.Keys.ToList())
                {
                    this.Detach(attached);
                }
            }
            finally
            {
                // Runs even when a detach throws, so a failed detach still leaves no session open.
                // CurrentSession is cleared only after the loops because Detach reaches the
                // lifetime through it.
                this.CurrentSession = null;
                session.Dispose();
                this.transition = SessionTransition.None;
            }

            Breadcrumbs.Drop("Show", "Session.End", session.ToString());
        }

        /// <summary>Opens a session on <paramref name="show"/> and attaches every registered participant to it.</summary>
        private void OpenSession(IShowViewModel show, ShowSelection? seededSelection)
        {
            // The session gets Enqueue as its callback, so background work it is handed is counted
            // by WhenIdle; CurrentSession already names this session while participants attach.
            var session = new RALBENOR.Data.Services.ShowSession(++this.sessionSequence, show, this.Enqueue, seededSelection);
            this.CurrentSession = session;
            // Starting stops Register from attaching a newcomer itself, leaving that to the loop
            // below.
            this.transition = SessionTransition.Starting;
            try
            {
                // The show itself is attached to the session's lifetime first, before any
                // participant.
                show.AttachAsOpenShow(session.Lifetime);
                // Participants registered from another participant's attach are picked up here too.
                while (this.participants.FirstOrDefault(x => !this.attachments.ContainsKey(x)) is { } participant)
                {
                    this.Attach(session, participant);
                }
            }
            finally
            {
                this.transition = SessionTransition.None;
            }

            Breadcrumbs.Drop("Show", "Session.Start", session.ToString());
        }

        /// <summary>Attaches one participant: a fresh composite on the session's lifetime, recorded as its live attachment.</summary>
        private void Attach(RALBENOR.Data.Services.ShowSession session, IShowSessionParticipant participant)
        {
            // The composite is recorded and added to the session's lifetime before
            // participant.Attach runs, so EndSession and Detach can find it even if that call
            // throws.
            var attached = new CompositeDisposable();
            this.attachments[participant] = attached;
            session.Lifetime.Add(attached);
            participant.Attach(session, attached);
        }

        /// <summary>Attaches a participant registered after the show opened, and logs it when doing so changed the open show.</summary>
        private void AttachLateJoiner(RALBENOR.Data.Services.ShowSession session, IShowSessionParticipant participant)
        {
            var changed = false;
            // Any LogChanged value during the attach sets the flag; with no dispatcher the using
            // gets null and nothing is watched. Reading .Value creates the dispatcher if the Lazy
            // hasn't yet.
            using (this.dispatcherLazy?.Value.LogChanged.Subscribe(_ => changed = true))
            {
                this.Attach(session, participant);
            }

            if (changed)
            {
                // Only logged: the late participant stays attached.
                this.logger.LogException(new InvalidOperationException(participant.GetType().Name + " changed the open show '" + session.ShowName + "' while attaching to it late (registered after the show opened). Register it before the first show opens (#9148)."));
            }
        }

        private void Detach(IShowSessionParticipant participant)
        {
            // With no session open only the dictionary entry is dropped; otherwise the composite
            // is also taken out of the session's lifetime.
            if (this.attachments.Remove(participant, out var attached))
            {
                this.CurrentSession?.Lifetime.Remove(attached);
            }
        }

        /// <summary>
        /// Opens <paramref name="show"/>. A load requested while another one is running is queued
        /// and runs after it; a failed load drops the queued ones and is thrown to the caller.
        /// </summary>
        public void Load(IShowViewModel show, ShowWithBanksState? preloaded = null)
        {
            Load(show, preloaded, null);
        }

        /// <param name="show">The show to load.</param>
        /// <param name="preloaded">Its state, already read, or <see langword="null"/> to read it here.</param>
        /// <param name="seededSelection">The selection the new session starts with, or <see langword="null"/>.</param>
        private void Load(IShowViewModel show, ShowWithBanksState? preloaded, ShowSelection? seededSelection)
        {
            ArgumentNullException.ThrowIfNull(show);
            this.VerifyOnOpenThread("Load");
            // The first load pins the thread that every later load, registration and delete must
            // use.
            if (this.openThreadId == 0)
            {
                this.openThreadId = Environment.CurrentManagedThreadId;
            }

            var wait = loadSerializationLock;
            ShowLoadFailedException? populationFailure;
            lock (wait)
            {
                // Since loads are held to one thread, a busy flag here means the call came from
                // inside a running load, for example from a participant's attach; it is queued and
                // the outer call runs it.
                if (loadBusy)
                {
                    openQueue.Enqueue((show, preloaded, seededSelection));
                    return;
                }

                loadBusy = true;
                AddSignal();
            }

            populationFailure = null;
            try
            {
                (IShowViewModel Source, ShowWithBanksState? Preloaded, ShowSelection? Selection)? next = (show, preloaded, seededSelection);
                // The outer call drains the queue. Example: loading A queues B and C; they run
                // after A in that order, and if B fails C is dropped and B's exception is thrown
                // from the call that loaded A.
                while (next is { } request)
                {
                    try
                    {
                        LoadAsOpen(request.Source, request.Preloaded, request.Selection);
                    }
                    catch (ShowLoadFailedException e)
                    {
                        lock (wait)
                        {
                            // Clearing the queue makes the next DequeueNextLoad return null, so
                            // the loop ends after this failure.
                            openQueue.Clear();
                        }

                        // Only the first failure is kept and thrown; exceptions of any other type
                        // leave the loop, and the finally below still resets the busy flag and the
                        // queue.
                        populationFailure ??= e;
                    }

                    next = DequeueNextLoad();
                }
            }
            finally
            {
                (TaskCompletionSource Signal, Exception? Failure)? settled;
                lock (wait)
                {
                    // Busy is cleared before TakeSettledSignal, so with no background work pending
                    // the idle signal completes here; a background failure recorded earlier wins
                    // over the load failure.
                    loadBusy = false;
                    openQueue.Clear();
                    if (populationFailure != null && failureWaitingForTheUiThread == null)
                    {
                        failureWaitingForTheUiThread = populationFailure;
                    }

                    settled = TakeSettledSignal();
                }

                CompleteSignal(settled);
            }

            if (populationFailure != null)
            {
                // Thrown only after the idle signal is settled, so WhenIdle waiters see the same
                // failure.
                throw populationFailure;
            }
        }

        /// <summary>The next queued load, or <see langword="null"/> when none is queued.</summary>
        private (IShowViewModel Source, ShowWithBanksState? Preloaded, ShowSelection? Selection)? DequeueNextLoad()
        {
            lock (loadSerializationLock)
            {
                if (openQueue.TryDequeue(out var request))
                {
                    return request;
                }

                return null;
            }
        }

        /// <summary>
        /// Loads one show. Loading the show already loaded only swaps in the given object. A failure
        /// notifies the user, restores the previous show where possible and turns into a <see cref="ShowLoadFailedException"/>.
        /// </summary>
        private void LoadAsOpen(IShowViewModel show, ShowWithBanksState? preloaded, ShowSelection? seededSelection)
        {
            // Same name under FolderNames.Comparer: nothing is reread and the session stays;
            // LoadedShow changes only when a different object is passed.
            if (this.loadedShow != null && FolderNames.Comparer.Equals(this.loadedShow.Name, show.Name))
            {
                this.RaiseAndSetIfChanged(ref this.loadedShow, show, nameof(LoadedShow));
                return;
            }

            var previous = this.loadedShow;
            // A Sentry transaction is made the scope's transaction for the whole load; every exit
            // finishes it, with InternalError when the normal Finish wasn't reached.
            var loadSpan = SentrySdk.StartTransaction("show.load", "show");
            SentrySdk.ConfigureScope(scope => scope.Transaction = loadSpan);
            try
            {
                // Read before anything is torn down: an unreadable show leaves the open show running.
                ShowWithBanksState state;
                try
                {
                    // A preloaded state is used as is and storage isn't read.
                    state = preloaded ?? this.storageService.LoadShowState(show.Name, this.logger);
                }
                catch (Exception e)
                {
                    // populated is false because nothing was torn down yet, so the previous show
                    // is still the open one and the message names it.
                    throw this.AbortShowLoad(show, e, previous, populated: false);
                }

                try
                {
                    this.OpenShowAsLoaded(show, state, seededSelection);
                }
                catch (Exception e)
                {
                    // OpenShowAsLoaded may have ended the previous session already, so
                    // AfterEarlierRestored first tries to reopen it; whichever show is open
                    // afterwards, or none, is named in the message.
                    throw this.AbortShowLoad(show, e, this.AfterEarlierRestored(previous, show), populated: true);
                }

                if (previous != show)
                {
                    this.RaisePropertyChanged(nameof(LoadedShow));
                }

                loadSpan.Finish();
            }
            finally
            {
                if (!loadSpan.IsFinished)
                {
                    loadSpan.Finish(SpanStatus.InternalError);
                }
            }
        }

        /// <summary>Ends the open session, fills the stores from <paramref name="state"/> and opens a session on <paramref name="show"/>.</summary>
        private void OpenShowAsLoaded(IShowViewModel show, ShowWithBanksState state, ShowSelection? seededSelection)
        {
            // Every listed show is deselected first; the new one is selected only when the swap
            // succeeds.
            foreach (var listed in this.Shows)
            {
                listed.Selected = false;
            }

            var store = this.configurationStore;
            // The whole swap runs inside one dispatcher hydration scope named after the show; with
            // no dispatcher the using receives null and does nothing.
            using (this.dispatcherLazy?.Value.BeginHydration("LoadShow:" + show.Name))
            {
                this.EndSession();
                // BeginTransition and the CommitTransition in the finally bracket the refill, so
                // the commit happens even when population fails.
                store?.BeginTransition();
                try
                {
                    // State-changed notifications from both stores wait until all populate steps
                    // and the LED flag sync are done. The fixture store goes first: the
                    // configuration step links automations to its groups, and the LED sync reads
                    // the configuration to update fixtures.
                    using (store?.DeferStateChanged())
                    using (this.fixtureStore.DeferStateChanged())
                    {
                        this.PopulateFixtureStore(state.Show);
                        this.PopulateConfigurationStore(state, show);
                        this.PopulateDevicePatchStore(state.Show);
                        this.SyncLedMappedFlags(this.fixtureStore, store);
                    }

                    // A state without a Show leaves the view model's memento as it was.
                    if (state.Show != null)
                    {
                        show.SetMemento(state.Show);
                    }

                    // loadedShow is set before the session opens, so participants attaching
                    // already see the new show as loaded.
                    this.loadedShow = show;
                    this.OpenSession(show, seededSelection);
                }
                finally
                {
                    store?.CommitTransition();
                }
            }

            show.Selected = true;
        }

        /// <summary>After a failed load, reopens the previous show if it is still listed, or clears the stores. Returns the show that is open afterwards.</summary>
        private IShowViewModel? AfterEarlierRestored(IShowViewModel? previous, IShowViewModel failed)
        {
            // The failed show's half-opened session is ended and loadedShow cleared before
            // anything else, inside a hydration scope of its own.
            using (this.dispatcherLazy?.Value.BeginHydration("LoadShow.Failed:" + failed.Name))
            {
                this.EndSession();
                this.loadedShow = null;
                // The previous show is reopened only if it differs from the failed one and is
                // still in the list; its state is read fresh from storage and no selection is
                // seeded.
                if (previous != null && previous != failed && this.shows.Contains(previous))
                {
                    try
                    {
                        this.OpenShowAsLoaded(previous, this.storageService.LoadShowState(previous.Name, this.logger), null);
                        return previous;
                    }
                    catch (Exception e)
                    {
                        // A failed restore is logged, not thrown, and whatever it opened is ended
                        // so the stores can be cleared below.
                        this.logger.LogException(e);
                        this.EndSession();
                        this.loadedShow = null;
                    }
                }

                // Reached when there was nothing to restore or the restore failed; returning null
                // means no show is open.
                this.ClearLoadedState();
                return null;
            }
        }

        /// <summary>
        /// Empties the three stores inside the same transition and deferral brackets a load uses;
        /// it opens no session and leaves loadedShow as the caller set it.
        /// </summary>
        private void ClearLoadedState()
        {
            foreach (var listed in this.Shows)
            {
                listed.Selected = false;
            }

            var store = this.configurationStore;
            store?.BeginTransition();
            try
            {
                using (store?.DeferStateChanged())
                using (this.fixtureStore.DeferStateChanged())
                {
                    this.fixtureStore.Clear();
                    store?.SetState(new ShowState());
                    this.devicePatchStore.Reset();
                }
            }
            finally
            {
                store?.CommitTransition();
            }
        }

        private ShowLoadFailedException AbortShowLoad(IShowViewModel show, Exception exception, IShowViewModel? openShow, bool populated)
        {
            // A file reported as in use is logged as info rather than as an exception.
            var unreadable = exception as ShowFileUnreadableException;
            if (unreadable != null && unreadable.IsInUse)
            {
                this.logger.LogInfo(exception.Message);
            }
            else
            {
                this.logger.LogException(exception);
            }

            Breadcrumbs.Drop("Show", "Load.Failed", $"'{show.Name}' open='{openShow?.Name}'");
            // The title depends on the cause: a generic load failure for any exception other than
            // ShowFileUnreadableException, otherwise in use or unreadable. The notification stays
            // for 20 seconds.
            this.notificationService?.Notify(new AppNotification(
                this.Localize(unreadable == null ? "ShowLoadFailedTitle" : unreadable.IsInUse ? "ShowFileInUseTitle" : "ShowFileUnreadableTitle"),
                this.FailureMessage(show, unreadable, openShow),
                NotificationLevel.Error,
                TimeSpan.FromSeconds(20),
                null,
                null,
                null,
                null,
                null,
                false,
                null));
            // Only a load that got as far as populating changed LoadedShow, so only then is the
            // change raised.
            if (populated)
            {
                this.RaisePropertyChanged(nameof(LoadedShow));
            }

            // Returned, not thrown: the caller throws it, with the original exception kept inside
            // it.
            return new ShowLoadFailedException(show.Name, openShow?.Name, exception);
        }

        private string FailureMessage(IShowViewModel show, ShowFileUnreadableException? unreadable, IShowViewModel? openShow)
        {
            // Six message variants: cause (general, in use, unreadable) times whether a show is
            // still open; the open show's name is the last format argument when there is one.
            if (unreadable == null)
            {
                if (openShow != null)
                {
                    return string.Format(this.Localize("ShowLoadFailedMessage"), show.Name, openShow.Name);
                }

                return string.Format(this.Localize("ShowLoadFailedNoShowMessage"), show.Name);
            }

            // The file is shown relative to the show's folder; for example, with a show named Foo,
            // a file at ShowsPath/Foo/data/x.xml appears as data/x.xml.
            var file = Path.GetRelativePath(Path.Combine(AppConstraints.ShowsPath, show.Name), unreadable.FilePath);
            if (openShow != null)
            {
                return string.Format(this.Localize(unreadable.IsInUse ? "ShowFileInUseMessage" : "ShowFileUnreadableMessage"), show.Name, file, openShow.Name);
            }

            return string.Format(this.Localize(unreadable.IsInUse ? "ShowFileInUseNoShowMessage" : "ShowFileUnreadableNoShowMessage"), show.Name, file);
        }

        private string Localize(string key)
        {
            return this.localization.FindLocalizedStringOrReturnTheKey(key);
        }

        public void Select(string name, ShowWithBanksState? preloaded = null)
        {
            this.logger.LogInfo("Selecting show '" + name + "'. Available shows: " + this.DescribeShows());
            var found = this.FindShow(name);
            this.logger.LogInfo("Selecting show '" + found?.Name + "'");
            // An unknown name falls back to the first listed show; with no shows at all nothing is
            // loaded. The preloaded state is passed on in both cases.
            var show = found ?? this.Shows.FirstOrDefault();
            if (show != null)
            {
                Load(show, preloaded);
            }
        }

        private IShowViewModel? FindShow(string name)
        {
            // First show whose name equals name under FolderNames.Comparer, or null.
            return this.Shows.FirstOrDefault(x => FolderNames.Comparer.Equals(x.Name, name));
        }

        private string DescribeShows()
        {
            var listed = this.Shows;
            // An empty list gives an empty string, which the log lines print as is.
            if (listed != null && listed.Count != 0)
            {
                return string.Join("; ", listed.Select(x => x.Name));
            }

            return string.Empty;
        }

        public Task<ShowOutline> GetShowOutlineAsync(IShowViewModel show, CancellationToken cancellationToken)
        {
            // A null show gets ShowOutline.Empty without touching storage.
            if (show != null)
            {
                return this.storageService.LoadShowOutlineAsync(show.Name, cancellationToken);
            }

            return Task.FromResult(ShowOutline.Empty);
        }

        private void PopulateConfigurationStore(ShowWithBanksState state, IShowViewModel show)
        {
            var store = this.configurationStore;
            // With no store the show's configuration isn't set; only a log line is written.
            if (store == null)
            {
                this.logger.LogInfo("PopulateConfigurationStore: configStore is null, cannot set show '" + show.Name + "'");
                return;
            }

            this.logger.LogInfo("PopulateConfigurationStore: Creating ShowState for '" + show.Name + "'");
            // Automations are relinked to the groups now in the fixture store, which is why
            // PopulateFixtureStore has to run first.
            state = state with { ShowAutomations = GroupAutomationTarget.LinkById(state.ShowAutomations, this.fixtureStore.Current.OrderedGroups) };
            // The state is built with a fresh Guid on every load, even for the same show.
            var showState = ShowState.FromPersistence(state, Guid.NewGuid(), show.Name, 0, 0);
            this.logger.LogInfo("PopulateConfigurationStore: ShowState.ShowName = '" + showState.ShowName + "', calling SetState");
            store.SetState(showState);
            var current = store.Current;
            this.logger.LogInfo("PopulateConfigurationStore: After SetState, Current.ShowName = '" + current.ShowName + "'");
            this.logger.LogInfo($"ConfigurationStore populated with show '{show.Name}': {showState.Banks.Count} banks, {showState.ActiveFaders.Count} faders in active program");
        }

        private void PopulateFixtureStore(RALBENOR.Data.Fixtures.Show? show)
        {
            // Cleared first, so a missing show or one without fixtures leaves the store empty.
            this.fixtureStore.Clear();
            if (show == null || show.Fixtures.Count == 0)
            {
                return;
            }

            var fixtures = new List<FixtureRecord>(show.Fixtures.Count);
            // Running count of faders: each fixture starts where the previous ones end. Example:
            // fixtures with 4, 3 and 6 faders get offsets 0, 4 and 7.
            var firstFader = 0;
            foreach (var fixture in show.Fixtures)
            {
                fixtures.Add(FixtureRecordFactory.CreateFromState(fixture, firstFader, null, this._talvoliaLibrary));
                firstFader += fixture.Faders.Count;
            }

            var groups = new List<FixtureGroupRecord>(show.Groups.Count);
            foreach (var group in show.Groups)
            {
                groups.Add(new FixtureGroupRecord
                {
                    Id = group.Id != Guid.Empty ? group.Id : Guid.NewGuid(),
                    Name = group.Name,
                    GroupColor = group.GroupColor,
                    FixtureIds = group.OrderPicked
                        ? group.Fixtures.ToImmutableArray()
                        : FixtureGroupOrder.FromOlderShow(group.Fixtures, fixtures.ToDictionary(x => x.Id)),
                    AutoDeleteWhenEmpty = false,
                });
            }

            // The store receives the marked fixtures, and null rather than an empty group list;
            // the counts logged are those read from the show.
            var marked = LedStripMarks.MarkUnmarkedStrips(fixtures, groups);
            var change = this.fixtureStore.AddBatch(marked, groups.Count > 0 ? groups : null, FixtureAddReason.ShowLoad);
            this.logger.LogInfo($"FixtureStore populated: {fixtures.Count} fixtures, {groups.Count} groups");
            // Fixtures the store refused are logged in full; the notification lists at most three.
            // Example: five refused give three lines and "…and 2 more (see the app log)."
            if (change.RejectedFixtures.Length > 0)
            {
                var rejected = change.RejectedFixtures.Select(this.DescribeRejected).ToList();
                this.logger.LogInfo($"FixtureStore rejected {rejected.Count} overlapping fixture(s) on load: " + string.Join("; ", rejected));
                var listed = string.Join("\n", rejected.Take(3)) + (rejected.Count > 3 ? $"\n…and {rejected.Count - 3} more (see the app log)." : "");
                this.notificationService?.Notify(new AppNotification(
                    rejected.Count == 1 ? "A fixture wasn't patched" : $"{rejected.Count} fixtures weren't patched",
                    "These share DMX channels with another fixture, so they won't output DMX and will be left out when the show is saved:\n" + listed,
                    NotificationLevel.Warning,
                    TimeSpan.FromSeconds(20),
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null));
            }
        }

        private string DescribeRejected(FixtureRecord fixture)
        {
            // Finds the first fixture in the store on the same universe whose channel range
            // overlaps, bounds included. Example: one at 1–10 and the refused one at 8–12 satisfy
            // 1 ≤ 12 and 8 ≤ 10.
            var overlapping = this.fixtureStore.GetAllFixtures().FirstOrDefault(x =>
                x.Universe == fixture.Universe
                && x.StartChannel <= fixture.DmxEndChannel
                && fixture.StartChannel <= x.DmxEndChannel);
            var text = $"'{fixture.Name}' at U{fixture.Universe}:{fixture.StartChannel}";
            if (overlapping != null)
            {
                return text + " overlaps '" + overlapping.Name + "'";
            }

            return text;
        }

        private void PopulateDevicePatchStore(RALBENOR.Data.Fixtures.Show? show)
        {
            // Reset first, so a show with no output settings leaves an empty patch.
            this.devicePatchStore.Reset();
            var outputs = show?.OutputSettings;
            if (outputs == null || outputs.Count == 0)
            {
                this.logger.LogInfo("PopulateDevicePatchStore: No output settings, store reset to empty");
                return;
            }

            // The settings are converted against the store's state right after the reset.
            var patch = OutputConfigXmlAdapter.FromXmlDtos(outputs.ToArray(), this.devicePatchStore.Current);
            this.devicePatchStore.SetState(patch);
            this.logger.LogInfo($"PopulateDevicePatchStore: Loaded {patch.Devices.Count} devices, {patch.Bindings.Count} bindings from show output settings");
        }

        /// <summary>Marks every fixture that a canvas maps as LED-mapped.</summary>
        private void SyncLedMappedFlags(IFixtureStore fixtures, IConfigurationStore? store)
        {
            // Only sets flags: fixtures already flagged, or no longer mapped by any canvas, are
            // left as they are.
            if (store == null)
            {
                return;
            }

            var current = store.Current;
            var mapped = new HashSet<Guid>();
            foreach (var bank in current.Banks)
            {
                foreach (var program in bank.Programs)
                {
                    foreach (var canvas in program.CanvasStates)
                    {
                        // A mapping counts when at least one of its LED points is mapped; the set
                        // keeps each fixture id once even if several canvases map it.
                        foreach (var mapping in canvas.FixtureMappings.Where(m => m.LedPoints.Any(point => point.IsMapped)))
                        {
                            mapped.Add(mapping.FixtureInstanceId);
                        }
                    }
                }
            }

            var updated = 0;
            foreach (var id in mapped)
            {
                // Ids with no fixture in the store are skipped. Example: 5 mapped ids, 2 already
                // flagged and 1 missing give updated = 2.
                var fixture = fixtures.GetFixture(id);
                if (fixture != null && !fixture.IsLedMapped)
                {
                    fixtures.UpdateFixture(fixture with { IsLedMapped = true });
                    updated++;
                }
            }

            if (updated > 0)
            {
                this.logger.LogInfo($"SyncLedMappedFlags: Set IsLedMapped=true on {updated} fixtures from {mapped.Count} canvas mappings");
            }
        }

        public async Task AddAsync(string name)
        {
            // Waits for a running delete of the same name first, so the name check sees its
            // outcome: a refused delete puts the show back in the list and the name is then
            // rejected as taken.
            await this.WaitForPendingDeleteAsync(name);
            if (!this.IsValidShowName(name))
            {
                // IsValidShowName has already told the user why.
                return;
            }

            // The show is listed, its folder created, then it is loaded.
            var show = new ShowViewModel(name, this.logger, this.appSettings, this.ralbenorConverter, this.localization, this.assistantService, this.ledMappingAssistant, this.faderUserValueHandlerFabric, this.timingProvider, this.dataFabric, this.fixtureStore, this.presenterCache, this.uiTicker);
            this.shows.Add(show);
            this.storageService.CreateShow(name);
            this.Load(show);
        }

        public bool IsAppClosing => this.isAppClosing;

        public void OnAppClosing()
        {
            // Only sets the flag; delete outcomes that arrive afterwards are logged and not shown.
            this.isAppClosing = true;
        }

        public Task DeleteAsync(string name)
        {
            this.VerifyOnOpenThread("DeleteAsync");
            var show = this.FindShow(name);
            // An unknown name is ignored.
            if (show == null)
            {
                return Task.CompletedTask;
            }

            // The open show is never deleted here: the request is logged as an exception and
            // nothing changes.
            if (show == this.loadedShow)
            {
                this.logger.LogException(new InvalidOperationException("Bug: ShowManager.DeleteAsync was asked to delete the open show '" + name + "'; the open show can't be deleted (S5). Nothing was deleted."));
                return Task.CompletedTask;
            }

            // The returned task is already complete; the recycle runs on and its outcome is
            // handled by CompleteDeleteAsync.
            this.QueueDelete(show, this.storageService.ShowFolderFor(show.Name), false);
            return Task.CompletedTask;
        }

        /// <summary>Removes the show from the list at once and hands its folder to the recycle bin; the outcome is handled in the background.</summary>
        private void QueueDelete(IShowViewModel show, string folder, bool permanently)
        {
            // The recycle call starts before the list changes; the snapshot taken next lets a
            // failed delete put the show back in place.
            var outcome = permanently
                ? this.recycleBin.DeletePermanentlyAsync([folder])
                : this.recycleBin.RecycleAsync([folder]);
            var listedBefore = this.shows.ToList();
            this.shows.Remove(show);
            this.logger.LogInfo($"ShowManager.Delete.Queued: '{show.Name}' (permanently={permanently})");
            Breadcrumbs.Drop("Show", permanently ? "Delete.QueuedPermanently" : "Delete.Queued", show.Name);
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Replaces any earlier entry under this name; WaitForPendingDeleteAsync waits on this
            // task.
            this.pendingDeletes[show.Name] = done.Task;
            // Not awaited; CompleteDeleteAsync logs its own exceptions and completes done in its
            // finally.
            _ = this.CompleteDeleteAsync(show, folder, listedBefore, outcome, permanently, done);
        }

        private async Task CompleteDeleteAsync(IShowViewModel show, string folder, IReadOnlyList<IShowViewModel> listedBefore, Task<RecycleOutcome> pending, bool permanently, TaskCompletionSource done)
        {
            var name = show.Name;
            try
            {
                try
                {
                    var outcome = await pending;
                    this.logger.LogInfo($"ShowManager.Delete.Outcome: '{name}' {outcome.Result}{(outcome.Reason == null ? "" : " (" + outcome.Reason + ")")}");
                    Breadcrumbs.Drop("Show", "Delete." + outcome.Result.ToString(), name);
                    // After app close the outcome is only logged: the show isn't put back and no
                    // dialog is shown, while the finally still releases the name.
                    if (this.isAppClosing)
                    {
                        this.logger.LogInfo($"ShowManager.Delete.OutcomeAfterClose: '{name}' {outcome.Result}; nothing shown");
                        return;
                    }

                    if (outcome.Result == RecycleResult.Moved)
                    {
                        // A Moved result updates the startup show setting through
                        // StartupShowResolver.PinAfterDelete.
                        this.appSettings.StartupShowName = StartupShowResolver.PinAfterDelete(this.appSettings.StartupShowName, name);
                        this.ReleasePendingDelete(name, done);
                        return;
                    }

                    // The show is back in the list and the name released before any dialog is
                    // awaited, so callers waiting on the name aren't held until the dialog closes.
                    this.RestoreToList(show, listedBefore);
                    this.ReleasePendingDelete(name, done);
                    switch (outcome.Result)
                    {
                        case RecycleResult.InUse:
                            await this.NotifyAsync("ShowDeleteRefusedTitle", string.Format(this.Localize("ShowDeleteRefusedMessage"), name));
                            break;
                        // A recycle that can't be done offers a permanent delete, but not when
                        // this already was one; that case and every other result show the failure
                        // message with the reason or a fallback text.
                        case RecycleResult.CantRecycle when !permanently:
                            await this.AskToDeletePermanentlyAsync(show, folder);
                            break;
                        default:
                            await this.NotifyAsync("ShowDeleteRefusedTitle", string.Format(this.Localize("ShowDeleteFailedMessage"), name, string.IsNullOrWhiteSpace(outcome.Reason) ? this.Localize("ShowDeleteFailedNoReason") : outcome.Reason));
                            break;
                    }
                }
                catch (Exception e)
                {
                    this.logger.LogException(e);
                }
            }
            finally
            {
                // A release already done is not repeated: the entry is removed only while it still
                // holds this task, and TrySetResult on done changes nothing the second time.
                this.ReleasePendingDelete(name, done);
            }
        }

        private async Task AskToDeletePermanentlyAsync(IShowViewModel show, string folder)
        {
            var name = show.Name;
            // In live mode, where the structure can't be edited, the user gets a notice instead of
            // the prompt.
            if (!this.modeService.Value.IsStructureEditable)
            {
                await this.NotifyAsync("ShowDeleteRefusedTitle", RecycleBinPrompts.LiveNotice(this.Localize, name));
                return;
            }

            if (!await RecycleBinPrompts.AskToDeletePermanentlyAsync(this.dialogManager, this.Localize, this.timingProvider, name, "Delete", CancellationToken.None))
            {
                this.logger.LogInfo("ShowManager.Delete.PermanentlyDeclined: '" + name + "' kept");
                return;
            }

            // Closing and mode are checked again after the dialog closes, as either may have
            // changed while it was open.
            if (this.isAppClosing || !this.modeService.Value.IsStructureEditable)
            {
                this.logger.LogInfo($"ShowManager.Delete.PermanentlySkipped: '{name}' kept (closing={this.isAppClosing}, Live={!this.modeService.Value.IsStructureEditable})");
                return;
            }

            // The show must still be listed and not open, because it may have been removed or
            // loaded while the prompt was up.
            if (!this.shows.Contains(show) || show == this.loadedShow)
            {
                this.logger.LogInfo("ShowManager.Delete.PermanentlySkipped: '" + name + "' is no longer a show that can be deleted");
                return;
            }

            // Queues a second, permanent delete: the show leaves the list again and a new pending
            // entry is made under its name.
            this.QueueDelete(show, folder, true);
        }

        private Task NotifyAsync(string titleKey, string message)
        {
            // The dialog isn't cancellable: CancellationToken.None is passed.
            return this.dialogManager.ShowNotificationAsync(this.Localize(titleKey), message, CancellationToken.None);
        }

        /// <summary>Puts a show whose delete did not happen back where it was listed.</summary>
        private void RestoreToList(IShowViewModel show, IReadOnlyList<IShowViewModel> listedBefore)
        {
            // Already listed means there is nothing to restore.
            if (this.shows.Contains(show))
            {
                return;
            }

            // Placed before the first show that followed it in the snapshot and is still listed,
            // else after the nearest earlier one still listed, else at the front. Example:
            // snapshot [A, B, C, D], C refused, list now [A, D] gives [A, C, D].
            var index = IndexOfReference(listedBefore, show);
            for (var after = index + 1; after < listedBefore.Count; after++)
            {
                var position = this.shows.IndexOf(listedBefore[after]);
                if (position >= 0)
                {
                    this.shows.Insert(position, show);
                    return;
                }
            }

            for (var before = index - 1; before >= 0; before--)
            {
                var position = this.shows.IndexOf(listedBefore[before]);
                if (position >= 0)
                {
                    this.shows.Insert(position + 1, show);
                    return;
                }
            }

            this.shows.Insert(0, show);
        }

        private static int IndexOfReference(IReadOnlyList<IShowViewModel> listed, IShowViewModel show)
        {
            // Compares references, so a different object with the same name doesn't match; -1 when
            // absent.
            for (var index = 0; index < listed.Count; index++)
            {
                if (listed[index] == show)
                {
                    return index;
                }
            }

            return -1;
        }

        private bool IsStillListed(string name, string operation)
        {
            // The source must still be listed and not itself waiting on a delete.
            if (this.FindShow(name) != null && !this.pendingDeletes.ContainsKey(name))
            {
                return true;
            }

            this.logger.LogInfo($"ShowManager.{operation}.SourceGone: '{name}' is no longer listed (deleted while the name was held); nothing done");
            return false;
        }

        private void ReleasePendingDelete(string name, TaskCompletionSource done)
        {
            // The entry is removed only if it still holds this delete's task, so a later delete
            // queued under the same name keeps its entry; done is completed either way.
            if (this.pendingDeletes.TryGetValue(name, out var pending) && pending == done.Task)
            {
                this.pendingDeletes.Remove(name);
            }

            done.TrySetResult();
        }

        /// <summary>Waits until no delete of a show named <paramref name="name"/> is running; returns whether it had to wait.</summary>
        private async Task<bool> WaitForPendingDeleteAsync(string name)
        {
            var waited = false;
            // Loops because another delete of the same name can be queued while waiting; returns
            // true once it has waited at least one round.
            while (this.pendingDeletes.TryGetValue(name, out var pending))
            {
                waited = true;
                await pending;
            }

            return waited;
        }

        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            // The list is replaced with one view model per show name storage reports.
            var loaded = this.storageService.GetShowNames().Select(this.CreateShow);
            this.shows.ReplaceRange(loaded);
            // With no shows on disk a show named by the localized Default text is created,
            // selected and given a folder; it isn't loaded here.
            if (!this.Shows.Any())
            {
                var name = this.localization.FindLocalizedStringOrReturnTheKey("Default");
                var show = new ShowViewModel(this.logger, this.appSettings, this.ralbenorConverter, this.localization, this.assistantService, this.ledMappingAssistant, this.faderUserValueHandlerFabric, this.timingProvider, this.dataFabric, this.fixtureStore, this.presenterCache, this.uiTicker)
                {
                    Name = name,
                    Selected = true,
                };
                this.shows.Add(show);
                this.storageService.CreateShow(show.Name);
            }

            // Set even when the default show had to be created.
            this.IsInitialized = true;
            this.logger.LogInfo("ShowManager initialized. Available shows: " + this.DescribeShows());
        }

        public IShowViewModel CreateShow(string name)
        {
            // Builds the view model only; it is neither listed nor created on disk.
            return new ShowViewModel(name, this.logger, this.appSettings, this.ralbenorConverter, this.localization, this.assistantService, this.ledMappingAssistant, this.faderUserValueHandlerFabric, this.timingProvider, this.dataFabric, this.fixtureStore, this.presenterCache, this.uiTicker);
        }

        public async Task DuplicateAsync(string showName, string name)
        {
            // && binds tighter than ||: this returns when a wait happened and the source has gone,
            // or when the new name is invalid. Example: no delete pending gives waited false, so
            // only the name is checked.
            if (await this.WaitForPendingDeleteAsync(name) && !this.IsStillListed(showName, "Duplicate") || !this.IsValidShowName(name))
            {
                return;
            }

            var open = this.loadedShow;
            // The current selection is carried into the copy's session only when the show being
            // duplicated is the open one.
            var selection = open != null && FolderNames.Comparer.Equals(open.Name, showName) ? this.presenterCache?.CaptureSelection() : null;
            foreach (var listed in this.Shows)
            {
                listed.Selected = false;
            }

            // Storage copies the show before the copy is listed and loaded.
            this.storageService.DuplicateShow(showName, name);
            var copy = this.CreateShow(name);
            this.shows.Add(copy);
            this.Load(copy, null, selection);
        }

        public async Task RenameAsync(string name, string newName)
        {
            // Same precedence as in DuplicateAsync; passing name lets the show being renamed keep
            // a name that matches its own.
            if (await this.WaitForPendingDeleteAsync(newName) && !this.IsStillListed(name, "Rename") || !this.IsValidShowName(newName, name))
            {
                return;
            }

            var show = this.FindShow(name) ?? throw new InvalidOperationException("no show named '" + name + "' to rename.");
            // Storage is renamed first, then the view model.
            this.storageService.RenameShow(show.Name, newName);
            show.Name = newName;
            // For the open show the new name also goes through the dispatcher as a SetShowName,
            // inside a hydration scope.
            if (show == this.loadedShow && this.dispatcherLazy?.Value is { } dispatcher)
            {
                using (dispatcher.BeginHydration("RenameShow:" + newName))
                {
                    dispatcher.Dispatch(new SetShowName(newName), null);
                }
            }

            // The startup setting follows the rename through StartupShowResolver.PinAfterRename.
            this.appSettings.StartupShowName = StartupShowResolver.PinAfterRename(this.appSettings.StartupShowName, name, newName);
        }

        public async Task ImportAsync(string pathToZip, CancellationToken cancellationToken)
        {
            var nameRefused = false;
            this.logger.LogInfo("ShowManager.ImportAsync.Start: path=" + pathToZip);
            Breadcrumbs.Drop("Show", "ImportAsync.Start", pathToZip);
            try
            {
                nameRefused = false;
                // Storage asks through this callback whether a name may be used; a refusal is
                // recorded so a null result can be told apart from a failed import.
                var imported = await this.storageService.ImportShowAsync(async name =>
                {
                    await this.WaitForPendingDeleteAsync(name);
                    if (this.IsValidShowName(name))
                    {
                        return true;
                    }

                    nameRefused = true;
                    return false;
                }, pathToZip);

                if (imported != null)
                {
                    this.logger.LogInfo("ShowManager.ImportAsync.Imported: name='" + imported.Name + "'");
                    // Scene variations are installed before the show is listed and loaded.
                    this.showArchive?.InstallSceneVariations(imported.Name);
                    foreach (var listed in this.Shows)
                    {
                        listed.Selected = false;
                    }

                    var show = this.CreateShow(imported.Name);
                    this.shows.Add(show);
                    this.Load(show);
                    Breadcrumbs.Drop("Show", "ImportAsync.Done", "ok:" + imported.Name);
                }
                else if (nameRefused)
                {
                    this.logger.LogInfo("ShowManager.ImportAsync.Failed: name refused (path=" + pathToZip + ")");
                    Breadcrumbs.Drop("Show", "ImportAsync.Done", "name-refused");
                }
                else
                {
                    this.logger.LogInfo("ShowManager.ImportAsync.Failed: ImportShow returned null (path=" + pathToZip + ")");
                    Breadcrumbs.Drop("Show", "ImportAsync.Done", "null-result");
                    var message = this.localization.FindLocalizedStringOrReturnTheKey("CouldNotImportShowFromTheGivenPathSimple");
                    await this.ShowImportShowErrorAsync(message, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ShowLoadFailedException)
            {
                // A show that imported but failed to open was already reported by the load, so the
                // exception goes on to the caller without an import dialog.
                Breadcrumbs.Drop("Show", "ImportAsync.Done", "imported-not-opened");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged and shown as an import error, with the exception's
                // message appended when it has one.
                this.logger.LogException(e);
                Breadcrumbs.Drop("Show", "ImportAsync.Done", "exception:" + e.GetType().Name);
                var message = this.localization.FindLocalizedStringOrReturnTheKey("CouldNotImportShowFromTheGivenPath");
                if (!string.IsNullOrEmpty(e.Message))
                {
                    message = message + " " + e.Message;
                }

                await this.ShowImportShowErrorAsync(message, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task ShowImportShowErrorAsync(string message, CancellationToken cancellationToken)
        {
            var title = this.localization.FindLocalizedStringOrReturnTheKey("ImportError");
            await this.dialogManager.ShowNotificationAsync(title, message, cancellationToken).ConfigureAwait(false);
        }

        public bool IsValidShowName(string name, string? renaming = null)
        {
            // Four checks run in order and the first failing one notifies the user and returns
            // false: empty or whitespace, taken, invalid characters, not a usable folder name.
            if (string.IsNullOrWhiteSpace(name))
            {
                this.logger.LogInfo("IsValidShowName.Rejected: empty name");
                Breadcrumbs.Drop("Show", "IsValidShowName.Rejected", "empty");
                DialogManager.ShowNotification(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameEmptyTitle"), this.localization.FindLocalizedStringOrReturnTheKey("ShowNameEmptyMessage"), null);
                return false;
            }

            var existing = this.FindShow(name);
            // A name held by the show being renamed isn't a conflict.
            if (existing != null && (renaming == null || !FolderNames.Comparer.Equals(existing.Name, renaming)))
            {
                this.logger.LogInfo($"IsValidShowName.Rejected: '{name}' is taken by '{existing.Name}'");
                Breadcrumbs.Drop("Show", "IsValidShowName.Rejected", "duplicate:" + name);
                DialogManager.ShowNotification(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"), string.Format(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameTakenMessage"), existing.Name), null);
                return false;
            }

            var invalidChars = new string(FolderNames.InvalidChars.ToArray());
            // The invalid characters are escaped into one character class, and every match goes
            // into the message, repeats included.
            var invalid = new Regex("[" + Regex.Escape(invalidChars) + "]");
            if (invalid.IsMatch(name))
            {
                var matches = invalid.Matches(name);
                var message = string.Format(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameInvalidMessage"), string.Join(", ", matches.Select(x => x.Value)), name);
                this.logger.LogInfo("IsValidShowName.Rejected: invalid characters in '" + name + "'");
                Breadcrumbs.Drop("Show", "IsValidShowName.Rejected", "invalid-chars:" + name);
                DialogManager.ShowNotification(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameInvalidTitle"), message, null);
                return false;
            }

            // The reason FolderNames.IsValid gives goes to the log and breadcrumb only; the user
            // sees a general message.
            if (!FolderNames.IsValid(name, out var reason))
            {
                this.logger.LogInfo($"IsValidShowName.Rejected: '{name}' is not a folder name of its own ({reason})");
                Breadcrumbs.Drop("Show", "IsValidShowName.Rejected", reason + ":" + name);
                DialogManager.ShowNotification(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"), string.Format(this.localization.FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedMessage"), name), null);
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            // Disposing ends the open session; participants stay registered and the show list is
            // kept.
            this.EndSession();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Register attaches a late participant only while the transition is None.
        /// </summary>
        private enum SessionTransition
        {
            None = 0,
            Starting = 1,
            Ending = 2,
        }
    }
}
