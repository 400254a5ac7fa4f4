/*
 * Declares a license provider that checks hardware ids against a license, builds a management
 * link, validates the license held in app settings, and asynchronously downloads a license or
 * deactivates the machine, with both async operations cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

using RALBENOR.Data;

namespace RALBENOR.Utils.Licensing;

public interface ILicenseProvider
{
    bool HardwareIdMatchesWithLicense(IAppSettings settings);
    /// <summary>
    /// This overload compares a raw hardware id string instead of reading one from settings.
    /// </summary>
    bool HardwareIdMatchesWithLicense(string licenseHwId);
    string GetManageLicenseLink(IAppSettings settings);
    ValidatedLicense ValidateLicense(IAppSettings settings);
    Task DownloadLicenseAsync(IAppSettings settings, string licensePassword, CancellationToken cancellationToken);
    Task<ValidatedLicense> DeactivateMachineAsync(ValidatedLicense currentLicense, string voucher, string email, CancellationToken cancellationToken);
}
