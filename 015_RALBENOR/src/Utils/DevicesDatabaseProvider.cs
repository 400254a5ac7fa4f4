using System;
using RALBENOR.Data;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

/// <summary>
/// Where fixture library updates come from: the cloud, reached with the licence voucher and
/// e-mail the user stored in the settings.
/// </summary>
public sealed class DevicesDatabaseProvider : IDevicesDatabaseProvider
{
    private readonly IInternetProvider internetProvider;
    private readonly IFilesystemProvider filesystemProvider;
    private readonly IAppSettings appSettings;

    public DevicesDatabaseProvider(IInternetProvider internetProvider, IFilesystemProvider filesystemProvider, IAppSettings appSettings)
    {
        this.internetProvider = internetProvider ?? throw new ArgumentNullException(nameof(internetProvider));
        this.filesystemProvider = filesystemProvider ?? throw new ArgumentNullException(nameof(filesystemProvider));
        this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
    }

    /// <summary>Both the voucher and the e-mail must be stored; either missing blocks a download.</summary>
    public bool RalvoVoCredentialsAreValid =>
        !string.IsNullOrWhiteSpace(appSettings.LicenseVoucher) && !string.IsNullOrWhiteSpace(appSettings.LicenseEmail);
}
