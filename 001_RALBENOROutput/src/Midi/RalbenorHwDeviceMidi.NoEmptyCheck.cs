/*
 * Logs each raw message as hex, drops its first byte, and raises MidiEvent once for every event
 * the converter parses from the remaining bytes.
 */
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Midi;
using System;

namespace RALBENOR.Output.Midi
{
    sealed class RalbenorHwDeviceMidi : IRalbenorHwDeviceMidi
    {
        readonly MidiConverter _midiConverter = new MidiConverter();

        public event EventHandler<MidiEventRalbenor> MidiEvent;

        public void Process(byte[] message)
        {
            SerilogLogger.Instance.LogInfo($"RalbenorHwDeviceMidi: {BitConverter.ToString(message)}");
            foreach (var e in _midiConverter.ParseMidiData(message[1..]))
                MidiEvent?.Invoke(this, e);
        }

        public void Dispose()
        {
        }
    }
}
