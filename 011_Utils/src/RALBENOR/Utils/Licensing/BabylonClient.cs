/*
 * Talks to the license validation server over HTTP. A validate call turns the server's JSON into a
 * BabylonResult (Ok, Fail or Unreachable), a deactivate call reports success as a bool, and a HEAD
 * probe checks whether the server answers. The constructor sets up one HttpClient with a base
 * address, a 30-second timeout and a fixed Bearer header, and every call reuses it. All JSON goes
 * through one shared options object, so request and response property names come from the DTOs'
 * attributes. Validation also writes the request, the raw response and a field-by-field comparison
 * to a debug log.
 */
using System.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Utils.Licensing;

public sealed class BabylonClient : IBabylonClient
{
    // HttpClient to the validation server. BaseUrl comes from the caller; the Bearer token is fixed.
    //
    // Bearer token is sha256(AppConstraints.ApiSignature), a request-level express lane,
    // not a real auth system.

    private readonly HttpClient _http;

    public BabylonClient(IHttpClientFactory httpClientFactory, string baseUrl)
    {
        // The client comes from the factory under the name "BabylonClient", so any handler
        // configuration registered for that name applies; BaseAddress, Timeout and the header are
        // then set on this instance only.
        _http            = httpClientFactory.CreateClient("BabylonClient");
        _http.BaseAddress = new Uri(baseUrl);
        // When this 30-second limit is hit it surfaces as TaskCanceledException, which
        // ValidateAsync maps to Unreachable; IsReachableAsync stops sooner through its own token.
        _http.Timeout    = TimeSpan.FromSeconds(30);

        // Set once as a default header, so every validate, deactivate and HEAD request carries the
        // same token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            ComputeSignatureToken());
    }

    // Network errors, timeouts and malformed JSON responses are collapsed into BabylonResult.Unreachable with a message.
    public async Task<BabylonResult> ValidateAsync(LicenseValidateRequest request, CancellationToken ct = default)
    {
        try
        {
            // Serialized with the shared options so the request's attribute-defined property names
            // reach the server unchanged.
            string payload = JsonSerializer.Serialize(request, s_jsonOptions);

            ClaudeDebugLog.WriteSeparator();
            ClaudeDebugLog.Write($"=== BABYLON HTTP REQUEST ===");
            ClaudeDebugLog.Write($"  POST {_http.BaseAddress}api/ralbenor/v2/validate");
            ClaudeDebugLog.Write($"  Request body: {payload}");

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");

            // Passing ct lets the caller abort; that cancellation ends up in the
            // TaskCanceledException handler below.
            var response = await _http.PostAsync("api/ralbenor/v2/validate", content, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            ClaudeDebugLog.Write($"  HTTP {(int)response.StatusCode} {response.StatusCode}");
            ClaudeDebugLog.Write($"  Raw response body ({responseBody.Length} chars):");
            ClaudeDebugLog.Write($"  {responseBody}");

            // Only 2xx responses are parsed as an entitlement; every other status is tried as an
            // error body.
            if (response.IsSuccessStatusCode)
            {
                // Log all response fields vs. DTO fields to catch schema drift
                LogResponseFieldComparison(responseBody);

                // Throws JsonException for an empty or non-object body, which the outer handler
                // turns into Unreachable "Malformed JSON: ..."; the logging call above swallows
                // its own parse errors, so it never stops execution before this point.
                var entitlement = JsonSerializer.Deserialize<LicenseEntitlement>(responseBody, s_jsonOptions);
                // A literal JSON null body deserializes to null rather than throwing, hence this
                // separate check.
                if (entitlement is null)
                {
                    ClaudeDebugLog.Write($"  WARN: Deserialized entitlement is null");
                    return new BabylonResult.Unreachable("Server returned null entitlement.");
                }

                // Log what we stored
                LogDeserializedEntitlement(entitlement);

                ClaudeDebugLog.Write($"=== BABYLON HTTP END (OK) ===");
                return new BabylonResult.Ok(VerifiedEntitlement.FromUnverifiedResponse(entitlement));
            }

            // Non-success status -> product-level failure if the body is a BabylonError.
            try
            {
                // Any body that deserializes to a non-null BabylonError becomes a Fail verdict; a
                // null literal, or a body that throws, falls through to Unreachable.
                var err = JsonSerializer.Deserialize<BabylonError>(responseBody, s_jsonOptions);

                if (err is not null)
                {
                    ClaudeDebugLog.Write($"  Error: {err.Error} — {err.Message}");
                    ClaudeDebugLog.Write($"=== BABYLON HTTP END (FAIL) ===");
                    return new BabylonResult.Fail(err);
                }
            }
            catch { /* non-JSON error body */ }

            // Unparseable non-2xx response ==> soft failure, not a verdict
            ClaudeDebugLog.Write($"=== BABYLON HTTP END (UNREACHABLE) ===");
            // The message keeps the status and the raw body, so a 502 carrying an HTML page yields
            // "HTTP 502: <html>...".
            return new BabylonResult.Unreachable($"HTTP {(int)response.StatusCode}: {responseBody}");
        }
        catch (HttpRequestException ex)
        {
            return new BabylonResult.Unreachable(ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            // timeout or caller cancel -- both collapse to Unreachable
            return new BabylonResult.Unreachable(ex.Message);
        }
        catch (JsonException ex)
        {
            return new BabylonResult.Unreachable($"Malformed JSON: {ex.Message}");
        }
    }

    // Does not throw
    // The body carries hardware_id, voucher_code and email.
    public async Task<bool> DeactivateAsync(
        string hardwareId,
        string? voucherCode,
        string? email,
        CancellationToken ct = default)
    {
        try
        {
            // No naming policy is set on the shared options, so these snake_case member names are
            // written as they are; a null voucherCode or email is sent as JSON null.
            var bodyObj = new
            {
                hardware_id  = hardwareId,
                voucher_code = voucherCode,
                email        = email,
            };

            string payload = JsonSerializer.Serialize(bodyObj, s_jsonOptions);

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");

            var response = await _http.PostAsync("api/ralbenor/v2/deactivate", content, ct);
            // Any non-2xx status gives false; the response body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
        catch (Exception)             { return false; }
    }

    // Does not throw
    // Uses HEAD on the base address instead of hitting the validate endpoint.
    // Tighter timeout (5s) than ValidateAsync (30s).
    public async Task<bool> IsReachableAsync(CancellationToken ct = default)
    {
        try
        {
            // The linked source cancels at whichever comes first, the caller's token or 5 seconds.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(5));

            // An empty relative URI resolves to the base address itself.
            using var req = new HttpRequestMessage(HttpMethod.Head, "");

            // The status code is not checked, so any HTTP response, even 404 or 500, counts as
            // reachable; only failing to get a response returns false.
            await _http.SendAsync(req, linked.Token);
            return true;
        }
        catch { return false; }
    }

    // -- Helpers --

    // SHA-256 hash of the predefined API signature. Stable, but not secret to anyone who decompiles the binary.
    private static string ComputeSignatureToken()
    {
        // The 32 hash bytes become 64 lowercase hex characters, computed once per client in the
        // constructor.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(AppConstraints.ApiSignature));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // -- Debug logging helpers --

    // Compares the keys in a server response to the keys the DTO expects.
    // Surfaces new, unmapped fields as warnings.
    private static void LogResponseFieldComparison(string responseJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            // Keys compare ordinally and case-sensitively here, unlike the case-insensitive
            // deserializer, so a key sent as "Tier" is reported as new while "tier" is reported as
            // missing; duplicate keys collapse into one.
            var responseKeys = doc.RootElement.EnumerateObject().Select(p => p.Name).ToHashSet();

            // SYNC: These must match the [JsonPropertyName] values in LicenseEntitlement.cs
            var dtoKeys = new HashSet<string>
            {
                "tier", "update_entitled", "perpetual_earned", "perpetual_version",
                "entitlement_expiry", "payment_path", "months_paid", "offline_grace_days",
                "message", "order_date", "last_payment_date", "next_payment_date",
                "auto_renew", "first_name", "last_name", "subscription_status",
                "device_slot", "device_slots_used", "device_slots_total", "payload",
            };

            // For a response with keys tier and foo, newKeys is [foo] and missingKeys holds the
            // other 19 of the 20 DTO names.
            var newKeys     = responseKeys.Except(dtoKeys).ToList();
            var missingKeys = dtoKeys.Except(responseKeys).ToList();

            if (newKeys.Count > 0)
                ClaudeDebugLog.Write($"  *** NEW UNMAPPED FIELDS from Babylon: {string.Join(", ", newKeys)}");
            else
                ClaudeDebugLog.Write($"  All response fields mapped to DTO (no new fields)");

            if (missingKeys.Count > 0)
                ClaudeDebugLog.Write($"  Fields in DTO but absent from response: {string.Join(", ", missingKeys)}");

            ClaudeDebugLog.Write($"  Response has {responseKeys.Count} fields, DTO maps {dtoKeys.Count}");
        }
        catch (Exception ex)
        {
            // Catches every exception, including the one EnumerateObject throws on a non-object
            // root, so this logging never changes the validation outcome.
            ClaudeDebugLog.Write($"  Failed to parse response for field comparison: {ex.Message}");
        }
    }

    // Logs every field on the deserialized LicenseEntitlement so you can see exactly what survived the JSON round-trip.
    private static void LogDeserializedEntitlement(LicenseEntitlement e)
    {
        ClaudeDebugLog.Write($"  --- Deserialized entitlement (what we stored) ---");
        ClaudeDebugLog.Write($"    tier: {e.Tier}");
        ClaudeDebugLog.Write($"    update_entitled: {e.UpdateEntitled}");
        ClaudeDebugLog.Write($"    perpetual_earned: {e.PerpetualEarned}");
        ClaudeDebugLog.Write($"    perpetual_version: {e.PerpetualVersion ?? "(null)"}");
        // Dates use the "O" round-trip format, so offset and fractional seconds are shown in full.
        ClaudeDebugLog.Write($"    entitlement_expiry: {e.EntitlementExpiry?.ToString("O") ?? "(null)"}");
        ClaudeDebugLog.Write($"    payment_path: {e.PaymentPath ?? "(null)"}");
        ClaudeDebugLog.Write($"    months_paid: {e.MonthsPaid}");
        ClaudeDebugLog.Write($"    offline_grace_days: {e.OfflineGraceDays}");
        ClaudeDebugLog.Write($"    message: {e.Message ?? "(null)"}");
        ClaudeDebugLog.Write($"    order_date: {e.OrderDate?.ToString("O") ?? "(null)"}");
        ClaudeDebugLog.Write($"    last_payment_date: {e.LastPaymentDate?.ToString("O") ?? "(null)"}");
        ClaudeDebugLog.Write($"    next_payment_date: {e.NextPaymentDate?.ToString("O") ?? "(null)"}");
        ClaudeDebugLog.Write($"    auto_renew: {e.AutoRenew}");
        ClaudeDebugLog.Write($"    first_name: {e.FirstName ?? "(null)"}");
        ClaudeDebugLog.Write($"    last_name: {e.LastName ?? "(null)"}");
        ClaudeDebugLog.Write($"    subscription_status: {e.SubscriptionStatus ?? "(null)"}");
        // device_slot is nullable; null here means the server didn't assign this device a slot
        ClaudeDebugLog.Write($"    device_slot: {e.DeviceSlot?.ToString() ?? "(null — no slot assigned for this hardware id)"}");
        ClaudeDebugLog.Write($"    device_slots_used: {e.DeviceSlotsUsed}");
        ClaudeDebugLog.Write($"    device_slots_total: {e.DeviceSlotsTotal}");
        // Only the payload's length is logged, not its contents.
        ClaudeDebugLog.Write($"    payload: {(e.Payload is not null ? $"{e.Payload.Length} chars" : "(null)")}");
        ClaudeDebugLog.Write($"  --- End deserialized entitlement ---");
    }

    // -- Static --

    // Shared so the JsonPropertyName mapping in LicenseEntitlement / LicenseValidateRequest is the single source. Case-insensitive as a fallback in case the server ever changes property casing.
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new BooleanJsonConverter() },
    };
}
