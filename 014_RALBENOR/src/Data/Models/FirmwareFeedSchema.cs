/*
 * Maps a config schema entry in the firmware feed JSON; any field missing from the JSON keeps its
 * empty or zero default.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models;

public sealed record FirmwareFeedSchema(
    [property: JsonPropertyName("hash")] string Hash = "",
    [property: JsonPropertyName("file")] string File = "",
    [property: JsonPropertyName("sizeBytes")] long SizeBytes = 0,
    [property: JsonPropertyName("sha256")] string Sha256 = "");
