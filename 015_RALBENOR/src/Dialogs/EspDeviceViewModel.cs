/*
 * Backs a dialog for one ESP output device. On construction it builds the device from the stored
 * configuration and at once runs a command that reads the device's name, firmware version and MAC.
 * A factory-reset command can execute only after a non-empty MAC has arrived; it resets the
 * device, removes it from state by address, waits, then closes the dialog. The executing flags of
 * the description and reset commands are merged into IsBusy, and their failures are reported
 * through a localized Message.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.Dialogs
{
    public sealed partial class EspDeviceViewModel : RalbenorBaseViewModel
    {
        private readonly IOutputDeviceClassificator _classificator;
        private readonly DeviceConfigState _config;
        private readonly IOutputService _outputService;
        private readonly IEspDevice _device;

        private IOutputDeviceClassificator Classificator => _classificator;
        private DeviceConfigState Config => _config;
        private IOutputService OutputService => _outputService;

        public IEspDevice Device => _device;

        /// <summary>
        /// Starts as a default false helper so GettingDescription can be read before ToProperty
        /// replaces it with the command's IsExecuting stream.
        /// </summary>
        private ObservableAsPropertyHelper<bool> _gettingDescription = ObservableAsPropertyHelper<bool>.Default(false);
        public bool GettingDescription => _gettingDescription.Value;
        public ICommand GetDescriptionCommand { get; }

        private ICommand CreateGetDescriptionCommand()
        {
            {
                var command = BuildReactiveCommand(GetDescriptionAsync);
                command
                    .IsExecuting
                    .ToProperty(this, o => o.GettingDescription, out _gettingDescription, initialValue: false);
                // Failed fetches are caught by the command and surface here instead of
                // propagating; the message is set only after moving to the main-thread scheduler.
                command
                    .ThrownExceptions
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => Message = FindLocalizedStringOrReturnTheKey("CantGetEspReplyTryAgainLaterErrorDetailInTheLog"));
                return command;
            }
        }

        private async Task GetDescriptionAsync(CancellationToken cancellationToken)
        {
            {
                // Clears any earlier error so a retry that succeeds leaves no stale message.
                Message = string.Empty;

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // SetDataAsync marshals its property updates back to it.
                var description = await Device.GetEspDeviceDescriptionAsync(cancellationToken).ConfigureAwait(false);

                await SetDataAsync(description, cancellationToken).ConfigureAwait(false);
            }
        }
        private Task SetDataAsync(EspDeviceDescription description, CancellationToken cancellationToken)
        {

            return TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                DeviceName = description.Name;
                FirmwareVersion = description.FirmwareVersion;
                Mac = description.Mac;
            }, cancellationToken);
        }

        public ICommand OpenWebConfigurationCommand { get; }

        /// <summary>
        /// Builds an http address from the configured device address and hands it to the platform
        /// browser; the dialog itself does not load the page.
        /// </summary>
        private Task OpenWebConfigurationAsync(CancellationToken cancellationToken)
        {
            var url = $"http://{_config.Address}";
            return Services.DialogManager.OpenUriWithPlatformBrowserAsync(url, cancellationToken);
        }

        public ICommand SendFactoryResetRequestCommand { get; }

        private ICommand CreateSendFactoryResetRequestCommand()
        {
            {
                // Mac is filled only by a successful description fetch, so the reset command stays
                // disabled until one has completed.
                var hasMac = this.WhenAnyValue(o => o.Mac).Select(x => !string.IsNullOrEmpty(x));
                var command = BuildReactiveCommand(SendFactoryResetRequestAsync, hasMac);
                command
                    .IsExecuting
                    .ToProperty(this, o => o.SendingFactoryReset, out _sendingFactoryReset, initialValue: false);
                command
                    .ThrownExceptions
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => Message = FindLocalizedStringOrReturnTheKey("CantGetEspReplyTryAgainLaterErrorDetailInTheLog"));
                return command;
            }
        }

        public bool SendingFactoryReset => _sendingFactoryReset.Value;

        public TimeSpan EspResetDelay { get; set; } = TimeSpan.FromSeconds(3);

        private async Task SendFactoryResetRequestAsync(CancellationToken cancellationToken)
        {
            {
                Message = string.Empty;
                await Device.SendFactoryResetRequestAsync(cancellationToken).ConfigureAwait(false);
                // Removal is dispatched only after the reset request returns; if sending throws,
                // the device stays in state, the dialog stays open and the exception handler sets
                // Message.
                Services.Dispatcher.Dispatch(new RemoveDeviceByAddress(_config.Address));

                // Waits EspResetDelay, 3 seconds by default, before closing on the UI thread;
                // cancelling the token during the wait skips the close.
                await TimingProvider.DelayAsync(EspResetDelay, cancellationToken).ConfigureAwait(false);

                await TimingProvider.ExecuteInUIThreadAsync(Close, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Source-generated reactive properties that raise change notifications; the constructor
        /// sets the three strings to empty before any command runs.
        /// </summary>
        [Reactive] private string _firmwareVersion;
        [Reactive] private string _deviceName;
        [Reactive] private string _mac;
        [Reactive] private bool _webConfigurable;
        [Reactive] private bool _isBusy;

        private ObservableAsPropertyHelper<bool> _sendingFactoryReset = ObservableAsPropertyHelper<bool>.Default(false);



        public EspDeviceViewModel(
            ViewModelServices services,
            IOutputService outputService,
            DeviceConfigState config,
            DeviceRuntimeState runtimeState) : base(services)
        {
            Guard.IsNotNull(config);
            Guard.IsNotNull(outputService);

            _classificator = new OutputDeviceClassificator();
            _config = config;
            _outputService = outputService;

            _firmwareVersion = string.Empty;
            _deviceName = string.Empty;
            _mac = string.Empty;

            // Web configuration is offered only for devices the classificator treats as Art-Net
            // unicast.
            WebConfigurable = _classificator.IsArtNetUnicastDevice(_config);

            var espConfig = new OutputConfig
            {
                Address = config.Address,
                Type = config.Type,
                Method = config.Method,
                Name = config.DisplayName
            };
            // Device must exist before the commands are built and started, because their bodies
            // call it.
            _device = _classificator.GetEspDevice(espConfig, UiLogger);

            GetDescriptionCommand = CreateGetDescriptionCommand();
            OpenWebConfigurationCommand = BuildReactiveCommand(OpenWebConfigurationAsync);
            SendFactoryResetRequestCommand = CreateSendFactoryResetRequestCommand();

            // The description fetch starts as soon as the view model is constructed, with no user
            // action.
            CommandExecutor.ExecuteCommand(GetDescriptionCommand);
            DisposeWhenDeactivated();
        }

        private void DisposeWhenDeactivated()
        {
            // IsBusy is true while either command runs, for example GettingDescription true and
            // SendingFactoryReset false gives true; the subscription is released with Disposables.
            _ = this.WhenAnyValue(o => o.GettingDescription, o => o.SendingFactoryReset)
                .Subscribe(x => IsBusy = x.Item1 || x.Item2)
                .DisposeWith(Disposables);
        }
        private void Close()
        {
            Services.DialogManager.CloseWindow(this);
        }
    }


}
