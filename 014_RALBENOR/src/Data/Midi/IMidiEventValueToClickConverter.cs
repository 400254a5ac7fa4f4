/*
 * Turns MIDI byte values fed to Process into single-click, double-click and click-and-hold events,
 * timed by two settable TimeSpans, and is disposable.
 */
using System;
using System.Reactive;

namespace RALBENOR.Data.Midi
{
    public interface IMidiEventValueToClickConverter : IDisposable
    {
        TimeSpan ClickAndHoldTime { get; set; }
        TimeSpan DoubleClickTime { get; set; }
        event EventHandler DoubleClick;
        event EventHandler SingleClick;
        event EventHandler ClickAndHold;
        void Process(byte midiValue);
    }
}
