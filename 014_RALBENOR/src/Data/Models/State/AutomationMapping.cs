/*
 * Immutable record tying one automation target, given by Guid, kind, name and path, to a source
 * type and optional MIDI, VST and DMX detail records.
 */
namespace RALBENOR.Data.Models.State;

public sealed record AutomationMapping
{
    public Guid TargetId { get; init; }

    public AutomatableKind TargetKind { get; init; }

    public string TargetName { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public AutomationSourceType SourceType { get; init; }

    /// <summary>
    /// Nothing here links SourceType to which detail record is set, so any or all of the three may
    /// be null.
    /// </summary>
    public MidiMappingData? Midi { get; init; }

    public VstMappingData? Vst { get; init; }

    public DmxMappingData? Dmx { get; init; }
}
