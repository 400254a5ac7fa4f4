using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using RALBENOR.Data.Models.State;
using RALBENOR.Models;

namespace RALBENOR.Data.Services;

/// <summary>
/// State machine for the MIDI Learn workflow: arm one or more targets, capture the next
/// MIDI event, then disarm.
/// </summary>
public interface IMidiLearnService
{
    /// <summary>
    /// Emits on every arm and disarm.
    /// </summary>
    IObservable<bool> IsLearningChanged { get; }
    /// <summary>
    /// Fires after a capture binds the armed targets.
    /// </summary>
    IObservable<Unit> MidiMappingCaptured { get; }

    bool IsLearning { get; }

    /// <summary>
    /// The targets currently armed, in the order they were selected. Empty when idle.
    /// </summary>
    IReadOnlyList<LearnTarget> TargetsInLearnMode { get; }

    /// <summary>
    /// True while at least one armed target can be cleared.
    /// </summary>
    bool HasArmedClearableTargets { get; }

    /// <summary>
    /// Arms the given targets in order; IsLearning stays true until a capture or cancel.
    /// </summary>
    void BeginLearn(IEnumerable<LearnTarget> targets);
    /// <summary>
    /// Disarms without changing any mapping.
    /// </summary>
    void CancelLearn();

    /// <summary>
    /// Discards the mappings of every armed target (those with existing rules)
    /// and disarms in one gesture. Returns whether the clear happened.
    /// </summary>
    bool ClearArmedMappings();

    /// <summary>
    /// Handles a captured MIDI event for the armed targets.
    /// </summary>
    void CaptureMidiEvent(MidiEventRalbenor midiEvent);
}
