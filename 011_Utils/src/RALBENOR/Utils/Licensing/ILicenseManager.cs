/*
 * Declares the license manager contract, which raises property-change notifications and exposes
 * the full-license grace and demo periods and a settable policy. It creates a provider per
 * voucher, deactivates machines, and softly validates a voucher, email and key at a caller-given
 * time.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

using RALBENOR.Data;
using RALBENOR.Utils.Licensing;

using License = RALBENOR.Data.License;

namespace RALBENOR.Utils.Licensing;

public interface ILicenseManager: INotifyPropertyChanged
{
    TimeSpan FullLicenseGracePeriod { get; }
    TimeSpan DemoLicensePeriod { get; }
    Task<License?> DeactivateMachine(string voucher, string email);
    ILicenseProvider CreateLicenseProvider(string voucher);
    LicensePolicyType LicensePolicy { get; set; }
    Task<License?> ValidateSoft(string voucherCode, string email, string key, DateTimeOffset now);
}
