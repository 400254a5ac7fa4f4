/*
 * Licence server calls: validating a request into a BabylonResult, deactivating a hardware id with
 * an optional voucher code or email, and checking reachability, all cancellable.
 */
using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Utils.Licensing;

/// <summary>Client of the licence server (validate, deactivate, reachability).</summary>
public interface IBabylonClient
{
    Task<BabylonResult> ValidateAsync(LicenseValidateRequest request, CancellationToken ct = default);

    Task<bool> DeactivateAsync(string hardwareId, string? voucherCode, string? email, CancellationToken ct = default);

    Task<bool> IsReachableAsync(CancellationToken ct = default);
}
