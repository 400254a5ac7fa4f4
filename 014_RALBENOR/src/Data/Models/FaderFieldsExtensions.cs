using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models;

/// <summary> Per-field copy of a <see cref="FaderProgramData"/> or <see cref="FaderState"/> honouring a
/// <see cref="FaderFields"/> mask, plus the per-kind set of fields the user actually edited. </summary>
public static class FaderFieldsExtensions
{
    /// <summary> The fields that belong to the fader's value kind: live value, lock, invert and range. </summary>
    private const FaderFields TouchUiEditableFields =
        FaderFields.Value | FaderFields.IsLocked | FaderFields.Inverted | FaderFields.Range;

    /// <summary> Kinds paired with their corresponding editable <see cref="FaderFields"/> bit. </summary>
    private static readonly (FaderFields Field, AttributeKind Kind)[] AttributeFieldMap =
    [
        (FaderFields.Midi, AttributeKind.MidiBinding),
        (FaderFields.Vst, AttributeKind.VstBinding),
        (FaderFields.Audio, AttributeKind.AudioBinding),
    ];

    /// <summary> Yields every kind whose underlying fields are touched per the mask. </summary>
    public static IEnumerable<AttributeKind> TouchedKinds(this FaderFields fields, AttributeKind valueKind)
    {
        // Any one of value, lock, invert or range reports the value kind once, so a mask touching
        // several of them still yields it a single time, and always before the binding kinds.
        if ((fields & TouchUiEditableFields) != 0)
            yield return valueKind;
        // Binding kinds follow in the fixed MIDI, VST, audio order of the map; an empty mask
        // yields nothing at all.
        foreach ((FaderFields field, AttributeKind kind) in AttributeFieldMap)
            if ((fields & field) != 0)
                yield return kind;
    }

    /// <summary> Returns a copy of the mask with every field that isn't reachable from the kinds selected
    /// by <paramref name="keepsKind"/> cleared. </summary>
    public static FaderFields OnlyKinds(this FaderFields fields, AttributeKind valueKind, Func<AttributeKind, bool> keepsKind)
    {
        // The value kind contributes only the value, lock, invert and range bits, so clearing it
        // drops all four together even when the caller asked for just one of them.
        FaderFields allowed = keepsKind(valueKind) ? fields & TouchUiEditableFields : 0;
        foreach ((FaderFields field, AttributeKind kind) in AttributeFieldMap)
            if (keepsKind(kind))
                allowed |= fields & field;
        // The result is always a subset of the input mask; bits outside the value fields and the
        // three binding bits are dropped even when every kind is kept.
        return allowed;
    }

    /// <summary> Returns a copy of <paramref name="current"/> with each declared field
    /// overwritten from the matching field of <paramref name="source"/>, leaving all other
    /// fields at their current values. </summary>
    public static FaderProgramData CopyFrom(this FaderProgramData current, FaderProgramData source, FaderFields fields) => current with
    {
        Value = fields.Has(FaderFields.Value) ? source.Value : current.Value,
        IsLocked = fields.Has(FaderFields.IsLocked) ? source.IsLocked : current.IsLocked,
        Inverted = fields.Has(FaderFields.Inverted) ? source.Inverted : current.Inverted,

        MidiEventType = fields.Has(FaderFields.Midi) ? source.MidiEventType : current.MidiEventType,
        MidiEventChannel = fields.Has(FaderFields.Midi) ? source.MidiEventChannel : current.MidiEventChannel,
        MidiEventId = fields.Has(FaderFields.Midi) ? source.MidiEventId : current.MidiEventId,

        VstId = fields.Has(FaderFields.Vst) ? source.VstId : current.VstId,

        SoundLevel = fields.Has(FaderFields.Audio) ? source.SoundLevel : current.SoundLevel,
        SoundAttack = fields.Has(FaderFields.Audio) ? source.SoundAttack : current.SoundAttack,
        SoundRelease = fields.Has(FaderFields.Audio) ? source.SoundRelease : current.SoundRelease,
        SoundBandIndex = fields.Has(FaderFields.Audio) ? source.SoundBandIndex : current.SoundBandIndex,
    };

    /// <summary> See <see cref="CopyFrom(FaderProgramData, FaderProgramData, FaderFields)"/>. </summary>
    public static FaderState CopyFrom(this FaderState current, FaderState source, FaderFields fields) => current with
    {
        Value = fields.Has(FaderFields.Value) ? source.Value : current.Value,
        IsLocked = fields.Has(FaderFields.IsLocked) ? source.IsLocked : current.IsLocked,
        Inverted = fields.Has(FaderFields.Inverted) ? source.Inverted : current.Inverted,

        Minimum = fields.Has(FaderFields.Range) ? source.Minimum : current.Minimum,
        Maximum = fields.Has(FaderFields.Range) ? source.Maximum : current.Maximum,
        LowerBound = fields.Has(FaderFields.Range) ? source.LowerBound : current.LowerBound,
        UpperBound = fields.Has(FaderFields.Range) ? source.UpperBound : current.UpperBound,

        MidiEventType = fields.Has(FaderFields.Midi) ? source.MidiEventType : current.MidiEventType,
        MidiEventChannel = fields.Has(FaderFields.Midi) ? source.MidiEventChannel : current.MidiEventChannel,
        MidiEventId = fields.Has(FaderFields.Midi) ? source.MidiEventId : current.MidiEventId,

        VstId = fields.Has(FaderFields.Vst) ? source.VstId : current.VstId,

        SoundLevel = fields.Has(FaderFields.Audio) ? source.SoundLevel : current.SoundLevel,
        SoundAttack = fields.Has(FaderFields.Audio) ? source.SoundAttack : current.SoundAttack,
        SoundRelease = fields.Has(FaderFields.Audio) ? source.SoundRelease : current.SoundRelease,
        SoundBandIndex = fields.Has(FaderFields.Audio) ? source.SoundBandIndex : current.SoundBandIndex,
    };

    /// <summary> Returns whether any bit of <paramref name="flag"/> is set in <paramref name="fields"/>. </summary>
    private static bool Has(this FaderFields fields, FaderFields flag) => (fields & flag) != 0;
}
