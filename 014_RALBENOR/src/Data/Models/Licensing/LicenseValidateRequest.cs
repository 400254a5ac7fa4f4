using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models.Licensing;

/// <summary>
///   Request body sent to the licensing server for validation.
/// </summary>
public sealed record LicenseValidateRequest
{
  /// <summary>Hardware fingerprint of this device.</summary>
  [JsonPropertyName("hardware_id")]
  public required string HardwareId { get; init; }

  /// <summary>Voucher credited to this device.</summary>
  [JsonPropertyName("voucher_code")]
  public required string VoucherCode { get; init; }

  /// <summary>Buyer email used at checkout.</summary>
  [JsonPropertyName("email")]
  public required string Email { get; init; }

  /// <summary>Version string of the calling application.</summary>
  [JsonPropertyName("app_version")]
  public required string AppVersion { get; init; }

  /// <summary>Application channel.</summary>
  [JsonPropertyName("app_channel")]
  public required string AppChannel { get; init; }
}
