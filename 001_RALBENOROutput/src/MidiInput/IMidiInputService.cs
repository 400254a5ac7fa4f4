using System;
using RALBENOR.Data;

namespace RALBENOR.Output.MidiInput;

/// <summary>
/// Subscribable MIDI input source. Wtyczki consume event values via Subscribe.
/// Values stored per (channel, type, id) triple, forwarded only on change.
/// </summary>
public interface IMidiInputService : IDisposable
{
    /// <summary>
    /// Values are keyed by the channel, type and id triple; call HasValue first, because GetValue
    /// cannot tell a stored zero from a value that was never received.
    /// </summary>
    byte   GetValue( byte channel, MidiEventType type, byte id );
    bool   HasValue( byte channel, MidiEventType type, byte id );
    /// <summary>
    /// The callback fires only when the stored value changes; dispose the returned token to
    /// unsubscribe.
    /// </summary>
    IDisposable Subscribe( byte channel, MidiEventType type, byte id, Action<byte, byte> onChange );

    /// <summary>
    /// Per-channel message rate in events per second (averaged over ~1 s window).
    /// Index 0..15 corresponds to MIDI channel 1..16.
    /// </summary>
    double GetChannelRate( byte channel );

    /// <summary>
    /// Total messages received across all channels, events per second (~1 s window).
    /// </summary>
    double MessagesPerSecond { get; }

    /// <summary>
    /// Observable of all events after CC-stream filtering. Subscribers receive every event
    /// even if it doesn't change a stored value — used by consoles that care about edges
    /// (e.g., momentary buttons) rather than current state.
    /// </summary>
    System.IObservable<MidiEventRalbenor> MessageReceived { get; }

    /// <summary>
    /// Routes events from the given source. Any current source is stopped first.
    /// </summary>
    void SetSource( IMidiMessageSource source );
}
