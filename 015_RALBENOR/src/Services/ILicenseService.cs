/*
 * Declares the licensing contract. License tier, entitlement, app-update entitlement and
 * fixture-library entitlement are each exposed twice: once as an observable stream and once as a
 * synchronous property. Cancellable async calls validate the license, activate a voucher with an
 * email, deactivate, check server reachability and check the license.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Services;

public interface ILicenseService
{
    IObservable<LicenseTier> Tier { get; }
    IObservable<LicenseEntitlement> CurrentEntitlement { get; }
    LicenseTier CurrentTier { get; }
    /// <summary>Whether perpetual-license holders are entitled to app updates.</summary>
    IObservable<bool> AppUpdateEntitled { get; }
    bool CurrentAppUpdateEntitled { get; }
    /// <summary>Whether the fixture library is available.</summary>
    IObservable<bool> FixtureLibraryEntitled { get; }
    bool CurrentFixtureLibraryEntitled { get; }

    Task ValidateAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a success flag paired with an error message string.
    /// </summary>
    Task<(bool success, string errorMessage)> ActivateVoucherAsync(string voucherCode, string email, CancellationToken ct = default);
    Task<bool> DeactivateAsync(CancellationToken ct = default);
    Task<bool> IsServerReachableAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a validity flag paired with a reason string.
    /// </summary>
    Task<(bool valid, string reason)> CheckLicenseAsync(CancellationToken ct = default);
}
