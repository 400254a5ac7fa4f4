using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models.Licensing;

/// <summary>
///   Error envelope returned by the licensing server.
/// </summary>
public sealed record BabylonError
{
  /// <summary>Canonical error code.</summary>
  [JsonPropertyName("error")]
  public required string Error { get; init; }

  /// <summary>Optional human-readable detail.</summary>
  [JsonPropertyName("message")]
  public string? Message { get; init; }

  /// <summary>Seconds to wait before retrying, when supplied.</summary>
  [JsonPropertyName("retry_after")]
  public int? RetryAfter { get; init; }
}
