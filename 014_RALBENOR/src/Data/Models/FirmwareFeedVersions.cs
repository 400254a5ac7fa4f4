/*
 * Root of the firmware feed JSON: a "versions" array, or null when the key is absent.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

public sealed record FirmwareFeedVersions(
    [property: JsonPropertyName("versions")] IReadOnlyList<FirmwareFeedVersion>? Versions = null);
