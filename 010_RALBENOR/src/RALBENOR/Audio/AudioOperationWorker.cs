/*
 * Runs every audio device operation on one dedicated background thread. Callers enqueue enumerate,
 * open and close requests, and a hotplug watcher enqueues reconcile and loopback re-target
 * requests; Run drains all of them in order. Open and close requests carry a generation number, so
 * only the most recent one takes effect and older queued ones are dropped. Results reach the owner
 * only through callbacks posted to the UI dispatcher, so the active engine fields are read and
 * written solely on the worker thread. Dispose enqueues a shutdown, seals the queue and waits up
 * to three seconds for the thread to finish.
 */
using System.Collections.Concurrent;

using Avalonia.Threading;

using RALBENOR.Audio.Interop;
using Serilog;

namespace RALBENOR.Audio;

/// <summary>
/// Owns audio I/O lifecycle off the caller thread: a single background worker
/// thread drains an operation queue (enumerate / open / close) and manages the
/// hotplug watcher and the active native engine. Callers — the UI thread in
/// production, tests in CI — never block on device enumeration or open/close.
///
/// Engine and device state lives ONLY on the worker thread; results are
/// posted back via <c>onDevicesEnumerated</c> / <c>onActiveEngineChanged</c>
/// through the UI thread's dispatcher, matching the AudioControl ownership
/// model (worker never touches VM state directly).
/// </summary>
internal sealed class AudioOperationWorker : IAudioOperationWorker
{
    private readonly AudioConfig _config;
    private readonly Thread _thread;
    private readonly NativeAudioDeviceWatcher _watcher;

    // ── Worker-thread-only state ──────────────────────────────────────────────
    private NativeAudioEngine? _activeEngine;
    /// <summary>
    /// Reconcile and re-target compare this against the literal "__loopback__" to tell a loopback
    /// capture from a physical device; it is null when nothing is open.
    /// </summary>
    private string? _activeDeviceId;        // native deviceId; "__loopback__" for loopback
    private string? _activeDisplayName;

    /// <summary>Monotonic; incremented on every open/close request.</summary>
    private long _generationCounter;
    /// <summary>Latest enqueued open/close generation — ops behind it are stale.</summary>
    private long _latestGeneration;

    /// <summary>Coalesces a burst of device-change notifications.</summary>
    private int _reconcilePending;
    /// <summary>Coalesces a burst of default-output-changed re-target.</summary>
    private int _loopbackRetargetPending;

    private readonly Action<IReadOnlyList<RalbenorAudioDeviceInfo>> _onDevicesEnumerated;
    private readonly Action<NativeAudioEngine?, string, AudioEngineChange> _onActiveEngineChanged;

    private bool _disposed;

    /// <summary>
    /// Unbounded FIFO: the Shutdown op added by Dispose lands behind any ops already queued, so
    /// those are still processed first.
    /// </summary>
    private readonly BlockingCollection<AudioOp> _queue = new(new ConcurrentQueue<AudioOp>());
    // The UI thread's dispatcher, taken on the thread that makes the worker (the UI thread).
    private readonly Dispatcher _uiThread = Dispatcher.UIThread;

    public AudioOperationWorker(
        AudioConfig config,
        Action<IReadOnlyList<RalbenorAudioDeviceInfo>> onDevicesEnumerated,
        Action<NativeAudioEngine?, string, AudioEngineChange> onActiveEngineChanged)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _onDevicesEnumerated = onDevicesEnumerated ?? throw new ArgumentNullException(nameof(onDevicesEnumerated));
        _onActiveEngineChanged = onActiveEngineChanged ?? throw new ArgumentNullException(nameof(onActiveEngineChanged));

        // The watcher calls OnNativeDeviceChange on its own listener thread, and that handler only
        // enqueues ops, so no engine state is touched there.
        _watcher = new NativeAudioDeviceWatcher(OnNativeDeviceChange);
        // Started at once, so the instance is live when the constructor returns; as a background
        // thread it does not keep the process alive.
        _thread = new Thread(Run) { Name = "RalbenorAudioOps", IsBackground = true };
        _thread.Start();
    }

    /// <inheritdoc />
    public void RequestEnumerate() => TryEnqueue(new AudioOp { Kind = OpKind.Enumerate });

    /// <inheritdoc />
    public void RequestOpen(RalbenorAudioDeviceInfo device, string displayName)
    {
        // Example: two quick selections get generations 1 and 2. When the worker reaches the first
        // open, 1 no longer equals the latest value 2, so only the second device is opened.
        long generation = Interlocked.Increment(ref _generationCounter);
        Volatile.Write(ref _latestGeneration, generation);
        TryEnqueue(new AudioOp { Kind = OpKind.Open, Generation = generation, Device = device, DisplayName = displayName });
    }

    /// <inheritdoc />
    public void RequestCloseActive()
    {
        // A close also bumps the generation, so it cancels any open queued before it, and an open
        // enqueued after it cancels the close.
        long generation = Interlocked.Increment(ref _generationCounter);
        Volatile.Write(ref _latestGeneration, generation);
        TryEnqueue(new AudioOp { Kind = OpKind.CloseActive, Generation = generation });
    }

    // ── Worker thread ─────────────────────────────────────────────────────────

    private void Run()
    {
        try
        {
            // The watcher is started on the worker thread itself; a failure is only logged, and
            // enumerate, open and close keep working without hotplug notifications.
            _watcher.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[AudioOperationWorker] hotplug listener start failed");
        }

        try
        {
            // Blocks while the queue is empty and ends once CompleteAdding has been called and
            // every queued op has been taken.
            foreach (AudioOp op in _queue.GetConsumingEnumerable())
            {
                // An exception from one op is logged and the loop moves on to the next op, so a
                // failing device does not stop the worker.
                try
                {
                    switch (op.Kind)
                    {
                        case OpKind.Enumerate:
                            DoEnumerate();
                            break;
                        case OpKind.Open:
                            DoOpen(op);
                            break;
                        case OpKind.CloseActive:
                            DoCloseActive(op.Generation);
                            break;
                        case OpKind.Reconcile:
                            DoReconcile();
                            break;
                        case OpKind.RetargetLoopback:
                            DoRetargetLoopback();
                            break;
                        case OpKind.Shutdown:
                            // Hotplug notifications are stopped before the engine is closed;
                            // returning then ends the thread that Dispose joins.
                            _watcher.Stop();
                            CloseActiveEngineInternal();
                            return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[AudioOperationWorker] Operation {Kind} failed", op.Kind);
                }
            }
        }
        catch (Exception ex)
        {
            // Consume loop ended — expected only on abrupt runtime teardown.
            Log.Warning("[AudioOperationWorker] consume loop ended: {Message}", ex.Message);
            _watcher.Stop();
        }
    }

    private void DoEnumerate()
    {
        PostDevices(SafeGetDevices());
    }

    private void DoOpen(AudioOp op)
    {
        // A stale open returns without posting anything, because the newer request posts its own
        // outcome.
        if (op.Generation != Volatile.Read(ref _latestGeneration))
        {
            return; // Superseded by a newer request.
        }

        // The previous engine is closed before the new one is created, so at most one engine is
        // held at a time; if the open then fails, the owner is told OpenFailed and is left with no
        // input.
        CloseActiveEngineInternal();

        var engine = new NativeAudioEngine(_config);
        bool opened = op.Device.IsLoopback
            ? engine.Open("__loopback__", 48000)
            : engine.Open(op.Device.Id, 48000);

        // The generation is checked again because Open can take time. If a newer request arrived
        // meanwhile, the freshly opened engine is disposed without a post, and that newer op
        // reports the result.
        if (!opened || op.Generation != Volatile.Read(ref _latestGeneration))
        {
            engine.Dispose();
            if (!opened)
            {
                Log.Error("[AudioOperationWorker] Failed to open device {Name}", op.Device.Name);
                PostActiveEngine(null, op.DisplayName, AudioEngineChange.OpenFailed);
            }
            return;
        }

        _activeEngine = engine;
        _activeDeviceId = op.Device.IsLoopback ? "__loopback__" : op.Device.Id;
        _activeDisplayName = op.DisplayName;
        PostActiveEngine(engine, op.DisplayName, AudioEngineChange.Opened);
    }

    private void DoCloseActive(long generation)
    {
        if (generation != Volatile.Read(ref _latestGeneration))
        {
            return;
        }

        CloseActiveEngineInternal();
        // Closed is posted even when no engine was open, which makes the owner reset its selection
        // to the no-input entry.
        PostActiveEngine(null, AudioConfig.NoInputName, AudioEngineChange.Closed);
    }

    /// <summary>
    /// Hotplug reconcile: re-enumerate, and if the active device vanished close
    /// it BEFORE posting the new device list — so the VM is never left referencing
    /// device indices that no longer exist.
    /// </summary>
    private void DoReconcile()
    {
        // The flag is cleared before enumerating, so a device change that arrives during this
        // reconcile queues another pass instead of being lost.
        Interlocked.Exchange(ref _reconcilePending, 0);
        IReadOnlyList<RalbenorAudioDeviceInfo> devices = SafeGetDevices();

        string? activeId = _activeDeviceId;
        // Loopback capture is never closed here; default-output changes reach it through
        // DoRetargetLoopback instead.
        if (activeId != null && activeId != "__loopback__")
        {
            bool stillPresent = false;
            foreach (var d in devices)
            {
                if (!d.IsLoopback && d.Id == activeId) { stillPresent = true; break; }
            }
            if (!stillPresent)
            {
                Log.Information("[AudioOperationWorker] Active device {Id} removed; closing", activeId);
                CloseActiveEngineInternal();
                // Posted before PostDevices below, so the owner learns the device is gone before
                // it rebuilds its list from the new enumeration.
                PostActiveEngine(null, AudioConfig.NoInputName, AudioEngineChange.Disconnected);
            }
        }

        PostDevices(devices);
    }

    private void DoRetargetLoopback()
    {
        Interlocked.Exchange(ref _loopbackRetargetPending, 0);
        // Only an open loopback capture is re-targeted; with any other device or none open, the
        // notification is ignored.
        if (_activeDeviceId != "__loopback__")
        {
            return;
        }

        string name = _activeDisplayName ?? AudioConfig.NoInputName;
        Log.Information("[AudioOperationWorker] Default output changed — re-targeting loopback");

        CloseActiveEngineInternal();
        var engine = new NativeAudioEngine(_config);
        if (engine.Open("__loopback__", 48000))
        {
            _activeEngine = engine;
            _activeDeviceId = "__loopback__";
            _activeDisplayName = name;
            PostActiveEngine(engine, name, AudioEngineChange.Opened);
        }
        else
        {
            engine.Dispose();
            Log.Error("[AudioOperationWorker] Loopback re-target failed");
            PostActiveEngine(null, name, AudioEngineChange.OpenFailed);
        }
    }

    private void CloseActiveEngineInternal()
    {
        // The fields are cleared before Dispose, so if Dispose throws the worker still treats
        // nothing as open, and the exception reaches Run's per-op handler.
        NativeAudioEngine? engine = _activeEngine;
        _activeEngine = null;
        _activeDeviceId = null;
        _activeDisplayName = null;

        if (engine == null)
        {
            return;
        }

        engine.Dispose();
    }

    private static IReadOnlyList<RalbenorAudioDeviceInfo> SafeGetDevices()
    {
        try
        {
            return NativeAudioEngine.GetDevices();
        }
        catch (Exception ex)
        {
            // Enumeration failing must not strand AudioControl's subscriber.
            Log.Warning("[AudioOperationWorker] Device enumeration failed: {Message}", ex.Message);
            // The owner receives the empty list like a real one and is left with only its no-input
            // entry.
            return Array.Empty<RalbenorAudioDeviceInfo>();
        }
    }

    // ── Posting to the UI thread ──────────────────────────────────────────────

    private void PostDevices(IReadOnlyList<RalbenorAudioDeviceInfo> devices)
    {
        // Post queues the callback on the UI thread and returns at once, so the worker never waits
        // on the UI.
        _uiThread.Post(() => _onDevicesEnumerated(devices));
    }

    private void PostActiveEngine(NativeAudioEngine? engine, string displayName, AudioEngineChange change)
    {
        _uiThread.Post(() => _onActiveEngineChanged(engine, displayName, change));
    }

    // ── Hotplug (listener thread) ─────────────────────────────────────────────

    private void OnNativeDeviceChange(RalbenorAudioInterop.RalbenorAudioDeviceChangeKind kind)
    {
        // Runs on the watcher's listener thread. CompareExchange moves a flag from 0 to 1 for the
        // first notification only, so a burst queues a single op; the worker sets the flag back to
        // 0 when it starts that op.
        if (kind == RalbenorAudioInterop.RalbenorAudioDeviceChangeKind.DefaultOutputChanged)
        {
            if (Interlocked.CompareExchange(ref _loopbackRetargetPending, 1, 0) == 0)
            {
                TryEnqueue(new AudioOp { Kind = OpKind.RetargetLoopback });
            }
            return;
        }

        // Device lost/added: coalesce the burst into one re-enumeration,
        // closing the active device first if it vanished.
        if (Interlocked.CompareExchange(ref _reconcilePending, 1, 0) == 0)
        {
            TryEnqueue(new AudioOp { Kind = OpKind.Reconcile });
        }
    }

    // ── Queue ─────────────────────────────────────────────────────────────────

    public enum AudioEngineChange { Opened, Closed, OpenFailed, Disconnected }

    private enum OpKind { Enumerate, Open, CloseActive, Reconcile, RetargetLoopback, Shutdown }

    /// <summary>
    /// Mutable op record: Generation is set only for Open and CloseActive, and Device and
    /// DisplayName only for Open.
    /// </summary>
    private sealed class AudioOp
    {
        public OpKind Kind;
        public long Generation;
        public RalbenorAudioDeviceInfo Device;
        public string DisplayName = null!;
    }

    /// <summary>
    /// Add throws InvalidOperationException once CompleteAdding has run, so requests made after
    /// Dispose are dropped silently.
    /// </summary>
    private void TryEnqueue(AudioOp op)
    {
        try
        {
            _queue.Add(op);
        }
        catch (InvalidOperationException)
        {
            // Disposed — ignore.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Shutdown is added before CompleteAdding, so it is the last op the loop sees. If the
        // thread is still busy after three seconds, only a warning is logged and the queue is
        // disposed anyway.
        TryEnqueue(new AudioOp { Kind = OpKind.Shutdown });
        _queue.CompleteAdding();

        if (!_thread.Join(TimeSpan.FromSeconds(3)))
        {
            Log.Warning("[AudioOperationWorker] worker thread did not exit within 3s");
        }
        _queue.Dispose();
    }
}
