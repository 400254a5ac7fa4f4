using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

/// <summary>
/// Record of three optional note lists stored in JSON as focusAreas, knownIssues and
/// technicalChanges, each read and written through a custom list converter.
/// </summary>
public sealed record TestingNotes(
    [property: JsonPropertyName("focusAreas"), JsonConverter(typeof(NoteEntryListConverter))]
    IReadOnlyList<NoteEntry>? FocusAreas = null,
    [property: JsonPropertyName("knownIssues"), JsonConverter(typeof(NoteEntryListConverter))]
    IReadOnlyList<NoteEntry>? KnownIssues = null,
    [property: JsonPropertyName("technicalChanges"), JsonConverter(typeof(NoteEntryListConverter))]
    IReadOnlyList<NoteEntry>? TechnicalChanges = null)
{
	/// <summary>
	/// Kept out of JSON; true when any list is non-null and non-empty.
	/// </summary>
	[JsonIgnore]
	public bool HasContent => FocusAreas is { Count: > 0 } || KnownIssues is { Count: > 0 } || TechnicalChanges is { Count: > 0 };
}
