/*
 * Holds a JSON reply whose "versions" array fills Versions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

public sealed record VersionHistoryResponse([property: JsonPropertyName("versions")] IReadOnlyList<VersionHistoryEntry> Versions);
