/*
 * Flattens an automation mapping into plain XML attributes and rebuilds it again. FromMapping
 * copies the optional MIDI and VST parts into scalar fields and writes MidiEventType.None, zeros
 * or empty strings when a part is absent. ToMapping reads those same values as "absent" and turns
 * them back into null parts. Both methods must keep these sentinels in step, or a round trip could
 * create or drop a part.
 */
using System;
using System.Xml.Serialization;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Models.Store;

[Serializable]
public sealed class AutomationMappingStore
{
    [XmlAttribute]
    public Guid TargetId { get; set; }

    [XmlAttribute]
    public AutomatableKind TargetKind { get; set; }

    [XmlAttribute]
    public string TargetName { get; set; } = string.Empty;

    [XmlAttribute]
    public string TargetPath { get; set; } = string.Empty;

    [XmlAttribute]
    public AutomationSourceType SourceType { get; set; }

    [XmlAttribute]
    public MidiEventType MidiEventType { get; set; }

    [XmlAttribute]
    public byte MidiChannel { get; set; }

    [XmlAttribute]
    public byte MidiId { get; set; }

    [XmlAttribute]
    public int VstParameterId { get; set; }

    [XmlAttribute]
    public string VstParameterName { get; set; } = string.Empty;
    public static AutomationMappingStore FromMapping(AutomationMapping mapping) =>
       new ()
       {
          TargetId = mapping.TargetId,
          TargetKind = mapping.TargetKind,
          TargetName = mapping.TargetName,
          TargetPath = mapping.TargetPath,
          SourceType = mapping.SourceType,
          MidiEventType = mapping.Midi?.EventType ?? MidiEventType.None,
          MidiChannel = mapping.Midi?.Channel ?? 0,
          MidiId = mapping.Midi?.Id ?? 0,
          VstParameterId = mapping.Vst?.ParameterId ?? 0,
          VstParameterName = mapping.Vst?.ParameterName ?? string.Empty
       };

    public AutomationMapping ToMapping()
    {
        // A MIDI part is rebuilt only when the event type is not None. Channel and id are not
        // checked, so a stored None with a nonzero channel still gives a null part.
        MidiMappingData? midi =
           this.MidiEventType != MidiEventType.None
              ? new MidiMappingData(
                 MidiEventType,
                 this.MidiChannel,
                 this.MidiId)
              : null;

      // Only a positive parameter id produces a VST part. Id 0 (what FromMapping writes for an
      // absent part) and any negative id both read back as no VST mapping. An empty name becomes
      // null.
      var vst =
         this.VstParameterId > 0
            ? new VstMappingData(
               this.VstParameterId,
               string.IsNullOrEmpty(this.VstParameterName)
                  ? null
                  : this.VstParameterName)
            : null;


        return new AutomationMapping
        {
            TargetId = this.TargetId,
            TargetKind = this.TargetKind,
            TargetName = this.TargetName,
            TargetPath = this.TargetPath,
            SourceType = this.SourceType,
            Midi = midi,
            Vst = vst
        };
    }
}
