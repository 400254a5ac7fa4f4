/*
 * View model for a dialog that configures a pixel driver unit. It reads the hardware version and
 * parameter block from the device, shows them in a parameters view model, and compares edits
 * against the values read so it can tell when a write is needed. It also writes parameters back
 * and routes firmware updates. Most behaviour is wired through reactive subscriptions. A hardware
 * version change sets the address description, the limits, the strip-type list and the firmware
 * list. A limit change clamps the entered addresses and pixel counts. A new parameter block
 * refills the editor, and every editor property change recomputes CanSetParameters.
 */
global using System;
global using System.Collections.ObjectModel;
global using System.ComponentModel;
global using System.Diagnostics.CodeAnalysis;
global using System.Linq;
global using System.Net.WebSockets;
global using System.Reactive;
global using System.Reactive.Concurrency;
global using System.Reactive.Disposables;
global using System.Reactive.Disposables.Fluent;
global using System.Reactive.Linq;
global using System.Reactive.Subjects;
global using System.Reactive.Threading.Tasks;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Windows.Input;
global using RALBENOR.Data.Commands;
global using RALBENOR.Data.Enums;
global using RALBENOR.Data.Interfaces;
global using RALBENOR.Data.Logging;
global using RALBENOR.Data.Models;
global using RALBENOR.Midi;
global using RALBENOR.Utils.Commands;
global using RALBENOR.Utils.ConfigurableOutputs;
global using RALBENOR.Utils.Devices;
global using RALBENOR.Utils.Devices.Firmwares;
global using RALBENOR.Utils.Timing;
global using ReactiveUI;
global using Avalonia.ReactiveUI;
global using Splat;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using RALBENOR.Models;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public sealed partial class PixieDriverDialogViewModel : ProManagerDialogViewModel<IPixieDriver>, IStandaloneShowSupportingViewModel, IPixieDriverDialogViewModel
{
	/// <summary>
	/// Parameter block last read from the device. Assigning it refills the editor through
	/// SubscribeToParametersDevice, and CreateFromDialog uses it as the base that edits are applied
	/// to.
	/// </summary>
	[Reactive] private DinPixie2GetParameters _parametersDevice;
	public IPixieDriverSendControlViewModel SendViewModel { get; }
	public IStandaloneShowControlViewModel StandaloneShowViewModel { get; }
	public IDinPixie2ParametersViewModel ParametersViewModel { get; }
	public ReadOnlyObservableCollection<LocalizedValue<BoardPersonality>> BoardPersonalities { get; }
	/// <summary>
	/// Replaced as a whole in SetHwVersionCommandExecuteAndForget, so the strip types offered
	/// depend on the detected hardware. It starts empty until a hardware version is handled.
	/// </summary>
	[Reactive] private ReadOnlyObservableCollection<LocalizedValue<byte>> _ledStripTypes;
	public ReadOnlyObservableCollection<LocalizedValue<PixelOrderingType>> PixelOrderings { get; }
	public ReadOnlyObservableCollection<LocalizedValue<NoYesType>> NoYesTypes { get; }
	public ReadOnlyObservableCollection<LocalizedValue<byte>> LedPatchSizes { get; }
	/// <summary>
	/// Upper limits for the first DMX start address. FillDeviceHardwareVersionDependentParameters
	/// picks one by pixel ordering (RGB or RGBW) and by whether the hardware is classed as
	/// DinPixie2.
	/// </summary>
	public const ushort DmxStartAddressMaxForRgbw = 508;
	public const ushort DmxStartAddressMaxForRgb = 509;
	public const ushort DmxStartAddressMaxForRgbwDinPixie2 = 509;
	public const ushort DmxStartAddressMaxForRgbDinPixie2 = 510;
	/// <summary>
	/// Set by FillDeviceHardwareVersionDependentParameters. Every change runs
	/// AdjustDmxStartAddressCommand, which lowers both entered start addresses to this value.
	/// </summary>
	[Reactive] private ushort _dmxStartAddressMax;
	public ushort DmxStartAddressMin { get; } = 1;
	/// <summary>
	/// Pixel count limits per output. RGB orderings, and an unset ordering, use 340. RGBW orderings
	/// use 256.
	/// </summary>
	public const ushort DmxPixelCountMaxForRgbOrdering = 340;
	public const ushort DmxPixelCountMaxForRgbwOrdering = 256;
	/// <summary>
	/// Set together with DmxStartAddressMax. Every change runs AdjustDmxPixelCountCommand, which
	/// clamps both output pixel counts.
	/// </summary>
	[Reactive] private ushort _dmxPixelCountMax;
	public ushort DmxPixelCountMin { get; } = 1;
	/// <summary>
	/// Shows the LED patch size field. ExecuteCommandSetVisibility sets it from the selected board
	/// personality.
	/// </summary>
	[Reactive] private bool _showLedPatchSize;
	/// <summary>
	/// Shows the pixel count fields. It is true only for the two single-output-parallel
	/// personalities.
	/// </summary>
	[Reactive] private bool _dmxPixelCountVisible;
	[Reactive] private int selectedTabIndex;
	/// <summary>
	/// Starts at 0 in the constructor and is replaced by the value queried in
	/// GetAndFillParametersAsync. Each change is handled on the main thread scheduler.
	/// </summary>
	[Reactive] private byte hwVersion;
	public ICommand FillPixieDriverParametersViewModelCommand { get; }
	public ICommand AdjustDmxStartAddressCommand { get; }
	public ICommand AdjustDmxPixelCountCommand { get; }
	public ICommand SetCanSetParametersCommand { get; }
	public ICommand SetDmxPixelCountVisibleCommand { get; }
	public ICommand SetShowLedPatchSizeCommand { get; }
	/// <summary>
	/// Localized text chosen by hardware class in SetHwVersionCommandExecuteAndForget.
	/// </summary>
	[Reactive] private string _dmxStartAddressDescription = string.Empty;

	private readonly IDinPixieFirmwareUpdates _firmwareUpdates;
	private readonly IDinPixieUnitRegistry _units;

	/// <summary>
	/// Public entry point. It has no explicit device and uses the shared firmware-update and
	/// unit-registry instances.
	/// </summary>
	public PixieDriverDialogViewModel(
		ViewModelServices services,
		IOutputService outputService,
		DeviceConfigState config,
		DeviceRuntimeState runtimeState)
		: this(
			services,
			outputService,
			config,
			runtimeState,
			device: null,
			firmwareUpdates: DinPixieFirmwareUpdates.Instance,
			units: DinPixieUnitRegistry.Instance)
	{
	}

	/// <summary>
	/// Overload that lets the firmware updates and unit registry be supplied. Both are required,
	/// and a null for either throws ArgumentNullException.
	/// </summary>
	internal PixieDriverDialogViewModel(
		ViewModelServices services,
		IOutputService outputService,
		DeviceConfigState config,
		DeviceRuntimeState runtimeState,
		IPixieDriver? device,
		IDinPixieFirmwareUpdates firmwareUpdates,
		IDinPixieUnitRegistry units)
		: base(
			services,
			outputService,
			config,
			runtimeState,
			device)
	{
		_firmwareUpdates = firmwareUpdates ?? throw new ArgumentNullException(nameof(firmwareUpdates));
		_units = units ?? throw new ArgumentNullException(nameof(units));

		// The board personality and yes/no lists get an extra empty entry. Pixel orderings are
		// listed without one.
		BoardPersonalities = LocalizeAllValues<BoardPersonality>(addEmptyValue: true);
		NoYesTypes = LocalizeAllValues<NoYesType>(addEmptyValue: true);
		PixelOrderings = LocalizeAllValues<PixelOrderingType>();

		// Builds the patch size choices for values 1 to 170. Value 1 uses the StripPixel key and
		// every other value uses StripPixels, so 5 reads as "5" followed by the localized
		// StripPixels text.
		ObservableCollection<LocalizedValue<byte>> ledPatchSizes = new();
		for (byte ledPatchSize = 1; ledPatchSize <= 170; ledPatchSize++)
		{
			string patchSizeTextKeys = ledPatchSize == 1
				? "StripPixel"
				: "StripPixels";
			var patchSizeText = FindLocalizedStringOrReturnTheKey(patchSizeTextKeys);
			var patchSizeTextFull = $"{ledPatchSize} {patchSizeText}";
			var ledPatchLocalizedValue = new LocalizedValue<byte>(ledPatchSize, patchSizeTextFull);
			ledPatchSizes.Add(ledPatchLocalizedValue);
		}

		LedPatchSizes = new ReadOnlyObservableCollection<LocalizedValue<byte>>(ledPatchSizes);
		LedStripTypes = new ReadOnlyObservableCollection<LocalizedValue<byte>>(new ObservableCollection<LocalizedValue<byte>>());

		var output0Text = FindLocalizedStringOrReturnTheKey("PixieStandaloneShowOutput0");
		var output1Text = FindLocalizedStringOrReturnTheKey("PixieStandaloneShowOutput1");
		var output2Text = FindLocalizedStringOrReturnTheKey("PixieStandaloneShowOutput2");
		var output3Text = FindLocalizedStringOrReturnTheKey("PixieStandaloneShowOutput3");
		// Four standalone show outputs with byte values 0 to 3. They are passed to the standalone
		// show control together with the range 1 to 512.
		var standaloneShowOutputs = new[]
		{
			new LocalizedValue<byte>(0, output0Text),
			new LocalizedValue<byte>(1, output1Text),
			new LocalizedValue<byte>(2, output2Text),
			new LocalizedValue<byte>(3, output3Text)
		};
		var standaloneShowContext = new PixieDriverStandaloneShowContext(this);
		StandaloneShowViewModel = new StandaloneShowControlViewModel(
			services,
			Device,
			this,
			standaloneShowOutputs,
			1,
			512,
			standaloneShowContext);

		ParametersViewModel = new DinPixie2ParametersViewModel();
		// Set before SubscribeToProperties, so the first value the HwVersion subscription sees is
		// 0.
		HwVersion = 0;
		SendViewModel = new PixieDriverSendControlViewModel(services, this, OutputService, LegacyOutputConfig);

		// The commands are built before the subscriptions. WhenAnyValue emits the current value as
		// soon as it is subscribed, and those first emissions already execute these commands.
		SetDmxPixelCountVisibleCommand = BuildSetDmxPixelCountVisibleCommand();
		AdjustDmxStartAddressCommand = BuildAdjustDmxStartAddressCommand();
		FillPixieDriverParametersViewModelCommand = BuildFillPixieDriverParametersViewModelCommand();
		AdjustDmxPixelCountCommand = BuildAdjustDmxPixelCountCommand();
		SetCanSetParametersCommand = BuildSetCanSetParametersCommand();
		SetShowLedPatchSizeCommand = BuildSetShowLedPatchSizeCommand();
		SubscribeToProperties();
		InvokeStartupCommands();
	}

	/// <summary>
	/// Subscription order matters only through those first emissions. Each handler runs once here
	/// with the current values, then again on every change.
	/// </summary>
	private void SubscribeToProperties()
	{
		SubscribeToSetDmxPixelCountMax();
		SubscribeToHwVersion();
		SubscribeToSetDmxStartAddressMax();
		SubscribeToOutputPixelOrder();
		SubscribeToParametersDevice();
		SubscribeToCanSetParameters();
		SubscribeToFillParameters();
		SubscribeToSwitchShowingCanCommands();
		SubscribeToGettingParametersFinished();
	}

	private void SubscribeToParametersDevice()
	{
		// The first emission runs the fill with whatever ParametersDevice holds at construction.
		// Each later assignment, including the one in GetAndFillParametersAsync, refills the
		// editor.
		this.WhenAnyValue(o => o.ParametersDevice)
			.Subscribe(FillDeviceParametersCommandExecuteAndForget)
			.AddToCompositeDisposable(Disposables);
	}

	private void SubscribeToFillParameters()
	{
		// Any change of the selected board personality reruns both visibility commands, whether a
		// user or FillPixieDriverParametersViewModel made the change.
		this.WhenAnyValue(o => o.ParametersViewModel.BoardPersonality)
			.Subscribe(SetBoardPersonalityCommandExecuteAndForget).AddToCompositeDisposable(Disposables);
	}

	private void SetBoardPersonalityCommandExecuteAndForget(LocalizedValue<BoardPersonality>? obj)
	{
		CommandExecutor.ExecuteCommand(this.SetShowLedPatchSizeCommand);
		CommandExecutor.ExecuteCommand(this.SetDmxPixelCountVisibleCommand);
	}

	private void SubscribeToSwitchShowingCanCommands()
	{
		// Three busy flags drive SendingDisabled: writing show data, erasing show memory, and
		// firmware updating. Each emission from any of them sets SendingDisabled to that flag's
		// current value.
		StandaloneShowViewModel.WhenAnyValue(o => o.ShowWriteShowDataToDeviceExecuting)
			.Subscribe(SetSendingDisabled).DisposeWith(Disposables);
		StandaloneShowViewModel.WhenAnyValue(o => o.ShowEraseMemoryCommandExecuting)
			.Subscribe(SetSendingDisabled).DisposeWith(Disposables);
		FirmwareSelectorViewModel.WhenAnyValue(o => o.IsUpdatingFirmware)
			.Subscribe(SetSendingDisabled).DisposeWith(Disposables);
	}

	private void SetSendingDisabled(bool value)
	{
		SendViewModel.SendingDisabled = value;
	}

	private void SubscribeToCanSetParameters()
	{
		// Listens to every PropertyChanged of the parameters editor, whatever the property, and
		// reruns the comparison that sets CanSetParameters.
		Observable.FromEventPattern<PropertyChangedEventArgs>(ParametersViewModel, "PropertyChanged")
			.Subscribe(PropertyChangedCommandExecuteAndForget)
			.AddToCompositeDisposable(Disposables);
	}

	private void SubscribeToSetDmxStartAddressMax()
	{
		this.WhenAnyValue(o => o.DmxStartAddressMax)
			.Subscribe(SetDmxStartAddressMaxCommandExecuteAndForget).AddToCompositeDisposable(Disposables);
	}

	private void SubscribeToSetDmxPixelCountMax()
	{
		this.WhenAnyValue(o => o.DmxPixelCountMax)
			.Subscribe(SetDmxPixelCountMaxCommandExecuteAndForget).AddToCompositeDisposable(Disposables);
	}

	private void SubscribeToGettingParametersFinished()
	{
		// Fires when reading from the device starts and when it ends, as well as once at
		// subscription. The flag's value itself is ignored.
		this.WhenAnyValue(o => o.GetParametersFromDeviceCommandExecuting)
			.Subscribe(SetSelectedTabCommandExecuteAndForget).AddToCompositeDisposable(Disposables);
	}

	private void SetSelectedTabCommandExecuteAndForget(bool value)
	{
		// Passes the current firmware major and minor version and the stored hardware version to
		// the tab selection.
		SetSelectedTabIndex((FirmwareMajorVersion, FirmwareMinorVersion, HwVersion));
	}

	private void SubscribeToOutputPixelOrder()
	{
		// Moved to the main thread scheduler because FillPixieDriverParametersViewModel sets
		// OutputPixelOrder inside a UI-thread callback, and the resulting limit changes clamp
		// editor values.
		ParametersViewModel.WhenAnyValue(o => o.OutputPixelOrder)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(SetOutputPixelOrderCommandExecuteAndForget)
			.AddToCompositeDisposable(Disposables);
	}

	private void SubscribeToHwVersion()
	{
		this.WhenAnyValue(o => o.HwVersion)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(SetHwVersionCommandExecuteAndForget)
			.AddToCompositeDisposable(Disposables);
	}

	private void SetOutputPixelOrderCommandExecuteAndForget(LocalizedValue<PixelOrderingType>? obj)
	{
		// Recomputes the limits with the stored hardware version and the new ordering.
		this.FillDeviceHardwareVersionDependentParameters(HwVersion, obj);
	}

	/// <summary>
	/// Handles a hardware version: picks the address description, recomputes the limits, and swaps
	/// the strip-type list. For DinPixie2 hardware it also enables the custom protocol, sets the
	/// standalone channel maximum to 512, lists firmwares and may show an update banner. For other
	/// hardware the custom protocol is turned off, and the standalone channel maximum and firmware
	/// list are left as they were.
	/// </summary>
	[MemberNotNull(nameof(LedStripTypes))]
	private void SetHwVersionCommandExecuteAndForget(byte obj)
	{
		bool isDinPixie2 = OutputDeviceClassificator.IsDinPixie2(Config, obj);
		string dmxStartAddressDescription = isDinPixie2
			? FindLocalizedStringOrReturnTheKey($"DmxStartAddressDescriptionDinPixie2")
			: FindLocalizedStringOrReturnTheKey($"DmxStartAddressDescription");
		DmxStartAddressDescription = dmxStartAddressDescription;
		// Uses the ordering currently selected in the editor, so the limits follow both inputs
		// whichever of them changed.
		this.FillDeviceHardwareVersionDependentParameters(obj, ParametersViewModel.OutputPixelOrder);
		UiLogger.LogInfo($"FillDeviceHardwareVersionDependentParameters. HwVersion: {obj}");
		LocalizedValue<byte>[] localizedValues;
		if (isDinPixie2)
		{
			localizedValues = GetLedStripTypes2();
			ParametersViewModel.CustomProtocolAvailable = true;
			StandaloneShowViewModel.DmxChannelsMax = 512;
		}
		else
		{
			localizedValues = GetLedStripTypes();
			ParametersViewModel.CustomProtocolAvailable = false;
		}

		// A new collection is built each time rather than editing the old one. Selections that
		// held items of the previous list no longer match by reference.
		LedStripTypes = new ReadOnlyObservableCollection<LocalizedValue<byte>>([..localizedValues]);

		if (isDinPixie2)
		{
			// Two firmware images bundled as resources, tagged 2.0 and 2.1.
			var bundledFirmware = new IFirmwareDescription[]
			{
				new ResourceFirmwareDescription(
					"Firmware 2.0",
					"RALBENOR.Assets.Firmwares.din_pixie_2.din-pixie-v2-0.bin", 2, 0),
				new ResourceFirmwareDescription(
					"Firmware 2.1",
					"RALBENOR.Assets.Firmwares.din_pixie_2.73539_DIN_PIXIE_REV_B_FW_V2.1.bin", 2, 1),
			};

			// The latest V2 release description is appended only when it is not null. Otherwise
			// only the bundled pair is offered.
			var latestDescription = DinPixieFirmwareReleases.LatestV2;
			var bannerFirmwares = latestDescription is null
				? bundledFirmware
				: [.. bundledFirmware, latestDescription];
			FirmwareSelectorViewModel.SetFirmwaresForSelection(bannerFirmwares);

			// The banner needs the unit's serial from the registry. With no serial, or no update
			// recorded for that serial, the message is left unchanged.
			var serial = _units.TryGetSerial(Config.Address);
			var active = serial is null ? null : _firmwareUpdates.Latest(serial);
			// Only an update whose task completed successfully produces a banner. Its text is the
			// headline alone when there are no lines, otherwise the headline, ": " and the first
			// line.
			if (active?.Completion is { IsCompletedSuccessfully: true })
			{
				var banner = DinPixieFirmwareText.Result(LocalizationStrings, active.Completion.Result, active.Image);
				FirmwareSelectorViewModel.Message = banner.Lines.Count == 0
					? banner.Headline
					: banner.Headline + ": " + banner.Lines[0].Text;
			}
		}
	}

	private void FillDeviceHardwareVersionDependentParameters(byte hwVersion, LocalizedValue<PixelOrderingType>? pixelOrdering)
	{
		// A null ordering is treated as RGB. RGB on DinPixie2 hardware gives a start address limit
		// of 510 and a pixel limit of 340. RGBW on older hardware gives 508 and 256.
		bool isHwVersion2 = OutputDeviceClassificator.IsDinPixie2(Config, hwVersion);

		if (pixelOrdering is null || IsRgb(pixelOrdering))
		{
			DmxStartAddressMax = isHwVersion2 ? DmxStartAddressMaxForRgbDinPixie2 : DmxStartAddressMaxForRgb;
			DmxPixelCountMax = DmxPixelCountMaxForRgbOrdering;
		}
		else
		{
			DmxStartAddressMax = isHwVersion2 ? DmxStartAddressMaxForRgbwDinPixie2 : DmxStartAddressMaxForRgbw;
			DmxPixelCountMax = DmxPixelCountMaxForRgbwOrdering;
		}
	}

	/// <summary>
	/// Leaves the RGB decision to the device, using the enum value behind the localized entry.
	/// </summary>
	private bool IsRgb(LocalizedValue<PixelOrderingType> pixelOrdering)
	{
		var pixelOrderingType = pixelOrdering.InitialValue;
		return Device.IsRgb(pixelOrderingType);
	}

	private LocalizedValue<byte>[] GetLedStripTypes()
	{
		return LocalizeAllValues<LedStripType>(addEmptyValue: true)
			.Select(o => new LocalizedValue<byte>((byte)o.InitialValue, o.Translation))
			.ToArray();
	}

	/// <summary>
	/// Same shape as GetLedStripTypes, but built from LedStripType2 and leaving out the Proprietary
	/// value. Both cast the enum values to byte so one list type serves both hardware classes.
	/// </summary>
	private LocalizedValue<byte>[] GetLedStripTypes2()
	{
		return LocalizeAllValues<LedStripType2>(addEmptyValue: true)
			.Where(o => o.InitialValue != LedStripType2.Proprietary)
			.Select(o => new LocalizedValue<byte>((byte)o.InitialValue, o.Translation))
			.ToArray();
	}

	/// <summary>
	/// Switches to the firmware tab only when the firmware version is 0.0 and the hardware version
	/// is 50. Otherwise the current tab is written back unchanged. The method is async void, so the
	/// UI-thread assignment is wrapped and failures are only logged.
	/// </summary>
	[SuppressMessage("Minor Code Smell", "S2094:Empty anonymous classes", Justification = "Too local of an opinion")]
	[SuppressMessage("Design", "CA1040:Avoid empty interfaces", Justification = "Too local of an opinion")]
	public async void SetSelectedTabIndex(
		(int MajorVersion, int MinorVersion, byte HwVersion) value)
	{
		var selectedTabIndex = value.MajorVersion == 0
		                       && value.MinorVersion == 0
		                       && value.HwVersion == 50
			? FirmwareTabIndex
			: SelectedTabIndex;
		try
		{
			await TimingProvider.ExecuteInUIThreadAsync(() => { SelectedTabIndex = selectedTabIndex; }, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			UiLogger.LogException(ex);
		}
	}

	[SuppressMessage("Maintainability", "CA1513:Use ObjectDisposedException.ThrowIf", Justification = "It does not compile")]
	[SuppressMessage("Design", "MA0042:Do not use blocking calls in an async method",
		Justification = "To long of a rewrite path, for little gain")]
	public override async Task GetAndFillParametersAsync(CancellationToken cancellationToken)
	{
		// The base class does its own reading first. Then this method queries the hardware
		// version, followed by the parameter block.
		await base.GetAndFillParametersAsync(cancellationToken).ConfigureAwait(false);

		var hwVersion = await Device.QueryHardwareVersionAsync(cancellationToken).ConfigureAwait(false);
		HwVersion = hwVersion;

		var parametersDevice = await Device.GetParametersAsync(cancellationToken).ConfigureAwait(false);
		// FirmwareDevice is derived from the parameter block before ParametersDevice is assigned,
		// so the firmware description is in place when the fill subscription runs.
		FirmwareDevice = Device.GetFirmwareDescription(parametersDevice);
		ParametersDevice = parametersDevice;

		// Runs the fill once more explicitly, in addition to the run triggered by the
		// ParametersDevice assignment.
		CommandExecutor.ExecuteCommand(this.FillPixieDriverParametersViewModelCommand);
		try
		{
			// Failures while importing the standalone show header are logged and not passed on, so
			// parameter reading still counts as done.
			await CommandExecutor.ExecuteCommandAsync(StandaloneShowViewModel.ShowImportHeaderFromDeviceCommand)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			UiLogger.LogException(ex);
		}
	}

	/// <summary>
	/// Hardware not classed as DinPixie2 uses the base update path. For DinPixie2 the image is
	/// checked, handed to the background update service, and false is returned in every case, with
	/// any outcome shown through the firmware message.
	/// </summary>
	public override async Task<bool> UpdateFirmwareAsync(string firmwareFilePath, CancellationToken cancellationToken)
	{
		byte serialHwVersion = await Device.QueryHardwareVersionAsync(cancellationToken).ConfigureAwait(false);

		if (!OutputDeviceClassificator.IsDinPixie2(Config, serialHwVersion))
		{
			return await base.UpdateFirmwareAsync(firmwareFilePath, cancellationToken).ConfigureAwait(false);
		}

		// Clears any earlier banner before checking the new image.
		await SetFirmwareMessageAsync(string.Empty).ConfigureAwait(false);

		var image = await FilesystemProvider.ReadAllBytesAsync(firmwareFilePath, cancellationToken).ConfigureAwait(false);
		// Validates the file contents. A null Image means the file was refused, and Refusal and
		// Detail then describe why.
		var check = await DinPixieFirmwareImage.LoadAsync(
			image, converter: DinPixieFirmwareReleases.Converter(TimingProvider), cancellationToken).ConfigureAwait(false);

		var serial = _units.TryGetSerial(Config.Address);
		// The update needs both a valid image and a known serial. A missing image shows the
		// refusal text. A missing serial shows the Invalid reason, and its log line falls back to
		// the not-connected explanation when Detail is null.
		if (check.Image is null || serial is null)
		{
			UiLogger.LogInfo($"DIN Pixie {Config.Address}: firmware update refused before it started: "
				+ (check.Detail ?? "the unit's USB serial is unknown (not connected)."));
			return await ShowFirmwareUpdateAsync(check.Image is null
				? DinPixieFirmwareText.Refusal(LocalizationStrings, check.Refusal)
				: DinPixieFirmwareText.Reason(LocalizationStrings, DinPixieFirmwareFailure.Invalid)).ConfigureAwait(false);
		}

		// Cancellation is honoured only up to this point. Once started, the update runs under
		// _firmwareUpdates without this token.
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			// Start returns without waiting for the update. The result appears later through the
			// banner logic in SetHwVersionCommandExecuteAndForget. The backup source gives the
			// update service access to this device.
			_firmwareUpdates.Start(new DinPixieFirmwareUpdateRequest(
				serial,
				check.Image,
				new PixieDriverBackupSource(Device)));
			return false;
		}
		catch (InvalidOperationException)
		{
			return await ShowFirmwareUpdateAsync(
				DinPixieFirmwareText.Reason(LocalizationStrings, DinPixieFirmwareFailure.AlreadyUpdating))
				.ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Shows a message and always returns false. A null message clears the text, and errors while
	/// posting to the UI thread are logged rather than thrown.
	/// </summary>
	private async Task<bool> ShowFirmwareUpdateAsync(string? message)
	{
		try
		{
			await SetFirmwareMessageAsync(message ?? string.Empty).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			UiLogger.LogException(ex);
		}

		return false;
	}

	/// <summary>
	/// Passes CancellationToken.None so the message is still set when the surrounding operation has
	/// been cancelled.
	/// </summary>
	private Task SetFirmwareMessageAsync(string message)
	{
		return TimingProvider.ExecuteInUIThreadAsync(
			() =>
			{
				FirmwareSelectorViewModel.Message = message;
			},
			CancellationToken.None);
	}

	protected override Task SetParametersToDeviceAsync(CancellationToken cancellationToken)
	{
		// Builds the block from the editor on top of the values last read, logs it as JSON, and
		// sends it.
		var setParameters = CreateFromDialog(ParametersViewModel);
		var serialized = SerializeSetParameters(setParameters);
		UiLogger.LogInfo($"SetParametersToDeviceAsync:{Environment.NewLine}{serialized}");
		return Device.SetParametersAsync(setParameters, cancellationToken);
	}

	protected override void SetAllParametersToDefaultCommandImplementation()
	{
		base.SetAllParametersToDefaultCommandImplementation();

		// Loads the device's default parameters into the editor only. ParametersDevice keeps the
		// values read, so the PropertyChanged comparison marks the defaults as changes to write.
		var outParameters = Device.DefaultParameters;
		FillPixieDriverParametersViewModel(outParameters);
	}

	private ICommand BuildFillPixieDriverParametersViewModelCommand()
	{
		// A task-based command whose exceptions are logged by LogExceptions.
		ReactiveCommand<Unit, Unit> toReturn = ReactiveCommand.CreateFromTask(
			(Func<CancellationToken, Task>) FillPixieDriverParametersViewModelCommandExecute);
		this.LogExceptions(toReturn);
		return toReturn;
	}

	private Task FillPixieDriverParametersViewModelCommandExecute(CancellationToken cancellationToken)
	{
		return TimingProvider.ExecuteInUIThreadAsync(
			FillPixieDriverParametersViewModelCommandExecuteInUIThread,
			cancellationToken);
	}

	/// <summary>
	/// Reads ParametersDevice at run time, so the editor shows the most recently assigned block.
	/// </summary>
	private void FillPixieDriverParametersViewModelCommandExecuteInUIThread()
	{
		var device = ParametersDevice;
		FillPixieDriverParametersViewModel(device.Parameters);
	}

	private void FillPixieDriverParametersViewModel(DinPixie2SetParameters parameters)
	{
		var serialized = SerializeSetParameters(parameters);
		UiLogger.LogInfo($"FillPixieDriverParametersViewModel:{Environment.NewLine}{serialized}");

		// Matches each device value against the localized lists by value. An unknown board
		// personality logs the device value and every available option, then falls back to the
		// first list entry.
		var boardPersonality = BoardPersonalities.SingleOrDefault(o =>
			o.InitialValue.Equals(parameters.CommonParameters.BoardPersonality));
		if (boardPersonality is null)
		{
			UiLogger.LogInfo($"BoardPersonality: {parameters.CommonParameters.BoardPersonality}");
			foreach (var localizedValue in BoardPersonalities)
			{
				UiLogger.LogInfo($"BoardPersonality: {localizedValue.InitialValue} - {localizedValue.Translation}");
			}
		}

		if (boardPersonality is null)
		{
			boardPersonality = BoardPersonalities.FirstOrDefault();
		}

		ParametersViewModel.BoardPersonality = boardPersonality;
		ParametersViewModel.Dmx1StartAddress = (ushort) MidiUtils.ConvertOffsetToHumanReadableIndex((int)parameters.CommonParameters.Dmx1StartAddress);
		ParametersViewModel.Dmx2StartAddress = (ushort) MidiUtils.ConvertOffsetToHumanReadableIndex((int)parameters.CommonParameters.Dmx2StartAddress);

		// Strip type, the two yes/no settings and pixel ordering are not given a fallback. When no
		// entry matches, the editor selection becomes null.
		var ledStripType = LedStripTypes.SingleOrDefault(o =>
			o.InitialValue.Equals(parameters.CommonParameters.LedStripType));
		if (ledStripType is null)
		{
			UiLogger.LogInfo($"FillPixieDriverParametersViewModel ledStripType is null");
		}

		ParametersViewModel.LedStripType = ledStripType;

		var startStoredShowOnLossOfDmx = NoYesTypes.SingleOrDefault(o =>
			o.InitialValue.Equals(parameters.CommonParameters.StartStoredShowOnLossOfDmx));
		if (startStoredShowOnLossOfDmx is null)
		{
			UiLogger.LogInfo($"FillPixieDriverParametersViewModel startStoredShowOnLossOfDmx is null");
		}

		ParametersViewModel.StartStoredShowOnLossOfDmx = startStoredShowOnLossOfDmx;

		var blackoutAllLedStripsOnLossOfDmx = NoYesTypes.SingleOrDefault(o =>
			o.InitialValue.Equals(parameters.CommonParameters.BlackoutAllLedStripsOnLossOfDmx));
		if (blackoutAllLedStripsOnLossOfDmx is null)
		{
			UiLogger.LogInfo($"FillPixieDriverParametersViewModel blackoutAllLedStripsOnLossOfDmx is null");
		}

		ParametersViewModel.BlackoutAllLedStripsOnLossOfDmx = blackoutAllLedStripsOnLossOfDmx;

		var pixelOrdering = PixelOrderings.SingleOrDefault(o =>
			o.InitialValue.Equals(parameters.CommonParameters.OutputPixelOrder));

		if (pixelOrdering is null)
		{
			UiLogger.LogInfo("FillPixieDriverParametersViewModel pixelOrdering is null");
		}

		// Setting the ordering triggers the limit recalculation, which can clamp the start
		// addresses and pixel counts set just above.
		ParametersViewModel.OutputPixelOrder = pixelOrdering;

		ParametersViewModel.DmxPixelCountForOutput1 = parameters.CommonParameters.DmxPixelCountForOutput1;
		ParametersViewModel.DmxPixelCountForOutput2 = parameters.CommonParameters.DmxPixelCountForOutput2;

		FillLedPatchSizeParameters(parameters);

		// The custom protocol counts as enabled only when the stored byte equals NoYesType.Yes.
		// Each timing is clamped into the editor's own range before it is shown.
		ParametersViewModel.UseCustomProtocol = parameters.CustomProtocolEnabled == (byte) NoYesType.Yes;
		ParametersViewModel.Bit0HighTimeNs = Math.Clamp(parameters.CustomBit0HighTime,
			ParametersViewModel.HighTimeNsMin, ParametersViewModel.HighTimeNsMax);
		ParametersViewModel.Bit1HighTimeNs = Math.Clamp(parameters.CustomBit1HighTime,
			ParametersViewModel.HighTimeNsMin, ParametersViewModel.HighTimeNsMax);
		ParametersViewModel.CustomPeriodNs = Math.Clamp(parameters.CustomPeriod,
			ParametersViewModel.CustomPeriodMin, ParametersViewModel.CustomPeriodMax);
		ParametersViewModel.CustomResetNs = Math.Clamp(parameters.CustomResetTime,
			ParametersViewModel.CustomResetNsMin, ParametersViewModel.CustomResetNsMax);
	}

	/// <summary>
	/// A group size of 0 leaves the current patch size selection untouched. A value outside 1 to
	/// 170, for example 200, logs and falls back to the first entry, which is 1.
	/// </summary>
	private void FillLedPatchSizeParameters(DinPixie2SetParameters parameters)
	{
		if (parameters.CommonParameters.LedStripPixelGroupSize == 0) return;

		var ledPatchSize =
			LedPatchSizes.SingleOrDefault(o => o.InitialValue.Equals(parameters.CommonParameters.LedStripPixelGroupSize));
		if (ledPatchSize is null)
		{
			UiLogger.LogInfo("ledPatchSize is null");
		}

		ledPatchSize ??= LedPatchSizes.First();
		ParametersViewModel.LedPatchSize = ledPatchSize;
	}

	private static string SerializeSetParameters(DinPixie2SetParameters parameters)
	{
		// Used only for log output of parameter blocks.
		return Newtonsoft.Json.JsonConvert.SerializeObject(parameters);
	}

	private DinPixie2SetParameters CreateFromDialog(IDinPixie2ParametersViewModel input)
	{
		// DinPixie2SetParameters is a struct, so a copy is edited and the values read from the unit
		// stay as they are. Fields whose selection is null keep the value read from the unit.
		var parameters = ParametersDevice.Parameters;

		// This setting is checked with HasValue and the others with is not null. For nullable
		// values the two checks are equivalent.
		var blackoutAllLedStripsOnLossOfDmx = input.BlackoutAllLedStripsOnLossOfDmx?.InitialValue;
		if (blackoutAllLedStripsOnLossOfDmx.HasValue)
		{
			parameters.CommonParameters.BlackoutAllLedStripsOnLossOfDmx = blackoutAllLedStripsOnLossOfDmx.Value;
		}

		var boardPersonality = input.BoardPersonality?.InitialValue;
		if (boardPersonality is not null)
		{
			parameters.CommonParameters.BoardPersonality = boardPersonality.Value;
		}

		var ledPatchSize = input.LedPatchSize?.InitialValue;
		if (ledPatchSize is not null)
		{
			parameters.CommonParameters.LedStripPixelGroupSize = ledPatchSize.Value;
		}

		// Start addresses are always written, converted from the displayed value back to the
		// device's form with MidiUtils.
		parameters.CommonParameters.Dmx1StartAddress =
			(ushort) MidiUtils.ConvertHumanReadableIndexToOffset(input.Dmx1StartAddress);
		parameters.CommonParameters.Dmx2StartAddress =
			(ushort) MidiUtils.ConvertHumanReadableIndexToOffset(input.Dmx2StartAddress);

		var ledStripType = input.LedStripType?.InitialValue;
		if (ledStripType is not null)
		{
			parameters.CommonParameters.LedStripType = ledStripType.Value;
		}

		var pixelOrdering = input.OutputPixelOrder?.InitialValue;
		if (pixelOrdering is not null)
		{
			parameters.CommonParameters.OutputPixelOrder = pixelOrdering.Value;
		}

		var startStoredShowOnLossOfDmx = input.StartStoredShowOnLossOfDmx?.InitialValue;
		if (startStoredShowOnLossOfDmx is not null)
		{
			parameters.CommonParameters.StartStoredShowOnLossOfDmx = startStoredShowOnLossOfDmx.Value;
		}

		// Pixel counts and the custom protocol flag are always taken from the editor. The four
		// timings are copied only when the custom protocol is on, otherwise the values read from
		// the device are kept.
		parameters.CommonParameters.DmxPixelCountForOutput1 = input.DmxPixelCountForOutput1;
		parameters.CommonParameters.DmxPixelCountForOutput2 = input.DmxPixelCountForOutput2;

		parameters.CustomProtocolEnabled = (byte) (input.UseCustomProtocol
			? NoYesType.Yes
			: NoYesType.No);

		if (input.UseCustomProtocol)
		{
			parameters.CustomBit0HighTime = input.Bit0HighTimeNs;
			parameters.CustomBit1HighTime = input.Bit1HighTimeNs;
			parameters.CustomResetTime = input.CustomResetNs;
			parameters.CustomPeriod = input.CustomPeriodNs;
		}

		return parameters;
	}

	private ICommand BuildAdjustDmxStartAddressCommand()
	{
		return BuildReactiveCommand(AdjustDmxStartAddressCommandExecute);
	}

	/// <summary>
	/// Lowers either start address to DmxStartAddressMax when it is above the limit. Values that
	/// are already lower are left alone, and there is no lower bound here.
	/// </summary>
	private void AdjustDmxStartAddressCommandExecute()
	{
		if (ParametersViewModel.Dmx1StartAddress > DmxStartAddressMax)
		{
			ParametersViewModel.Dmx1StartAddress = DmxStartAddressMax;
		}

		if (ParametersViewModel.Dmx2StartAddress > DmxStartAddressMax)
		{
			ParametersViewModel.Dmx2StartAddress = DmxStartAddressMax;
		}
	}

	private ICommand BuildAdjustDmxPixelCountCommand()
	{
		return BuildReactiveCommand(AdjustDmxPixelCountCommandExecute);
	}

	/// <summary>
	/// Same clamp for both output pixel counts against DmxPixelCountMax.
	/// </summary>
	private void AdjustDmxPixelCountCommandExecute()
	{
		if (ParametersViewModel.DmxPixelCountForOutput1 > DmxPixelCountMax)
		{
			ParametersViewModel.DmxPixelCountForOutput1 = DmxPixelCountMax;
		}

		if (ParametersViewModel.DmxPixelCountForOutput2 > DmxPixelCountMax)
		{
			ParametersViewModel.DmxPixelCountForOutput2 = DmxPixelCountMax;
		}
	}
	private ICommand BuildSetCanSetParametersCommand()
	{
		return BuildReactiveCommand(SetCanSetParametersExecute);
	}

	private void SetCanSetParametersExecute()
	{
		// Compares the block rebuilt from the editor with the block read from the device. Only a
		// difference enables setting. Editor selections that are null keep device values, so they
		// never count as a change.
		var setParameters = CreateFromDialog(ParametersViewModel);
		bool areEqual = setParameters.Equals(ParametersDevice.Parameters);
		CanSetParameters = !areEqual;
	}

	private ICommand BuildSetDmxPixelCountVisibleCommand()
	{
		return BuildReactiveCommand(SetDmxPixelCountVisibleCommandExecute);
	}

	private void SetDmxPixelCountVisibleCommandExecute()
	{
		// Only the single-output-parallel personalities show pixel counts. No selection hides
		// them, and any other enum value throws NotSupportedException.
		DmxPixelCountVisible = ParametersViewModel.BoardPersonality?.InitialValue switch
		{
			BoardPersonality.NonStandaloneDualOutput => false,
			BoardPersonality.StandaloneDualOutput => false,
			BoardPersonality.NonStandaloneSingleOutputParallel => true,
			BoardPersonality.StandaloneSingleOutputParallel => true,
			null => false,
			_ => throw new NotSupportedException(ParametersViewModel.BoardPersonality.InitialValue.ToString())
		};
	}

	private ICommand BuildSetShowLedPatchSizeCommand()
	{
		return BuildReactiveCommand(ExecuteCommandSetVisibility);
	}

	private Task ExecuteCommandSetVisibility(CancellationToken cancellationToken)
	{
		var boardPersonality = ParametersViewModel.BoardPersonality?.InitialValue;

		// Unlike pixel count visibility, StandaloneDualOutput also shows the patch size. Only
		// NonStandaloneDualOutput and no selection hide it.
		bool showLedPatchSize = boardPersonality switch
		{
			BoardPersonality.NonStandaloneDualOutput => false,
			BoardPersonality.NonStandaloneSingleOutputParallel => true,
			BoardPersonality.StandaloneDualOutput => true,
			BoardPersonality.StandaloneSingleOutputParallel => true,
			null => false,
			_ => throw new NotSupportedException(boardPersonality.ToString()!)
		};

		return TimingProvider.ExecuteInUIThreadAsync(ExecuteCommandVisibilityInUi, cancellationToken);

		// Runs on the UI thread and reapplies the device's patch size each time visibility is
		// recalculated.
		void ExecuteCommandVisibilityInUi()
		{
			ShowLedPatchSize = showLedPatchSize;
			FillLedPatchSizeParameters(ParametersDevice.Parameters);
		}
	}

	/// <summary>
	/// The new maximum itself is not used. The adjust command reads DmxStartAddressMax directly.
	/// </summary>
	void SetDmxStartAddressMaxCommandExecuteAndForget(ushort obj)
	{
		CommandExecutor.ExecuteCommand(this.AdjustDmxStartAddressCommand);
	}

	void SetDmxPixelCountMaxCommandExecuteAndForget(ushort obj)
	{
		CommandExecutor.ExecuteCommand(this.AdjustDmxPixelCountCommand);
	}

	void FillDeviceParametersCommandExecuteAndForget(DinPixie2GetParameters obj)
	{
		CommandExecutor.ExecuteCommand(this.FillPixieDriverParametersViewModelCommand);
	}

	/// <summary>
	/// The event arguments are ignored, so every editor property triggers the same full comparison.
	/// </summary>
	void PropertyChangedCommandExecuteAndForget(EventPattern<PropertyChangedEventArgs> obj)
	{
		CommandExecutor.ExecuteCommand(SetCanSetParametersCommand);
	}

	#region disposable

	/// <summary>
	/// Guards against disposing the send view model twice.
	/// </summary>
	private bool _disposed;

	private void Dispose(bool disposing)
	{
		if (_disposed) return;
		if (disposing)
		{
			SendViewModel?.Dispose();
		}

		_disposed = true;
	}

	/// <summary>
	/// Base resources are released first, then the send view model.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion
}
