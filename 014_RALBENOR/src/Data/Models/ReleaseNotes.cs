/*
 * Release notes read from JSON: a summary plus three entry lists, each read through
 * NoteEntryListConverter, and a flag telling whether any list has entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

public sealed record ReleaseNotes(
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("features")] [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Features,
    [property: JsonPropertyName("improvements")] [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Improvements,
    [property: JsonPropertyName("fixes")] [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Fixes)
{
    /// <summary>
    /// The summary is not checked here, so a summary with three empty lists gives false.
    /// </summary>
    public bool HasContent => Features.Count > 0 || Improvements.Count > 0 || Fixes.Count > 0;
}
