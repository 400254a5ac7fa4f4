using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models.Licensing;

/// <summary>
///   The licensing server's response body on a successful validation.
/// </summary>
public sealed record LicenseEntitlement
{
  /// <summary>Licence tier identifier.</summary>
  [JsonPropertyName("tier")]
  public required string Tier { get; init; }

  /// <summary>Whether the current entitlement permits receiving application updates.</summary>
  [JsonPropertyName("update_entitled")]
  public bool UpdateEntitled { get; init; }

  /// <summary>Whether the perpetual fallback has been earned.</summary>
  [JsonPropertyName("perpetual_earned")]
  public bool PerpetualEarned { get; init; }

  /// <summary>Highest application version the perpetual fallback unlocks.</summary>
  [JsonPropertyName("perpetual_version")]
  public string? PerpetualVersion { get; init; }

  /// <summary>Server-issued expiry of this entitlement.</summary>
  [JsonPropertyName("entitlement_expiry")]
  public DateTimeOffset? EntitlementExpiry { get; init; }

  /// <summary>String identifying the voucher consumption path.</summary>
  [JsonPropertyName("payment_path")]
  public string? PaymentPath { get; init; }

  /// <summary>Total paid months credited to this device.</summary>
  [JsonPropertyName("months_paid")]
  public int MonthsPaid { get; init; }

  /// <summary>Number of days the cached entitlement remains valid offline.</summary>
  [JsonPropertyName("offline_grace_days")]
  public int OfflineGraceDays { get; init; }

  /// <summary>Optional server-supplied notice.</summary>
  [JsonPropertyName("message")]
  public string? Message { get; init; }

  /// <summary>Order date, when supplied.</summary>
  [JsonPropertyName("order_date")]
  public DateTimeOffset? OrderDate { get; init; }

  /// <summary>Date of the most recent successful payment, when supplied.</summary>
  [JsonPropertyName("last_payment_date")]
  public DateTimeOffset? LastPaymentDate { get; init; }

  /// <summary>Date the next payment is due, when supplied.</summary>
  [JsonPropertyName("next_payment_date")]
  public DateTimeOffset? NextPaymentDate { get; init; }

  /// <summary>Whether the subscription has auto-renewal enabled.</summary>
  [JsonPropertyName("auto_renew")]
  public bool AutoRenew { get; init; }

  /// <summary>Buyer first name, when supplied.</summary>
  [JsonPropertyName("first_name")]
  public string? FirstName { get; init; }

  /// <summary>Buyer last name, when supplied.</summary>
  [JsonPropertyName("last_name")]
  public string? LastName { get; init; }

  /// <summary>Subscription status.</summary>
  [JsonPropertyName("subscription_status")]
  public string? SubscriptionStatus { get; init; }

  /// <summary>Slot index assigned to this device, when applicable.</summary>
  [JsonPropertyName("device_slot")]
  public int? DeviceSlot { get; init; }

  /// <summary>Total devices currently bound.</summary>
  [JsonPropertyName("device_slots_used")]
  public int DeviceSlotsUsed { get; init; }

  /// <summary>Maximum devices permitted under this entitlement.</summary>
  [JsonPropertyName("device_slots_total")]
  public int DeviceSlotsTotal { get; init; }

  /// <summary>Envelope version tag.</summary>
  [JsonPropertyName("payload")]
  public string? Payload { get; init; }
}
