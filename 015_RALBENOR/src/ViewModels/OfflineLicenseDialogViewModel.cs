/*
 * Holds the dialog state for an offline licence entered as text, either typed in or downloaded
 * with the stored voucher and email. Setting OfflineLicense runs the open command, which decrypts
 * and deserializes the text into OfflineLicenseProps and sets LicenseValid. A change of
 * OfflineLicenseProps then runs the hardware ID check, which sets HardwareIdCorrect. The update
 * command is enabled only while LicenseValid is true, and it writes the raw text to the app
 * settings.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data;
using RALBENOR.Utils.Licensing;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.ViewModels
{
    public sealed partial class OfflineLicenseDialogViewModel : RalbenorBaseViewModel
    {
        private readonly IAppSettings appSettings;
        private readonly ILicenseDecryptor licenseDecryptor;
        private readonly ILicenseSerializer licenseSerializer;
        private readonly IOfflineLicenseProvider offlineLicenseProvider;
        private readonly bool showDownloadButton;

        private readonly ICommand updateLicenseCommand;
        private readonly ICommand openOfflineLicenseCommand;
        private readonly ICommand downloadOfflineLicenseCommand;
        private readonly ICommand setHardwareIdCorrectCommand;

        /// <summary>
        /// Assigned through the out parameter of ToProperty when the download command is built, so
        /// DownloadOfflineLicenseCommandExecuting can only be read after
        /// BuildDownloadOfflineLicenseCommand has run in the constructor.
        /// </summary>
        private ObservableAsPropertyHelper<bool> downloadOfflineLicenseCommandExecuting;

        [Reactive]
        public partial string OfflineLicense { get; set; }

        [Reactive]
        public partial OfflineLicense OfflineLicenseProps { get; set; }

        [Reactive]
        public partial bool LicenseValid { get; private set; }

        [Reactive]
        public partial bool HardwareIdCorrect { get; private set; }

        public bool ShowDownloadButton => showDownloadButton;
        public ICommand UpdateLicenseCommand => updateLicenseCommand;
        public ICommand OpenOfflineLicenseCommand => openOfflineLicenseCommand;
        public ICommand DownloadOfflineLicenseCommand => downloadOfflineLicenseCommand;
        public bool DownloadOfflineLicenseCommandExecuting => downloadOfflineLicenseCommandExecuting.Value;
        public ICommand SetHardwareIdCorrectCommand => setHardwareIdCorrectCommand;

        public OfflineLicenseDialogViewModel(
            DependencyInjection.ViewModelServices services,
            ILicenseDecryptor licenseDecryptor,
            ILicenseSerializer licenseSerializer,
            IOfflineLicenseProvider offlineLicenseProvider,
            bool showDownloadButton = true) : base(services)
        {
            appSettings = services.AppSettings;
            this.licenseDecryptor = licenseDecryptor;
            this.licenseSerializer = licenseSerializer;
            this.offlineLicenseProvider = offlineLicenseProvider;
            this.showDownloadButton = showDownloadButton;

            // These run before the WhenAnyValue subscriptions below. Those subscriptions emit the
            // current values at once and execute OpenOfflineLicenseCommand and
            // SetHardwareIdCorrectCommand, so if the commands were built later, those fields would
            // still be null.
            updateLicenseCommand = BuildUpdateLicenseCommand();
            openOfflineLicenseCommand = BuildOpenOfflineLicenseCommand();
            downloadOfflineLicenseCommand = BuildDownloadOfflineLicenseCommand();
            setHardwareIdCorrectCommand = BuildSetHardwareIdCorrectCommand();

            // Each change of the text re-parses it, and each parsed licence rechecks the hardware ID.
            this.WhenAnyValue(x => x.OfflineLicense).Subscribe(OnOfflineLicenseChanged).AddToCompositeDisposable(Disposables);
            this.WhenAnyValue(x => x.OfflineLicenseProps).Subscribe(OnOfflineLicensePropsChanged).AddToCompositeDisposable(Disposables);
        }

        #pragma warning disable

        /// <summary>
        /// Chains to the main constructor with null for each dependency and leaves
        /// showDownloadButton at its default of true.
        /// </summary>
        public OfflineLicenseDialogViewModel() : this(null, null, null, null)
        {
        }

        #pragma warning restore

        private IAppSettings AppSettings => appSettings;
        private ILicenseDecryptor LicenseDecryptor => licenseDecryptor;
        private ILicenseSerializer LicenseSerializer => licenseSerializer;
        private IOfflineLicenseProvider OfflineLicenseProvider => offlineLicenseProvider;

        private void OnOfflineLicensePropsChanged(OfflineLicense offlineLicenseProps)
        {
            SetHardwareIdCorrectCommand.Execute(null);
        }

        private void OnOfflineLicenseChanged(string offlineLicense)
        {
            OpenOfflineLicenseCommand.Execute(null);
        }

        private ICommand BuildUpdateLicenseCommand()
        {
            // The can-execute stream follows LicenseValid, so the command is disabled after a
            // failed parse and enabled after a successful one.
            var command = ReactiveCommand.Create(() => UpdateLicense(), this.WhenAnyValue(item => item.LicenseValid));
            LogExceptions(command);

            return command;
        }

        private void UpdateLicense()
        {
            // Stores the encrypted text as entered, not the parsed OfflineLicenseProps.
            AppSettings.LicenseOffline = OfflineLicense;
        }

        private ICommand BuildOpenOfflineLicenseCommand()
        {
            var command = ReactiveCommand.Create(() => OpenOfflineLicense());
            // Failures of Decrypt or DeserializeOfflineLicense arrive here instead of propagating,
            // and they mark the licence as invalid.
            command.ThrownExceptions.Subscribe(ex => OpenOfflineLicenseException(ex)).AddToCompositeDisposable(Disposables);

            return command;
        }

        private void OpenOfflineLicenseException(Exception ex)
        {
            LicenseValid = false;

            Message = FindLocalizedStringOrReturnTheKey("message.offlineLicenseInvalid");
            UiLogger.LogException(ex);
        }

        private void OpenOfflineLicense()
        {
            // Cleared first so that a failed parse leaves no props from an earlier text. The null
            // also triggers the hardware ID check, which then tests an empty ID.
            OfflineLicenseProps = null;

            // Null or empty text stops here with null props, and LicenseValid and Message keep
            // whatever values they already had.
            if (string.IsNullOrEmpty(OfflineLicense))
            {
                return;
            }

            var licenseDecrypted = LicenseDecryptor.Decrypt(OfflineLicense);
            var offlineLicenseProps = LicenseSerializer.DeserializeOfflineLicense(licenseDecrypted);

            OfflineLicenseProps = offlineLicenseProps;
            Message = string.Empty;
            LicenseValid = true;
        }

        private ICommand BuildDownloadOfflineLicenseCommand()
        {
            var command = BuildReactiveCommand(async ct =>
            {
                var licenseVoucher = AppSettings.LicenseVoucher;
                var licenseEmail = AppSettings.LicenseEmail;

                // Because of ConfigureAwait(false), the rest of the method may run off the UI
                // thread. The property is therefore set through TimingProvider, and setting it
                // starts the parse chain.
                var offlineLicense = await OfflineLicenseProvider.DownloadLicenseStringAsync(licenseVoucher, licenseEmail, ct).ConfigureAwait(false);
                await TimingProvider.ExecuteInUIThreadAsync(() => OfflineLicense = offlineLicense, ct).ConfigureAwait(false);
            });

            // IsExecuting feeds DownloadOfflineLicenseCommandExecuting, which starts at false
            // before the first download.
            command.IsExecuting.ToProperty(this, x => x.DownloadOfflineLicenseCommandExecuting, out downloadOfflineLicenseCommandExecuting, initialValue: false).AddToCompositeDisposable(Disposables);

            return command;
        }

        private ICommand BuildSetHardwareIdCorrectCommand()
        {
            return BuildReactiveCommand(() =>
            {
                var offlineLicenseProps = OfflineLicenseProps;
                // Example: with no parsed licence, or with a licence whose HardwareId is null, the
                // provider is asked to match an empty string.
                var hardwareId = offlineLicenseProps is null ? null : offlineLicenseProps.HardwareId;

                if (hardwareId is null)
                {
                    hardwareId = string.Empty;
                }

                HardwareIdCorrect = OfflineLicenseProvider.HardwareIdMatchesWithLicense(hardwareId);
            });
        }
    }
}
