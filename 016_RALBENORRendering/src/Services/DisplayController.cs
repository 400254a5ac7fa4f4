using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Utils.macOS;
using RALBENOR.Rendering.Utils.Windows;

namespace RALBENOR.Rendering.Services;

/// <summary>
/// Manages display outputs — creates/destroys output windows/surfaces
/// based on routings, and attaches them as render targets of the canvas.
///
/// Reacts to routing config changes by creating/destroying output instances.
/// Validates monitor indices against available hardware.
/// </summary>
public sealed class DisplayController : IDisplayController, IDisposable
{
    private readonly IMultiCanvasRenderService _renderService;
    private readonly IConfigurationStore _configStore;
    private readonly IMutationDispatcher _dispatcher;
    private readonly Func<DisplayRouting, IPlatformDisplayOutput> _outputFactory;
    private readonly Func<IReadOnlySet<int>> _availableMonitors;

    private readonly ConcurrentDictionary<Guid, DisplayEntry> _outputs = new();
    private readonly SemaphoreSlim _routingSemaphore = new(1, 1);
    private IReadOnlyList<DisplayRouting> _latestRoutings = [];
    private IDisposable? _subscription;
    private Action<string>? _userCloseHandler;

    private ImmutableListWithValueSemantics<DisplayRouting> _lastRoutings = new();
    private bool _initialized;
    private bool _disposed;

    public DisplayController(
        IMultiCanvasRenderService renderService,
        IConfigurationStore config,
        IMutationDispatcher dispatcher,
        Func<DisplayRouting, IPlatformDisplayOutput> outputFactory,
        Func<IReadOnlySet<int>>? availableMonitors = null)
    {
        _renderService = renderService ?? throw new ArgumentNullException(nameof(renderService));
        _configStore = config ?? throw new ArgumentNullException(nameof(config));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _outputFactory = outputFactory ?? throw new ArgumentNullException(nameof(outputFactory));
        // Tests can inject the monitor set; otherwise the platform enumerators are queried on
        // every apply.
        _availableMonitors = availableMonitors ?? GetAvailableMonitorIndices;
    }

    /// <summary>
    /// Start reacting to routing config changes.
    /// Observes the configuration store's state changes for DisplayRoutings.
    /// </summary>
    public void Initialize()
    {
        // Guards against subscribing twice, which would apply every routing change twice and
        // double the close handling.
        if (_initialized) return;
        _initialized = true;

        // Wire monitor-hotplug detection so the wall recomputes when a
        // projector is plugged in / unplugged / changes resolution after
        // launch. No-op on platforms other than macOS today.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            ScreenEnumerator.EnsureHotplugWired();
            ScreenEnumerator.ScreenConfigurationChanged += OnScreenConfigurationChanged;
        }

        // Subscribe to state changes
        _subscription = _configStore.StateChanged
            .Select(s => s.DisplayRoutings)
            .DistinctUntilChanged()
            .Subscribe(OnRoutingsChanged);

        // Wire the user-close signal from ExternalDisplayWindow (and any
        // future output that emits one) so a user-closed window flips its
        // routing's `Enabled` flag off. `ApplyRoutingsAsync` itself doesn't
        // take that path, so without this the routing diff against the
        // (now stale) live state would keep the routing intact and the
        // window would never come back after a settings-epoch change.
        _userCloseHandler = OnExternalDisplayUserClosed;
        ExternalDisplayCloseSignal.UserCloseRequested += _userCloseHandler;
    }

    /// <summary>
    /// Fires from `ExternalDisplayWindow`'s Closed event when the user
    /// dismisses an external-display window via the red X (or any non-
    /// programmatic close). Disables the matching routing through the
    /// normal mutation pipeline so persistence, autosave, and future
    /// diff-aware syncs treat it the same way as any other routing change.
    /// </summary>
    private void OnExternalDisplayUserClosed(string outputId)
    {
        if (_disposed) return;
        if (string.IsNullOrEmpty(outputId)) return;

        var match = _outputs.Values.FirstOrDefault(e =>
            string.Equals(e.Output.Id, outputId, StringComparison.Ordinal));
        // The close signal is global, so windows this controller did not create are ignored.
        if (match is null) return; // some output we don't own

        var routingId = match.Routing.Id;
        // Reads the store's current routings rather than the map entry, so the dispatched list
        // keeps every other routing as it is now.
        var currentRoutings = _configStore.Current.DisplayRoutings;
        var updated = new List<DisplayRouting>(currentRoutings.Count);
        var changed = false;
        foreach (var r in currentRoutings)
        {
            // Only an enabled routing is flipped; if it is already disabled nothing is dispatched,
            // which keeps a repeated close signal from causing a redundant mutation.
            if (r.Id == routingId && r.Enabled)
            {
                updated.Add(r with { Enabled = false });
                changed = true;
            }
            else
            {
                updated.Add(r);
            }
        }

        if (!changed) return;

        _dispatcher.Dispatch(
            new SetDisplayRoutings(new ImmutableListWithValueSemantics<DisplayRouting>(updated)));
    }

    /// <summary>
    /// Snapshot of currently-active displays keyed by routing id. Read-only —
    /// callers snapshot the entries at the
    /// moment they need the active set, don't iterate this dictionary live,
    /// and don't mutate the DisplayEntries inside. Lifecycle is owned by
    /// `ApplyRoutingsAsync().`
    /// </summary>
    public IReadOnlyDictionary<Guid, IPlatformDisplayOutput> ActiveOutputs =>
        _outputs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Output);

    /// <summary>
    /// Applies a set of routings by creating/destroying/reconfiguring outputs.
    /// Exposed for testing and manual reconciliation.
    /// </summary>
    public async Task ApplyRoutingsAsync(
        IReadOnlyList<DisplayRouting> routings, CancellationToken ct = default)
    {
        // Recorded before waiting on the semaphore, so a screen-change re-apply always uses the
        // newest routings even while an earlier apply still holds the lock.
        _latestRoutings = routings;
        // Serializes applies: the fire-and-forget calls from routing changes and screen changes
        // can overlap, and each pass reads and edits the output map as a whole.
        await _routingSemaphore.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            var availableMonitors = _availableMonitors();
            // A routing with a monitor index that is not present right now is treated like a
            // disabled one, so its output is torn down and comes back on the next screen change
            // that brings that index back.
            var validRoutings = routings
                .Where(r => r.Enabled && availableMonitors.Contains(r.MonitorIndex))
                .ToDictionary(r => r.Id);

            // Keys are copied to a list first because entries are removed while looping.
            foreach (var removedId in _outputs.Keys.Where(id => !validRoutings.ContainsKey(id)).ToList())
            {
                if (_outputs.TryRemove(removedId, out var entry))
                {
                    // Each dispose is guarded on its own so one failing output can't leave the
                    // rest of the pass undone or keep the semaphore from being released.
                    try { entry.Subscription.Dispose(); } catch { }
                    try { entry.Output.Dispose(); } catch { }
                }
            }

            foreach (var (routingId, routing) in validRoutings)
            {
                if (_outputs.TryGetValue(routingId, out var existing))
                {
                    // Routings are compared by value; an unchanged routing keeps its live window
                    // instead of being reconfigured.
                    if (existing.Routing == routing)
                    {
                        continue;
                    }

                    // The stored routing is updated before ApplyRouting so the next diff compares
                    // against what was applied.
                    existing.Routing = routing;
                    existing.Output.Routing = routing;
                    continue;
                }

                // The output is attached to the routed canvas, whose render id is its show canvas id.
                var output = _outputFactory(routing);
                var subscription = await _renderService.AddOutputTargetAsync(routing.CanvasId.ToString(), output, ct).ConfigureAwait(false);
                _outputs[routingId] = new DisplayEntry
                {
                    Output = output,
                    Subscription = subscription,
                    Routing = routing
                };
            }
        }
        finally
        {
            _routingSemaphore.Release();
        }
    }

    private static IReadOnlySet<int> GetAvailableMonitorIndices()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return ScreenEnumerator.GetMonitors().Select(m => m.Index).ToHashSet();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return MonitorEnumerator.GetMonitors().Select(m => m.Index).ToHashSet();
        // On other platforms only monitor 0 counts as present, so routings to any other index
        // never get an output.
        return new HashSet<int> { 0 };
    }

    private void OnScreenConfigurationChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        // Re-run the apply path with the latest known routings.
        _ = ApplyRoutingsAsync(_latestRoutings);
    }

    private void OnRoutingsChanged(ImmutableListWithValueSemantics<DisplayRouting> routings)
    {
        // A reference check on top of DistinctUntilChanged, so the same list instance is never
        // applied twice.
        if (ReferenceEquals(routings, _lastRoutings)) return;

        _lastRoutings = routings;
        _ = ApplyRoutingsAsync(routings);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so close signals and screen changes arriving during teardown return early.
        _disposed = true;

        // The config subscription is dropped before outputs are disposed so no new apply starts
        // creating outputs mid-teardown.
        _subscription?.Dispose();

        if (_userCloseHandler is not null)
        {
            ExternalDisplayCloseSignal.UserCloseRequested -= _userCloseHandler;
            _userCloseHandler = null;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            ScreenEnumerator.ScreenConfigurationChanged -= OnScreenConfigurationChanged;
        }

        foreach (var (_, entry) in _outputs)
        {
            try { entry.Subscription.Dispose(); } catch { }
            try { entry.Output.Dispose(); } catch { }
        }
        _outputs.Clear();
        // The semaphore is disposed last, after all outputs are released.
        _routingSemaphore.Dispose();
    }

    /// <summary>
    /// Per-routing state. Output and Subscription are fixed for the entry's life; only Routing is
    /// replaced when a routing changes in place.
    /// </summary>
    private sealed class DisplayEntry
    {
        /// <summary>
        /// The live platform display output instance owned by this controller
        /// for the lifetime of a configured routing.
        /// </summary>
        public required IPlatformDisplayOutput Output { get; init; }
        /// <summary>
        /// Subscription that connects the shared render service output to
        /// <see cref="Output"/>; disposing it detaches the output cleanly.
        /// </summary>
        public required IDisposable Subscription { get; init; }
        /// <summary>
        /// The configured routing that created this output.
        /// </summary>
        public required DisplayRouting Routing { get; set; }
    }
}
