using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;

using RALBENOR.Audio.Interop;

using ReactiveUI;

using Serilog;

namespace RALBENOR.Audio;

/// <summary>
/// View model for audio input selection and live levels; all members run on the UI thread except
/// the level-source reads, which go through the volatile engine field.
/// </summary>
public class AudioControl : ReactiveObject, IAudioLevelSource, IDisposable
{
    /// <summary>
    /// The active native audio engine; level/spectrum calls go through this directly.
    /// </summary>
    private volatile NativeAudioEngine? _nativeEngine;

    /// <summary>
    /// Op-queue worker that owns the active engine lifetime. Publishes
    /// <see cref="_nativeEngine"/> back to this VM on the UI thread via the
    /// <c>onActiveEngineChanged</c> callback.
    /// </summary>
    private readonly IAudioOperationWorker _worker;

    // ── Levels subscription (driven by the active engine's level properties) ─

    /// <summary>
    /// Per-engine throttled subscription to AudioSub/Low/Mid/Hi. Disposed and
    /// re-wired on each <see cref="OnActiveEngineChanged"/>.
    /// </summary>
    private IDisposable? _nativeAudioSub;

    /// <summary>True while a UI dropdown selection is pending worker activation.</summary>
    private bool _userSelectionPending;

    /// <summary>
    /// Display name of the device currently open (or <see cref="AudioConfig.NoInputName"/>
    /// when none). Kept in sync by <see cref="OnActiveEngineChanged"/> so reactive
    /// subscriptions can read it without re-entering the worker.
    /// </summary>
    private string _openDeviceName;

    /// <summary>
    /// True while <see cref="SelectedAudioIndex"/> is being set programmatically
    /// (enumeration sync, worker outcome). The selection subscription skips these
    /// so it never bounces back into the worker.
    /// </summary>
    private bool _suppressIndexReaction;

    private int _selectedAudioIndex;
    private double _volumeL;
    private double _volumeR;
    private double _audioSub;   // very low (bass)
    private double _audioLow;   // low
    private double _audioMid;   // mid
    private double _audioHi;    // high
    private AudioConfig _audioConfig;

    public ObservableCollection<string> AudioInputsList { get; } = new();
    public int SelectedAudioIndex
    {
        get => _selectedAudioIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedAudioIndex, value);
    }

    public double VolumeL
    {
        get => _volumeL;
        set => this.RaiseAndSetIfChanged(ref _volumeL, value);
    }
    public double VolumeR
    {
        get => _volumeR;
        set => this.RaiseAndSetIfChanged(ref _volumeR, value);
    }

    public double AudioSub { get => _audioSub; set => this.RaiseAndSetIfChanged(ref _audioSub, value); }
    public double AudioLow { get => _audioLow; set => this.RaiseAndSetIfChanged(ref _audioLow, value); }
    public double AudioMid { get => _audioMid; set => this.RaiseAndSetIfChanged(ref _audioMid, value); }
    public double AudioHi { get => _audioHi; set => this.RaiseAndSetIfChanged(ref _audioHi, value); }

    public AudioConfig AudioConfig
    {
        get => _audioConfig;
        set => this.RaiseAndSetIfChanged(ref _audioConfig, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshDevices { get; set; }
    public ReactiveCommand<Unit, Unit> OnDeviceDisconnect { get; set; }

    // ── Construction ─────────────────────────────────────────────────────────

    public AudioControl(AudioConfig? conf = null)
        : this(conf, (config, onEnumerated, onEngineChanged) => new AudioOperationWorker(config, onEnumerated, onEngineChanged))
    {
    }

    /// <summary>
    /// Creates an instance whose worker advertises no I/O devices and never
    /// opens one — for tests without capture/render hardware.
    /// </summary>
    public static AudioControl CreateWithoutDevices(AudioConfig config)
    {
        // The explicit delegate type is needed because the discard lambda alone cannot pick the
        // private constructor overload.
        return new AudioControl(config,
            new Func<AudioConfig, Action<IReadOnlyList<RalbenorAudioDeviceInfo>>, Action<NativeAudioEngine?, string, AudioOperationWorker.AudioEngineChange>, IAudioOperationWorker>(
                (_, onEnumerated, _) => new NoDevicesWorker(onEnumerated)));
    }

    private readonly Dictionary<int, RalbenorAudioDeviceInfo> _nativeDeviceMap = new();

    private AudioControl(AudioConfig? conf,
        Func<AudioConfig, Action<IReadOnlyList<RalbenorAudioDeviceInfo>>, Action<NativeAudioEngine?, string, AudioOperationWorker.AudioEngineChange>, IAudioOperationWorker> workerFactory)
    {
        // A null config is replaced before the worker is built, so the worker's null check never
        // fires from this path.
        AudioConfig = conf ?? new AudioConfig();
        _openDeviceName = AudioConfig.NoInputName;
        // The worker is created before the selection subscription exists, so its callbacks are
        // posted to the UI thread and cannot run before the constructor finishes.
        _worker = workerFactory(AudioConfig, OnDevicesEnumerated, OnActiveEngineChanged);

        // Subscribe to selection changes. Programmatic moves are skipped via
        // _suppressIndexReaction; UI drops/clicks pass through to the worker.
        this.WhenAnyValue(v => v.SelectedAudioIndex)
            .Skip(1)
            .Where(index => !_suppressIndexReaction && index >= 0 && index < AudioInputsList.Count)
            .Select(index => AudioInputsList.ElementAt(index))
            .Do(name =>
            {
                // The pending flag is set before the throttle, so an enumeration landing inside
                // the 0.3 s window still defers to the user's choice.
                Log.Information("On SelectedAudioIndex Changed. Selected: {Name}", name);
                _userSelectionPending = true;
            })
            .Throttle(TimeSpan.FromSeconds(0.3))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SelectInputByName);

        // Both commands only queue a re-enumeration; any selection change arrives later through
        // OnDevicesEnumerated.
        RefreshDevices = ReactiveCommand.Create(RefreshDevicesImplementation, outputScheduler: RxApp.MainThreadScheduler);
        OnDeviceDisconnect = ReactiveCommand.Create(OnDeviceDisconnectImplementation, outputScheduler: RxApp.MainThreadScheduler);

        // Initial capability list.
        _worker.RequestEnumerate();
    }

    private void OnDeviceDisconnectImplementation()
    {
        Log.Information("OnDeviceDisconnect requested");
        _worker.RequestEnumerate();
    }

    private void RefreshDevicesImplementation()
    {
        Log.Debug("Refresh devices");
        _worker.RequestEnumerate();
    }

    // ── Worker callbacks (UI thread) ─────────────────────────────────────────

    private void OnDevicesEnumerated(IReadOnlyList<RalbenorAudioDeviceInfo> nativeDevices)
    {
        try
        {
            _suppressIndexReaction = true;
            // Entry 0 is always the no-input name; native devices take indices 1..N in enumeration
            // order, and the map keys match those indices.
            int matchIndex;
            try
            {
                AudioInputsList.Clear();
                AudioInputsList.Add(AudioConfig.NoInputName);

                _nativeDeviceMap.Clear();
                foreach (var info in nativeDevices)
                {
                    int idx = AudioInputsList.Count;
                    AudioInputsList.Add(info.Name);
                    _nativeDeviceMap[idx] = info;
                    Log.Information("Native device: {Name} (loopback={IsLoopback})", info.Name, info.IsLoopback);
                }

                // Named match only — name matching falls back to "No Input" on a miss.
                matchIndex = AudioInputsList.IndexOf(_openDeviceName);
                // A missing name selects index 0 rather than leaving the index at -1.
                SelectedAudioIndex = matchIndex >= 0 ? matchIndex : 0;
            }
            finally
            {
                // Reset in finally so a throwing collection change cannot leave all later user
                // selections ignored.
                _suppressIndexReaction = false;
            }

            // UI dropdown selection wins over persisted config: the worker's
            // OnActiveEngineChanged will commit it. Otherwise track the config.
            if (_userSelectionPending)
            {
                // A pending user selection skips config tracking so the saved name cannot override
                // the dropdown before the worker reports back.
                return;
            }
            if (AudioConfig.SelectedAudioInputName == _openDeviceName)
            {
                // In sync. If the open device is no longer listed, close it.
                if (matchIndex < 0 && _openDeviceName != AudioConfig.NoInputName)
                {
                    // The list was rebuilt without the open device, so its engine is closed to
                    // match the no-input row already selected.
                    _worker.RequestCloseActive();
                }
            }
            else
            {
                // Config and open device differ, for example at startup before anything is open,
                // so the saved name is opened.
                SelectInputByName(AudioConfig.SelectedAudioInputName);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AudioControl OnDevicesEnumerated");
        }
    }

    private void SelectInputByName(string? name)
    {
        try
        {
            Log.Information("SelectInputByName: {Name}", name);
            // Reselecting the open device is a no-op, which stops a programmatic index sync from
            // reopening it.
            if (name == _openDeviceName)
            {
                return;
            }

            if (name == AudioConfig.NoInputName)
            {
                _worker.RequestCloseActive();
                return;
            }

            int idx = AudioInputsList.IndexOf(name);
            // The index must map to a native device; a name present in the list but absent from
            // the map, such as a duplicate, falls through to closing.
            if (idx >= 0 && _nativeDeviceMap.TryGetValue(idx, out var deviceInfo))
            {
                _worker.RequestOpen(deviceInfo, name);
            }
            else
            {
                Log.Warning("Device not found: {Name}", name);
                _worker.RequestCloseActive();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AudioControl SelectInputByName");
        }
    }

    private void OnActiveEngineChanged(NativeAudioEngine? engine, string displayName, AudioOperationWorker.AudioEngineChange change)
    {
        try
        {
            // The old engine's level subscription is dropped first so a disposed engine can no
            // longer write levels.
            _nativeAudioSub?.Dispose();
            _nativeAudioSub = null;

            _nativeEngine = engine;

            if (change == AudioOperationWorker.AudioEngineChange.Opened && engine != null)
            {
                WireLevelsSubscription(engine);
                _openDeviceName = displayName;
                // Only a successful open writes the config name, so a failed open stores no input
                // rather than a dead device.
                AudioConfig.SelectedAudioInputName = displayName;
                SetSelectedIndexProgrammatically(AudioInputsList.IndexOf(displayName));
                Log.Information("[AudioControl] Opened native device: {Name}", displayName);
            }
            else
            {
                _openDeviceName = AudioConfig.NoInputName;
                // Levels are zeroed because no engine subscription will update them again.
                ResetLevels();
                SetSelectedIndexProgrammatically(0);
                AudioConfig.SelectedAudioInputName = AudioConfig.NoInputName;

                if (change == AudioOperationWorker.AudioEngineChange.OpenFailed)
                {
                    Log.Error("[AudioControl] Failed to open native device: {Name}", displayName);
                }
                else if (change == AudioOperationWorker.AudioEngineChange.Disconnected)
                {
                    Log.Information("[AudioControl] Active device disconnected: {Name}", displayName);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AudioControl OnActiveEngineChanged");
        }
        finally
        {
            // Disconnected leaves the flag set: a hotplug close is not the answer to a pending
            // user request, and that request's own result still follows.
            if (change != AudioOperationWorker.AudioEngineChange.Disconnected)
            {
                _userSelectionPending = false;
            }
        }
    }

    private void WireLevelsSubscription(NativeAudioEngine engine)
    {
        // The 16 ms sample caps UI updates at roughly 60 per second; only the latest tuple in
        // each 16 ms period is applied.
        _nativeAudioSub = engine
            .WhenAnyValue(
                x => x.AudioSub, x => x.AudioLow, x => x.AudioMid, x => x.AudioHi,
                (s, l, m, h) => (Sub: s, Low: l, Mid: m, Hi: h))
            .Sample(TimeSpan.FromMilliseconds(16))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(levels =>
            {
                AudioSub = levels.Sub;
                AudioLow = levels.Low;
                AudioMid = levels.Mid;
                AudioHi = levels.Hi;
            });
    }

    private void ResetLevels()
    {
        AudioSub = 0;
        AudioLow = 0;
        AudioMid = 0;
        AudioHi = 0;
    }

    /// <summary>
    /// Moves the dropdown selection without triggering the selection subscription.
    /// </summary>
    private void SetSelectedIndexProgrammatically(int index)
    {
        // An IndexOf miss returns -1, so it is clamped to the no-input row.
        if (index < 0)
        {
            index = 0;
        }

        _suppressIndexReaction = true;
        try
        {
            SelectedAudioIndex = index;
        }
        finally
        {
            _suppressIndexReaction = false;
        }
    }

    // ── IAudioLevelSource ─────────────────────────────────────────────────────

    public bool IsActive => _nativeEngine?.IsActive ?? false;

    public double GetTriggerLevel(int triggerIndex)
    {
        // The field is read once into a local so a concurrent engine swap cannot pass the null
        // check and then call a null engine.
        var engine = _nativeEngine;
        return (engine != null && engine.IsActive) ? engine.GetTriggerLevel(triggerIndex) : 0d;
    }

    public System.ReadOnlyMemory<float>? GetSpectrumSnapshot()
    {
        var engine = _nativeEngine;
        return (engine != null && engine.IsActive) ? engine.GetSpectrumSnapshot() : null;
    }

    public IBeatDetectorOutput? BeatDetection => _nativeEngine?.BeatDetection;

    // ── Disposal ──────────────────────────────────────────────────────────────
    // Ownership of engine/stream teardown lives in the worker thread. This
    // disposes the worker (flushing queued ops and closing the active engine
    // on the worker thread) — callers must not touch levels afterwards.

    public void Dispose()
    {
        _nativeAudioSub?.Dispose();
        _nativeAudioSub = null;
        // The worker closes the active engine on its own thread; the subscription is disposed
        // first so no level update runs during teardown.
        _worker?.Dispose();
    }

    /// <summary>
    /// Worker for tests: capability list is empty and no
    /// device ever opens. Selection commands are accepted and ignored.
    /// </summary>
    private sealed class NoDevicesWorker : IAudioOperationWorker
    {
        private readonly Action<IReadOnlyList<RalbenorAudioDeviceInfo>> _onEnumerated;

        public NoDevicesWorker(Action<IReadOnlyList<RalbenorAudioDeviceInfo>> onEnumerated)
        {
            _onEnumerated = onEnumerated;
        }

        /// <summary>
        /// Calls back synchronously, so with this worker enumeration completes inside the
        /// constructor.
        /// </summary>
        public void RequestEnumerate() => _onEnumerated(Array.Empty<RalbenorAudioDeviceInfo>());
        public void RequestOpen(RalbenorAudioDeviceInfo device, string displayName) { }
        public void RequestCloseActive() { }
        public void Dispose() { }
    }
}
