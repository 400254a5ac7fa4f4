using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Output.DmxInput;
using RALBENOR.Output.MidiInput;
using RALBENOR.Utils;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace RALBENOR.Services;

/// <summary>
/// Subscribes to the automation surfaces (global + current show)
/// and forwards each fired mapping to consumer-registered action targets.
/// Split into <see cref="Start"/> plus explicit <c>Register*</c> calls so the
/// service has no dependency on ViewModel types.
/// <para>
/// All target dispatches go through <see cref="Dispatcher.UIThread"/>.
/// </para>
/// </summary>
public sealed class AutomationWiringService : IDisposable
{
    private readonly IScheduler _scheduler;
    private readonly IGlobalAutomationService _globalAutomationService;
    private readonly IConfigurationStore _configurationStore;
    private readonly IDmxInputService _dmxInput;
    private readonly IMidiInputService _midiInput;

    private IDisposable? _mappingsSubscription;
    private IDisposable? _stateSubscription;
    private ShowState? _wiredState;
    private volatile bool _disposed;

    private CompositeDisposable _globalSubscriptions = new();
    private CompositeDisposable _showSubscriptions = new();
    private CompositeDisposable _programMidiSubscriptions = new();

    private readonly Dictionary<string, Action<byte>> _knobTargets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Action> _buttonTargets = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Action> _groupTargets = new();
    private readonly Dictionary<Guid, Action<byte>> _attributeRangeTargets = new();

    private Action<AutomationWiringService, Guid>? _onAttributeRangeMappingDiscovered;
    private Action<int>? _selectProgramByIndex;

    /// <param name="schedulers">
    /// Optional scheduler set. The throttles on mapping and state changes go
    /// through <c>schedulers.Time</c>; the UI dispatch still goes through
    /// <see cref="Dispatcher"/>. Null uses the system clock.
    /// </param>
    public AutomationWiringService(
        IGlobalAutomationService globalAutomationService,
        IConfigurationStore configurationStore,
        IDmxInputService dmxInputService,
        IMidiInputService midiInputService,
        IRalbenorSchedulers? schedulers = null)
    {
        // A null scheduler set falls back to the system clock, so the throttles below run in real
        // time. Tests can pass a virtual clock instead.
        _scheduler = (schedulers ?? new RalbenorSchedulers(TimeProvider.System)).Time;
        _globalAutomationService = globalAutomationService ?? throw new ArgumentNullException(nameof(globalAutomationService));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _dmxInput = dmxInputService ?? throw new ArgumentNullException(nameof(dmxInputService));
        _midiInput = midiInputService ?? throw new ArgumentNullException(nameof(midiInputService));
    }

    /// <summary>
    /// Begin watching for mapping changes and wire the current mappings.
    /// Meant to be called once per instance.
    /// </summary>
    public void Start()
    {
        // A burst of mapping changes rewires only once, 50 ms after the last change. For example,
        // edits at 0, 20 and 40 ms give a single rewire at 90 ms. This pipeline has no ObserveOn,
        // so RewireGlobal runs on the throttle scheduler.
        _mappingsSubscription = _globalAutomationService.MappingsChanged
            .Throttle(TimeSpan.FromMilliseconds(50), _scheduler)
            .Subscribe(_ => RewireGlobal());

        // Show-level automations change when a different show is loaded.
        // Throttled to avoid tearing even on rapid show-switch sequences.
        _stateSubscription = _configurationStore.StateChanged
            .Throttle(TimeSpan.FromMilliseconds(100), _scheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(state =>
            {
                // The show is rewired before program MIDI. Both read the store's Current state, so
                // the program bindings follow the same show that was just wired.
                RewireShow(state);
                RewireProgramMidi();
            });

        // Initial pass — don't make subscribers wait for the first event.
        RewireGlobal();
        RewireShow();
        // Program MIDI is wired only if SelectProgramByIndex is already set at this point. After
        // that, it is rewired only on a state change.
        RewireProgramMidi();
    }

    /// <summary>
    /// Consumer registers a Knob target. The applyValue callback receives the
    /// raw input byte — the consumer is expected to convert to its native range
    /// before mutating. Posted on UI thread.
    /// </summary>
    public void RegisterKnob(string targetName, Action<byte> applyValue)
        => _knobTargets[targetName] = applyValue ?? throw new ArgumentNullException(nameof(applyValue));

    /// <summary>
    /// Consumer registers a Button target. onPress fires on UI thread.
    /// </summary>
    public void RegisterButton(string targetName, Action onPress)
        => _buttonTargets[targetName] = onPress ?? throw new ArgumentNullException(nameof(onPress));

    /// <summary>
    /// Consumer registers a Group target by id. onToggle fires when the bound
    /// control delivers a non-zero value.
    /// </summary>
    public void RegisterGroup(Guid targetId, Action onToggle)
        => _groupTargets[targetId] = onToggle ?? throw new ArgumentNullException(nameof(onToggle));

    /// <summary>
    /// Consumer registers an Attribute Range target by id. applyValue
    /// receives the raw input byte.
    /// </summary>
    public void RegisterAttributeRange(Guid targetId, Action<byte> applyValue)
        => _attributeRangeTargets[targetId] = applyValue ?? throw new ArgumentNullException(nameof(applyValue));

    /// <summary>
    /// Drops all registered Group targets. The consumer calls this before a
    /// fresh registration pass (e.g. on show change) so removed Groups don't
    /// leave stale callbacks behind.
    /// </summary>
    public void ClearGroupTargets() => _groupTargets.Clear();

    /// <summary>
    /// Drops all registered Attribute Range targets before re-registering
    /// against the current show's mappings.
    /// </summary>
    public void ClearAttributeRangeTargets() => _attributeRangeTargets.Clear();

    /// <summary>
    /// Callback invoked when a show mapping targets an Attribute Range. The
    /// callback should locate the target ViewModel and call
    /// <see cref="RegisterAttributeRange"/> with the appropriate apply callback.
    /// </summary>
    public Action<AutomationWiringService, Guid>? OnAttributeRangeMappingDiscovered
    {
        get => _onAttributeRangeMappingDiscovered;
        set => _onAttributeRangeMappingDiscovered = value;
    }

    /// <summary>
    /// Callback invoked when a program's assigned MIDI event fires. It receives
    /// the index of the program within the active <see cref="BankState"/>.
    /// </summary>
    public Action<int>? SelectProgramByIndex
    {
        get => _selectProgramByIndex;
        set => _selectProgramByIndex = value;
    }

    // ---------- Global automations ----------

    private void RewireGlobal()
    {
        if (_disposed) return;
        // Disposing the old set before building a new one keeps one live subscription per mapping.
        // Without it, every rewire would add a duplicate callback.
        _globalSubscriptions.Dispose();
        _globalSubscriptions = new CompositeDisposable();

        var mappings = _globalAutomationService.Mappings;
        ClaudeDebugLog.Write($"[AutoWiring] RewireGlobal: {mappings.Count} mappings");
        foreach (var m in mappings)
        {
            ClaudeDebugLog.Write($"[AutoWiring]   - {m.SourceType} {m.TargetKind} '{m.TargetName}' dmx={m.Dmx?.Universe}/{m.Dmx?.Channel}");
            SubscribeOne(m, _globalSubscriptions);
        }
    }

    // ---------- Show-level automations ----------

    private void RewireShow(ShowState state)
    {
        if (_disposed) return;
        // The check compares object identity, not contents. Handing over the same state instance
        // again does nothing, and only a new Current object triggers a rewire.
        if (ReferenceEquals(_configurationStore.Current, _wiredState)) return;
        RewireShow();
    }

    private void RewireShow()
    {
        if (_disposed) return;
        _showSubscriptions.Dispose();
        _showSubscriptions = new CompositeDisposable();

        // Drop stale Attribute Range entries before re-registering against
        // the current show.
        ClearAttributeRangeTargets();

        var state = _configurationStore.Current;
        // Recorded here so the identity check in RewireShow(ShowState) can skip a state that is
        // already wired.
        _wiredState = state;

        foreach (var m in state.ShowAutomations)
        {
            // Let the consumer register the Attribute Range target before the
            // mapping can fire.
            if (m.TargetKind == AutomatableKind.AttributeRange)
            {
                // Runs before SubscribeOne so the target is already registered when the first
                // value arrives. A value that arrives without a registered target is dropped in
                // RouteToTarget.
                _onAttributeRangeMappingDiscovered?.Invoke(this, m.TargetId);
            }
            SubscribeOne(m, _showSubscriptions);
        }
    }

    // ---------- Program MIDI-triggered selection ----------

    private void RewireProgramMidi()
    {
        if (_disposed) return;
        _programMidiSubscriptions.Dispose();
        _programMidiSubscriptions = new CompositeDisposable();

        // If no selection callback is set, nothing is wired, and the sets disposed above stay
        // empty.
        if (_selectProgramByIndex is null) return;

        var bank = _configurationStore.Current.ActiveBank;
        if (bank is null) return;

        for (var i = 0; i < bank.Programs.Count; i++)
        {
            var program = bank.Programs[i];
            if (program.MidiEventType is MidiEventType.None) continue;

            // Copied into a per-iteration local because the for-loop variable is shared by all
            // iterations. Capturing i would make every callback see the final count.
            var programIndex = i;
            // Event types outside these three cases get no subscription.
            switch (program.MidiEventType)
            {
                case MidiEventType.ControlChange:
                case MidiEventType.NoteOn:
                case MidiEventType.PitchBend:
                    {
                        var sub = _midiInput.Subscribe(
                            program.MidiEventChannel,
                            program.MidiEventType,
                            program.MidiEventId,
                            (_, value) =>
                            {
                                // Only select on non-zero values, same
                                // pattern as Group targets.
                                if (value > 0)
                                    Dispatcher.UIThread.Post(() => _selectProgramByIndex!(programIndex));
                            });
                        // Owned by the program set, so the next RewireProgramMidi or Dispose
                        // removes it.
                        _programMidiSubscriptions.Add(sub);
                        break;
                    }
            }
        }
    }

    // ---------- Per-mapping wiring ----------

    private void SubscribeOne(AutomationMapping m, CompositeDisposable target)
    {
        // A mapping whose source data is null, or whose source type is not listed, is skipped
        // without error.
        switch (m.SourceType)
        {
            case AutomationSourceType.Dmx:
                if (m.Dmx is { } dmx) WireDmx(m, dmx, target);
                break;
            case AutomationSourceType.Midi:
                if (m.Midi is { } midi) WireMidi(m, midi, target);
                break;
        }
    }

    /// <summary>
    /// DMX is continuous; we forward raw values filtered by trigger. Edge
    /// detection happens for triggered mappings (TriggerValue != null) so a
    /// fader parked at the trigger value doesn't continuously retrigger the
    /// action — the fader has to leave and re-enter the value to fire again.
    /// </summary>
    private void WireDmx(AutomationMapping mapping, DmxMappingData data, CompositeDisposable target)
    {
        ClaudeDebugLog.Write($"[AutoWiring] WireDmx '{mapping.TargetName}' u={data.Universe} ch={data.Channel} trig={data.TriggerValue?.ToString() ?? "(any)"}");
        // State is kept per subscription, so each mapping tracks its own edge. It resets to null
        // on every rewire, so the first value at the trigger after a rewire fires.
        byte? lastValue = null;
        // Captured once at subscribe time; a mapping edit rewires and so
        // replaces the subscription.
        var triggerValue = data.TriggerValue;
        var sub = _dmxInput.Subscribe(data.Universe, data.Channel, (u, value) =>
        {
            ClaudeDebugLog.Write($"[AutoWiring] DMX cb '{mapping.TargetName}' u={data.Universe} ch={data.Channel} val={value} prev={lastValue?.ToString() ?? "null"} target={triggerValue?.ToString() ?? "(any)"}");
            // Edge into the trigger value: previous value (if any) wasn't at the
            // target, current value is. Untriggered mappings always pass through.
            if (triggerValue is { } trigger)
            {
                // Example with trigger 255: the values 0, 255, 255, 200, 255 fire on the second
                // and fifth values only.
                var crossedUp = value == trigger && (lastValue is null || lastValue.Value != trigger);
                // Updated before the early return so that values off the trigger still count as
                // the previous value.
                lastValue = value;
                if (!crossedUp)
                {
                    ClaudeDebugLog.Write("[AutoWiring]   → not an edge into target, skipping");
                    return;
                }
                ClaudeDebugLog.Write($"[AutoWiring]   → edge into target ({trigger}), firing");
            }
            RouteToTarget(mapping, value);
        });
        target.Add(sub);
    }

    /// <summary>
    /// MIDI is event-driven. NoteOn forwards only non-zero velocities.
    /// PitchBend forwards every value, except for press-like targets, which
    /// fire only on a rise out of zero. Other event types are not wired.
    /// </summary>
    private void WireMidi(AutomationMapping mapping, MidiMappingData data, CompositeDisposable target)
    {
        switch (data.EventType)
        {
            case MidiEventType.NoteOn:
                var noteSub = _midiInput.Subscribe(
                    data.Channel, MidiEventType.NoteOn, data.Id,
                    (_, velocity) =>
                    {
                        // A velocity of zero is treated like a release and never reaches the
                        // target.
                        if (velocity > 0) RouteToTarget(mapping, velocity);
                    });
                target.Add(noteSub);
                break;

            case MidiEventType.PitchBend:
                if (IsPressLikeTarget(mapping.TargetKind))
                {
                    // Seed with the current value so a control already above
                    // zero doesn't fire on its next emit; only a rise out of
                    // zero reaches the target.
                    byte lastEmitted = _midiInput.GetValue(data.Channel, MidiEventType.PitchBend, data.Id);
                    var bendSub = _midiInput.Subscribe(
                        data.Channel, MidiEventType.PitchBend, data.Id,
                        (_, v) =>
                        {
                            var crossedUp = v != 0 && lastEmitted == 0;
                            lastEmitted = v;
                            // The value passed on is the first non-zero value, not a fixed press
                            // value.
                            if (crossedUp) RouteToTarget(mapping, v);
                        });
                    target.Add(bendSub);
                }
                else
                {
                    var bendValueSub = _midiInput.Subscribe(
                        data.Channel, MidiEventType.PitchBend, data.Id,
                        (_, v) => RouteToTarget(mapping, v));
                    target.Add(bendValueSub);
                }
                break;
        }
    }

    /// <summary>
    /// Group and Button targets act on a press rather than on a running value.
    /// </summary>
    private static bool IsPressLikeTarget(AutomatableKind kind)
        => kind is AutomatableKind.Group or AutomatableKind.Button;

    // ---------- Target dispatch ----------

    private void RouteToTarget(AutomationMapping mapping, byte value)
    {
        ClaudeDebugLog.Write($"[AutoWiring] RouteToTarget kind={mapping.TargetKind} name='{mapping.TargetName}' val={value} (knobTargets={_knobTargets.Count}, buttonTargets={_buttonTargets.Count})");
        switch (mapping.TargetKind)
        {
            case AutomatableKind.Knob:
                if (_knobTargets.TryGetValue(mapping.TargetName, out var knob))
                {
                    ClaudeDebugLog.Write("[AutoWiring]   → knob target HIT");
                    // The callback is posted, not invoked, so it runs later on the UI thread. The
                    // value is captured now.
                    Dispatcher.UIThread.Post(() => knob(value));
                }
                else
                {
                    ClaudeDebugLog.Write($"[AutoWiring]   → knob target MISS for '{mapping.TargetName}'");
                }
                break;

            case AutomatableKind.Group:
                // Groups toggle only on non-zero values. Zero is dropped even when a target is
                // registered.
                if (value > 0 && _groupTargets.TryGetValue(mapping.TargetId, out var group))
                    Dispatcher.UIThread.Post(group);
                break;

            case AutomatableKind.AttributeRange:
                if (_attributeRangeTargets.TryGetValue(mapping.TargetId, out var attr))
                    Dispatcher.UIThread.Post(() => attr(value));
                break;

            case AutomatableKind.Button:
                if (_buttonTargets.TryGetValue(mapping.TargetName, out var button))
                {
                    ClaudeDebugLog.Write("[AutoWiring]   → button target HIT, dispatching");
                    Dispatcher.UIThread.Post(() => { ClaudeDebugLog.Write($"[AutoWiring]   → button lambda invoking onPress for '{mapping.TargetName}'"); button(); });
                }
                else
                {
                    ClaudeDebugLog.Write($"[AutoWiring]   → button target MISS for '{mapping.TargetName}'");
                }
                break;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The rewire methods check _disposed, so a throttled event that
        // arrives late wires nothing.
        if (_disposed) return;
        _disposed = true;
        _mappingsSubscription?.Dispose();
        _stateSubscription?.Dispose();
        _globalSubscriptions.Dispose();
        _showSubscriptions.Dispose();
        _programMidiSubscriptions.Dispose();
    }
}
