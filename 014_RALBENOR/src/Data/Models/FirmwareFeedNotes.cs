using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

/// <summary>
/// Firmware release notes broken into standard categories.
/// </summary>
public sealed record FirmwareFeedNotes(
    [property: JsonPropertyName("summary")] string? Summary = null,
    [property: JsonPropertyName("highlights")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry>? Highlights = null,
    [property: JsonPropertyName("features")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry>? Features = null,
    [property: JsonPropertyName("improvements")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry>? Improvements = null,
    [property: JsonPropertyName("fixes")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry>? Fixes = null,
    [property: JsonPropertyName("knownIssues")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry>? KnownIssues = null);
