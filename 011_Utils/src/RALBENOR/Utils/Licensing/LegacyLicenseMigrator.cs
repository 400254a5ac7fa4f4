/*
 * Turns legacy voucher settings into a cached entitlement. When both a voucher and an email are
 * present, it validates them with this machine's hardware id and, on Ok, saves the entitlement
 * with both timestamps set to now before returning it. Every other outcome returns null and saves
 * nothing.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.Licensing;
using Serilog;

namespace RALBENOR.Utils.Licensing;

public static class LegacyLicenseMigrator
{
    public static async Task<LicenseEntitlement?> TryMigrateAsync(
        IAppSettings appSettings,
        IBabylonClient babylon,
        IEntitlementCache cache,
        IHardwareIdProvider hwId,
        CancellationToken ct = default)
    {
        bool hasOfflineBlob = !string.IsNullOrWhiteSpace(appSettings.LicenseOffline);
        string? voucher = appSettings.LicenseVoucher;
        string? email = appSettings.LicenseEmail;
        bool hasVoucher = !string.IsNullOrWhiteSpace(voucher) && !string.IsNullOrWhiteSpace(email);

        if (!hasOfflineBlob && !hasVoucher)
            return null;

        // An offline blob without a voucher and an email still returns null; only the voucher path
        // migrates.
        if (!hasVoucher)
            return null;

        var request = new LicenseValidateRequest
        {
            HardwareId = hwId.GetHardwareId(),
            VoucherCode = voucher,
            Email = email,
            AppVersion = appSettings.ApplicationVersionNumber ?? "13.13.13.13",
            AppChannel = "stable",
        };

        BabylonResult result = await babylon.ValidateAsync(request, ct).ConfigureAwait(false);

        // Fail and Unreachable are treated alike: nothing is cached.
        if (result is not BabylonResult.Ok ok)
            return null;

        // Both timestamps get the same UTC instant, so the cache's grace window starts at the
        // moment of migration.
        var now = DateTimeOffset.UtcNow;
        var cached = new CachedEntitlement
        {
            Entitlement = ok.Entitlement,
            HardwareId = hwId.GetHardwareId(),
            ServerTimestamp = now,
            LocalTimestamp = now,
        };

        cache.Save(cached);
        return ok.Entitlement;
    }
}
