/*
 * Builds the merge service's input contributors, registers each one once around its data-source
 * adapter, then starts the merge loop and marks the service ready. Sources that only exist later
 * (audio level, MIDI, VST input, DMX input, LED merge engine) reach the adapters through
 * LazyProvider Get delegates, which the later Initialize* calls rebind without registering
 * anything again. License limits derived from the seed store and tier go into one
 * MergeSecurityContext that every adapter shares and that a tier subscription updates in place.
 * InitializeMergeService has to run first, because the audio, MIDI, DMX and LED binders only
 * rebind lazy providers created there, and calls made earlier are dropped. The class also wires
 * the two-way VST mapping sync, the per-frame program fade provider and the automation mute gate,
 * and Dispose ends those subscriptions.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Diagnostics;
using RALBENOR.Merge;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.VstInput;
using RALBENOR.Rendering.Core;
using RALBENOR.Utils.Licensing;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using RALBENOR.Avalonia;
using System.Collections.Immutable;
using System.Reactive.Linq;
using ReactiveUI;

namespace RALBENOR.Services;

/// <summary>
/// Owns creation of the merge service's contributors. Merge-wiring dependencies are
/// constructor-injected; the late-bound input providers (audio, MIDI, VST, DMX input,
/// LED merge engine) are supplied later through the Initialize* methods.
/// </summary>
public class MergeInitializationService : IMergeInitializationService, IDisposable
{
    private readonly IMergeService _mergeService;
    private readonly IConfigurationStore _configurationStore;
    private readonly IMutationDispatcher _dispatcher;
    private readonly IRalbenorAvaloniaFabric _ralbenorAvaloniaFabric;
    private readonly IAppSettings _appSettings;
    private readonly IProgrammerState _programmerState;
    private readonly IChannelKindResolver _channelKindResolver;
    private readonly IVstLearnService _vstLearnService;
    /// <summary>
    /// Optional; passed unchanged to the LED mapping adapter, so it may reach it as null.
    /// </summary>
    private readonly LedPixelStore? _ledPixelIndex;
    private readonly IFixtureStore? _fixtureStore;
    private readonly IPoisonStore _poisonStore;
    private readonly SceneParameterAutomationService? _automationService;
    private readonly TimeProvider _clock;
    private readonly ISeedStore _seedStore;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Stays null until InitializeMergeService computes the expectations without throwing; the tier
    /// subscription does nothing while it is null.
    /// </summary>
    private MergeSecurityContext? _securityContext;
    private IDisposable? _tierSubscription;
    /// <summary>
    /// Kept so that a provider set before the context exists is applied when the context is
    /// created; a provider set afterwards also goes straight to the context.
    /// </summary>
    private Func<int>? _patchedProvider;

    private OscillatorContributor? _oscillatorContributor;
    private OscillatorDataSourceAdapter? _oscillatorAdapter;
    private FaderBaseContributor? _faderBaseContributor;
    private FaderBaseDataSourceAdapter? _faderBaseAdapter;
    private LedMappingContributor? _ledMappingContributor;
    private LedMappingDataSourceAdapter? _ledMappingAdapter;
    private ProgrammerContributor? _programmerContributor;
    private ProgrammerDataSourceAdapter? _programmerAdapter;
    private AudioContributor? _audioContributor;
    private AudioDataSourceAdapter? _audioAdapter;
    private AudioClockSource? _audioClockSource;
    private VstContributor? _vstContributor;
    private VstDataSourceAdapter? _vstAdapter;
    private MidiContributor? _midiContributor;
    private MidiDataSourceAdapter? _midiAdapter;
    /// <summary>
    /// All LazyProvider fields are created inside InitializeMergeService and are null before it
    /// runs.
    /// </summary>
    private LazyProvider<IMidiInputService>? _midiInputServiceProvider;
    private LiveAutomationOverlayContributor? _liveAutomationOverlayContributor;
    private LetGoFaders? _letGoFaders;
    private LiveAutomationOverlayDataSourceAdapter? _liveAutomationOverlayAdapter;
    private DmxInputContributor? _dmxInputContributor;
    private DmxInputDataSourceAdapter? _dmxInputAdapter;
    private LazyProvider<IDmxInputSource>? _dmxInputSourceProvider;
    private LazyProvider<RALBENOR.Audio.IAudioLevelSource>? _audioControlProvider;
    private LazyProvider<IVstInputService>? _vstInputServiceProvider;
    /// <summary>
    /// Feeds the LED adapter; _ledMergeEngineProvider below keeps the raw delegate that was last
    /// passed in so it can be exposed.
    /// </summary>
    private LazyProvider<LedMergeEngine>? _ledMergeEngineLazy;
    private IDisposable? _vstMappingReceivedSubscription;
    private IDisposable? _vstMappingChangedSubscription;
    private IDisposable? _stateChangedSubscription;
    /// <summary>
    /// Makes Dispose a no-op after its first call.
    /// </summary>
    private bool _subscriptionsDisposed;

    // The provider last handed to InitializeLedMappingContributor; null until the LED canvas loads.
    public Func<LedMergeEngine>? LedMergeEngineProvider => _ledMergeEngineProvider;
    private Func<LedMergeEngine>? _ledMergeEngineProvider;

    /// <summary>
    /// Null until InitializeMergeService creates the audio clock source.
    /// </summary>
    public IAudioTempoClock? AudioTempoClock => _audioClockSource;
    /// <summary>
    /// The oscillator adapter serves as the running tempo, so this is null until that adapter is
    /// registered.
    /// </summary>
    public IRunningTempo? RunningTempo => _oscillatorAdapter;
    /// <summary>
    /// Created eagerly so it exists before the oscillator adapter, which receives this same
    /// instance.
    /// </summary>
    private readonly DawTempo _dawTempo = new();
    public DawTempo DawTempo => _dawTempo;
    /// <summary>
    /// Does nothing before the LED adapter exists; the field is read once into a local so the check
    /// and the write act on the same object.
    /// </summary>
    public void SetLedMappingTransitionBufferSuppressed(bool suppressed)
    {
        var ledAdapter = _ledMappingAdapter;
        if (ledAdapter is null)
            return;
        ledAdapter.SuppressTransitionBuffer = suppressed;
    }

    /// <summary>
    /// All three adapters that use it share one LetGoFaders instance; the store argument only
    /// matters on the first call, which creates it.
    /// </summary>
    private LetGoFaders GetLetGoFaders(IConfigurationStore st) =>
        _letGoFaders ??= new LetGoFaders(_programmerState, st);

    /// <summary>
    /// Only stores dependencies; no contributor exists and nothing is registered until
    /// InitializeMergeService. The clock defaults to the system TimeProvider and is used for
    /// program fade timing.
    /// </summary>
    public MergeInitializationService(
        IMergeService mergeService,
        IConfigurationStore configurationStore,
        IMutationDispatcher dispatcher,
        IRalbenorAvaloniaFabric ralbenorAvaloniaFabric,
        IAppSettings appSettings,
        IProgrammerState programmerState,
        IChannelKindResolver channelKindResolver,
        IVstLearnService vstLearnService,
        IPoisonStore poisonStore,
        ISeedStore seedStore,
        ILicenseService licenseService,
        LedPixelStore? ledPixelIndex = null,
        IFixtureStore? fixtureStore = null,
        SceneParameterAutomationService? sceneParameterAutomationService = null,
        TimeProvider? clock = null)
    {
        _mergeService = mergeService;
        _configurationStore = configurationStore;
        _dispatcher = dispatcher;
        _ralbenorAvaloniaFabric = ralbenorAvaloniaFabric;
        _appSettings = appSettings;
        _programmerState = programmerState;
        _channelKindResolver = channelKindResolver;
        _vstLearnService = vstLearnService;
        _poisonStore = poisonStore;
        _seedStore = seedStore;
        _licenseService = licenseService;
        _ledPixelIndex = ledPixelIndex;
        _fixtureStore = fixtureStore;
        _automationService = sceneParameterAutomationService;
        _clock = clock ?? TimeProvider.System;
    }

    public void InitializeMergeService(
        Func<IOscillationManagerViewModel> oscillationManagerProvider,
        Func<IShowManager> showManagerProvider)
    {
        // Both arguments are checked, but the rest of the method does not use them.
        ArgumentNullException.ThrowIfNull(oscillationManagerProvider);
        ArgumentNullException.ThrowIfNull(showManagerProvider);

        var mergeService = _mergeService;
        var configStore = _configurationStore;

        // Remains null if computing the expectations throws, and in that case every adapter below
        // receives a null context.
        ISecurityContext? securityContext = null;
        using (StartupTrace.Phase("merge_init.compute_expectations", TimeSpan.FromSeconds(10)))
        {
            try
            {
                // The tuple order follows ComputeSecurityExpectations: universes, VST channels,
                // MIDI, manufacturer count.
                var (maxUniv, maxVstCh, canUseMidi, allowedMfrCount) = ComputeSecurityExpectations();
                var ctx = new MergeSecurityContext
                {
                    PoisonStore = _poisonStore,
                    ExpectedMaxUniverses = maxUniv,
                    ExpectedMaxVstChannels = maxVstCh,
                    ExpectedCanUseMidi = canUseMidi,
                    ExpectedAllowedManufacturerCount = allowedMfrCount,
                };
                if (_patchedProvider != null) ctx.SetProvider(_patchedProvider);
                securityContext = ctx;
                _securityContext = ctx;
            }
            catch
            {
                // Merge init continues without a security context.
            }
        }

        // Only the concrete MergeService receives the context; other IMergeService implementations
        // skip this step.
        if (mergeService is RALBENOR.Merge.Service.MergeService svc)
            svc.SetSecurityContext(_poisonStore, securityContext);

        // Fixture library lockdown, wired only when both the security context and the store are available.
        if (_fixtureStore is FixtureStore fx && securityContext != null)
        {
            using (StartupTrace.Phase("merge_init.fixture_security", TimeSpan.FromSeconds(10)))
            {
                var seed = _seedStore;
                var tier = _licenseService.CurrentTier;
                fx.SetSecurityContext(_poisonStore, seed, tier, securityContext.ExpectedAllowedManufacturerCount);
            }
        }

        // Re-apply the security expectations and the fixture store when the license tier changes.
        _tierSubscription?.Dispose();
        // The old subscription is disposed first, so calling this again replaces the handler
        // instead of adding a second one. The handler reads _securityContext when it fires and
        // updates that object in place, so adapters already holding it see the new limits. The
        // fixture store receives the emitted tier t.
        _tierSubscription = _licenseService.Tier.Subscribe(t =>
        {
            var mergeCtxRef = _securityContext;
            if (mergeCtxRef == null)
                return;

            try
            {
                var (maxUniv, maxVstCh, canUseMidi, allowedMfrCount) =
                    ComputeSecurityExpectations();
                mergeCtxRef.UpdateExpectations(maxUniv, maxVstCh, canUseMidi, allowedMfrCount);

                if (_fixtureStore is FixtureStore fxUpd)
                    fxUpd.SetSecurityContext(_poisonStore, _seedStore, t, allowedMfrCount);
            }
            catch { /* keep last-known expectations and store state */ }
        });

        // A contributor is only created while its field is null, so on a repeated call nothing is
        // registered twice and the adapters already built are kept.
        using (var registerPhase = StartupTrace.Phase("merge_init.register_contributors", TimeSpan.FromSeconds(15)))
        {
        if (_faderBaseContributor == null)
        {
            _faderBaseAdapter = new FaderBaseDataSourceAdapter(configStore, securityContext);
            _faderBaseContributor = new FaderBaseContributor(_faderBaseAdapter);
            mergeService.RegisterContributor(_faderBaseContributor);
        }

        // Created before the clock source and the audio adapter because both capture its Get
        // method.
        _audioControlProvider ??= new LazyProvider<RALBENOR.Audio.IAudioLevelSource>();
        // The lambda reads the preference on each call, so a change to the setting takes effect
        // without rebuilding the clock.
        _audioClockSource ??= new AudioClockSource(
            _audioControlProvider.Get,
            () => IsAudioClockEnabled());

        if (_oscillatorContributor == null)
        {
            // The oscillator adapter also serves as RunningTempo, and the automation service and
            // the live overlay receive it as well.
            _oscillatorAdapter = new OscillatorDataSourceAdapter(
                configStore,
                securityContext,
                _audioClockSource,
                GetLetGoFaders(configStore),
                _dawTempo);
            _oscillatorContributor = new OscillatorContributor(_oscillatorAdapter);
            mergeService.RegisterContributor(_oscillatorContributor);
        }

        if (_programmerContributor == null)
        {
            _programmerAdapter = new ProgrammerDataSourceAdapter(
                _programmerState,
                _channelKindResolver,
                securityContext,
                GetLetGoFaders(configStore));
            _programmerContributor = new ProgrammerContributor(_programmerAdapter);
            mergeService.RegisterContributor(_programmerContributor);
        }

        if (_audioContributor == null)
        {
            // The audio config is read through a lambda each time it is needed, so preference
            // edits are picked up live.
            _audioAdapter = new AudioDataSourceAdapter(
                _audioControlProvider.Get,
                () => _appSettings.Preferences.AudioConfig,
                configStore,
                securityContext);
            _audioContributor = new AudioContributor(_audioAdapter);
            mergeService.RegisterContributor(_audioContributor);
        }

        // Feed the automation service its audio source and running tempo, and tick it after each merge frame.
        if (_automationService is not null)
        {
            if (_audioControlProvider is not null)
                _automationService.SetAudioSourceProvider(_audioControlProvider.Get);
            if (_oscillatorAdapter is not null)
                _automationService.SetRunningTempo(_oscillatorAdapter);
            // Assigning the action replaces any post-frame action set earlier.
            mergeService.PostFrameAction = _automationService.Tick;
        }

        if (_midiContributor == null)
        {
            // The live overlay below captures this provider's Get method, so it has to be created
            // first.
            _midiInputServiceProvider = new LazyProvider<IMidiInputService>();
            _midiAdapter = new MidiDataSourceAdapter(_midiInputServiceProvider.Get, configStore, securityContext);
            _midiContributor = new MidiContributor(_midiAdapter);
            mergeService.RegisterContributor(_midiContributor);
        }

        if (_vstContributor == null)
        {
            _vstInputServiceProvider = new LazyProvider<IVstInputService>();
            _vstAdapter = new VstDataSourceAdapter(_vstInputServiceProvider.Get, configStore, securityContext);
            _vstContributor = new VstContributor(_vstAdapter);
            mergeService.RegisterContributor(_vstContributor);
        }

        if (_liveAutomationOverlayContributor == null)
        {
            // The null-forgiving operators hold because the MIDI and VST providers are created in
            // the blocks above, together with their contributors, on the first call.
            _liveAutomationOverlayAdapter = new LiveAutomationOverlayDataSourceAdapter(
                _midiInputServiceProvider!.Get,
                _vstInputServiceProvider!.Get,
                _audioControlProvider.Get,
                configStore,
                _oscillatorAdapter,
                GetLetGoFaders(configStore));
            _liveAutomationOverlayContributor = new LiveAutomationOverlayContributor(_liveAutomationOverlayAdapter);
            mergeService.RegisterContributor(_liveAutomationOverlayContributor);
        }

        if (_dmxInputContributor == null)
        {
            _dmxInputSourceProvider = new LazyProvider<IDmxInputSource>();
            _dmxInputAdapter = new DmxInputDataSourceAdapter(_dmxInputSourceProvider.Get, configStore, securityContext);
            _dmxInputContributor = new DmxInputContributor(_dmxInputAdapter);
            mergeService.RegisterContributor(_dmxInputContributor);
        }

        // Late-bind DMX In to the automation service.
        if (_automationService is not null && _dmxInputSourceProvider is not null)
            _automationService.SetDmxInputSourceProvider(_dmxInputSourceProvider.Get);

        if (_ledMappingContributor == null)
        {
            // The LED merge engine is bound later, when the LED canvas is initialized.
            _ledMergeEngineLazy = new LazyProvider<LedMergeEngine>();
            _ledMappingAdapter = new LedMappingDataSourceAdapter(_ledMergeEngineLazy.Get, configStore, _ledPixelIndex, _fixtureStore, securityContext);
            _ledMappingContributor = new LedMappingContributor(_ledMappingAdapter);
            mergeService.RegisterContributor(_ledMappingContributor);
        }

        // Applies the automation mute gate now and on every later state change.
        SetupMultiTransitionCheck(configStore, mergeService);

        // Ends the registration timing before the merge loop phase opens, so the two measured
        // phases do not overlap.
        registerPhase.Dispose();
        using (StartupTrace.Phase("merge_init.start_merge_loop", TimeSpan.FromSeconds(5)))
        {
            // The IsRunning check keeps a repeated initialization from starting the loop a second
            // time.
            if (!mergeService.IsRunning)
            {
                mergeService.Start();
            }
        }

        // Only the concrete fabric receives the merge service, store and programmer state.
        if (_ralbenorAvaloniaFabric is RalbenorAvaloniaFabric ralbenorAvaloniaService)
        {
            ralbenorAvaloniaService.MergeService = mergeService;
            ralbenorAvaloniaService.ConfigurationStore = _configurationStore;
            ralbenorAvaloniaService.ProgrammerState = _programmerState;
        }
        // Marked ready only after the loop has started and the fabric has been wired.
        mergeService.MarkReady();
        ApplyPersistedMergeContributorSettings();
        }
    }

    /// <summary>
    /// A single rebind switches the audio adapter, the audio clock, the live overlay and the
    /// automation service together, because all of them read through the same Get method. Before
    /// InitializeMergeService the provider is null, and the call is dropped.
    /// </summary>
    public void InitializeAudioContributor(Func<RALBENOR.Audio.IAudioLevelSource> audioControlProvider)
    {
        ArgumentNullException.ThrowIfNull(audioControlProvider);
        _audioControlProvider?.Set(audioControlProvider);
    }

    public void InitializeLedMappingContributor(Func<LedMergeEngine> ledMergeEngineProvider)
    {
        ArgumentNullException.ThrowIfNull(ledMergeEngineProvider);

        // Stored even if the lazy provider does not exist yet, so LedMergeEngineProvider reflects
        // the latest call.
        _ledMergeEngineProvider = ledMergeEngineProvider;
        // Late-bind the inner engine of the already registered LED mapping contributor.
        _ledMergeEngineLazy?.Set(ledMergeEngineProvider);

        // Let the merge service clear the canvas's and the adapter's held state.
        if (_mergeService is RALBENOR.Merge.Service.MergeService svc && _ledMappingAdapter != null)
        {
            var ledAdapter = _ledMappingAdapter;
            // Captures the delegate passed in here rather than the lazy provider. The ?. call
            // tolerates the delegate returning null, and the adapter's held state is cleared in
            // either case.
            svc.ClearLedHeldStateAction = () =>
            {
                ledMergeEngineProvider()?.ClearHeldState();
                ledAdapter.ClearHeldState();
            };
        }

        // Supplies the running program fade to the merge service each frame.
        if (_mergeService is RALBENOR.Merge.Service.MergeService svc2
            && _configurationStore is not null)
        {
            // The timestamp and the four caches are captured by the closure, so they persist from
            // frame to frame and are rebuilt only when a new fade starts.
            var cfgStore = _configurationStore;
            var dispatch = _dispatcher;
            long lastTimestamp = 0;
            ImmutableDictionary<int, SixteenBitPairInfo>? cachedProgress16BitChannelMap = null;
            ImmutableHashSet<int>? cachedProgressChannels = null;
            ImmutableHashSet<int>? cachedCanvasDrivenChannels = null;
            ImmutableHashSet<int>? cachedOscillatorDrivenChannels = null;

            var mergeService = svc2;
            // Returns null while no fade is active. Example: progress reaches 1.0 on the last
            // frame, so ClearProgramFade is dispatched, the caches and timestamp are reset so the
            // next fade recomputes them, and null is returned for that frame.
            svc2.ProgramFadeProvider = () => {
                var pf = cfgStore.ActiveSnapshot.ProgramFade;
                if (pf == null || !pf.IsActive) return null;

                var nowTicks = RalbenorClock.NowMs(_clock);
                var progress = pf.GetProgress(nowTicks);
                if (progress >= 1.0)
                {
                    dispatch.Dispatch(new ClearProgramFade(), IntentSource.System);
                    lastTimestamp = 0;
                    cachedProgress16BitChannelMap = null;
                    cachedProgressChannels = null;
                    cachedCanvasDrivenChannels = null;
                    cachedOscillatorDrivenChannels = null;
                    return null;
                }

                // A different StartTimestamp marks a new fade, and only then are the 16-bit map
                // and the exclusion sets rebuilt, which keeps that work out of every frame.
                if (pf.StartTimestamp != lastTimestamp)
                {
                    lastTimestamp = pf.StartTimestamp;
                    var mapBuilder = ImmutableDictionary.CreateBuilder<int, SixteenBitPairInfo>();
                    foreach (var pair in pf.SixteenBitPairs)
                    {
                        // Keyed as universe times 512 plus the coarse channel; for example,
                        // universe 2 with coarse channel 10 gives 1034. If two pairs share a key,
                        // the later one overwrites the earlier through the indexer.
                        var absoluteChannel = (pair.Universe * 512) + pair.CoarseChannel;
                        mapBuilder[absoluteChannel] = new SixteenBitPairInfo(
                            pair.Universe,
                            pair.CoarseChannel,
                            pair.FineChannel,
                            pair.FromValue16);
                    }
                    cachedProgress16BitChannelMap = mapBuilder.ToImmutable();
                    cachedProgressChannels = pf.SixteenBitFineChannels;
                    // Channels driven by the canvas or by oscillators are excluded from the fade;
                    // computed once per fade start.
                    cachedCanvasDrivenChannels = CanvasFadeExclusion.ComputeCanvasDrivenChannels(
                        mergeService.GetSourceSnapshot(), pf.DeltaChannels);
                    cachedOscillatorDrivenChannels = OscillatorFadeExclusion.ComputeOscillatorDrivenChannels(
                        mergeService.GetSourceSnapshot(), pf.DeltaChannels);
                }

                // Caches that are still null fall back to empty collections, so consumers never
                // receive null sets.
                return new ProgramFadeInfo(
                    progress,
                    pf.CapturedFromSnapshot,
                    pf.DeltaChannels,
                    cachedProgress16BitChannelMap ?? ImmutableDictionary<int, SixteenBitPairInfo>.Empty,
                    cachedProgressChannels ?? ImmutableHashSet<int>.Empty)
                {
                    CanvasDrivenChannels = cachedCanvasDrivenChannels ?? ImmutableHashSet<int>.Empty,
                    OscillatorDrivenChannels = cachedOscillatorDrivenChannels ?? ImmutableHashSet<int>.Empty,
                };
            };
        }
    }

    public void InitializeProgrammerContributor(Func<IShowManager> showManagerProvider)
    {
    }

    /// <summary>
    /// Unlike the other binders, this calls both delegates right away, so they must already return
    /// usable objects. A connector that does not implement IVstMessageSource is passed on as null.
    /// </summary>
    public void InitializeVstContributor(
        Func<IVstConnector?> vstConnectorProvider,
        Func<IVstInputService> vstInputServiceProvider)
    {
        ArgumentNullException.ThrowIfNull(vstConnectorProvider);
        ArgumentNullException.ThrowIfNull(vstInputServiceProvider);

        var configStore = _configurationStore;

        // Skipped before InitializeMergeService, while SetSource and the mapping sync below still
        // run.
        if (_vstInputServiceProvider is not null)
            _vstInputServiceProvider.Set(vstInputServiceProvider);
        // The connector hands the host's automated parameters to the input service, which the VST
        // contributor and the live overlay read.
        vstInputServiceProvider().SetSource(vstConnectorProvider() as IVstMessageSource);

        SetupVstMappingSync(vstConnectorProvider, configStore);
    }

    /// <summary>
    /// Two directions: mapping requests from the plugin are applied to faders, and fader binding
    /// changes are sent back to the plugin.
    /// </summary>
    private void SetupVstMappingSync(
        Func<IVstConnector?> vstConnectorProvider,
        IConfigurationStore configurationStore)
    {
        var vstLearnService = _vstLearnService;

        // Disposed first so a repeated call replaces the pipeline instead of running two of them.
        // ApplyVstMappingReceivedAsync catches its own exceptions, so a failed batch does not end
        // the outer stream.
        _vstMappingReceivedSubscription?.Dispose();
        // Defer re-reads the connector on each subscription, Retry resubscribes after an
        // error, and Repeat resubscribes after a short pause once the stream completes, so a
        // connector that was missing or failed is picked up again. Concat applies
        // mapping requests one batch at a time in arrival order, so two batches never interleave.
        _vstMappingReceivedSubscription = Observable
            .Defer(() => vstConnectorProvider()?.VstMappingRequested
                ?? Observable.Empty<IReadOnlyList<(ushort, ushort)>>())
            .Retry()
            .Concat(Observable.Timer(TimeSpan.FromSeconds(1))
                .SelectMany(_ => Observable.Empty<IReadOnlyList<(ushort, ushort)>>()))
            .Repeat()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(requests => Observable.FromAsync(() => ApplyVstMappingReceivedAsync(
                    requests,
                    configurationStore,
                    vstLearnService)))
            .Concat()
            .Subscribe();

        // Push the changed faders' effective plugin bindings, in the id order given.
        _vstMappingChangedSubscription?.Dispose();
        _vstMappingChangedSubscription = vstLearnService.VstMappingChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(changedFaderIds =>
            {
                // If no connector is present, the changes are dropped rather than queued.
                var connector = vstConnectorProvider();
                if (connector == null) return;
                var state = configurationStore.Current;
                // The index sent is the fader's position in ActiveFaders, the same index
                // ApplyVstMappingReceivedAsync expects on the way in. Example: changed ids [7,
                // 99], where 7 is the third fader and 99 is absent, produce one mapping (2,
                // effective VST id of 7).
                var faders = state.ActiveFaders.ToList();
                var mappings = changedFaderIds
                    .Select(id => faders.FirstOrDefault(f => f.Id == id))
                    .Where(f => f is not null)
                    .Select(f => ((ushort)faders.IndexOf(f!),
                                  EffectiveFaderBinding.EffectiveVstId(f!, state.LiveAutomation)))
                    .ToList();
                if (mappings.Count > 0) connector.SendMappingChanges(mappings);
            });
    }

    /// <summary>
    /// Each change is a (fader index, channel) pair, where the index is a position in ActiveFaders.
    /// The list is read again for every change, so earlier changes in the batch are seen. Indexes
    /// past the end are skipped, channel 0 clears the mapping and any other channel applies it. An
    /// exception stops the rest of the batch and is logged.
    /// </summary>
    private static async Task ApplyVstMappingReceivedAsync(
        IReadOnlyList<(ushort, ushort)> changes,
        IConfigurationStore configurationStore,
        IVstLearnService vstLearnService)
    {
        try
        {
            foreach (var change in changes)
            {
                ushort faderIdx = change.Item1;
                ushort chanIdx = change.Item2;
                var faders = configurationStore.Current.ActiveFaders;
                if (faderIdx >= faders.Count) continue;

                var faderId = faders[faderIdx].Id;
                if (chanIdx == 0)
                {
                    await vstLearnService.ClearMappingAsync([faderId]);
                }
                else
                {
                    await vstLearnService.ApplyMappingAsync([faderId], chanIdx, useRange: false);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "VST: applying the plugin's mapping request failed");
        }
    }

    public void InitializeMidiContributor(Func<IMidiInputService> midiInputServiceProvider)
    {
        ArgumentNullException.ThrowIfNull(midiInputServiceProvider);
        // Dropped if InitializeMergeService has not yet created the lazy provider.
        _midiInputServiceProvider?.Set(midiInputServiceProvider);
    }

    public void InitializeDmxInputContributor(Func<IDmxInputSource> dmxInputSourceProvider)
    {
        // Rebinds the source that the DMX input adapter and the automation service read through
        // the same Get method.
        _dmxInputSourceProvider?.Set(dmxInputSourceProvider);
    }

    public void ApplyPersistedMergeContributorSettings()
    {
    }

    /// <summary>
    /// The engine is read once and captured, the gate is applied to the current state straight
    /// away, and it is applied again on each StateChanged. The previous subscription is disposed so
    /// calls do not stack.
    /// </summary>
    private void SetupMultiTransitionCheck(IConfigurationStore configurationStore, IMergeService mergeService)
    {
        var engine = mergeService.Engine;
        AutomationMuteGate.Apply(configurationStore.Current, engine);

        _stateChangedSubscription?.Dispose();
        _stateChangedSubscription = configurationStore.StateChanged.Subscribe(state =>
        {
            AutomationMuteGate.Apply(state, engine);
        });
    }

    /// <summary>
    /// Stored for a context created later, and applied at once to a context that already exists.
    /// </summary>
    public void SetPatchedUniverseCountProvider(Func<int> provider)
    {
        _patchedProvider = provider;
        _securityContext?.SetProvider(provider);
    }

    /// <summary>
    /// Derives the license limits from the reconstructed seed, the build calibration and the current tier.
    /// </summary>
    /// <returns>
    /// (maxUniverses, maxVstCh, canUseMidi, allowedManufacturerCount).
    /// </returns>
    private (int, int, int, int) ComputeSecurityExpectations()
    {
        // The seed, calibration and tier are each read once, so all four limits are derived from
        // the same inputs. Exceptions propagate, and both callers catch them.
        var requiredSeed = _seedStore.Reconstruct(SeedType.Required);
        var calibration = SecurityConstants.BuildCalibration;
        var tier = _licenseService.CurrentTier;

        int MaxU() => DeriveLimit.Compute(requiredSeed, calibration, RestrictionId.MaxUniverses, SecurityConstants.GetBlobForSeed(requiredSeed, RestrictionId.MaxUniverses, tier));
        int MaxVc() => DeriveLimit.Compute(requiredSeed, calibration, RestrictionId.MaxVstDevices, SecurityConstants.GetBlobForSeed(requiredSeed, RestrictionId.MaxVstDevices, tier));
        int CanMidi() => DeriveLimit.Compute(requiredSeed, calibration, RestrictionId.CanUseMidi, SecurityConstants.GetBlobForSeed(requiredSeed, RestrictionId.CanUseMidi, tier));
        int AllowedMfr() => DeriveLimit.Compute(requiredSeed, calibration, RestrictionId.MidiAllowedManufacturers, SecurityConstants.GetBlobForSeed(requiredSeed, RestrictionId.MidiAllowedManufacturers, tier));

        return (MaxU(), MaxVc(), CanMidi(), AllowedMfr());
    }

    private bool IsAudioClockEnabled() => _appSettings.Preferences.AudioConfig.IsAudioClockEnabled;

    /// <summary>
    /// Only the subscriptions are ended; contributors stay registered with the merge service and
    /// the merge loop is not stopped.
    /// </summary>
    public void Dispose()
    {
        if (_subscriptionsDisposed) return;
        _subscriptionsDisposed = true;

        _tierSubscription?.Dispose();
        _tierSubscription = null;
        _vstMappingReceivedSubscription?.Dispose();
        _vstMappingReceivedSubscription = null;
        _vstMappingChangedSubscription?.Dispose();
        _vstMappingChangedSubscription = null;
        _stateChangedSubscription?.Dispose();
        _stateChangedSubscription = null;
    }

    // A provider that can be rebound after the consumer captured its Get method; yields null until set.
    private sealed class LazyProvider<T> where T : class
    {
        /// <summary>
        /// Until Set is called, Get returns null despite the non-null type. The field is volatile
        /// so that a Set on one thread is seen by Get calls on another.
        /// </summary>
        private volatile Func<T> _factory = static () => null!;

        public T Get() => _factory();

        public void Set(Func<T> factory)
        {
            _factory = factory;
        }
    }

    private sealed class MergeSecurityContext : ISecurityContext
    {
        /// <summary>
        /// Volatile fields back the init-only properties so that UpdateExpectations can replace
        /// their values later, with the writes visible to readers on other threads.
        /// </summary>
        private volatile int _expectedMaxUniverses;
        private volatile int _expectedMaxVstChannels;
        private volatile int _expectedCanUseMidi;
        private volatile int _expectedAllowedManufacturerCount;
        private volatile Func<int>? _patchedProvider;

        public required IPoisonStore PoisonStore { get; init; }

        public int ExpectedMaxUniverses
        {
            get => _expectedMaxUniverses;
            init => _expectedMaxUniverses = value;
        }

        public int ExpectedMaxVstChannels
        {
            get => _expectedMaxVstChannels;
            init => _expectedMaxVstChannels = value;
        }

        public int ExpectedCanUseMidi
        {
            get => _expectedCanUseMidi;
            init => _expectedCanUseMidi = value;
        }

        public int ExpectedAllowedManufacturerCount
        {
            get => _expectedAllowedManufacturerCount;
            init => _expectedAllowedManufacturerCount = value;
        }

        public bool IsSeedStoreInitialized => true;

        public int SeedFragmentCount => 3;

        /// <summary>
        /// The provider is called on every read, and the count is 0 while no provider is set.
        /// </summary>
        public int PatchedUniverseCount => _patchedProvider?.Invoke() ?? 0;

        internal void SetProvider(Func<int> provider)
        {
            _patchedProvider = provider;
        }

        internal void UpdateExpectations(int maxUniverses, int maxVstChannels, int canUseMidi, int allowedManufacturerCount)
        {
            _expectedMaxUniverses = maxUniverses;
            _expectedMaxVstChannels = maxVstChannels;
            _expectedCanUseMidi = canUseMidi;
            _expectedAllowedManufacturerCount = allowedManufacturerCount;
        }
    }
}
