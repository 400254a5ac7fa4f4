/*
 * Declares the dialog layer: a manager that opens file, folder and save pickers, confirmations,
 * notifications, input prompts and feature dialogs, plus the view-model contracts those dialogs
 * bind to and the small enums they answer with. Pickers return nullable paths or lists, so every
 * caller must handle a null result. Most waiting dialogs are async and take a CancellationToken.
 * Several report their outcome through handler delegates passed in rather than through a return
 * value. IPixieDriverDialogViewModel builds on IProManagerDialogViewModel, which shares an output
 * service and a cancellation source for device work. ISystemFilePicker offers similar picking
 * without tokens.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.Midi;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using ReactiveUI;

namespace RALBENOR.Dialogs;

#nullable enable

/// <summary>
/// Three-way answer of ShowYesNoCancelDialogAsync; Cancel is a separate value from No, so a caller
/// can abort instead of declining.
/// </summary>
public enum DialogResult
{
    Yes,
    No,
    Cancel,
}

public interface IDialogManager
{
    /// <summary>
    /// Identifies the window by its view model, so callers can close a dialog without holding a
    /// window reference.
    /// </summary>
    void CloseWindow(RalbenorBaseViewModel viewModel);

    /// <summary>
    /// Returns void, so the caller cannot await the dialog; all faders are passed in as one
    /// sequence.
    /// </summary>
    void ShowInputFaderValueDialog(IEnumerable<ViewModels.Show.IFaderViewModel> faders);

    /// <summary>
    /// Token-only overload with no title or extension filter; the path it yields may be null.
    /// </summary>
    Task<string?> ShowBrowseFileDialogAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Folder counterpart of the overload above; the path may be null as well.
    /// </summary>
    Task<string?> ShowBrowseFolderDialogAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Single-extension overload that yields one path, unlike ShowBrowseFilesDialogAsync, which
    /// takes several extensions and yields a list.
    /// </summary>
    Task<string?> ShowBrowseFileDialogAsync(string title, string expectedExtension, CancellationToken cancellationToken);

    /// <summary>
    /// Raw-chooser overload: title + list of extensions.
    /// </summary>
    Task<IReadOnlyList<string>?> ShowBrowseFilesDialogAsync(string title, IEnumerable<string> extensions, CancellationToken cancellationToken);

    /// <summary>
    /// returns path to a file it will be saved to, in case suggested initial filename is somewhere unreadable then havaing a different path is better
    /// </summary>
    Task<string?> ShowSaveFileDialogAsync(string title, string expectedExtension, string initialFilename, CancellationToken cancellationToken);

    /// <summary>
    /// Same as the overload above, but without an initial file name to suggest.
    /// </summary>
    Task<string?> ShowSaveFileDialogAsync(string title, string expectedExtension, CancellationToken cancellationToken);

    /// <summary>
    /// Opens a URL in the platform's default handler: browser for http(s), or
    /// the native app for registered URI schemes.
    /// </summary>
    Task OpenUriWithPlatformBrowserAsync(string uri, CancellationToken cancellationToken);

    /// <summary>
    /// The answer comes back as a bool. Optional arguments follow the token, so callers name them:
    /// isDestructive defaults to false, and the confirm button reads "Ok" unless yesButtonText is
    /// given.
    /// </summary>
    Task<bool> ShowConfirmationAsync(string title, string message, ITimingProvider timingProvider, CancellationToken cancellationToken, string? subMessage = null, bool isDestructive = false,
        string yesButtonText = "Ok");

    /// <summary>
    /// noLosesChanges defaults to true; the answer comes back as a DialogResult.
    /// </summary>
    Task<DialogResult> ShowYesNoCancelDialogAsync(string title, string message, CancellationToken cancellationToken, bool noLosesChanges = true);

    Task ShowNotificationAsync(string title, string message, CancellationToken cancellationToken);

    /// <summary>
    /// Overload with a nullable link to further information; the shorter overload has none.
    /// </summary>
    Task ShowNotificationAsync(string title, string message, string? moreInfoUrl, CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous and returns nothing: results flow back only through the map, unmap and
    /// parameter-changed handlers, and suggestStart produces an int from a bool flag.
    /// </summary>
    void ShowMapParamsDialog(string title, string message, int fixtureSize, Func<bool, int> suggestStart, IMainWindowViewModel mainWindowViewModel,
        MapParamsDialog.MapPressedHandler mapPressed, MapParamsDialog.UnmapPressedHandler unmapPressed, MapParamsDialog.VstParamChangedHandler vstParamChanged);

    /// <summary>
    /// The outcome reaches the caller through okPressed or cancelPressed, not through the task; the
    /// OK button reads "Create" unless okButtonText says otherwise.
    /// </summary>
    Task ShowInputAsync(string title, string message, InputDialog.OkPressedHandler okPressed, InputDialog.CancelPressedHandler cancelPressed, CancellationToken cancellationToken, string okButtonText = "Create");

    /// <summary>
    /// Same as the overload above, plus a tip string.
    /// </summary>
    Task ShowInputAsync(string title, string message, string tip, InputDialog.OkPressedHandler okPressed, InputDialog.CancelPressedHandler cancelPressed, CancellationToken cancellationToken, string okButtonText = "Create");

    /// <summary>
    /// Completes with the strip dialog's view model rather than with a plain result.
    /// </summary>
    Task<ILedStripDialogViewModel> ShowAddStripDialogAsync(IAddStripAssistant addStripAssistant, CancellationToken cancellationToken);

    Task<CustomFixtureDialogViewModel> ShowCustomFixtureDialogAsync(ICustomFixtureProvider customFixtureProvider, CancellationToken cancellationToken);

    /// <summary>
    /// Overload that also takes a family of existing custom fixtures.
    /// </summary>
    Task<CustomFixtureDialogViewModel> ShowCustomFixtureDialogAsync(ICustomFixtureProvider customFixtureProvider, IReadOnlyList<CustomFixtureV2> family, CancellationToken cancellationToken);

    /// <summary>
    /// A settable delegate: some code assigns it, and other code invokes it with a device's config,
    /// runtime state and output service.
    /// </summary>
    Action<DeviceConfigState, DeviceRuntimeState, IOutputService> OpenPreferencesAtDevice { get; set; }

    /// <summary>Shows the device page (a window named as its view model, less "ViewModel") until it is closed.</summary>
    Task ShowDeviceDialogAsync(RalbenorBaseViewModel viewModel);
}

/// <summary>
/// Parameters of an RALBENOR hardware device as edited in its settings dialog.
/// </summary>
public interface IRalbenorHwDeviceDialogViewModel
{
    IEnumerable<LocalizedValue<RalbenorHwLedColor>> LedColors { get; }
    byte DmxRepeatRate { get; set; }
    LocalizedValue<RalbenorHwLedColor> SelectedLedColor { get; set; }
    LocalizedValue<RalbenorHwTrsMode> SelectedTrsMode { get; set; }
    IEnumerable<LocalizedValue<RalbenorHwTrsMode>> TrsModes { get; }

    bool UseCustomLedColor { get; set; }

    /// <summary>True if the device is on the development firmware channel.</summary>
    bool IsDevChannel { get; }

    /// <summary>True while a packaging exchange with the device is in progress.</summary>
    bool IsPackaging { get; }

    /// <summary>True when a stored packaged show exists on the device.</summary>
    bool HasPackagedShow { get; }

    /// <summary>
    /// Progress of the packaging exchange; PackageStatusMessage carries its text.
    /// </summary>
    double PackageProgress { get; }
    string PackageStatusMessage { get; }

    /// <summary>
    /// Reads the edited values back as a set-parameters object. The two SetParameters overloads
    /// load either a get-parameters object or a set-parameters object into the dialog.
    /// </summary>
    RalbenorHwSetParameters GetParameters();
    void SetParameters(RalbenorHwGetParameters parameters);
    void SetParameters(RalbenorHwSetParameters parameters);
}

/// <summary>
/// Saves and restores its state as AddStripDialogParametersState through IMemento.
/// </summary>
public interface ILedStripDialogViewModel : IMemento<AddStripDialogParametersState>
{
    LocalizedValue<PixelOrderingType> PixelOrderingSelected { get; }
    LocalizedValue<FaderSize> FaderSizeSelected { get; }

    uint PixelCount { get; }
    string Name { get; }

    /// <summary>
    /// Addresses, universe numbers and group counts each come as a value with its own Min and Max
    /// bounds.
    /// </summary>
    uint StartDmxAddress { get; }
    uint StartDmxAddressMin { get; }
    uint StartDmxAddressMax { get; }

    /// <summary>
    /// Settable, unlike StartDmxAddress, which has no setter; SetStartDmxAddress takes an
    /// in-universe address instead.
    /// </summary>
    uint StartDmxAddressInUniverse { get; set; }
    uint StartDmxAddressInUniverseMin { get; }
    uint StartDmxAddressInUniverseMax { get; }

    uint UniverseStartNumber { get; }
    uint UniverseStartNumberMin { get; }
    uint UniverseStartNumberMax { get; }

    uint DmxChannels { get; }

    /// <summary>
    /// Number of physical LED strips this group spans.
    /// </summary>
    uint LedStripCount { get; set; }

    string GroupName { get; set; }

    uint GroupsNumber { get; set; }
    uint GroupsNumberMin { get; }
    uint GroupsNumberMax { get; }

    void UpdatePixelCount();

    void UpdateName();

    void UpdateGroupName();

    /// <summary>
    /// Clamps <see cref="LedStripCount"/> into its valid range.
    /// </summary>
    void UpdateLedStripCount();

    void RestoreParametersFromSettings();

    uint GetPixelCountMax(uint pixelFullSize, uint ledFullSize, IAssistant assistant);

    uint GetPixelFullSize();

    /// <summary>
    /// Takes pixel ordering, fader size and three unsigned values as one five-part tuple.
    /// </summary>
    void UpdateData((LocalizedValue<PixelOrderingType>, LocalizedValue<FaderSize>, uint, uint, uint) param);

    void SetUniverseData(uint dmxStartAddress);

    void SetStartDmxAddressInUniverseMinMax(uint universeNumber);

    void SetStartDmxAddress(uint startDmxAddressInUniverse);

    void UpdateUniverseConstraints();

    void SnapToNearestAvailableUniverse(uint newValue);

    int FindFirstAvailableChannelInUniverse(uint universeNumber);

    void OnUniverseNumberChanged(uint universeNumber);

    void UpdateChannelConstraints(uint universeNumber);

    void SnapToNearestAvailableChannel(uint newValue);

    void OnChannelAddressChanged(uint channelAddress);

    void ValidateTotalLedCount();
}

/// <summary>
/// Shows the save-changes / save-under-new-name prompt when the active palette has unsaved changes, before the
/// sequence-open proceeds.
/// </summary>
public interface IPaletteSavePrompt
{
    /// <summary>
    /// Returns <see cref="PaletteSaveAnswer.Proceed"/> when there are no unsaved changes; otherwise asks and returns
    /// the user's choice (save / save under a new name / discard / cancel).
    /// </summary>
    Task<PaletteSaveAnswer> AskAsync(PaletteDraft draft, string suggestedName);
}

/// <summary>
/// Adds driver-specific parameters and a device to the shared pro-manager dialog contract.
/// </summary>
public interface IPixieDriverDialogViewModel : IProManagerDialogViewModel
{
    DinPixie2GetParameters ParametersDevice { get; }
    IPixieDriver Device { get; }

    /// <summary>
    /// Takes a major version, a minor version and a hardware version byte as one named tuple.
    /// </summary>
    public void SetSelectedTabIndex((int MajorVersion, int MinorVersion, byte HwVersion) value);
}

/// <summary>
/// Extends the debugging options with device navigation, licensing, database-update and
/// settings-page state.
/// </summary>
public interface IPreferencesModelView : IDebuggingOptionsViewModel
{
    string SubPageTitle { get; set; }

    OutputConfig SelectedOutputDevice { get; set; }

    object DeviceDetailViewModel { get; set; }

    /// <summary>
    /// Takes the output config to navigate to; the back command below takes no input.
    /// </summary>
    ReactiveCommand<OutputConfig, Unit> NavigateToDeviceDetailCommand { get; }

    ReactiveCommand<Unit, Unit> NavigateBackFromDeviceDetailCommand { get; }

    string SubDevicePageTitle { get; set; }

    object SubDeviceDetailViewModel { get; set; }

    LicenseSubPage SelectedLicenseSubPage { get; set; }

    string CurrentRalbenorDatabaseVersion { get; }

    DeviceDatabaseUpdateDescription LastDownloadedDeviceDatabaseUpdateDescription { get; set; }

    IEnumerable<DeviceDatabaseUpdateDescription> DeviceDatabaseUpdateDescriptions { get; }

    int TabSelectedIndex { get; set; }

    Preferences Preferences { get; }

    IAppSettings AppSettings { get; }

    IAppSettingsViewModel SettingsViewModel { get; }

    ObservableCollection<SettingsPageItem> SidebarPages { get; }

    SettingsPageItem AccountPage { get; }

    SettingsPageItem SelectedPage { get; set; }

    string SearchText { get; set; }

    void OnPreferencesClose();

    string GetAvailableRalbenorDatabaseDownloadFullName();

    IMidiService MidiService { get; set; }

    Task DeactivateLicenseAsync(CancellationToken cancellationToken);

    void NavigateToDeviceFirmware(string deviceId);
}

/// <summary>
/// Shared by device dialogs that work through an output service and a cancellation source for the
/// current task.
/// </summary>
public interface IProManagerDialogViewModel : INotifyPropertyChanged
{
    CancellationTokenSource CurrentTaskCancellationTokenSource { get; }

    IOutputService OutputService { get; }

    bool IsWorkingWithDevice { get; set; }

    Task GetAndFillParametersAsync(CancellationToken cancellationToken);

    CancellationToken ResetCurrentTaskCancellationTokeSource(CancellationToken cancellationToken);
}

public interface IStandaloneShowSupportingViewModel
{
    IStandaloneShowControlViewModel StandaloneShowViewModel { get; }
}

/// <summary>
/// Picker without cancellation tokens; its results are nullable, like the manager's.
/// </summary>
public interface ISystemFilePicker
{
    Task<string?> PickFileToOpenAsync(string title, string extension);

    Task<IReadOnlyList<string>?> PickFilesToOpenAsync(string title, IReadOnlyList<string> extensions);

    Task<string?> PickFileToSaveAsync(string title, string extension, string initialFileName);

    Task<string?> PickFolderAsync();
}

public enum LicenseSubPage
{
    None,
    ChangeLicense,
}

/// <summary>
/// Grouping choices for a review list: by program, by fixture or by attribute type.
/// </summary>
public enum ReviewGroupMode
{
    Program,
    Fixture,
    AttributeType,
}
