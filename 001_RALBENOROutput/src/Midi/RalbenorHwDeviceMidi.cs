/*
 * Turns raw MIDI payloads from the hardware into MidiEventRalbenor events: each payload is logged,
 * its first byte dropped, the rest parsed by MidiConverter, and every parsed event raised through
 * MidiEvent in parse order.
 */
using System;

using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Midi;

namespace RALBENOR.Output.Midi;

internal sealed class RalbenorHwDeviceMidi : IRalbenorHwDeviceMidi, IMidiDevice, IDisposable
{
    private readonly MidiConverter converter = new();

    public event EventHandler<MidiEventRalbenor>? MidiEvent;
    public void Process(byte[] data)
    {
        SerilogLogger.Instance.LogInfo("MIDI data received: " + BitConverter.ToString(data));

        if (data.Length == 0)
        {
            return;
        }

        // Skips the leading byte; a one-byte payload leaves an empty slice for the converter.
        var subarray = data[1..];

        var midi = converter.ParseMidiData(subarray);
        
        foreach (var ralbenor in midi)
        {
            this.MidiEvent?.Invoke(this, ralbenor);
        }
    }

    #region Reline
    

    public void Dispose()
    {
        
    }
    #endregion
}
