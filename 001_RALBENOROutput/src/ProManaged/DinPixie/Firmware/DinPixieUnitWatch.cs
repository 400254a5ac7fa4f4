/*
 * Waits on a DinPixie unit registry in two ways. WaitForAsync completes with the first unit, at
 * the address holding the given serial, that satisfies a predicate. It cancels when the time bound
 * passes or the caller's token fires. DinPixieDepartureWatch cancels its own token once the serial
 * maps to another address, or once the unit object at the watched address is replaced. The watch
 * stays subscribed to registry changes until it is disposed.
 */
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public static class DinPixieUnitWatch
{
    public static async Task<IDinPixieUnit> WaitForAsync(
        IDinPixieUnitRegistry registry,
        string usbSerial,
        Func<IDinPixieUnit, bool> predicate,
        TimeSpan bound,
        CancellationToken ct)
    {
        // The linked source merges the caller's token with the time bound. Either one firing
        // cancels firstHit, so the awaiting caller gets a TaskCanceledException.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(bound);
        var token = linked.Token;

        // Asynchronous continuations keep the caller's code from running inline inside the
        // registry event or the cancellation callback.
        var firstHit = new TaskCompletionSource<IDinPixieUnit>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This registration is disposed before linked, in reverse order of declaration.
        await using var registration = token.Register(() => firstHit.TrySetCanceled(token));

        void OnChanged(object? _, string address)
        {
            // The event names the address; the unit there counts only if it holds the serial.
            if (!string.Equals(registry.TryGetSerial(address), usbSerial, StringComparison.Ordinal)) return;
            var unit = registry.TryGetUnit(address);
            // TrySetResult lets the event handler and the initial check race without harm; only
            // the first matching unit is kept.
            if (unit != null && predicate(unit))
                firstHit.TrySetResult(unit);
        }

        // Subscribing before the initial lookup means a change that arrives during the lookup is
        // still seen.
        registry.UnitChanged += OnChanged;
        try
        {
            var addr = registry.TryGetAddress(usbSerial);
            if (addr != null)
            {
                var unit = registry.TryGetUnit(addr);
                if (unit != null && predicate(unit)) firstHit.TrySetResult(unit);
            }
            return await firstHit.Task.ConfigureAwait(false);
        }
        finally
        {
            // The handler is removed on every exit, including cancellation.
            registry.UnitChanged -= OnChanged;
        }
    }

    public static DinPixieDepartureWatch WatchDeparture(
        IDinPixieUnitRegistry registry,
        string usbSerial,
        string address,
        IDinPixieUnit unit)
        => new(registry, usbSerial, address, unit);
}

public sealed class DinPixieDepartureWatch : IDisposable
{
    private readonly IDinPixieUnitRegistry _registry;
    private readonly string _usbSerial;
    private readonly string _address;
    private readonly IDinPixieUnit _unit;
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationToken _token;

    internal DinPixieDepartureWatch(
        IDinPixieUnitRegistry registry, string usbSerial, string address, IDinPixieUnit unit)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _usbSerial = usbSerial ?? throw new ArgumentNullException(nameof(usbSerial));
        _address = address ?? throw new ArgumentNullException(nameof(address));
        _unit = unit ?? throw new ArgumentNullException(nameof(unit));
        _token = _cts.Token;
        _registry.UnitChanged += OnUnitChanged;
        // Checking once at construction means a departure that has already happened cancels the
        // token at once.
        FireIfGone();
    }

    public CancellationToken Token => _token;
    public bool HasDeparted => Token.IsCancellationRequested;

    /// <summary>
    /// Returns true at once when the unit has already departed; otherwise waits
    /// up to the settle time for a departure and reports whether one happened.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan settle, CancellationToken ct)
    {
        if (HasDeparted) return true;

        // The wait ends on the caller's token, on departure through _token, or after settle,
        // whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _token);
        linked.CancelAfter(settle);

        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (linked.Token.Register(() => settled.TrySetResult()))
        {
            // This task only ever completes successfully, so a timeout and a departure are told
            // apart afterwards through HasDeparted.
            await settled.Task.ConfigureAwait(false);
        }

        // Caller cancellation is rethrown. A timeout with no departure returns false.
        ct.ThrowIfCancellationRequested();
        return HasDeparted;
    }

    public void Dispose() => _registry.UnitChanged -= OnUnitChanged;

    /// <summary>
    /// The event argument is ignored, and every registry change triggers a re-check.
    /// </summary>
    private void OnUnitChanged(object? sender, string serial) => FireIfGone();

    private void FireIfGone()
    {
        // The address comparison ignores case, unlike the ordinal serial match in WaitForAsync.
        // The unit must be the same instance, not just an equal one.
        if (!string.Equals(_registry.TryGetAddress(_usbSerial), _address, StringComparison.OrdinalIgnoreCase) ||
            !ReferenceEquals(_registry.TryGetUnit(_address), _unit))
        {
            // After the first departure, later changes do nothing.
            if (!_cts.IsCancellationRequested) _cts.Cancel();
        }
    }
}
