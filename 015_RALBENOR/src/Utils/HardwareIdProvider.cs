using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using DeviceId;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;

namespace RALBENOR.Utils
{
    /// <summary>
    /// Default implementation for retrieving hardware/rental license identifiers.
    /// </summary>
    public sealed class HardwareIdProvider : IHardwareIdProvider
    {
        private readonly Lazy<string> hardwareIdLazy;
        private readonly IRalbenorLogger logger;
        private readonly IHardwareIdProvider? gitHubHardwareIdProvider;
        private readonly IAppSettings appSettings;

        /// <summary>
        /// Initializes a new instance of <see cref="HardwareIdProvider"/>.
        /// </summary>
        /// <param name="gitHubHardwareIdProvider">Nested provider used to obtain a hardware identifier.</param>
        /// <param name="logger"><see cref="IRalbenorLogger"/> instance used for diagnostics.</param>
        /// <param name="appSettings">Application settings instance used to persist identifiers.</param>
        public HardwareIdProvider(IHardwareIdProvider? gitHubHardwareIdProvider, IRalbenorLogger logger, IAppSettings appSettings)
        {
            // The parameter is declared nullable but null is rejected, so the property below can
            // return it without a null check.
            this.gitHubHardwareIdProvider = gitHubHardwareIdProvider ?? throw new ArgumentNullException(nameof(gitHubHardwareIdProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

            // ExecutionAndPublication runs calculateHardwareId at most once even under concurrent
            // callers, so a fallback GUID is generated and persisted only once per instance.
            hardwareIdLazy = new Lazy<string>(calculateHardwareId, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        private IRalbenorLogger Logger => logger;

        private IHardwareIdProvider GitHubLicenseProviderProvider => gitHubHardwareIdProvider;

        private IAppSettings Appsettings => appSettings;

        /// <summary>
        /// Attempts to read a hardware id from underlying provider, falling back to persisted id or a generated GUID.
        /// </summary>
        /// <returns>Hardware identifier string.</returns>
        private string? tryGetHardwareId()
        {
            string? result = null;

            try
            {
                result = GitHubLicenseProviderProvider.GetHardwareId();
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                Logger.LogInfo("Error on getting HardwareId: " + exception.Message);
                
                // Reuses the persisted id when present so the identifier stays stable across
                // failures; only a first failure creates a new random GUID.
                result = !string.IsNullOrEmpty(Appsettings.LegacyHardwareId)
                    ? Appsettings.LegacyHardwareId
                    : Guid.NewGuid().ToString();

                // Persisting the fallback means the next failing start returns the same value
                // instead of a fresh GUID.
                Appsettings.LegacyHardwareId = result;
            }

            return result;
        }

        private string? calculateHardwareId()
        {
            // A rental license skips hardware detection entirely and uses the stored id;
            // IsRentalLicenseByAppSettings guarantees it is non-empty here.
            string? result = IsRentalLicenseByAppSettings(Appsettings) ? Appsettings.LegacyHardwareId! : tryGetHardwareId();

            // The result is logged once, since the lazy value is computed once per instance.
            Logger.LogInfo(nameof(GetHardwareId), new Dictionary<string, string>
            {
                { "result", result! }
            });

            return result;
        }

        /// <summary>
        /// Returns the hardware identifier (cached lazily and thread-safe).
        /// </summary>
        /// <returns>Hardware-id string.</returns>
        public string GetHardwareId()
        {
            return hardwareIdLazy.Value;
        }

        private static bool IsRentalLicenseByAppSettings(IAppSettings appSettings)
        {
            // True only when a stored id exists and the voucher starts with "FEMU" (ordinal,
            // case-sensitive); empty or null values give false.
            bool result = true;

            string hardwareIdFromSettings = appSettings.LegacyHardwareId;
            string licenseVoucher = appSettings.LicenseVoucher;

            if (string.IsNullOrEmpty(hardwareIdFromSettings) || string.IsNullOrEmpty(licenseVoucher) || !licenseVoucher.StartsWith("FEMU", StringComparison.Ordinal))
            {
                result = false;
            }

            return result;
        }
    }
}
