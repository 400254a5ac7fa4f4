#region

using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

#endregion

namespace RALBENOR.Dialogs;

public partial class MapParamsDialogModelView : RalbenorBaseViewModel
{
    #region EventHandler

    public delegate void KeyDownHandler(Key e);

    public delegate void VstParamChangedHandler(ushort param, bool useRange);

    #endregion



    #region Global Variables

    private int _selectedIndex;
    private readonly int _fixtureSize;
    private readonly Func<bool, int> _suggestStart;
    private int _suggestedStart;

    #endregion



    #region Properties

    /// <summary>
    ///     Gets a value indicating whether mapping is allowed based on license limits.
    /// </summary>
    public bool CanMap => _canMap;
    private readonly bool _canMap;


    /// <summary>
    ///     Gets a value indicating whether the license has any channel limit.
    /// </summary>
    public bool HasLicenseLimit => _isLicenseLimitedToSpecificAmountVstParams;
    private readonly bool _isLicenseLimitedToSpecificAmountVstParams;


    /// <summary>
    ///     Text for License limit
    /// </summary>
    public string LicenseLimitDescription => _vstBindingPerLicenseLimitationDescription;


    private readonly string _vstBindingPerLicenseLimitationDescription = string.Empty;

    #endregion

    #region Events
    /// <summary>
    ///     Event fired when a key down event occurs.
    /// </summary>
    public event KeyDownHandler? OnKeyDown;


    /// <summary>
    ///     Event fired when the selected VST parameter changes.
    /// </summary>
    public event VstParamChangedHandler? OnVstParamChanged;


    #endregion

    /// <summary>
    ///     The main window view model instance.
    /// </summary>
    public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;

    private readonly IMainWindowViewModel _mainWindowViewModel;

    /// <summary>
    ///     Initializes the dialog view model.
    /// </summary>
    /// <param name="services">Resolved view-model services base.</param>
    /// <param name="title">Dialog title</param>
    /// <param name="outputMessage">Message to send to the plugin</param>
    /// <param name="fixtureSize">Number of parameters to map (-1 for all)</param>
    /// <param name="suggestStart">Suggested start parameter</param>
    /// <param name="mainWindowViewModel">Injected reference to MainWindowViewModel</param>
    public MapParamsDialogModelView(
        ViewModelServices services,
        string title,
        string outputMessage,
        int fixtureSize,
        Func<bool, int> suggestStart,
        IMainWindowViewModel mainWindowViewModel)
        : base(services)
    {
        Guard.IsNotNull(mainWindowViewModel); // guard

        Title = title;
        OutputMessage = outputMessage;
        _fixtureSize = fixtureSize;
        MultipleFaders = _fixtureSize > 1;
        _mainWindowViewModel = mainWindowViewModel;


        var maxVstChannels = services.LicenseGate.MaxVstChannels;
        RALBENOR.Utils.ClaudeDebugLog.Write($"  [GateCheck] MaxVstChannels={maxVstChannels} caller=MapParamsDialog");
        var maxParamForColor = maxVstChannels;
        // Highest start that still fits the whole fixture within the licence, e.g. 512 channels
        // and a fixture of 4 give 509, covering 509 to 512.
        var maxParamForFixtureConfigurationWithNoOverlap = maxParamForColor - _fixtureSize + 1;
        // Mapping is impossible when the fixture needs more channels than the licence allows, e.g.
        // 8 channels and a fixture of 10 give -1.
        _canMap = maxParamForFixtureConfigurationWithNoOverlap >= 1;
        MaxVstParam = Convert.ToInt32(maxParamForFixtureConfigurationWithNoOverlap);
        _suggestStart = suggestStart;
        _suggestedStart = suggestStart(false);
        // Goes through the range-checked setter, so a suggestion outside 1..MaxVstParam leaves the
        // index at 0.
        SelectedIndex = _suggestedStart;

        _ = this.WhenAnyValue(v => v.UseRange)
            .Skip(1) // Skip the initial value, we're on purpose(!) just updating on the change and not initially
            .Subscribe(OnUseRangeChanged);

        // Emits the current pair on subscription, so MapMessage is built once before any user
        // change.
        _ = this.WhenAnyValue(v => v.SelectedIndex, v => v.UseRange)
            .ObserveOn(RxApp.MainThreadScheduler) // must be to update the UI
            .Subscribe(OnIndexChanged); // don't refactor this call (bindings to the axaml would break)


        OnVstParamChanged?.Invoke(Convert.ToUInt16(SelectedIndex),
            UseRange); //init with default value once when user opens Dialog for first time

        // Any channel count below 512 counts as limited and gets a description.
        _isLicenseLimitedToSpecificAmountVstParams = maxVstChannels < 512u;

        if (HasLicenseLimit)
        {
            // A missing key returns the key itself, which is then used as the format string.
            var descriptionFormatString = Localization.FindLocalizedStringOrReturnTheKey("VstBindingLimitDescriptionFormatString");
            _vstBindingPerLicenseLimitationDescription =
                string.Format(descriptionFormatString, maxVstChannels);
        }
    }

    /// <summary>
    ///     Gets or sets the title
    /// </summary>
    /// <remarks>Intentionally allow write access for parameter-parameter binding</remarks>
    [Reactive]
    private string? _title;

    /// <summary>
    ///     Gets or sets the description
    /// </summary>
    [Reactive]
    private string? _outputMessage;

    /// <summary>
    ///     Some more descriptive message
    /// </summary>
    [Reactive]
    private string _mapMessage = string.Empty;

    /// <summary>
    ///     true when multiple faders are selected
    /// </summary>
    [Reactive]
    private bool _multipleFaders;

    /// <summary>
    ///     true when Range is used for numeric control
    /// </summary>
    [Reactive]
    private bool _useRange;

    /// <summary>
    ///     Selected Praram
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values are dropped without notice, so the previous index stays
            // selected.
            if (value <= 0 || value > MaxVstParam)
                return;
            this.RaiseAndSetIfChanged(ref _selectedIndex, value);
        }
    }

    /// <summary>
    ///     Maximum number of VST Param based on user licence
    /// </summary>
    public int MaxVstParam { get; set; }

    /// <summary>
    ///     Index Handler
    /// </summary>
    private void UpdateSuggestedIndex()
    {
        // Re-suggest only while the user still holds the last suggestion, so a manual choice
        // survives toggling UseRange.
        if (SelectedIndex != _suggestedStart) return;
        _suggestedStart = _suggestStart(UseRange);
        SelectedIndex = _suggestedStart;
    }

    /// <summary>
    ///     On Index Changed
    /// </summary>
    private void OnIndexChanged((int SelectedIndex, bool UseRange) obj)
    {
        // Convert.ToUInt16 throws above 65535, and the setter keeps SelectedIndex at or below
        // MaxVstParam.
        OnVstParamChanged?.Invoke(Convert.ToUInt16(SelectedIndex), UseRange);
        if (MultipleFaders)
        {
            // The range ends at the fixture's last channel, e.g. start 5 with a fixture of 4 gives
            // 5 to 8.
            MapMessage = UseRange
                ? string.Format(Localization.FindLocalizedStringOrReturnTheKey("MapParamsMessageFadersRange"), SelectedIndex,
                    SelectedIndex + _fixtureSize - 1)
                : string.Format(Localization.FindLocalizedStringOrReturnTheKey("MapParamsMessageFadersSingle"),
                    SelectedIndex);
        }
        else
        {
            MapMessage =
                string.Format(Localization.FindLocalizedStringOrReturnTheKey("MapParamsMessageFader"), SelectedIndex);
        }
    }

    /// <summary>
    ///     On Use Range Changed
    /// </summary>
    private void OnUseRangeChanged(bool _)
    {
        // Runs only on later UseRange changes, because the subscription skips the initial value.
        UpdateSuggestedIndex();
    }
}
