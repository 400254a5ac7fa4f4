/*
 * A MIDI binding that ReactiveUI can observe. When learn mode is on and the control is selected,
 * it records the id, channel and type of an incoming event. Otherwise it passes the value of a
 * matching event to the handler given at construction. Text is recomputed through MidiUtils after
 * construction, after learning and after each value.
 */
using System;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using RALBENOR.Audio;

using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;

namespace RALBENOR.Data;

public sealed partial class MidiControl : ReactiveObject, IMidiControl
{
    readonly Action<byte> midiValueHandler;

    /// <summary>
    /// The handler is stored before Text is computed, and it is the only place values reach the
    /// target.
    /// </summary>
    public MidiControl(Action<byte> midiValueHandler)
    {
        this.midiValueHandler = midiValueHandler;

        Text = MidiUtils.GetMidiControlName(this);
    }

    /// <summary>
    /// A control with a default MidiEventType has learned nothing, so it ignores every event. A
    /// match needs the id, type and channel to be equal.
    /// </summary>
    public void OnMidiEvent(MidiEventRalbenor e)
    {
        // in midi learn mode, populate the event info of the selected control
        if (MidiLearn && IsSelected)
        {
            MidiEventId = e.Id;
            MidiEventChannel = e.Channel;
            MidiEventType = e.Type;
            UpdateAutomationInfo();
        }
        // otherwise pass the value of a matching event onto the handler
        else if (MidiEventType != default(MidiEventType) && MidiEventId == e.Id && MidiEventType == e.Type && MidiEventChannel == e.Channel)
        {
            OnMidiEvent(e.Value);
        }
    }

    /// <summary>
    /// This can be called directly with a raw value. The handler runs before Text is refreshed, so
    /// the label shows the state after the value is applied.
    /// </summary>
    public void OnMidiEvent(byte midiValue)
    {
        // pass value onto handler from here to include parameter scaling
        midiValueHandler(midiValue);

        Text = MidiUtils.GetMidiControlName(this);
    }

    public void UpdateAutomationInfo()
    {
        Text = MidiUtils.GetMidiControlName(this);
    }

    [Reactive] public partial MidiEventType MidiEventType { get; set; }
    public byte MidiEventId { get; set; }
    public byte MidiEventChannel { get; set; }

    bool midiLearn;

    public bool MidiLearn
    {
        get => midiLearn;
        // The equality check means change notification fires only on a real change.
        set
        {
            if (midiLearn == value)
                return;
            midiLearn = value;
            this.RaisePropertyChanged(nameof(MidiLearn));
        }
    }

    [Reactive] public partial bool IsSelected { get; set; }

    [Reactive] public partial string Text { get; set; }
}
