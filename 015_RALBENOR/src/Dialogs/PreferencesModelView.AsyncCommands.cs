/*
 * Implements the asynchronous command handlers of the preferences view model: license
 * deactivation, voucher change, device scanning, and region detection for the store link. Each
 * handler awaits a service (license service, dialog manager, output service or an HTTP endpoint),
 * then writes the outcome back into view-model state such as isLicenseDeactivated,
 * ScanForDevicesExecutionCount, RegionalStoreLink or the license email and voucher. Confirmations
 * and failure messages go through the dialog manager with localized strings.
 */
namespace RALBENOR.Dialogs
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Avalonia.Assets;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Shapes;
    using global::Avalonia.Media;
    using global::Avalonia.Platform.Storage;
    using RALBENOR.Audio;
    using RALBENOR.Data;
    using RALBENOR.Data.Models.State.DevicePatch;
    using RALBENOR.Merge;
    using RALBENOR.Midi;
    using RALBENOR.Output;
    using RALBENOR.Rendering;
    using RALBENOR.Utils;
    using RALBENOR.ViewModels;
    using RALBENOR.VstPlugin;
    using RalvoVo.Contracts;
    using DORMEREL.Devices;
    using Sentry;
    using IpInfoEndpoints = RALBENOR.Data.AppConstraints;

    public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
    {
        private async Task ExecuteDialogAsync(CancellationToken ct)
        {
            var closeAttempted = await this._licenseService.DeactivateAsync(ct).ConfigureAwait(false);
            // ConfigureAwait(false) may resume this method off the UI thread, so the result is
            // written back through TimingProvider on the UI thread.
            await TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                this.isLicenseDeactivated = closeAttempted;
            }, ct).ConfigureAwait(false);
        }

        private async Task DeactivateVoucherAsync(CancellationToken ct)
        {
            var shouldDeactivate = await this.Services.DialogManager.ShowConfirmationAsync(
                this.Localization.FindLocalizedStringOrReturnTheKey("DeactivateMachine"),
                this.Localization.FindLocalizedStringOrReturnTheKey("DoYouWantToDeactivateVoucher"),
                this.TimingProvider,
                ct).ConfigureAwait(false);

            // A declined confirmation returns without touching the license; only a confirmed one
            // reaches DeactivateLicenseAsync.
            if (!shouldDeactivate)
            {
                return;
            }

            await this.DeactivateLicenseAsync(ct).ConfigureAwait(false);
        }

        private bool isLicenseDeactivated;

        // OpenProManagerDialogCommandImplementationAsync (the device window of another version and
        // its device dialog service, nowhere in the tree) is cut; devices open as the embedded
        // DeviceDetailViewModel page.

        private async Task ScanForDevicesCommandImplementationAsync(
            CancellationToken cancellationToken)
        {
            await this.OutputService.ScanForDevicesAsync(cancellationToken)
                .ConfigureAwait(false);

            // The counter rises only after the scan completes; a thrown or cancelled scan leaves
            // it unchanged.
            this.ScanForDevicesExecutionCount++;
        }

        // DisplayUiLogsInLogTab (log tab and dialog animation of another version) is cut.

        /// <summary>
        /// Resolves the regional store link from IP geolocation.
        /// </summary>
        private async Task DetectRegion()
        {
            // Any failure, such as a timeout, network error, non-success status or invalid JSON,
            // is swallowed and leaves RegionalStoreLink as it was.
            try
            {
                using var httpClient = new HttpClient();
                // Bounds the lookup to five seconds, after which the request throws and is
                // swallowed below.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", IpInfoEndpoints.IpInfoLiteToken);
                var json = await httpClient.GetStringAsync(IpInfoEndpoints.IpInfoLiteUrl);
                var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("country_code", out var countryCode))
                {
                    // A null country_code value falls back to "US"; a response without the
                    // property leaves the link unchanged.
                    RegionalStoreLink = IpInfoEndpoints.ResolveStoreLink(countryCode.GetString() ?? "US");
                }
            }
            catch { } // offline / non-200
        }

        private async void ChangeLicenseCommandImplementation()
        {
            var newEmail = this.ChangeLicenseEmail?.Trim() ?? string.Empty;
            var newVoucher = this.ChangeLicenseVoucher?.Trim() ?? string.Empty;

            // If either field is blank the command returns silently, with no message shown.
            if (string.IsNullOrWhiteSpace(newEmail) || string.IsNullOrWhiteSpace(newVoucher))
            {
                return;
            }

            // CancellationToken.None means activation cannot be cancelled from this command.
            var (success, validatorFailureMessage) = await this._licenseService
                .ActivateVoucherAsync(newVoucher, newEmail, CancellationToken.None);

            if (success)
            {
                // The trimmed values go to both the view-model properties and AppSettings, and the
                // license state is re-resolved only after all four are set.
                this.LicenseEmail = newEmail;
                this.AppSettings.LicenseEmail = newEmail;
                this.LicenseId = newVoucher;
                this.AppSettings.LicenseVoucher = newVoucher;
                this.NavigateBackFromLicenseSubPage();
                this.ResolveLicenseState();
            }
            else
            {
                // A null or whitespace validator message is replaced by the localized generic
                // failure body.
                var displayedMessage = string.IsNullOrWhiteSpace(validatorFailureMessage)
                    ? this.FindLocalizedStringOrReturnTheKey("SettingsActivationFailedBody")
                    : validatorFailureMessage;

                await this.Services.DialogManager.ShowConfirmationAsync(
                        this.FindLocalizedStringOrReturnTheKey("SettingsActivationFailedTitle"),
                        displayedMessage,
                        this.TimingProvider,
                        CancellationToken.None);
            }
        }
    }
}
