using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models.Licensing;

/// <summary>
///   Cache envelope pairing an entitlement with two timestamps and the device
///   fingerprint it was issued for.
/// </summary>
public sealed record CachedEntitlement
{
  /// <summary>The cached license entitlement.</summary>
  [JsonPropertyName("entitlement")]
  public required LicenseEntitlement Entitlement { get; init; }

  /// <summary>Server-reported timestamp at which this entitlement was issued.</summary>
  [JsonPropertyName("server_timestamp")]
  public DateTimeOffset ServerTimestamp { get; init; }

  /// <summary>Local wallclock at which this entitlement was persisted to cache.</summary>
  [JsonPropertyName("local_timestamp")]
  public DateTimeOffset LocalTimestamp { get; init; }

  /// <summary>Hardware fingerprint of the device that requested this entitlement.</summary>
  [JsonPropertyName("hardware_id")]
  public required string HardwareId { get; init; }
}
