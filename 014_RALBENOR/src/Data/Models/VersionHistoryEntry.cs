/*
 * One version's history record mapped from JSON; every field has a default, so a missing property
 * keeps an empty string, false or null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

public sealed record VersionHistoryEntry(
    [property: JsonPropertyName("version")] string Version = "",
    [property: JsonPropertyName("channel")] string Channel = "",
    [property: JsonPropertyName("releaseDate")] string ReleaseDate = "",
    [property: JsonPropertyName("releaseNotes")] ReleaseNotes? ReleaseNotes = null,
    [property: JsonPropertyName("showPopup")] bool ShowPopup = false,
    [property: JsonPropertyName("testingNotes")] TestingNotes? TestingNotes = null,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags = null)
{
    /// <summary>
    /// Left out of JSON; null Tags count as zero, so a null or empty list both give false.
    /// </summary>
    [JsonIgnore]
    public bool HasTags => (Tags?.Count ?? 0) > 0;
}
