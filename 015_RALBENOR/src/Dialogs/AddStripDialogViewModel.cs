using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public class AddStripDialogViewModel : RalbenorBaseViewModel, IAddStripDialogViewModel, IMemento<AddStripDialogParametersState>
{
    #region private fields

    private readonly IAppSettings _settings;
    private readonly uint _startDmxAddress;
    private readonly ICommand _addStripCommand;

    /// <summary>
    /// The strategy we follow to calculate lightweight values of the controller.
    /// If another tool wants to update one of these params (like dmxchannels) it should
    /// invoke the functions of that concrete strategy (meaning <see cref="Self"/>).
    /// <br />
    /// <remarks>
    /// Note, that unless another assistant is given, this is the same object as this one, since this class implements
    /// this interface. In that case this is simply a reference to the own object.
    /// </remarks>
    /// </summary>
    private readonly IAddStripDialogViewModel Self;

    private readonly IAddStripAssistant _addStripAssistant;

    private readonly uint _dmxChannelCount;

    private readonly ReadOnlyObservableCollection<LocalizedValue<PixelOrderingType>> _pixelOrderings;
    private readonly ReadOnlyObservableCollection<LocalizedValue<FaderSize>> _faderSizes;

    private bool _canAddStrip = false;
    /// <summary>
    /// Indicates if we can fulfil the strip creation.
    /// </summary>
    public bool CanAddStrip
    {
        get => _canAddStrip;
        private set => this.RaiseAndSetIfChanged(ref _canAddStrip, value);
    }

    #endregion

    public AddStripDialogViewModel(
        IAddStripPlaceholder addStripPlaceholder,
        IAddStripAssistant addStripAssistant,
        IAddStripDialogViewModel selfAssistant = null)
    {
        // This starts at one strip, so the first UpdatePixelCount computes the bounds for a single
        // strip.
        LedStripCount = 1;

        Guard.IsNotNull(addStripPlaceholder, nameof(addStripPlaceholder));
        Guard.IsNotNull(addStripAssistant, nameof(addStripAssistant));

        _settings = Fabric.GetAppSettings();

        _dmxChannelCount = addStripPlaceholder.MaxDmxChannelLength;
        _startDmxAddress = addStripPlaceholder.StartDmxAddress;
        _addStripAssistant = addStripAssistant;
        // Without an explicit assistant, all Self calls go to this instance. A substitute can
        // override the bound calculations and the memento handling.
        Self = selfAssistant ?? this;

        // initialize live par updates
        _addStripCommand = BuildReactiveCommand(AddStripAsync, this
            .WhenAnyValue(a => a.PixelCount, a => a.Name)
            .Select(x => CanFulfilMinConditions())
        );

        // set the default value for now
        _pixelOrderings = this.LocalizeAllValues<PixelOrderingType>(false);
        // Both selections have to hold a value before any subscription fires, since
        // CalculateNominalLedStripWidth reads their InitialValue.
        PixelOrderingSelected = PixelOrderings.First();
        _faderSizes = this.LocalizeAllValues<FaderSize>(true);
        FaderSizeSelected = FaderSizes.First();

        Name = Localization.FindLocalizedStringOrReturnTheKey("LedStripName");

        // give settings a chance
        Self.RestoreParametersFromSettings();

        // WhenAnyValue emits the current values on subscribe, so the pixel bounds are computed
        // right here, after the restore, from the restored ordering and fader size.
        this.WhenAnyValue(
            e => e.PixelOrderingSelected,
            e => e.FaderSizeSelected,
            e => e.LedStripCount)
            .Subscribe((x) => Self.UpdatePixelCount())
            .DisposeWith(Disposables);

        // This subscription and the one above feed each other. A clamped PixelCount recomputes the
        // strip bounds, and a clamped LedStripCount recomputes the pixel bounds.
        // RaiseAndSetIfChanged ends the cycle once neither value changes.
        this.WhenAnyValue(x => x.PixelCount)
            .Subscribe(x => Self.UpdateLedStripCount())
            .DisposeWith(Disposables);
    }

    public void RestoreParametersFromSettings()
    {
        AddStripDialogParametersState state = _settings.AddStripDialogParameters;
        Self.SetMemento(state);
    }

    public uint StartDmxAddress => _startDmxAddress;

    /// <summary>
    /// Can be used to check if all conditions for smooth creation of additional ledstrips are fulfilled.
    /// </summary>
    private bool CanFulfilMinConditions()
    {
        var name = Name;
        // The check also updates CanAddStrip as a side effect, so the bound UI state follows every
        // evaluation of the command's condition.
        var canAdd = !(PixelCount < PixelCountMin || PixelCount > PixelCountMax || string.IsNullOrWhiteSpace(name));
        CanAddStrip = canAdd;
        return canAdd;
    }

    public ICommand AddStripCommand => _addStripCommand;

    private async Task AddStripAsync(CancellationToken token)
    {
        // The choices are persisted before the assistant runs, so they are kept even if adding the
        // strip fails or is cancelled.
        var parameters = Self.CreateMemento();

        // ok we're done, but before we close, let's persist settings, so that when the user created
        // the next channel, we have everything ready
        _settings.AddStripDialogParameters = parameters;


        // ConfigureAwait(true) resumes on the captured context, which keeps any following work on
        // the UI thread.
        await _addStripAssistant.AddStripAsync(this, token).ConfigureAwait(true);
    }

    public uint DmxChannels => _dmxChannelCount;

    private string _name;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private LocalizedValue<PixelOrderingType> _pixelOrderingSelected;

    public LocalizedValue<PixelOrderingType> PixelOrderingSelected
    {
        get => _pixelOrderingSelected;
        set => this.RaiseAndSetIfChanged(ref _pixelOrderingSelected, value);
    }

    public ReadOnlyObservableCollection<LocalizedValue<PixelOrderingType>> PixelOrderings => _pixelOrderings;

    private LocalizedValue<FaderSize> _faderSizeSelected;

    public LocalizedValue<FaderSize> FaderSizeSelected
    {
        get => _faderSizeSelected;
        set => this.RaiseAndSetIfChanged(ref _faderSizeSelected, value);
    }

    public ReadOnlyObservableCollection<LocalizedValue<FaderSize>> FaderSizes => _faderSizes;

    #region pixelcount

    /// <summary>
    /// The minimum possible number of pixels.
    /// </summary>
    private uint _pixelCountMin;

    /// <summary>
    /// The minimum possible number of pixels.
    /// </summary>
    public uint PixelCountMin
    {
        get => _pixelCountMin;
        private set => this.RaiseAndSetIfChanged(ref _pixelCountMin, value);
    }

    /// <summary>
    /// The maximum possible number of pixels.
    /// </summary>
    private uint _pixelCountMax;


    /// <summary>
    /// The maximum possible number of pixels.
    /// </summary>
    public uint PixelCountMax
    {
        get => _pixelCountMax;
        private set => this.RaiseAndSetIfChanged(ref _pixelCountMax, value);
    }



    private uint _pixelCount;

    /// <summary>
    /// The current selection of the user.
    /// </summary>
    public uint PixelCount
    {
        get => _pixelCount;
        set => this.RaiseAndSetIfChanged(ref _pixelCount, value);
    }

    #endregion


    #region led strip count

    private uint _ledStripCount;

    /// <summary>
    /// The count of ledstrips required. <br />
    /// When this is set, we increase or decrease <see cref="PixelCount"/>.
    /// </summary>
    public uint LedStripCount
    {
        get => _ledStripCount;
        set => this.RaiseAndSetIfChanged(ref _ledStripCount, value);
    }


    private uint _ledStripCountMin;

    /// <summary>
    /// The minimum possible number of ledstrips.
    /// </summary>
    public uint LedStripCountMin
    {
        get => _ledStripCountMin;
        private set => this.RaiseAndSetIfChanged(ref _ledStripCountMin, value);
    }

    private uint _ledStripCountMax;

    /// <summary>
    /// The maximum possible number of ledstrips.
    /// </summary>
    public uint LedStripCountMax
    {
        get => _ledStripCountMax;
        private set => this.RaiseAndSetIfChanged(ref _ledStripCountMax, value);
    }

    #endregion

    /// <summary>
    /// Update the <see cref="PixelCountMax"/> or <see cref="PixelCountMin"/> or both,
    /// depending on the capabilities of the dmx profile.
    /// </summary>
    public void UpdatePixelCount()
    {
        // the single pixel res
        var oneLedStripRes = CalculateNominalLedStripWidth();
        // Channels needed for one pixel on every strip. For example, RGBW at 16 bits gives 4 * 2 =
        // 8 channels, and 3 strips need 24.
        var nominalTotalWidth = Math.Max(LedStripCount, 1u) * oneLedStripRes;

        // at least 1
        PixelCountMin = (uint)(nominalTotalWidth > (DmxChannels) ? 0 : 1);

        // Integer division floors the result. For example, 512 channels / 24 gives 21 pixels, with
        // 8 channels left unused.
        PixelCountMax = DmxChannels / nominalTotalWidth;

        // Assigning a clamped value re-triggers UpdateLedStripCount through the PixelCount
        // subscription.
        PixelCount = Math.Clamp(PixelCount, PixelCountMin, PixelCountMax);
    }


    /// <summary>
    /// Update the <see cref="LedStripCountMax"/> or <see cref="LedStripCountMin"/> or both,
    /// depending on the capabilities of the dmx profile.
    /// </summary>
    public void UpdateLedStripCount()
    {
        // the single pixel res
        var oneLedStripRes = CalculateNominalLedStripWidth() * PixelCount;

        // PixelCount may be 0 when nothing fits, so a zero width is treated as "no strips" instead
        // of dividing by it.
        var currentStripCount = oneLedStripRes > 0 ? DmxChannels / oneLedStripRes : 0;

        LedStripCountMax = currentStripCount;
        // The minimum is 0 when the maximum is 0, which keeps min <= max for the clamp below.
        LedStripCountMin = (uint)(currentStripCount > 0 ? 1 : 0);

        // A changed value here re-triggers UpdatePixelCount through the LedStripCount
        // subscription.
        LedStripCount = Math.Clamp(LedStripCount, LedStripCountMin, LedStripCountMax);

    }

    /// <summary>
    /// The formula is `x * y`.
    /// <br />
    /// `x` is the number of characters of the pixel ordering ('rgb' gives 3, 'rgbw' gives 4). <br />
    /// `y` is the number of channels per fader, depending on the selected fader size.
    /// </summary>
    private uint CalculateNominalLedStripWidth()
    {

        var pixelOrdering = PixelOrderingSelected.InitialValue;
        var pixelOrderingWidth = CountCharactersInPixelOrdering(pixelOrdering);

        var faderSize = FaderSizeSelected.InitialValue;

        uint pixelMultiplicator = 0;

        switch (faderSize)
        {
            case FaderSize._8Bits: pixelMultiplicator = 1; break;
            case FaderSize._16Bits: pixelMultiplicator = 2; break;
            // Only 8-bit and 16-bit faders map to a channel multiplier of 1 or 2. Any other size
            // throws here, and with it every bound update.
            default: throw new NotSupportedException($"A pixel cannot have a bitwidth of {faderSize}");
        }

        return pixelOrderingWidth * pixelMultiplicator;
    }
    private static uint CountCharactersInPixelOrdering(PixelOrderingType type)
    {
        // The width is the length of the enum member's name, so each member name must spell one
        // letter per colour channel.
        return (uint)type.ToString().Length;
    }

    public void SetMemento(AddStripDialogParametersState state)
    {
        // Single throws if the stored ordering or fader size is not among the localized values.
        PixelOrderingSelected = PixelOrderings.Single(x => x.InitialValue == state.PixelOrdering);
        FaderSizeSelected = FaderSizes.Single(x => x.InitialValue == state.FaderSize);
        Name = state.Name;
    }

    public AddStripDialogParametersState CreateMemento()
    {
        return new AddStripDialogParametersState()
        {
            PixelOrdering = PixelOrderingSelected.InitialValue,
            FaderSize = FaderSizeSelected.InitialValue,
            Name = this.Name
        };
    }

}
