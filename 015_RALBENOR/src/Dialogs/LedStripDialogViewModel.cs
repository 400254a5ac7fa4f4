/*
 * Backs the dialog that sets up a new LED strip. The user picks pixel ordering, fader size, pixel
 * count, strip count, group count and a start address, and the code keeps each choice inside the
 * DMX space that existing fixtures leave free. ReactiveUI subscriptions chain the properties
 * together. A new absolute address recomputes the universe, and a new universe snaps to an allowed
 * one and picks its first allowed channel. A new channel snaps and rebuilds the absolute address,
 * and shape or address changes recompute free channels, pixel limits and names. Guard flags raised
 * around internal writes make the matching subscriptions skip those echoes.
 */
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Diagnostics;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels;

namespace RALBENOR.Dialogs;

public partial class LedStripDialogViewModel : RalbenorBaseViewModel, ILedStripDialogViewModel, IMemento<AddStripDialogParametersState>
{
    /// <summary>
    /// The order of steps matters. WhenAnyValue emits the current value as soon as it is
    /// subscribed, so each subscription below runs once right away. For that reason the selection
    /// lists, the restored settings and the universe constraints must be set before the
    /// subscriptions.
    /// </summary>
    public LedStripDialogViewModel(ViewModelServices services, IAddStripAssistant addStripAssistant)
        : base(services)
    {
        Guard.IsNotNull(addStripAssistant);

        _appSettings = services.AppSettings;
        StartDmxAddressMin = 1;
        StartDmxAddressMax = AppConstraints.UniversesSpaceSize;
        // The assistant supplies the initial absolute start address, so the dialog opens on an
        // address not taken by existing fixtures.
        StartDmxAddress = addStripAssistant.FindFirstAvailableDmxAddressFromAllFixtures(3);
        _maxUniverseChannels = AppConstraints.UniverseSize;
        _addStripAssistant = addStripAssistant;
        _assistant = services.RalbenorAssistant;

        UniverseStartNumberMin = 1;
        UniverseStartNumberMax = AppConstraints.UniverseCount;
        UniverseStartNumber = 1;

        // Only changes to PixelCount or GroupName re-evaluate this. The pixel limits are read at
        // that moment and do not trigger it themselves.
        var canAddStrip = this
            .WhenAnyValue(o => o.PixelCount, o => o.GroupName)
            .Select(_ => CalculateCanAddStrip());
        _addStripCommand = BuildReactiveCommand(AddStripAsync, canAddStrip);
        PixelOrderings = LocalizeAllValues<PixelOrderingType>(false);
        // First() throws if the enum has no values. RestoreParametersFromSettings replaces this
        // default two lines later.
        PixelOrderingSelected = PixelOrderings.First();

        FaderSizes = LocalizeAllValues<FaderSize>(true);
        FaderSizeSelected = FaderSizes.First();
        Name = Localization.FindLocalizedStringOrReturnTheKey("LedStipe");

        // SetMemento uses Single, so it throws if the saved ordering or fader size is not in the
        // lists.
        RestoreParametersFromSettings();
        UpdateUniverseConstraints();

        // This subscription sets no guard. If the address stays in the same universe, the setter
        // does not notify and the user's channel is kept. If the universe changes,
        // OnUniverseNumberChanged runs and resets the channel to that universe's first allowed
        // one.
        this.WhenAnyValue(o => o.StartDmxAddress)
            .Subscribe(SetUniverseData)
            .DisposeWith(Disposables);

        // The flag is read when each value is emitted, so writes made while
        // _isUpdatingUniverseFromAddress is true never reach OnUniverseNumberChanged.
        this.WhenAnyValue(o => o.UniverseStartNumber)
            .Where(_ => !_isUpdatingUniverseFromAddress)
            .Subscribe(OnUniverseNumberChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.StartDmxAddressInUniverse)
            .Where(_ => !_isUpdatingAddressFromUniverse)
            .Subscribe(OnChannelAddressChanged)
            .DisposeWith(Disposables);

        // The tuple is ignored: UpdateData reads the properties directly. The chain UpdateData →
        // PixelCount → UpdateLedStripCount → LedStripCount → UpdateData stops because the
        // generated setters notify only when a value actually changes.
        this.WhenAnyValue(o => o.PixelOrderingSelected, o => o.FaderSizeSelected, o => o.LedStripCount, o => o.StartDmxAddress, o => o.UniverseStartNumber)
            .Subscribe(UpdateData)
            .DisposeWith(Disposables);

        // Pixel shape or count changes the minimum gap a strip needs, so both the universe list
        // and the channel list for the current universe are rebuilt.
        this.WhenAnyValue(o => o.PixelOrderingSelected, o => o.FaderSizeSelected, o => o.PixelCount)
            .Subscribe(_ => { UpdateUniverseConstraints(); UpdateChannelConstraints(UniverseStartNumber); })
            .DisposeWith(Disposables);

        this.WhenAnyValue(a => a.PixelCount)
            .Subscribe(_ => UpdateLedStripCount())
            .DisposeWith(Disposables);

        this.WhenAnyValue(a => a.LedStripCountMax)
            .Where(_ => !_isUpdatingLedStripCount)
            .Subscribe(_ =>
            {
                // If the maximum shrinks below the current count, the count is lowered. The write
                // is guarded so the LedStripCount subscription does not handle it.
                if (LedStripCount > LedStripCountMax)
                {
                    _isUpdatingLedStripCount = true;
                    LedStripCount = LedStripCountMax;
                    _isUpdatingLedStripCount = false;
                }
            }).DisposeWith(Disposables);

        this.WhenAnyValue(a => a.LedStripCount)
            .Where(_ => !_isUpdatingLedStripCount)
            .Subscribe(count =>
            {
                // Example: with a maximum of 4, an entry of 6 becomes 4. When the maximum or
                // minimum is 0, no clamp happens, so a count of 0 stays as it is.
                if (count > LedStripCountMax && LedStripCountMax > 0)
                {
                    _isUpdatingLedStripCount = true;
                    LedStripCount = LedStripCountMax;
                    _isUpdatingLedStripCount = false;
                }
                else if (count < LedStripCountMin && LedStripCountMin > 0)
                {
                    _isUpdatingLedStripCount = true;
                    LedStripCount = LedStripCountMin;
                    _isUpdatingLedStripCount = false;
                }

                // This runs after any clamp, once the guard is down again, so groups are checked
                // against the final strip count.
                ValidateTotalLedCount();
            })
            .DisposeWith(Disposables);

        // ValidateTotalLedCount writes GroupsNumber under the guard, so its own correction does
        // not trigger this again.
        this.WhenAnyValue(a => a.GroupsNumber)
            .Where(_ => !_isUpdatingLedStripCount)
            .Subscribe(_ => ValidateTotalLedCount())
            .DisposeWith(Disposables);
    }

    public uint StartDmxAddressMin { get; private set; }
    public uint StartDmxAddressMax { get; private set; }

    private readonly IAppSettings _appSettings;
    private readonly IAssistant _assistant;
    /// <summary>
    /// The sorted lists of allowed universes and channels, and the last values accepted from them.
    /// The Snap methods use these to choose a snapping direction.
    /// </summary>
    private List<int> _allowedUniverseNumbers = [];
    private int _lastKnownGoodUniverse = 1;
    private List<int> _allowedChannelsInUniverse = [];
    private int _lastKnownGoodChannel = 1;
    /// <summary>
    /// These flags are raised only around internal writes to UniverseStartNumber and
    /// StartDmxAddressInUniverse. They suppress the subscriptions that would otherwise snap again.
    /// </summary>
    private bool _isUpdatingUniverseFromAddress;
    private bool _isUpdatingAddressFromUniverse;

    [Reactive] private uint _universeStartNumber;
    [Reactive] private string _name = string.Empty;

    [Reactive] private uint _universeStartNumberMin;
    [Reactive] private uint _universeStartNumberMax;
    [Reactive] private uint _startDmxAddressInUniverse;
    [Reactive] private uint _startDmxAddressInUniverseMin;
    [Reactive] private uint _startDmxAddressInUniverseMax;
    [Reactive] private uint _startDmxAddress;

    private readonly uint _maxUniverseChannels;

    /// <summary>Gets the maximum number of channels per DMX universe.</summary>
    private uint MaxUniverseChannels => _maxUniverseChannels;

    [Reactive] private bool _canAddStrip = false;

    [Reactive] private LocalizedValue<PixelOrderingType> _pixelOrderingSelected = null!;
    [Reactive] private LocalizedValue<FaderSize> _faderSizeSelected = null!;

    private readonly ICommand _addStripCommand;
    private readonly IAddStripAssistant _addStripAssistant;
    [Reactive] private uint _pixelCountMin;
    [Reactive] private uint _pixelCountMax;
    [Reactive] private uint _pixelCount;
    [Reactive] private uint _ledStripCount = 1;
    [Reactive] private uint _ledStripCountMin;
    [Reactive] private uint _ledStripCountMax;
    [Reactive] private string _groupName = string.Empty;
    [Reactive] private uint _groupsNumber = 1u;
    [Reactive] private uint _groupsNumberMax = 1u;

    /// <summary>
    /// The free channels from StartDmxAddress onward after existing fixtures are subtracted.
    /// UpdateData sets it, and the pixel-count math reads it.
    /// </summary>
    [Reactive] private uint _dmxChannels;
    /// <summary>
    /// One guard shared by the LedStripCount, LedStripCountMax and GroupsNumber subscriptions and
    /// by ValidateTotalLedCount.
    /// </summary>
    bool _isUpdatingLedStripCount;

    /// <summary>
    /// Also writes CanAddStrip, so the bindable flag matches the command's can-execute state.
    /// </summary>
    private bool CalculateCanAddStrip()
    {
        var pixelCount = PixelCount;
        var groupName = GroupName;
        var result = pixelCount >= PixelCountMin && pixelCount <= PixelCountMax && !string.IsNullOrWhiteSpace(groupName);
        CanAddStrip = result;
        return result;
    }

    public ICommand AddStripCommand => _addStripCommand;

    /// <summary>
    /// The memento is stored in settings before the assistant adds the strip. The chosen ordering,
    /// fader size and name are therefore kept even if adding fails or is cancelled.
    /// </summary>
    private async Task AddStripAsync(CancellationToken ct)
    {
        var state = CreateMemento();
        _appSettings.AddStripDialogParameters = state;
        await _addStripAssistant.AddStripAsync(this, ct).ConfigureAwait(false);
    }

    public ReadOnlyObservableCollection<LocalizedValue<PixelOrderingType>> PixelOrderings { get; }
    public ReadOnlyObservableCollection<LocalizedValue<FaderSize>> FaderSizes { get; }

    public uint GroupsNumberMin => 1;

    /// <summary>
    /// DmxChannels must be set first, because UpdatePixelCount reads it. Example: with
    /// StartDmxAddress 1 and 300 channels used by fixtures from there, DmxChannels = 16384 − 300 =
    /// 16084.
    /// </summary>
    public void UpdateData((LocalizedValue<PixelOrderingType>, LocalizedValue<FaderSize>, uint, uint, uint) param)
    {
        var availableChannels = 16384u - StartDmxAddress + 1u;
        var usedChannels = _addStripAssistant.GetTotalUsedChannelsByExistingFixtures(StartDmxAddress);
        DmxChannels = availableChannels - usedChannels;
        UpdatePixelCount();
        UpdateName();
        UpdateGroupName();
    }

    public void UpdateName()
    {
        // This overwrites any name, including one restored from settings, because the
        // constructor's subscription calls UpdateData right after the restore.
        var name = $"{PixelOrderingSelected.Translation} {FaderSizeSelected.Translation}";
        Name = name;
    }
    
    public void UpdateGroupName()
    {
        var stripText = Localization.FindLocalizedStringOrReturnTheKey("Strip");
        var groupName = $"{PixelOrderingSelected.Translation} {FaderSizeSelected.Translation} {stripText}";
        GroupName = groupName;
    }
    
    /// <summary>
    /// ledStripSize is the channel count of one pixel across all strips. Example: a three-channel
    /// pixel on 2 strips gives 6. With DmxChannels 600 the minimum is 1, and GetPixelCountMax gets
    /// 600 / 6 = 100 pixels per strip.
    /// </summary>
    public void UpdatePixelCount()
    {
        var pixelFullSize = GetPixelFullSize();
        var ledFullSize = Math.Max(LedStripCount, 1u);
        var ledStripSize = pixelFullSize * ledFullSize;
        PixelCountMin = ledStripSize <= DmxChannels ? (uint)1 : (uint)0;
        var dbPixelCountMax = GetPixelCountMax(pixelFullSize, ledStripSize, _assistant);
        PixelCountMax = dbPixelCountMax;
        // Math.Clamp throws if the minimum exceeds the maximum, so both bounds must be set before
        // this line.
        PixelCount = Math.Clamp(PixelCount, PixelCountMin, PixelCountMax);
        // Example: a maximum of 100 and PixelCount 50 give room for 2 groups. A PixelCount of 0
        // gives 0 groups and avoids dividing by zero.
        GroupsNumberMax = PixelCount > 0 ? dbPixelCountMax / PixelCount : 0;
        // The lower bound is reduced to GroupsNumberMax when that is 0, so Clamp never gets a
        // minimum above its maximum.
        GroupsNumber = Math.Clamp(GroupsNumber, Math.Min(GroupsNumberMin, GroupsNumberMax), GroupsNumberMax);
    }
    
    
    /// <summary>
    /// Calculates the maximum number of pixels that fit in the DMX address space from the start address,
    /// going through the universes one after another.
    /// </summary>
    /// <param name="pixelFullSize"></param>
    /// <param name="ledFullSize"></param>
    /// <param name="assistant"></param>
    /// <returns></returns>
    public uint GetPixelCountMax(uint pixelFullSize, uint ledFullSize, IAssistant assistant)
    {
        Guard.IsNotNull(assistant);

        if (ledFullSize == 0 || pixelFullSize == 0)
        {
            return 0;
        }

        // UpdatePixelCount passes the per-pixel channel count of all strips as ledFullSize, so
        // this quotient is the number of pixels each strip can hold.
        var channelsPerStrip = DmxChannels / ledFullSize;

        // The end is estimated as if the pixels were packed without gaps. It only sets how many
        // universes the loop visits.
        var currentEndAddress = StartDmxAddress + channelsPerStrip * pixelFullSize;

        var absoluteStartAddressInt = Convert.ToInt32(StartDmxAddress);
        var absoluteEndAddressCurrentInt = Convert.ToInt32(currentEndAddress);

        var firstUniverse = assistant.GetUniverseNumber(absoluteStartAddressInt);
        var lastUniverse = assistant.GetUniverseNumber(absoluteEndAddressCurrentInt);

        uint totalElements = 0;

        // The first pass counts from StartDmxAddress. Later passes start at the universe's first
        // address, because the start is moved past each universe's last address at the end of the
        // loop.
        for (var currentUniverse = firstUniverse; currentUniverse <= lastUniverse; currentUniverse++)
        {
            var lastAbsoluteAddressInUniverse = assistant.GetLastAbsoluteAddressInUniverse(currentUniverse);
            //actual channels taken in the current universe
            var fitCountInUniverse = (int)((lastAbsoluteAddressInUniverse - absoluteStartAddressInt + 1) / pixelFullSize);

            // This is the remaining pixel budget. Capping each universe's count by it keeps the
            // total at or below the quotient computed above.
            var existingChannelsInUniverse = Convert.ToInt32(channelsPerStrip - totalElements);

            //but we don't take more than needed
            fitCountInUniverse = Math.Min(fitCountInUniverse, existingChannelsInUniverse);

            //update the channels necessary count
            totalElements += Convert.ToUInt32(fitCountInUniverse);

            //snapping...
            absoluteStartAddressInt = lastAbsoluteAddressInUniverse + 1;
        }

        return totalElements;
    }

    /// <summary>
    /// Calculates the maximum number of led strips that can be fitted in the DMX space and keeps the led strip count in range
    /// </summary>
    public void UpdateLedStripCount()
    {
        const int maxUniverseNumber = AppConstraints.UniverseCount;
        var totalChannelsNeeded = GetPixelFullSize() * PixelCount;
        // A pixel count of 0 needs no channels. All strip limits are zeroed, and the address scan
        // is skipped.
        if (totalChannelsNeeded == 0)
        {
            LedStripCountMax = 0;
            LedStripCountMin = 0;
            LedStripCount = 0;
            return;
        }

        uint maxStrips = 0;
        var stripStart = StartDmxAddress;
        const uint lastAbsoluteAddress = AppConstraints.UniversesSpaceSize;

        // Build occupied address ranges once
        var occupiedRanges = this.Services.FixtureStore?.GetAllFixtures()?
            .Where(f => f.StartChannel > 0)
            .Select(f => new { Span = new DmxAddress { Start = f.AbsoluteStartAddress, End = f.AbsoluteEndAddress } })
            .OrderBy(range => range.Span.Start)
            .ToList() ?? [];

        // A greedy scan places strips one after another. Example: a 450-channel strip starting at
        // 1, with a fixture at 301–400, overlaps, so the scan jumps to 401. If 401–850 leaves that
        // universe, the scan moves to the next universe's first address.
        while (stripStart <= lastAbsoluteAddress)
        {
            var currentUniverse = _assistant.GetUniverseNumber(Convert.ToInt32(stripStart));
            // The scan stops once the start is past the last universe the app allows.
            if (currentUniverse > maxUniverseNumber)
                break;

            // The last address of a strip placed at stripStart; with 150 pixels of 3 channels
            // starting at 1 this is 450.
            var stripEnd = stripStart + totalChannelsNeeded - 1;
            var lastUniverse = _assistant.GetUniverseNumber(Convert.ToInt32(stripEnd));

            // A strip is counted only if it fits whole inside one universe.
            if (currentUniverse == lastUniverse)
            {
                // OverlapsAny - absolute addresses, no offset needed
                if (!occupiedRanges.Any(range => stripStart <= range.Span.End && stripEnd >= range.Span.Start))
                {
                    maxStrips++;
                    stripStart = stripStart + totalChannelsNeeded;
                }
                else
                {
                    // The ranges are sorted by start, so this finds the overlapping fixture with
                    // the lowest start, and the scan resumes just past its end.
                    var overlapping = occupiedRanges.FirstOrDefault(range =>
                        stripStart <= range.Span.End && stripEnd >= range.Span.Start);

                    if (overlapping != null)
                        stripStart = (uint)(overlapping.Span.End + 1);
                    else
                        stripStart++;
                }
            }
            else
            {
                var nextValidAddress = _assistant.GetLastAbsoluteAddressInUniverse(currentUniverse) + 1;
                stripStart = Convert.ToUInt32(nextValidAddress);
            }
        }

        LedStripCountMax = maxStrips;
        // The minimum is 1 only when at least one strip fits. Clamping keeps the user's count when
        // it is still within range.
        LedStripCountMin = (uint)(maxStrips != 0 ? 1 : 0);
        LedStripCount = Math.Clamp(LedStripCount, LedStripCountMin, LedStripCountMax);
    }

    public void ValidateTotalLedCount()
    {
        if (_isUpdatingLedStripCount)
        {
            return;
        }

        // Example: a maximum of 8 with 3 strips and 4 groups gives 12 > 8, so GroupsNumber becomes
        // 8 / 3 = 2, which needs 6.
        var selectedValue = LedStripCount * GroupsNumber;
        var maxValue = LedStripCountMax;
        if (selectedValue > maxValue && maxValue > 0)
        {
            var newMaxValue = maxValue / Math.Max(LedStripCount,1);
            _isUpdatingLedStripCount = true;
            GroupsNumber = newMaxValue;
            _isUpdatingLedStripCount = false;
        }
    }
    
    /// <summary>
    /// Gets the number of DMX channels taken by a single pixel of this strip
    /// </summary>
    /// <returns></returns>
    public uint GetPixelFullSize()
    {
        // Channels per pixel equal the letters in the ordering's enum name times the fader
        // multiplier. Any FaderSize other than Single or Double throws.
        var ledLength = PixelOrderingTypeCharLength(PixelOrderingSelected.InitialValue);
        var pixelLength = FaderSizeSelected.InitialValue switch
        {
            FaderSize.Single => 1,
            FaderSize.Double => 2,
            _ => throw new NotSupportedException($"FaderSize: {FaderSizeSelected.InitialValue}")
        };

        // With a three-letter ordering and Double faders, one pixel takes 3 × 2 = 6 channels.
        return (ledLength) * (uint)pixelLength;
    }

    /// <summary>
    /// The number of characters (Red / Green / Blue) in the pattern name of this type
    /// </summary>
    /// <param name="pixelOrderingType"></param>
    /// <returns></returns>
    static uint PixelOrderingTypeCharLength(PixelOrderingType pixelOrderingType)
    {
        // Every character of the enum member name is counted.
        var length = pixelOrderingType.ToString().Length; //this returns the number of elements (characters) in the pattern name
        return (uint)length;
    }

    /// <summary>
    /// Updates the range of available universes based on the pixel fullsize of the new strip.
    /// </summary>
    public void UpdateUniverseConstraints()
    {     
        // The assistant is asked for universes with room for at least GetMinPixelFullSize
        // channels. The min and max come from the sorted ends, so disallowed numbers between them
        // stay reachable and are caught by snapping.
        var availableUniverseNumbers = _addStripAssistant.GetUniversesWithAvailableSpace(GetMinPixelFullSize());
        _allowedUniverseNumbers = availableUniverseNumbers.OrderBy(i => i).ToList();
        
        if (_allowedUniverseNumbers.Any())
        {
            UniverseStartNumberMin = (uint)_allowedUniverseNumbers.First();
            UniverseStartNumberMax = (uint)_allowedUniverseNumbers.Last();
            
            // if the current selection is no longer available, snap it to the first option
            if (!_allowedUniverseNumbers.Contains((int)UniverseStartNumber))
            {
                // The guard keeps this internal snap from starting OnUniverseNumberChanged.
                _isUpdatingUniverseFromAddress = true;
                _lastKnownGoodUniverse = _allowedUniverseNumbers.First();
                UniverseStartNumber = (uint)_allowedUniverseNumbers.First();
                _isUpdatingUniverseFromAddress = false;
            }
        }
        else
        {
            // no universes passed ? reset to full allowence
            UniverseStartNumberMin = 1;
            UniverseStartNumberMax = AppConstraints.UniverseCount;
            // With nothing reported, the allowed list is refilled with 1 through 32 so snapping
            // still has values.
            _allowedUniverseNumbers = Enumerable.Range(1, 32).ToList();
        }
    }

    /// <summary>
    /// SnapToNearestAvailableUniverse
    /// </summary>
    /// <param name="newValue"></param>
    public void SnapToNearestAvailableUniverse(uint newValue)
    {
        if (!_allowedUniverseNumbers.Any())
            return;

        var intNewValue = (int)newValue;

        if (_allowedUniverseNumbers.Contains(intNewValue))
        {
            _lastKnownGoodUniverse = intNewValue;
            return;
        }

        int snappedValue;
        // The direction comes from the last accepted universe, not from the typed value. Example:
        // with allowed [1,2,5,6] and last value 2, typing 3 or 4 snaps to 5, and typing 0 snaps to
        // 1. With no candidate in that direction, the list's last or first value is used.
        var isGoingUp = (intNewValue - _lastKnownGoodUniverse) > 0;

        if (isGoingUp)
            snappedValue = _allowedUniverseNumbers.Where(v => v > _lastKnownGoodUniverse).DefaultIfEmpty(_allowedUniverseNumbers.Last()).First();
        else
            snappedValue = _allowedUniverseNumbers.Where(v => v < _lastKnownGoodUniverse).DefaultIfEmpty(_allowedUniverseNumbers.First()).Last();

        _isUpdatingUniverseFromAddress = true;
        _lastKnownGoodUniverse = snappedValue;
        UniverseStartNumber = (uint)snappedValue;
        _isUpdatingUniverseFromAddress = false;
    }
  
    /// <summary>
    /// UpdateChannelConstraints - The duty of this method is to find the constraints for the "StartDmxAddressInUniverse" field
    /// </summary>
    /// <param name="universeNumber"></param>
    public void UpdateChannelConstraints(uint universeNumber)
    {
        // Every start channel from which minPixelFullSize channels fit inside a gap is allowed.
        // Example: the gap (1, 10) with a minimum of 3 allows channels 1 through 8.
        var minPixelFullSize = GetMinPixelFullSize();
        var gaps = CalculateUniverseGaps(universeNumber, minPixelFullSize);

        _allowedChannelsInUniverse = new List<int>();

        foreach (var (startAddress, size) in gaps)
        {
            for (var currentStartAddress = startAddress;
                 currentStartAddress <= startAddress + size - minPixelFullSize;
                 currentStartAddress++)
            {
                _allowedChannelsInUniverse.Add(currentStartAddress);
            }
        }

        _allowedChannelsInUniverse = _allowedChannelsInUniverse.OrderBy(c => c).ToList();

        // The spinner range stays at the whole universe. The allowed list is enforced only by
        // SnapToNearestAvailableChannel.
        StartDmxAddressInUniverseMin = 1;
        StartDmxAddressInUniverseMax = AppConstraints.UniverseSize;
    }

    /// <summary>
    /// The duty of this method is to find dynamicaly the min valid address of a universe
    /// depending on the space needed by a strip and a grid of already existing fixtures.
    /// It snaps to the next valid address if we overlap on the naked eyes.
    /// </summary>
    /// <param name="newValue"></param>
    public void SnapToNearestAvailableChannel(uint newValue)
    {
        if (!_allowedChannelsInUniverse.Any())
            return;

        var intNewValue = (int)newValue;

        if (_allowedChannelsInUniverse.Contains(intNewValue))
        {
            _lastKnownGoodChannel = intNewValue;
            return;
        }

        int snappedValue;
        // Unlike universe snapping, the search runs from the typed value. Example: with allowed
        // channels 1–8 and 20–30 and last value 8, typing 9 snaps to 20. Typing 15 after 20 snaps
        // back to 8.
        var isGoingUp = (intNewValue - _lastKnownGoodChannel) > 0;

        if (isGoingUp)
            snappedValue = _allowedChannelsInUniverse.Where(v => v >= intNewValue).DefaultIfEmpty(_allowedChannelsInUniverse.Last()).First();
        else
            snappedValue = _allowedChannelsInUniverse.Where(v => v <= intNewValue).DefaultIfEmpty(_allowedChannelsInUniverse.First()).Last();

        _isUpdatingAddressFromUniverse = true;
        _lastKnownGoodChannel = snappedValue;
        StartDmxAddressInUniverse = (uint)snappedValue;
        _isUpdatingAddressFromUniverse = false;
    }
    
    /// <summary>
    /// CalculateUniverseGaps
    /// </summary>
    /// <param name="universeNumber"></param>
    /// <param name="minPixelFullSize"></param>
    /// <returns></returns>
    private List<(int Start, int Size)> CalculateUniverseGaps(uint universeNumber, uint minPixelFullSize)
    {
        var gaps = new List<(int Start, int Size)>();
        // This is the universe's absolute range, (n − 1) × UniverseSize + 1 through n ×
        // UniverseSize. The gaps returned are in channels relative to the universe.
        var currentUniverseRangeStart = ((int)universeNumber - 1) * AppConstraints.UniverseSize + 1;
        var currentUniverseRangeEnd = (int)universeNumber * AppConstraints.UniverseSize;

        var allFixtures = this.Services.FixtureStore?.GetAllFixtures()?
            .Where(f => f.StartChannel > 0)
            .Select(f => new DmxAddress { Start = f.AbsoluteStartAddress, End = f.AbsoluteEndAddress })
            .ToList();

        var occupiedChannels = allFixtures?.ToList();

        if (occupiedChannels == null || !occupiedChannels.Any())
        {
            gaps.Add((1, AppConstraints.UniverseSize));
            return gaps;
        }

        // A fixture belongs to this universe only if its start address is inside it.
        var usedAddresses = occupiedChannels
            .Where(c => c.Start >= currentUniverseRangeStart && c.Start <= currentUniverseRangeEnd)
            .OrderBy(c => c.Start)
            .ToList();

        if (!usedAddresses.Any())
        {
            gaps.Add((1, AppConstraints.UniverseSize));
            return gaps;
        }

        var firstOccupiedAddress = usedAddresses.First().Start;
        // Example: if the first fixture starts at channel 10, this is 10, giving the gap (1, 9).
        var gapBeforeFirst = firstOccupiedAddress - currentUniverseRangeStart + 1;

        if (gapBeforeFirst > 1)
        {
            var gapSize = gapBeforeFirst - 1;
            if (gapSize >= minPixelFullSize)
                gaps.Add((1, gapSize));
        }

        for (var i = 0; i < usedAddresses.Count - 1; i++)
        {
            var currentEnd = usedAddresses[i].End;
            var nextStart = usedAddresses[i + 1].Start;

            var nextValidAddress = currentEnd + 1;
            var nextValidAddressChannel = nextValidAddress - currentUniverseRangeStart + 1;
            // Adjacent fixtures give a size of 0. Overlapping fixtures give a negative size. Both
            // fall below the minimum and are dropped.
            var nextFreeAddressSize = (nextStart - 1) - nextValidAddress + 1;

            if (nextFreeAddressSize >= minPixelFullSize)
                gaps.Add((nextValidAddressChannel, nextFreeAddressSize));
        }

        var lastOccupiedEnd = usedAddresses.Last().End;
        // This is the channel where the last fixture ends. Example: ending at channel 100 gives
        // the gap (101, UniverseSize − 100).
        var remainingSpace = lastOccupiedEnd - currentUniverseRangeStart + 1;
        var universeCapacity = AppConstraints.UniverseSize;
        var gapAfterLast = universeCapacity - remainingSpace;

        if (gapAfterLast >= minPixelFullSize)
            gaps.Add((remainingSpace + 1, gapAfterLast));

        return gaps;
    }

    /// <summary>
    /// FindFirstAvailableChannelInUniverse - This method is used to always have a starting address valid when switching pages
    /// </summary>
    /// <param name="universeNumber"></param>
    /// <returns></returns>
    public int FindFirstAvailableChannelInUniverse(uint universeNumber)
    {
        // Returns 1 when the universe is empty or starts free. Otherwise it returns the first hole
        // between consecutive fixtures, whatever its size. Example: fixtures at 1–30, 31–60 and
        // 100–120 give 61. Otherwise it returns the channel after the last fixture, limited to the
        // universe.
        var currentUniverseRangeStart = ((int)universeNumber - 1) * AppConstraints.UniverseSize + 1;
        var currentUniverseRangeEnd = (int)universeNumber * AppConstraints.UniverseSize;

        var allFixtures = this.Services.FixtureStore?.GetAllFixtures()?
            .Where(f => f.StartChannel > 0)
            .Select(f => new DmxAddress { Start = f.AbsoluteStartAddress, End = f.AbsoluteEndAddress })
            .ToList();

        var occupiedChannels = allFixtures?.ToList();

        if (occupiedChannels == null || !occupiedChannels.Any())
            return 1;

        var usedAddresses = occupiedChannels.Where(c => c.Start >= currentUniverseRangeStart && c.Start <= currentUniverseRangeEnd).OrderBy(c => c.Start).ToList();

        if (!usedAddresses.Any())
            return 1;

        if (usedAddresses.First().Start - currentUniverseRangeStart + 1 > 1)
            return 1;

        for (var i = 0; i < usedAddresses.Count - 1; i++)
        {
            var currentEndAddress = usedAddresses[i].End;
            if (usedAddresses[i + 1].Start > currentEndAddress + 1)
                return (currentEndAddress + 1) - currentUniverseRangeStart + 1;
        }

        var lastChannel = usedAddresses.Last().End - currentUniverseRangeStart + 1 + 1;
        return Math.Clamp(lastChannel, 1, AppConstraints.UniverseSize);
    }

    /// <summary>
    /// GetMinPixelFullSize
    /// </summary>
    /// <returns></returns>
    private uint GetMinPixelFullSize()
    {
        // This floor of 3 channels applies only to universe and channel constraints, not to the
        // pixel-count math.
        return Math.Max(GetPixelFullSize(), 3);
    }
    
    
    public void SetMemento(AddStripDialogParametersState state)
    {
        // Single throws if the saved value is missing from the list or matches more than one
        // entry.
        PixelOrderingSelected = PixelOrderings.Single(po => po.InitialValue == state.PixelOrdering);
        FaderSizeSelected = FaderSizes.Single(fs => fs.InitialValue == state.FaderSize);
        Name = state.Name;
    }

    public AddStripDialogParametersState CreateMemento()
    {
        // Only ordering, fader size and name are saved. Addresses and counts start fresh each time
        // the dialog opens.
        return new AddStripDialogParametersState
        {
            PixelOrdering = PixelOrderingSelected.InitialValue,
            FaderSize = FaderSizeSelected.InitialValue,
            Name = Name,
        };
    }

    public void RestoreParametersFromSettings()
    {
        SetMemento(_appSettings.AddStripDialogParameters);
    }

    public void SetStartDmxAddress(uint startDmxAddressInUniverse)
    {
        // Convert.ToUInt32 throws OverflowException if the assistant returns a negative address.
        // The new StartDmxAddress then drives SetUniverseData and UpdateData.
        var result = _assistant.GetAbsoluteDmxAddress(Convert.ToInt32(UniverseStartNumber), Convert.ToInt32(startDmxAddressInUniverse));
        StartDmxAddress = Convert.ToUInt32(result);
    }

    public void OnUniverseNumberChanged(uint universeNumber)
    {
        // After snapping, the method reads UniverseStartNumber rather than the argument, so the
        // snapped universe is used.
        SnapToNearestAvailableUniverse(universeNumber);

        SetStartDmxAddressInUniverseMinMax(UniverseStartNumber);
    }

    public void OnChannelAddressChanged(uint channelAddress)
    {
        // As with universes, the snapped property is used rather than the typed value.
        SnapToNearestAvailableChannel(channelAddress);
        SetStartDmxAddress(StartDmxAddressInUniverse);
    }

    /// <summary>
    /// Updates SetStartDmxAddress + checks if the user starting address doesn't overlap the constraints
    /// </summary>
    /// <param name="universeNumber"></param>
    public void SetStartDmxAddressInUniverseMinMax(uint universeNumber)
    {
        //this is to find valid values for dmx addresses in its own universe region depending on the pixel full size of the new strip, and nothing else.
        UpdateChannelConstraints(universeNumber);

        //this is to keep the current start address snapped to a valid address of the array if it changes to a valid value
        if (_allowedChannelsInUniverse.Any())
        {
            //for initialization
            _isUpdatingAddressFromUniverse = true;
            // Each universe change resets the channel to the first allowed one, so a previous
            // channel is not carried over.
            _lastKnownGoodChannel = _allowedChannelsInUniverse.First();
            StartDmxAddressInUniverse = (uint)_allowedChannelsInUniverse.First();
            _isUpdatingAddressFromUniverse = false;
        }
        //this is to try to keep the range at its initial values to avoid getting a previous overlapping address number
        SetStartDmxAddress(StartDmxAddressInUniverse);
    }

    public void SetUniverseData(uint dmxStartAddress)
    {
        // Here the universe is derived from the absolute address, the reverse of
        // SetStartDmxAddress.
        var universeNumberVar = _assistant.GetUniverseNumber(Convert.ToInt32(dmxStartAddress));
        UniverseStartNumber = Convert.ToUInt32(universeNumberVar);
    }
}
