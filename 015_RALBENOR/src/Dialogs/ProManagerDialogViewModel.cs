/*
 * Drives a dialog for managing one PRO-manageable output device of type T, either supplied by a
 * subclass or created from the device configuration. It offers firmware images built into the
 * assembly that match the device's classification, flashes a chosen file through ProFirmwareFlash,
 * and then re-reads the device parameters. Reading parameters takes up to four attempts, switching
 * device output off between them and back to the configured state afterwards. Each read also
 * pushes the firmware version to the selector and to the patch store. Subclasses supply the actual
 * parameter reading, writing and defaults by overriding the virtual members and filling
 * FirmwareDevice.
 */
using DynamicData.Binding;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Exceptions;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged;
using RALBENOR.Utils;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.DmxUsbPro;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.Dialogs
{
	public partial class ProManagerDialogViewModel<T> : RalbenorBaseViewModel, IProManagerDialogViewModel
		where T : class, IProManagedDevice
	{

		/// <summary>
		/// Progress values reported to the firmware selector at the start and end of
		/// UpdateFirmwareAsync.
		/// </summary>
		protected const int FirmwareStartProgress = 0;
		protected const int FirmwareFinishProgress = 100;

		public int FirmwareTabIndex => 2;

		public IOutputService OutputService { get; }
		protected IOutputDeviceClassificator OutputDeviceClassificator { get; }
		public DeviceConfigState Config { get; }
		protected OutputConfig LegacyOutputConfig { get; }
		public T Device { get; }

		/// <summary>
		/// Holds the runtime enabled flag captured in the constructor; used to restore device
		/// output after reads and passed to the flash routine.
		/// </summary>
		bool isConfigEnabled;

		protected bool IsConfigEnabled
		{
			get => isConfigEnabled;
			set
			{
				isConfigEnabled = value;
			}
		}

		protected IFilesystemProvider FilesystemProvider { get; }

		public IFirmwareSelectorViewModel FirmwareSelectorViewModel { get; }

		/// <summary>
		/// Passing default for the device makes the protected constructor create one from the
		/// configuration.
		/// </summary>
		public ProManagerDialogViewModel(
			ViewModelServices services,
			IOutputService outputService,
			DeviceConfigState config,
			DeviceRuntimeState runtimeState)
		: this(services, outputService, config, runtimeState, default)
		{
		}

		protected ProManagerDialogViewModel(
			ViewModelServices services,
			IOutputService outputService,
			DeviceConfigState config,
			DeviceRuntimeState runtimeState,
			T device)
			: base(services)
		{
			OutputService = outputService ?? throw new ArgumentNullException(nameof(outputService));
			Config = config ?? throw new ArgumentNullException(nameof(config));
			OutputDeviceClassificator = new OutputDeviceClassificator();
			// Copies address, type, method and display name into the older config shape that
			// CreateProManagedDevice takes.
			LegacyOutputConfig = new OutputConfig
			{
				Address = config.Address,
				Type = config.Type,
				Method = config.Method,
				Name = config.DisplayName
			};
			if (!OutputDeviceClassificator.IsProManagable(config)) { 
				throw new ArgumentException($"The device: {config.DisplayName} is not PRO manageable", nameof(config)); 
			}
			var outputHub = OutputService.OutputHub;
			// A supplied device wins; otherwise the created device is cast with as, so a created
			// device of another type also ends in the NullReferenceException.
			this.Device = device ??
				(OutputDeviceClassificator.CreateProManagedDevice(outputHub, LegacyOutputConfig) as T 
				?? throw new NullReferenceException(nameof(Device)));

			IsConfigEnabled = runtimeState.IsEnabled;
			FilesystemProvider = services.FilesystemProvider;

			// UpdateFirmwareAsync becomes the selector's update callback, so flashing is started
			// from the selector.
			FirmwareSelectorViewModel = new FirmwareSelectorViewModel(
				services,
				UpdateFirmwareAsync,
				true,
				"SelectFirmwareFile", string.Empty);

			// Must run after the selector exists, because it adds the variants to it.
			InitFirmwareVariants();

			// Seeds the selector with the version already stored for this device, matched by
			// DeviceId, before anything is read from the device; no stored state or no firmware
			// leaves it untouched.
			var firmware = Services.DevicePatchStore.Current.RuntimeStates
				.FirstOrDefault(this.IsSameDevice)?.Firmware;
			
			if (firmware != null)
			{
				this.FirmwareSelectorViewModel.DeviceFirmwareMajor = firmware.Value.Major;
				this.FirmwareSelectorViewModel.DeviceFirmwareMinor = firmware.Value.Minor;
			}

			// Reading and writing are only allowed while no device work is in progress.
			var setCommandsCanBeExecuted = this
				.WhenAnyValue(o => o.IsWorkingWithDevice)
				.Select(o => !o);

			GetParametersFromDeviceCommand = CreateGetParametersFromDeviceCommand(setCommandsCanBeExecuted);

			// CombineLatest emits once both sources have a value, which WhenAnyValue provides at
			// once; ObserveOn keeps CanExecute changes on the UI thread.
			var canExecuteSetParameters =
				this.WhenAnyValue(o => o.CanSetParameters)
				.CombineLatest(
					setCommandsCanBeExecuted,
					CanBeExecuted)
				.ObserveOn(RxApp.MainThreadScheduler);

			SetParametersToDeviceCommand = CreateSetParametersToDeviceCommand(canExecuteSetParameters);

			SetAllParametersToDefaultCommand = CreateSetAllParametersToDefaultCommand();
		}

		/// <summary>
		/// Errors from the startup read are logged instead of propagating to the caller.
		/// </summary>
		protected virtual void InvokeStartupCommands()
		{
			try
			{
				CommandExecutor.ExecuteCommand(GetParametersFromDeviceCommand);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// The first matching classification decides the list; a device matching none gets an empty
		/// list.
		/// </summary>
		private void InitFirmwareVariants()
		{
			List<IFirmwareDescription> firmwares = new List<IFirmwareDescription>();

			if (OutputDeviceClassificator.IsDmxUsbPro(Config))
			{
				firmwares.Add(
					new ResourceFirmwareDescription(
						Name: "Firmware 1.44 (DMX) - recommended",
						AddressToFirmwareFile: "RALBENOR.Assets.Firmwares.dmx_usb_pro.fw_dmx_144.bin", 1, 44));

				firmwares.Add(
					new ResourceFirmwareDescription(
						Name: "Firmware 2.4 (DMX/RDM)",
						AddressToFirmwareFile: "RALBENOR.Assets.Firmwares.dmx_usb_pro.fw_rdm_204.bin", 2, 4));
			}
			else if (OutputDeviceClassificator.IsDmxUsbProMk2(Config))
			{
				firmwares.Add(
					new ResourceFirmwareDescription(
						Name: "Firmware 4.18",
						AddressToFirmwareFile: "RALBENOR.Assets.Firmwares.dmx_usb_pro_mk2.pro_mk2_4.18.bin", 4, 18));

				firmwares.Add(
					new ResourceFirmwareDescription(
						Name: "Firmware 4.19",
						AddressToFirmwareFile: "RALBENOR.Assets.Firmwares.dmx_usb_pro_mk2.pro_mk2_4.19.bin", 4, 19));
			}
			else if (OutputDeviceClassificator.IsPixieDriver(Config))
			{
				firmwares.Add(
					new ResourceFirmwareDescription(
						Name: "Firmware 1.20",
						AddressToFirmwareFile: "RALBENOR.Assets.Firmwares.pixie_driver.73539_DIN_PIXIE_FW_v1-20.bin", 1, 20));
			}

			FirmwareSelectorViewModel.AddFirmwaresForSelection(firmwares);
		}

		/// <summary>
		/// Failures surface as exceptions; the method never returns false. Because of
		/// ConfigureAwait(false), later progress reports may come from a pool thread.
		/// </summary>
		public virtual async Task<bool> UpdateFirmwareAsync(string firmwareFilePath, CancellationToken cancellationToken)
		{
			Message = string.Empty;
			ReportFirmwareUpdatingProgress(FirmwareStartProgress);

			var image = await FilesystemProvider.ReadAllBytesAsync(firmwareFilePath, cancellationToken)
				.ConfigureAwait(false);

			// No phase callback is passed, so only percentage progress is reported.
			await FlashFirmwareAsync(image, null, ReportFirmwareUpdatingProgress, cancellationToken)
				.ConfigureAwait(false);

			ReportFirmwareUpdatingProgress(FirmwareFinishProgress);

			return true;
		}

		protected Task FlashFirmwareAsync(byte[] image, Action<ProFirmwareUpdatePhase> reportPhase,
			Action<int> reportProgress, CancellationToken cancellationToken)
		{
			// Hands the flash routine a way to switch output on and off plus the configured
			// enabled state.
			return ProFirmwareFlash.RunAsync(Device, SetDeviceEnabled, IsConfigEnabled, image, reportPhase,
				reportProgress, cancellationToken);
		}

		void SetDeviceEnabled(bool enabled)
		{
			// Goes through the dispatcher so the patch store, not this view model, changes the
			// device's enabled state.
			this.Services.Dispatcher.Dispatch(new SetDeviceEnabled(this.Config.DeviceId, enabled));
		}

		public void ReportFirmwareUpdatingProgress(int progress)
		{
			// Marshals the update to the UI thread without awaiting it, so callers on any thread
			// return at once.
			TimingProvider.ExecuteInUIThreadAsync(() =>
			{
				FirmwareSelectorViewModel.UpdatingFirmwareProgress = progress;
			}, CancellationToken.None);
		}

		public string FirmwareBetaVersion
		{
			get
			{
				return firmwareBetaVersion;
			}
			protected set
			{
				this.RaiseAndSetIfChanged(ref firmwareBetaVersion, value);
			}
		}

		private string firmwareBetaVersion = string.Empty;

		public ICommand GetParametersFromDeviceCommand { get; }

		public bool GetParametersFromDeviceCommandExecuting => getParametersFromDeviceCommandExecuting.Value;

		/// <summary>
		/// Default helper makes the property read false until the command's IsExecuting is bound.
		/// </summary>
		private ObservableAsPropertyHelper<bool> getParametersFromDeviceCommandExecuting = ObservableAsPropertyHelper<bool>.Default();

		private ICommand CreateGetParametersFromDeviceCommand(IObservable<bool> canExecuteGetParametersFromDeviceCommand)
		{
			var command = ReactiveCommand.CreateFromTask(
				GetParametersFromDevice, 
				canExecute: canExecuteGetParametersFromDeviceCommand);

			command
				.IsExecuting
				.ToProperty(this, o => o.GetParametersFromDeviceCommandExecuting, out getParametersFromDeviceCommandExecuting)
				.AddToCompositeDisposable(Disposables);


			command
				.ThrownExceptions
				.Subscribe(LogException)
				.AddToCompositeDisposable(Disposables);


			// Every successful read clears any message shown in the dialog.
			command
				.Subscribe(o => { Message = string.Empty; })
				.AddToCompositeDisposable(Disposables);

			// Each completed firmware update triggers a fresh read, without waiting for it, so
			// versions shown reflect the new image.
			FirmwareSelectorViewModel.UpdateFirmwareCommand
				.Subscribe(_ =>
				{
					CommandExecutor.ExecuteCommandAsync(command);
				})
				.AddToCompositeDisposable(Disposables);


			return command;
		}

		/// <summary>
		/// Starts as 0.0 with no beta; overrides of GetAndFillParametersAsync are expected to fill
		/// it, otherwise the read reports version 0.0.
		/// </summary>
		protected FirmwareDescription FirmwareDevice { get; set; } = new FirmwareDescription(0, 0, 0);

		private async Task GetParametersFromDevice(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

            Exception executionException = null;
            // Up to four attempts: a success clears the error and stops; a failure turns output
            // off, waits 500 ms and retries. If the wait is cancelled, output is restored to the
            // configured state before the cancellation propagates.
            for (int i = 0; i < 4; i++)
            {
				try
                {
                    await GetAndFillParametersAsync(cancellationToken).ConfigureAwait(false);
					executionException = null;
                    break;
                }
                catch (Exception ex)
                {
                    Services.Dispatcher.Dispatch(new SetDeviceEnabled(Config.DeviceId, false));
                    executionException = ex;
                    try
                    {
                        await TimingProvider.DelayAsync(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        Services.Dispatcher.Dispatch(new SetDeviceEnabled(Config.DeviceId, IsConfigEnabled));
                        throw;
                    }
                }
            }

            // Output is restored on every path that leaves the loop, whether the read succeeded or
            // all four attempts failed.
            Services.Dispatcher.Dispatch(new SetDeviceEnabled(Config.DeviceId, IsConfigEnabled));

			// Versions are published even after four failures, taken from whatever FirmwareDevice
			// holds; for example MSB 4 and LSB 19 set the selector and store to 4.19.
			FirmwareMajorVersion = FirmwareDevice.FirmwareMSB;
			FirmwareMinorVersion = FirmwareDevice.FirmwareLSB;
			FirmwareBetaVersion = this.BuildBetaVersion(FirmwareDevice.BetaNumber);

			FirmwareSelectorViewModel.DeviceFirmwareMajor = FirmwareMajorVersion;
			FirmwareSelectorViewModel.DeviceFirmwareMinor = FirmwareMinorVersion;

			Services.Dispatcher.Dispatch(new SetDeviceFirmwareVersion(
				Config.DeviceId,
				new RALBENOR.Data.Models.FirmwareVersion(FirmwareMajorVersion, FirmwareMinorVersion)));

			// The last error is rethrown only while the view model is not disposed; after disposal
			// it is dropped.
			if (executionException != null && !Disposables.IsDisposed)
			{
				throw executionException;
			}
		}

		/// <summary>
		/// Zero means no beta and gives an empty string; 3 gives the localized title followed by ":
		/// 3".
		/// </summary>
		private string BuildBetaVersion(byte betaNumber)
		{
			var result = string.Empty;

			if (betaNumber != 0)
			{
				var betaTitle = Localization.FindLocalizedStringOrReturnTheKey("Beta");
				result = $"{betaTitle}: {betaNumber}";
			}

			return result;
		}

		/// <summary>
		/// The base version only imports the standalone show header when this instance also
		/// supports standalone shows; otherwise it does nothing.
		/// </summary>
		public virtual async Task GetAndFillParametersAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (this is IStandaloneShowSupportingViewModel standaloneShowSupportingFirmware)
			{
				await CommandExecutor
					.ExecuteCommandAsync(
						standaloneShowSupportingFirmware.StandaloneShowViewModel.ShowImportHeaderFromDeviceCommand
					).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// The source generator turns these fields into notifying properties that the command
		/// conditions observe.
		/// </summary>
		[Reactive]
		private bool isWorkingWithDevice;

		[Reactive]
		private int firmwareMajorVersion;

		[Reactive]
		private int firmwareMinorVersion;

		public ICommand SetParametersToDeviceCommand { get; }

		public bool SetParametersToDeviceCommandExecuting => setParametersToDeviceCommandExecuting.Value;

		private ObservableAsPropertyHelper<bool> setParametersToDeviceCommandExecuting = ObservableAsPropertyHelper<bool>.Default();

		private ICommand CreateSetParametersToDeviceCommand(IObservable<bool> canExecuteSetParametersToDeviceCommand)
		{
			// The can-execute observable passed in is handed to the command.
			var command = ReactiveCommand.CreateFromTask(
				SetParametersToDeviceAsync,
				canExecute: canExecuteSetParametersToDeviceCommand);

			command
				.IsExecuting
				.ToProperty(this, o => o.SetParametersToDeviceCommandExecuting, out setParametersToDeviceCommandExecuting)
				.AddToCompositeDisposable(Disposables);

			command
				.ThrownExceptions
				.Subscribe(LogException)
				.AddToCompositeDisposable(Disposables);

			return command;
		}

		/// <summary>
		/// Base implementation writes nothing; it only honours cancellation.
		/// </summary>
		protected virtual Task SetParametersToDeviceAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Task.CompletedTask;
		}

		public ICommand SetAllParametersToDefaultCommand { get; }

		private ICommand CreateSetAllParametersToDefaultCommand()
		{
			// Created without a can-execute condition, so it is always enabled.
			var command = ReactiveCommand.Create(SetAllParametersToDefaultCommandImplementation);

			LogExceptions(command);

			return command;
		}

		protected virtual void SetAllParametersToDefaultCommandImplementation()
		{
		}

		/// <summary>
		/// Starts false, so the set command stays disabled until this becomes true.
		/// </summary>
		[Reactive]
		private bool canSetParameters;

		protected void LogException(Exception ex)
		{
			// A bad device answer is shown as a localized info line rather than a full exception
			// log.
			if(ex is InvalidDeviceAnswerException)
			{
				var localizedMessage = FindLocalizedStringOrReturnTheKey("InvalidDeviceAnswerExceptionMessage");
				UiLogger.LogInfo(localizedMessage);
				return;
			}
			UiLogger.LogException(ex);
		}

		public CancellationTokenSource CurrentTaskCancellationTokenSource { get; private set; } = new CancellationTokenSource();

		/// <summary>
		/// Cancels and replaces the current task's source, ignoring one already disposed, and
		/// returns a token that cancels when either the new source or the caller's token does.
		/// </summary>
		public CancellationToken ResetCurrentTaskCancellationTokeSource(CancellationToken cancellationToken)
		{
			try
			{
				CurrentTaskCancellationTokenSource.Cancel();
				CurrentTaskCancellationTokenSource.Dispose();
			}
			catch (ObjectDisposedException)
			{
			}

			CurrentTaskCancellationTokenSource = new CancellationTokenSource();
			return CancellationTokenSource.CreateLinkedTokenSource(CurrentTaskCancellationTokenSource.Token, cancellationToken).Token;
		}

		/// <summary>
		/// Matches runtime states to this dialog by DeviceId only.
		/// </summary>
		private bool IsSameDevice(DeviceRuntimeState state) => state.DeviceId == this.Config.DeviceId;

		/// <summary>
		/// The first argument is CanSetParameters and the second is the negated
		/// IsWorkingWithDevice. The result is true only when IsWorkingWithDevice is false and
		/// CanSetParameters is true.
		/// </summary>
		private bool CanBeExecuted(bool canSetParameters, bool isNotWorkingWithDevice) => canSetParameters && isNotWorkingWithDevice;
	}
}
