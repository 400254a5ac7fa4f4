/*
 * Wraps a MIDI message as an automation event whose equality, through the components it yields to
 * the ValueObject base, rests only on the message's Id, Type and Channel.
 */
using System.Collections.Generic;
using RALBENOR.Data;

namespace RALBENOR.Utils.Automation.Events;

public sealed class MidiEvent(MidiEventRalbenor midiEventRalbenor) : ValueObject, IAutomationEvent
{
    private readonly MidiEventRalbenor _midiEventRalbenor = midiEventRalbenor;

    public MidiEventRalbenor MidiEventRalbenor { get => _midiEventRalbenor; }

    public bool Equals(IAutomationEvent? other)
    {
        return base.Equals(other);
    }

    /// <summary>
    /// Value is left out, so two messages from one source with different values count as equal.
    /// </summary>
    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return _midiEventRalbenor.Id;
        yield return _midiEventRalbenor.Type;
        yield return _midiEventRalbenor.Channel;
    }
}
