/*
 * Holds the bindable state of a preferences dialog and the handlers its commands call. The state
 * covers the last MIDI, raw MIDI and program-change events, the texts and flags of a license
 * panel, and the selected settings page. Every property setter goes through ReactiveUI's
 * RaiseAndSetIfChanged, so bindings are told of a change only when the new value differs from the
 * stored one. The sidebar-page path and the tab-index path share the _isUpdatingSelectedPage flag,
 * and both guard predicates return false while either path is assigning. The remaining handlers
 * write values to AppSettings, re-run commands after related changes, map device state into
 * OutputConfig records and dispatch a device-enabled mutation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using DynamicData.Kernel;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Midi;
using RALBENOR.Utils;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
{
    /// <summary>
    /// Backing fields for the nullable text properties below; they start as null until something
    /// assigns them.
    /// </summary>
    private string? _expiryText;
    private string? _currentLicensePolicyName;
    private string? _licenseMessage;
    private string? _licenseEmail;
    private string? _licenseId;
    private string? _licenseManageUrl;
    private string? _licenseDisplayName;
    private string? _licenseInitial;
    private string? _validUntilText;
    private string? _daysRemainingText;
    private string? _perpetualVersionText;
    private string? _licenseStartedText;
    private string? _licenseBannerTitle;
    private string? _midiLastEventType;
    private string? _licenseBannerDescription;
    private string? _validUntilLabel;
    private string? _perpetualBonusTitle;
    private string? _perpetualBonusDescription;
    private string? _licenseEndedText;
    private string? _rawMidiEvent;
    private string? _programChangeLastEventType;
    private string? _outputMessage;

    public string? MidiLastEventType
    {
        get => _midiLastEventType;
        // MemberNotNull only informs the compiler's nullable flow analysis after a set; a null
        // value passed in is still stored and raised as a change.
        [MemberNotNull(nameof(_midiLastEventType))]
        set => this.RaiseAndSetIfChanged(ref _midiLastEventType, value);
    }

    /// <summary>
    /// Stored as an int exactly as assigned; nothing here checks it against a MIDI channel range.
    /// </summary>
    private int _midiLastEventChannel;
    public int MidiLastEventChannel
    {
        get => _midiLastEventChannel;
        set => this.RaiseAndSetIfChanged(ref _midiLastEventChannel, value);
    }

    /// <summary>
    /// Byte-typed, so the identifier can only hold 0 to 255.
    /// </summary>
    private byte _midiLastEventId;
    public byte MidiLastEventId
    {
        get => _midiLastEventId;
        set => this.RaiseAndSetIfChanged(ref _midiLastEventId, value);
    }

    private byte _midiLastEventValue;
    public byte MidiLastEventValue
    {
        get => _midiLastEventValue;
        set => this.RaiseAndSetIfChanged(ref _midiLastEventValue, value);
    }

    /// <summary>
    /// Until first assigned this holds default(DateTimeOffset), so a view can tell that no event
    /// has arrived yet.
    /// </summary>
    private DateTimeOffset _midiLastEventReceivedAt;
    public DateTimeOffset MidiLastEventReceivedAt
    {
        get => _midiLastEventReceivedAt;
        set => this.RaiseAndSetIfChanged(ref _midiLastEventReceivedAt, value);
    }

    /// <summary>
    /// Kept apart from MidiLastEventReceivedAt, so the raw view and the decoded view each carry
    /// their own timestamp.
    /// </summary>
    private DateTimeOffset _rawMidiLastEventReceivedAt;
    public DateTimeOffset RawMidiLastEventReceivedAt
    {
        get => _rawMidiLastEventReceivedAt;
        set => this.RaiseAndSetIfChanged(ref _rawMidiLastEventReceivedAt, value);
    }

    public string? RawMidiEvent
    {
        get => _rawMidiEvent;
        [MemberNotNull(nameof(_rawMidiEvent))]
        set => this.RaiseAndSetIfChanged(ref _rawMidiEvent, value);
    }

    /// <summary>
    /// Program-change events carry their own time, type text and value, separate from the general
    /// MIDI fields above.
    /// </summary>
    private DateTimeOffset _programChangeLastReceivedAt;
    public DateTimeOffset ProgramChangeLastReceivedAt
    {
        get => _programChangeLastReceivedAt;
        set => this.RaiseAndSetIfChanged(ref _programChangeLastReceivedAt, value);
    }

    public string? ProgramChangeLastEventType
    {
        get => _programChangeLastEventType;
        [MemberNotNull(nameof(_programChangeLastEventType))]
        set => this.RaiseAndSetIfChanged(ref _programChangeLastEventType, value);
    }

    private byte _programChangeLastValue;
    public byte ProgramChangeLastValue
    {
        get => _programChangeLastValue;
        set => this.RaiseAndSetIfChanged(ref _programChangeLastValue, value);
    }

    public string? OutputMessage
    {
        get => _outputMessage;
        [MemberNotNull(nameof(_outputMessage))]
        set => this.RaiseAndSetIfChanged(ref _outputMessage, value);
    }

    // EmitOutputLog (output status text of another version; BuildOutputStatusText is nowhere and
    // nothing calls it) is cut.

    public Preferences Preferences
    {
        get => _preferences;
        [MemberNotNull(nameof(_preferences))]
        set => this.RaiseAndSetIfChanged(ref _preferences, value);
    }

    public IMidiService MidiService
    {
        get => _midiService;
        [MemberNotNull(nameof(_midiService))]
        set => this.RaiseAndSetIfChanged(ref _midiService, value);
    }

    public string? ExpiryText
    {
        get => _expiryText;
        [MemberNotNull(nameof(_expiryText))]
        set => this.RaiseAndSetIfChanged(ref _expiryText, value);
    }

    public string? CurrentLicensePolicyName
    {
        get => _currentLicensePolicyName;
        [MemberNotNull(nameof(_currentLicensePolicyName))]
        set => this.RaiseAndSetIfChanged(ref _currentLicensePolicyName, value);
    }

    /// <summary>
    /// Set by license resolution; the view can use it to enable or disable a deactivate action.
    /// </summary>
    private bool _canDeactivateMachine;
    public bool CanDeactivateMachine
    {
        get => _canDeactivateMachine;
        set => this.RaiseAndSetIfChanged(ref _canDeactivateMachine, value);
    }

    public string? LicenseMessage
    {
        get => _licenseMessage;
        [MemberNotNull(nameof(_licenseMessage))]
        set => this.RaiseAndSetIfChanged(ref _licenseMessage, value);
    }

    public string? LicenseEmail
    {
        get => _licenseEmail;
        [MemberNotNull(nameof(_licenseEmail))]
        set => this.RaiseAndSetIfChanged(ref _licenseEmail, value);
    }

    public string? LicenseId
    {
        get => _licenseId;
        [MemberNotNull(nameof(_licenseId))]
        set => this.RaiseAndSetIfChanged(ref _licenseId, value);
    }

    public string? LicenseManageUrl
    {
        get => _licenseManageUrl;
        [MemberNotNull(nameof(_licenseManageUrl))]
        set => this.RaiseAndSetIfChanged(ref _licenseManageUrl, value);
    }

    private bool _licenseShowHardwareIdNotification;
    public bool LicenseShowHardwareIdNotification
    {
        get => _licenseShowHardwareIdNotification;
        set => this.RaiseAndSetIfChanged(ref _licenseShowHardwareIdNotification, value);
    }

    public string? LicenseDisplayName
    {
        get => _licenseDisplayName;
        [MemberNotNull(nameof(_licenseDisplayName))]
        set => this.RaiseAndSetIfChanged(ref _licenseDisplayName, value);
    }

    public string? LicenseInitial
    {
        get => _licenseInitial;
        [MemberNotNull(nameof(_licenseInitial))]
        set => this.RaiseAndSetIfChanged(ref _licenseInitial, value);
    }

    public string? ValidUntilText
    {
        get => _validUntilText;
        [MemberNotNull(nameof(_validUntilText))]
        set => this.RaiseAndSetIfChanged(ref _validUntilText, value);
    }

    public string? DaysRemainingText
    {
        get => _daysRemainingText;
        [MemberNotNull(nameof(_daysRemainingText))]
        set => this.RaiseAndSetIfChanged(ref _daysRemainingText, value);
    }

    /// <summary>
    /// A double that is passed through as assigned; nothing here clamps it.
    /// </summary>
    private double _licenseProgressPercentage;
    public double LicenseProgressPercentage
    {
        get => _licenseProgressPercentage;
        set => this.RaiseAndSetIfChanged(ref _licenseProgressPercentage, value);
    }

    private bool _isChangeDetailsExpanded;
    public bool IsChangeDetailsExpanded
    {
        get => _isChangeDetailsExpanded;
        set => this.RaiseAndSetIfChanged(ref _isChangeDetailsExpanded, value);
    }

    private bool _isLicenseBannerVisible;
    public bool IsLicenseBannerVisible
    {
        get => _isLicenseBannerVisible;
        set => this.RaiseAndSetIfChanged(ref _isLicenseBannerVisible, value);
    }

    private bool _isPerpetual;
    public bool IsPerpetual
    {
        get => _isPerpetual;
        set => this.RaiseAndSetIfChanged(ref _isPerpetual, value);
    }

    public string? PerpetualVersionText
    {
        get => _perpetualVersionText;
        [MemberNotNull(nameof(_perpetualVersionText))]
        set => this.RaiseAndSetIfChanged(ref _perpetualVersionText, value);
    }

    public string? LicenseStartedText
    {
        get => _licenseStartedText;
        [MemberNotNull(nameof(_licenseStartedText))]
        set => this.RaiseAndSetIfChanged(ref _licenseStartedText, value);
    }

    public string? LicenseBannerTitle
    {
        get => _licenseBannerTitle;
        [MemberNotNull(nameof(_licenseBannerTitle))]
        set => this.RaiseAndSetIfChanged(ref _licenseBannerTitle, value);
    }

    public string? LicenseBannerDescription
    {
        get => _licenseBannerDescription;
        [MemberNotNull(nameof(_licenseBannerDescription))]
        set => this.RaiseAndSetIfChanged(ref _licenseBannerDescription, value);
    }

    public string? ValidUntilLabel
    {
        get => _validUntilLabel;
        [MemberNotNull(nameof(_validUntilLabel))]
        set => this.RaiseAndSetIfChanged(ref _validUntilLabel, value);
    }

    private bool _isUpfront;
    public bool IsUpfront
    {
        get => _isUpfront;
        set => this.RaiseAndSetIfChanged(ref _isUpfront, value);
    }

    private bool _showPerpetualBonusCard;
    public bool ShowPerpetualBonusCard
    {
        get => _showPerpetualBonusCard;
        set => this.RaiseAndSetIfChanged(ref _showPerpetualBonusCard, value);
    }

    public string? PerpetualBonusTitle
    {
        get => _perpetualBonusTitle;
        [MemberNotNull(nameof(_perpetualBonusTitle))]
        set => this.RaiseAndSetIfChanged(ref _perpetualBonusTitle, value);
    }

    public string? PerpetualBonusDescription
    {
        get => _perpetualBonusDescription;
        [MemberNotNull(nameof(_perpetualBonusDescription))]
        set => this.RaiseAndSetIfChanged(ref _perpetualBonusDescription, value);
    }

    public string? LicenseEndedText
    {
        get => _licenseEndedText;
        [MemberNotNull(nameof(_licenseEndedText))]
        set => this.RaiseAndSetIfChanged(ref _licenseEndedText, value);
    }

    private bool _isMidiPremiumLocked;
    public bool IsMidiPremiumLocked
    {
        get => _isMidiPremiumLocked;
        set => this.RaiseAndSetIfChanged(ref _isMidiPremiumLocked, value);
    }

    /// <summary>
    /// Re-entrancy flag shared by the sidebar-page and tab-index paths; while it is true, both
    /// guard predicates below return false.
    /// </summary>
    private bool _isUpdatingSelectedPage;

    /// <summary>
    /// A null page is refused here, which is what lets ExecuteSelectedPageAssignment dereference
    /// page with the null-forgiving operator.
    /// </summary>
    private bool CanExecuteSelectedSubpageChange(SettingsPageItem? page) => page is not null && !_isUpdatingSelectedPage;

    /// <summary>
    /// Raises the flag around the TabSelectedIndex write, so any page change that write leads back
    /// to is refused by the guards.
    /// </summary>
    private void ExecuteSelectedPageAssignment(SettingsPageItem? page)
    {
        _isUpdatingSelectedPage = true;
        TabSelectedIndex = page!.TabIndex;
        _isUpdatingSelectedPage = false;
    }

    private void RefreshSelectedPageState(SettingsPageItem? page)
    {
        // For a null page, page?.TabIndex is null, and comparing null with AccountTabIndex yields
        // false, so the account flag clears.
        IsAccountSelected = page?.TabIndex == AccountTabIndex;

        if (IsAccountSelected)
        {
            // License state is resolved again each time the account page becomes selected, so the
            // account view shows the latest figures.
            ResolveLicenseState();
        }
    }

    /// <summary>
    /// The index is ignored; the only condition is that no page assignment is already in progress.
    /// </summary>
    private bool CanExecuteTabSelectionCommand(int index) => !_isUpdatingSelectedPage;

    private void ApplySelectedTabIndex(int index)
    {
        _isUpdatingSelectedPage = true;

        // Takes the first sidebar page whose TabIndex matches. For example, if no page has
        // TabIndex 3, index 3 leaves SelectedPage as it was.
        var page = SidebarPages.FirstOrDefault(item => item.TabIndex == index);

        if (page is not null)
        {
            SelectedPage = page;
        }

        _isUpdatingSelectedPage = false;
    }

    /// <summary>
    /// Zero means no sub page change, and with no selected output device there is nothing to leave,
    /// so both cases are refused.
    /// </summary>
    private bool CanExecuteSubPageChange(int value) => value != 0 && SelectedOutputDevice is not null;

    private void ApplySubPageChange(int value)
    {
        // The value is ignored; the handler leaves the device sub page by clearing the home
        // device, then the selection, then the title.
        ClearHomeDevice();
        SelectedOutputDevice = null;
        // null! stores null while silencing the nullable warning on the non-nullable SubPageTitle.
        SubPageTitle = null!;
    }

    // CanExecuteOpenFaqs/ApplyOpenFaqs (FAQ and general licence sub pages of another version;
    // LicenseSubPage holds neither and OpenFaqs is nowhere) are cut.

    private void UpdateDeviceDatabaseAfterApply(DeviceDatabaseUpdateDescription updateDescription)
    {
        // The update description is ignored; this handler and the upgrade handler below both run
        // the same version-refresh command with this view model as parameter.
        CommandExecutor.ExecuteCommand(UpdateCurrentRalbenorVersionCommand, this);
    }

    private void UpdateDeviceDatabaseAfterUpgrade(IEnumerable<DeviceDatabaseUpdateDescription> installedRalbenorVersions)
    {
        CommandExecutor.ExecuteCommand(UpdateCurrentRalbenorVersionCommand, this);
    }

    private void PersistLicenseEmail(string value)
    {
        // These three handlers write straight to AppSettings, and unlike the footswitch and preset
        // handlers they do not run SaveAppSettingsCommand.
        AppSettings.LicenseEmail = value;
    }

    private void PersistLicenseKey(string value)
    {
        AppSettings.LicenseVoucher = value;
    }

    private void PersistDebugFolder(string value)
    {
        AppSettings.OutputDebugFolder = value;
    }

    private void ExecuteMidiServiceSubscriptionUpdate(IMidiService service)
    {
        // The service argument is ignored; the subscription command runs with no parameter and
        // works from the view model's own state.
        CommandExecutor.ExecuteCommand(MidiServiceUpdateSubscriptionCommand);
    }

    private void PersistShowDebugOptions(bool value)
    {
        // Assigns the ShowDebugOptions property, not AppSettings.
        ShowDebugOptions = value;
    }

    // The footswitch latch/momentary/toggle message handlers (footswitch modes of another
    // version; their KeyOn* message keys are nowhere and nothing calls them) are cut.

    private void PersistPreferencesAfterFootswitchALatch(IFootswitchConfigViewModel config)
    {
        // The argument is ignored and the async save is not awaited, so the handler returns before
        // the save completes; the three handlers below work the same way.
        CommandExecutor.ExecuteCommandAsync(SaveAppSettingsCommand);
    }

    private void PersistPreferencesAfterFootswitchBLatch(IFootswitchConfigViewModel config)
    {
        CommandExecutor.ExecuteCommandAsync(SaveAppSettingsCommand);
    }

    private void PersistPreferencesAfterMainStagePreset(int value)
    {
        CommandExecutor.ExecuteCommandAsync(SaveAppSettingsCommand);
    }

    private void PersistPreferencesAfterQuickOutputPreset(int value)
    {
        CommandExecutor.ExecuteCommandAsync(SaveAppSettingsCommand);
    }

    private void PersistAfterDevicesChange(DevicePatchState state)
    {
        // The patch state is ignored; any device change only re-runs ArtNet config validation with
        // Unit.Default.
        CommandExecutor.ExecuteCommand(ValidateArtNetConfigsCommand, Unit.Default);
    }

    private OutputConfig MapOutputConfigFromState(string deviceId, DeviceConfigState configState, Optional<DeviceRuntimeState> runtimeState)
    {
        // The localized label is filled in only for a device with a non-empty ParentDeviceId. A
        // device with no parent gets an empty override.
        var localizedTitle = configState.ParentDeviceId.Length > 0
            ? FindLocalizedStringOrReturnTheKey("SettingsUnicastRalbenorHw")
            : string.Empty;
        // With no runtime state, a fresh DeviceRuntimeState carrying only the device id is used,
        // so IsEnabled and IsConnected take that type's default values.
        var resolvedRuntimeState = runtimeState.HasValue
            ? runtimeState.Value
            : new DeviceRuntimeState { DeviceId = configState.DeviceId };
        // The deviceId parameter is not used; every identifier comes from configState. Name and
        // DeviceName both receive DisplayName.
        return new OutputConfig
        {
            DeviceId = configState.DeviceId,
            Name = configState.DisplayName,
            DeviceName = configState.DisplayName,
            Address = configState.Address,
            MacAddress = configState.MacAddress,
            SerialNumber = configState.SerialNumber,
            NetworkMask = configState.NetworkMask,
            Type = configState.Type,
            Method = configState.Method,
            UniverseCount = configState.UniverseCount,
            IsEnabled = resolvedRuntimeState.IsEnabled,
            IsConnected = resolvedRuntimeState.IsConnected,
            IsConfigurable = configState.IsConfigurable,
            OutputUniverseNumbers = configState.OutputUniverseNumbers.ToList(),
            OutputMethodDisplayOverride = localizedTitle,
        };
    }

    // PersistPreferencesAfterDestinationDesigner (destination designer monitor of another version,
    // nowhere in the tree) is cut.

    private void ExecuteSaveDeviceConfig(OutputConfig outputConfiguration)
    {
        // A configuration with a null or empty DeviceId dispatches nothing.
        if (string.IsNullOrEmpty(outputConfiguration.DeviceId))
        {
            return;
        }

        // Only the device id and the enabled flag travel in the mutation; the other fields of the
        // OutputConfig are not sent anywhere by this handler.
        Services.Dispatcher.Dispatch(
            new RALBENOR.Mutations.DevicePatch.SetDeviceEnabled(
                outputConfiguration.DeviceId,
                outputConfiguration.IsEnabled
            )
        );
    }
}
