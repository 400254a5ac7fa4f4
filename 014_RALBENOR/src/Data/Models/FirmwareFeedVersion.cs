/*
 * Maps one release entry of the firmware feed JSON, with optional schema and release notes.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

/// <summary>
/// Version and ReleaseDate stay raw strings that default to empty, and nothing here parses them.
/// </summary>
public sealed record FirmwareFeedVersion(
    [property: JsonPropertyName("version")] string Version = "",
    [property: JsonPropertyName("build")] string? Build = null,
    [property: JsonPropertyName("releaseDate")] string ReleaseDate = "",
    [property: JsonPropertyName("configSchema")] FirmwareFeedSchema? ConfigSchema = null,
    [property: JsonPropertyName("releaseNotes")] FirmwareFeedNotes? ReleaseNotes = null);
