/*
 * Extends the license provider with a demo license built from a supplied time and a readable
 * hardware id. It adds request, download and user-validation operations, all cancellable, that
 * return the raw response strings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.Licensing;

public interface IOfflineLicenseProvider: ILicenseProvider
{
    ValidatedLicense CreateDemoLicense(DateTime now);
    Task<string> DownloadLicenseStringAsync(string voucherCode, string email, CancellationToken cancellationToken);
    string GetHardwareId();
    Task<string> SendLicenseRequestAsync(string path, string voucherCode, string email, CancellationToken cancellationToken);
    /// <summary>
    /// This overload sends already serialized data to a relative path.
    /// </summary>
    Task<string> SendLicenseRequestAsync(string relativePath, string data, CancellationToken cancellationToken);
    Task<string> SendValidateUserRequestAsync(string email, string password, CancellationToken cancellationToken);
}
