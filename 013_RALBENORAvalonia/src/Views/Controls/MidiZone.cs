/*
 * Zones of a MIDI control: none, lower, track, or upper.
 */
namespace RALBENOR.Avalonia.Views.Controls;

public enum MidiZone { None, Lower, Track, Upper }
