/*
 * Builds localizable descriptions of MIDI, audio-trigger and VST-parameter automation events. Each
 * event has a ...Text method that returns a ReviewText carrying the text formatted in the current
 * culture, a lookup key and its argument texts. The string overloads resolve that ReviewText
 * through a caller-supplied localize function, which Adapt wraps first.
 */
using System.Globalization;
using RALBENOR.Audio;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Models;

/// <summary>
///   Phrase builder for automation-event descriptions.
/// </summary>
public static class AutomationText
{
	/// <summary>
	/// Built-in names for the first four trigger indexes, used only when the audio config has no
	/// named trigger at that index.
	/// </summary>
	static readonly ReviewText TriggerSub = new("Sub", "Sub", null);
	static readonly ReviewText TriggerLow = new("Low", "Low", null);
	static readonly ReviewText TriggerMid = new("Mid", "Mid", null);
	static readonly ReviewText TriggerHi = new("Hi", "Hi", null);

	public static ReviewText MidiText(MidiEventType eventType, byte channel, byte id)
	{
		var kind = eventType switch
		{
			MidiEventType.CC => "CC",
			MidiEventType.NoteOn => "Note",
			MidiEventType.NoteOff => "NoteOff",
			_ => eventType.ToString(),
		};
		// The channel byte is shown plus one, so channel 0 appears as "Ch 1", while the id is
		// shown unchanged.
		return Phrase("AutomationMidiDetails", "{0} {1}, Ch {2}", Literal(kind), Literal(id), Literal(channel + 1));
	}

	public static ReviewText AudioText(AudioConfig? config, int triggerIndex, int level)
	{
		// A trigger name from the config wins, and a null config or a missing trigger falls
		// through to the index switch, where for example index 5 becomes "Trigger 5".
		var name = config?.FindTriggerByIndex(triggerIndex)?.Name;
		var triggerName = name != null
			? ReviewText.Literal(name)
			: triggerIndex switch
			{
				0 => TriggerSub,
				1 => TriggerLow,
				2 => TriggerMid,
				3 => TriggerHi,
				_ => Phrase("AutomationTriggerFallback", "Trigger {0}", Literal(triggerIndex)),
			};
		// The level is shown with a percent sign appended, so level 80 reads as "80%".
		return Phrase("AutomationAudioDetails", "{0}, {1}%", triggerName, Literal(level));
	}

	public static ReviewText VstText(int vstId)
		=> Phrase("AutomationVstParam", "Param {0}", Literal(vstId));

	public static string Midi(MidiEventType eventType, byte channel, byte id, Func<string, string> localize)
		=> MidiText(eventType, channel, id).Resolve(Adapt(localize));

	public static string Audio(AudioConfig? config, int triggerIndex, int level, Func<string, string> localize)
		=> AudioText(config, triggerIndex, level).Resolve(Adapt(localize));

	public static string Vst(int vstId, Func<string, string> localize)
		=> VstText(vstId).Resolve(Adapt(localize));

	/// <summary>
	/// Formats the invariant text in the current culture from each argument's own Text, and keeps
	/// the key and the arguments so Resolve can rebuild the phrase in another language.
	/// </summary>
	static ReviewText Phrase(string key, string format, params ReviewText[] args)
		=> new(string.Format(CultureInfo.CurrentCulture, format,
			Array.ConvertAll(args, a => (object)a.Text)), key, args);

	/// <summary>
	/// A null conversion result becomes an empty literal.
	/// </summary>
	static ReviewText Literal(object value)
		=> ReviewText.Literal(Convert.ToString(value, CultureInfo.CurrentCulture) ?? "");

	// Loc.Resolve falls back to the input key when the value is missing; ReviewText.Resolve
	// expects null in that case so it can fall back to invariant. Bridge the two.
	static Func<string, string> Adapt(Func<string, string> resolve)
		=> key =>
		{
			var resolved = resolve(key);
			// A result equal to its key, such as "AutomationVstParam" coming back unchanged, is
			// treated as not found.
			return resolved == key ? null! : resolved;
		};
}
