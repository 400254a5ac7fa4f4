using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Represents a named or coded colour swatch for a virtual color-wheel fixture.
/// </summary>
public sealed partial class VirtualColorSwatchViewModel : ReactiveObject
{
    /// <summary>
    /// Gets the display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the DMX value (0–255) that selects this swatch.
    /// </summary>
    public required byte DmxValue { get; init; }

    /// <summary>
    /// Gets the hex color for the swatch UI.
    /// </summary>
    public string? ColorHex { get; init; }

    /// <summary>
    /// Gets the optional number parsed from the preset name.
    /// Null for named gels.
    /// </summary>
    public int? Number { get; init; }

    /// <summary>
    /// The source generator turns this field into a public IsSelected property that raises change
    /// notifications, so bound swatch buttons restyle when selection moves.
    /// </summary>
    [Reactive]
    private bool _isSelected;
}

/// <summary>
/// A ReactiveUI-driven control that exposes the color presets of the fixtures'
/// color channel as a clickable palette.
/// </summary>
public sealed partial class VirtualColorWheelViewModel : ReactiveObject, IDisposable
{
    private readonly List<FixturePresenter> _fixtures;

    private static readonly System.Text.RegularExpressions.Regex _multicolorOrMulticolourPattern
        = new("^Multicolou?r\\s*\\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _userColorOrUsercolourPattern
        = new("^User\\s*colou?r\\s*\\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _effectPattern
        = new("Rainbow|effect", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _numberPattern
        = new(@"\d+", System.Text.RegularExpressions.RegexOptions.Compiled);

    private bool _isDisposed;

    private readonly ObservableCollection<VirtualColorSwatchViewModel> _namedGels = [];
    private readonly ObservableCollection<VirtualColorSwatchViewModel> _multicolors = [];
    private readonly ObservableCollection<VirtualColorSwatchViewModel> _userColors = [];

    private readonly ReadOnlyObservableCollection<VirtualColorSwatchViewModel> _namedGelsView;
    private readonly ReadOnlyObservableCollection<VirtualColorSwatchViewModel> _multicolorsView;
    private readonly ReadOnlyObservableCollection<VirtualColorSwatchViewModel> _userColorsView;
    private bool _hasEffects;
    private readonly bool _isAvailable;
    private readonly ICommand _selectSwatchCommand;

    /// <summary>
    /// Gets the named gel swatches exposed by the ColorWheel channel.
    /// </summary>
    public ReadOnlyObservableCollection<VirtualColorSwatchViewModel> NamedGels => _namedGelsView;

    /// <summary>
    /// Gets the multicolor swatches exposed by the ColorWheel channel.
    /// </summary>
    public ReadOnlyObservableCollection<VirtualColorSwatchViewModel> Multicolors => _multicolorsView;

    /// <summary>
    /// Gets the user color swatches exposed by the ColorWheel channel.
    /// </summary>
    public ReadOnlyObservableCollection<VirtualColorSwatchViewModel> UserColors => _userColorsView;

    /// <summary>
    /// Gets a value indicating whether any effect presets were found.
    /// </summary>
    public bool HasEffects
    {
        get => _hasEffects;
        private set => _hasEffects = value;
    }

    /// <summary>
    /// Gets a value indicating whether the palette contains any swatches or effects.
    /// </summary>
    public bool IsAvailable => _isAvailable;

    /// <summary>
    /// Gets the command used to select a swatch in the palette.
    /// </summary>
    public ICommand SelectSwatchCommand => _selectSwatchCommand;

    /// <summary>
    /// Gets a value indicating whether any named gel swatches are present.
    /// </summary>
    public bool HasNamedGels => _namedGels.Count > 0;

    /// <summary>
    /// Gets a value indicating whether any multicolor swatches are present.
    /// </summary>
    public bool HasMulticolors => _multicolors.Count > 0;

    /// <summary>
    /// Gets a value indicating whether any user color swatches are present.
    /// </summary>
    public bool HasUserColors => _userColors.Count > 0;

    /// <summary>
    /// Creates a color-wheel view model over the supplied fixture collection.
    /// </summary>
    /// <param name="fixtures">The fixtures whose ColorWheel channel should be exposed as a swatch palette.</param>
    /// <param name="midiLearnService">The MIDI learn service.</param>
    /// <param name="configStore">The configuration store.</param>
    public VirtualColorWheelViewModel(
        IEnumerable<FixturePresenter> fixtures,
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore)
    {
        _fixtures = fixtures.ToList();

        _namedGelsView = new ReadOnlyObservableCollection<VirtualColorSwatchViewModel>(_namedGels);
        _multicolorsView = new ReadOnlyObservableCollection<VirtualColorSwatchViewModel>(_multicolors);
        _userColorsView = new ReadOnlyObservableCollection<VirtualColorSwatchViewModel>(_userColors);

        _selectSwatchCommand = ReactiveCommand.Create<VirtualColorSwatchViewModel>(SelectSwatch);

        LoadSwatches();

        // Computed once after loading, so IsAvailable does not follow later changes to the
        // collections.
        _isAvailable = _namedGels.Count > 0 || _multicolors.Count > 0 || _userColors.Count > 0 || HasEffects;
    }

    private void LoadSwatches()
    {
        _namedGels.Clear();
        _multicolors.Clear();
        _userColors.Clear();
        HasEffects = false;

        // Only the first fader carrying any Color preset across all fixtures supplies the palette,
        // so fixtures with differing color channels show the first one's swatches.
        var channelPresets = _fixtures
            .SelectMany(p => p.Faders)
            .FirstOrDefault(f => f.Settings?.Metadata?.Presets?.Any(c =>
                c.Category == ChannelFunctionCategory.Color) == true)
            ?.Settings?.Metadata?.Presets;

        // With no color channel the collections stay empty and HasEffects stays false, which
        // leaves IsAvailable false.
        if (channelPresets is null)
        {
            return;
        }

        foreach (var preset in channelPresets)
        {
            // Placeholder ranges such as "No function" and "Reserved" are skipped
            // case-insensitively, as are unnamed presets and presets outside the Color category.
            if (preset.Category != ChannelFunctionCategory.Color
                || string.IsNullOrEmpty(preset.Name)
                || preset.Name.Equals("No function", StringComparison.OrdinalIgnoreCase)
                || preset.Name.Equals("Reserved", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Order matters: the anchored multicolor and user-color patterns are tried before the
            // unanchored effect pattern, so "Multicolour 3" is a multicolor even though later
            // tests would also see it; anything left over becomes a named gel.
            if (_multicolorOrMulticolourPattern.IsMatch(preset.Name))
            {
                _multicolors.Add(ToSwatch(preset, ExtractNumber(preset.Name)));
            }
            else if (_userColorOrUsercolourPattern.IsMatch(preset.Name))
            {
                _userColors.Add(ToSwatch(preset, ExtractNumber(preset.Name)));
            }
            else if (_effectPattern.IsMatch(preset.Name))
            {
                // Effect presets only raise the flag and add no swatch.
                HasEffects = true;
            }
            else
            {
                _namedGels.Add(ToSwatch(preset));
            }
        }
    }

    private static VirtualColorSwatchViewModel ToSwatch(ChannelPreset preset, int? number = null)
    {
        return new VirtualColorSwatchViewModel
        {
            Name = preset.Name,
            DmxValue = preset.MidpointValue,
            ColorHex = preset.ColorHex,
            Number = number
        };
    }

    private static int? ExtractNumber(string name)
    {
        var match = _numberPattern.Match(name);
        // Takes the first digit run, so "Multicolor 12" gives 12. The patterns guarantee digits
        // for the callers, but a run too long for int makes int.Parse throw.
        return match.Success ? int.Parse(match.Value) : null;
    }

    /// <summary>
    /// Selects a swatch and applies its DMX value to all fixtures in this view model.
    /// </summary>
    /// <param name="swatch">The swatch chosen by the user.</param>
    public void SelectSwatch(VirtualColorSwatchViewModel swatch)
    {
        // Clears the previous flag first so that at most one swatch shows as selected.
        if (SelectedSwatch is not null)
        {
            SelectedSwatch.IsSelected = false;
        }

        swatch.IsSelected = true;
        SelectedSwatch = swatch;

        foreach (var fixture in _fixtures)
        {
            // Each fixture looks up its own color fader, so fixtures without one are skipped
            // rather than failing.
            var colorFader = fixture.Faders.FirstOrDefault(f =>
                f.Settings?.Metadata?.Presets?.Any(c =>
                    c.Category == ChannelFunctionCategory.Color) == true);

            // Sent as a user action on every fixture, even ones whose color channel differs from
            // the fixture the palette was built from.
            colorFader?.SetFaderValueByUserAction(swatch.DmxValue);
        }
    }

    /// <summary>
    /// Only managed state is released; the flag makes repeated Dispose calls do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                _namedGels.Clear();
                _multicolors.Clear();
                _userColors.Clear();
                // Clearing the owned copy of the fixture list leaves later SelectSwatch calls with
                // no fixtures to update.
                _fixtures.Clear();
            }

            _isDisposed = true;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Gets or sets the currently selected palette swatch.
    /// </summary>
    [Reactive]
    public partial VirtualColorSwatchViewModel? SelectedSwatch { get; set; }
}
