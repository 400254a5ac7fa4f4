using RALBENOR.Data.Enums;


namespace RALBENOR.Data.Models.State;


/// <summary>
/// Discriminated-union-ish wrapper for one fader endpoint binding. The entry is tagged with
/// <see cref="LiveAutomationKind"/> and carries only the populated arm (<see cref="MidiMappingData"/>,
/// <see cref="AudioBindingPayload"/>, or a VST ID). Properties for inactive arms read as zero/null — callers must
/// pattern-switch on <see cref="Kind"/> before unwrapping.
/// </summary>
public readonly record struct LiveBindEntry
{
	/// <summary>
	/// Required, so no entry can be built without a tag.
	/// </summary>
	public required LiveAutomationKind Kind { get; init; }

	/// <summary>
	/// True when the snapshot is a tombstone (clear). Reader should treat the entry as
	/// "no semantics on this kind" without needing to look at the arm fields.
	/// </summary>
	public bool IsCleared { get; init; }

	public MidiMappingData? Midi { get; init; }

	/// <summary>
	/// Zero whenever Kind is not Vst; zero can also be a real id, so check Kind first.
	/// </summary>
	public ushort VstId { get; init; }

	public AudioBindingPayload? Audio { get; init; }


	/// <summary>
	/// Each factory sets only its own arm and leaves IsCleared false, so the other arms stay at
	/// default.
	/// </summary>
	public static LiveBindEntry SetMidi(MidiMappingData d) => new() { Kind = LiveAutomationKind.Midi, Midi = d };

	public static LiveBindEntry SetVst(ushort id) => new() { Kind = LiveAutomationKind.Vst, VstId = id };

	public static LiveBindEntry SetAudio(AudioBindingPayload a) => new() { Kind = LiveAutomationKind.Audio, Audio = a };

	/// <summary>
	/// A tombstone keeps the kind so the reader knows which binding to clear, while every arm stays
	/// empty.
	/// </summary>
	public static LiveBindEntry Tombstone(LiveAutomationKind kind) => new() { Kind = kind, IsCleared = true };
}
