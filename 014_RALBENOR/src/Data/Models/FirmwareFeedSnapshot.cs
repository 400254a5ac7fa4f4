using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

/// <summary>
/// Snapshot of remote firmware feed documents. <see cref="Stable"/> is
/// optional because an endpoint can publish archive history without a stable
/// manifest.
/// </summary>
public sealed record FirmwareFeedSnapshot(
    FirmwareFeedManifest? Stable,
    IReadOnlyList<FirmwareFeedVersion> Versions);

/// <summary>
/// Firmware manifest published by update endpoints.
/// </summary>
/// <param name="Product">Firmware product family.</param>
/// <param name="Channel">Release channel, such as stable.</param>
/// <param name="DisplayVersion">User-visible firmware version.</param>
/// <param name="Build">Optional firmware build identifier for same-version refreshes.</param>
/// <param name="Firmware">Firmware image metadata.</param>
/// <param name="ConfigSchema">Firmware-owned schema metadata.</param>
/// <param name="ReleaseNotes">Optional release-notes metadata.</param>
public sealed record FirmwareFeedManifest(
    [property: JsonPropertyName("product")] string Product = "",
    [property: JsonPropertyName("channel")] string Channel = "",
    [property: JsonPropertyName("displayVersion")] string DisplayVersion = "",
    [property: JsonPropertyName("build")] string? Build = null,
    [property: JsonPropertyName("firmware")] FirmwareFeedFile? Firmware = null,
    [property: JsonPropertyName("configSchema")] FirmwareFeedSchema? ConfigSchema = null,
    [property: JsonPropertyName("releaseNotes")] FirmwareFeedNotes? ReleaseNotes = null);

/// <summary>
/// File metadata shared by firmware, schema, and notes sections.
/// </summary>
/// <param name="File">Relative or absolute URL for the published file.</param>
/// <param name="SizeBytes">File size in bytes.</param>
/// <param name="Sha256">Lower-case SHA-256 checksum for the published file.</param>
public sealed record FirmwareFeedFile(
    [property: JsonPropertyName("file")] string File = "",
    [property: JsonPropertyName("sizeBytes")] long SizeBytes = 0L,
    [property: JsonPropertyName("sha256")] string Sha256 = "");
