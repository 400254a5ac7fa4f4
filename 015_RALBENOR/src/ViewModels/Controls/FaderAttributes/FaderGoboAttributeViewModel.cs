/*
 * Turns the current fixture selection into gobo, prism and animation wheel view models and reports
 * whether any were found. ChangeFaders stores a copy of the selection, then each Rebuild method
 * disposes and clears its previous wheels, asks its Discover method for one descriptor per
 * distinct normalized wheel name, builds a wheel view model for each and keeps only those
 * reporting IsAvailable. Discovery reads each fixture's faders, filters them by preset category
 * through IsCategory, and names wheels through NormalizeWheelName with a per-kind regex, so labels
 * such as "Gobo1" and "gobo 1" collapse into one entry. Dispose releases every wheel still held.
 */
using System.Collections.ObjectModel;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Owns the list of <see cref="GoboWheelViewModel"/>s derived from the current fixture
/// selection, plus the prism and animation wheels, and reports through
/// <see cref="IFaderGoboAttributeViewModel.IsAvailable"/> whether any of them exist.
/// </summary>
public sealed class FaderGoboAttributeViewModel
    : ReactiveObject, IFaderGoboAttributeViewModel, IDisposable
{
    /// <summary>
    /// These services are passed unchanged to every wheel view model built in the Rebuild methods;
    /// _gdtfStore may be null because the constructor makes it optional.
    /// </summary>
    private readonly Data.Services.IMidiLearnService _midiLearnService;
    private readonly Data.Services.IConfigurationStore _configStore;
    private readonly Utils.GdtfLibraryStore? _gdtfStore;
    private readonly ILocalizationViewModel _localization;
    /// <summary>
    /// Each backing list holds only wheels whose IsAvailable was true when built, and its entries
    /// are disposed before being replaced and again on Dispose.
    /// </summary>
    private readonly ObservableCollection<GoboWheelViewModel> _wheels = [];
    private readonly ObservableCollection<PrismWheelViewModel> _prismWheels = [];
    private readonly ObservableCollection<AnimationWheelViewModel> _animationWheels = [];
    /// <summary>
    /// Starts empty, so a rebuild before any ChangeFaders call yields no wheels.
    /// </summary>
    private IEnumerable<Show.FixturePresenter> _selectedFixtures = [];
    private bool _disposed;

    // Exposed read-only so only this view model changes the wheel lists.
    private readonly ReadOnlyObservableCollection<GoboWheelViewModel> _wheelsView;
    private readonly ReadOnlyObservableCollection<PrismWheelViewModel> _prismWheelsView;
    private readonly ReadOnlyObservableCollection<AnimationWheelViewModel> _animationWheelsView;

    public FaderGoboAttributeViewModel(
        Data.Services.IMidiLearnService midiLearnService,
        Data.Services.IConfigurationStore configStore,
        ILocalizationViewModel localization,
        Utils.GdtfLibraryStore? gdtfStore = null)
    {
        _midiLearnService = midiLearnService;
        _configStore = configStore;
        _localization = localization;
        _gdtfStore = gdtfStore;
        // A read-only wrapper follows its backing collection, so a view bound to Wheels sees each
        // Add and Clear without the property itself changing.
        _wheelsView = new ReadOnlyObservableCollection<GoboWheelViewModel>(_wheels);
        _prismWheelsView = new ReadOnlyObservableCollection<PrismWheelViewModel>(_prismWheels);
        _animationWheelsView = new ReadOnlyObservableCollection<AnimationWheelViewModel>(_animationWheels);
    }

    public ReadOnlyObservableCollection<GoboWheelViewModel> Wheels => _wheelsView;
    public ReadOnlyObservableCollection<PrismWheelViewModel> PrismWheels => _prismWheelsView;
    public ReadOnlyObservableCollection<AnimationWheelViewModel> AnimationWheels => _animationWheelsView;

    private bool _isAvailable;

    public bool IsAvailable
    {
        get => _isAvailable;
        // External read-only contract, set internally.
        internal set => this.RaiseAndSetIfChanged(ref _isAvailable, value);
    }

    /// <summary>
    /// Call on every selection change; moveMode is not read here.
    /// </summary>
    public void ChangeFaders(IEnumerable<Show.FixturePresenter> fixtures, Data.Faders.FaderMoveMode moveMode)
    {
        // ToList enumerates a lazy sequence once, so the three rebuilds below all work from the
        // same snapshot.
        _selectedFixtures = fixtures.ToList();
        RebuildWheels();
        RebuildPrismWheels();
        RebuildAnimationWheels();
        // Computed after all three rebuilds so it reflects the filtered lists; a selection with
        // only a prism wheel gives counts 0, 1, 0 and therefore true.
        IsAvailable = _wheels.Count > 0 || _prismWheels.Count > 0 || _animationWheels.Count > 0;
    }

    private void RebuildWheels()
    {
        // The previous wheels are disposed before Clear removes this class's references to them.
        foreach (var wheel in _wheels)
        {
            wheel.Dispose();
        }

        _wheels.Clear();
        var selected = _selectedFixtures.ToList();
        // With an empty selection all three rebuilds stop here, so ChangeFaders ends with
        // IsAvailable false.
        if (selected.Count == 0)
        {
            return;
        }

        foreach (var desc in DiscoverGoboWheels(selected))
        {
            // Every wheel receives the whole selection, not just the fixture its descriptor came
            // from.
            var wheel = new GoboWheelViewModel(
                desc.WheelName, desc.ChannelName, desc.SelectionChannelType, desc.SpeedChannelType,
                selected, _midiLearnService, _configStore, _localization, _gdtfStore, desc.SpeedChannelName);
            if (wheel.IsAvailable)
            {
                _wheels.Add(wheel);
            }
        }
    }

    private void RebuildPrismWheels()
    {
        foreach (var wheel in _prismWheels)
        {
            wheel.Dispose();
        }

        _prismWheels.Clear();
        var selected = _selectedFixtures.ToList();
        if (selected.Count == 0)
        {
            return;
        }

        foreach (var desc in DiscoverPrismWheels(selected))
        {
            // RotationChannelType is Unmapped when discovery found no usable rotation control.
            var wheel = new PrismWheelViewModel(
                desc.WheelName, desc.ChannelName, desc.SelectionChannelType, desc.RotationChannelType,
                selected, _midiLearnService, _configStore, _localization, _gdtfStore);
            if (wheel.IsAvailable)
            {
                _prismWheels.Add(wheel);
            }
        }
    }

    private void RebuildAnimationWheels()
    {
        foreach (var wheel in _animationWheels)
        {
            wheel.Dispose();
        }

        _animationWheels.Clear();
        var selected = _selectedFixtures.ToList();
        if (selected.Count == 0)
        {
            return;
        }

        foreach (var desc in DiscoverAnimationWheels(selected))
        {
            // Only the wheel and channel names from the descriptor are passed to animation wheels.
            var wheel = new AnimationWheelViewModel(
                desc.WheelName, desc.ChannelName,
                selected, _midiLearnService, _configStore, _localization, _gdtfStore);
            if (wheel.IsAvailable)
            {
                _animationWheels.Add(wheel);
            }
        }
    }

    /// <summary>
    /// Finds prism wheels across the selected fixtures (by wheel-name grouping), sorted by wheel name.
    /// </summary>
    private static List<PrismWheelInfo> DiscoverPrismWheels(List<Show.FixturePresenter> selected)
    {
        var infos = new List<PrismWheelInfo>();
        // The first fixture in selection order that produces a wheel name supplies its descriptor;
        // later matches with the same name are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fixture in selected)
        {
            // WheelGrouping pairs each prism selection channel with an optional rotation channel;
            // a fader without settings is described as Unmapped under its MappingName and no
            // metadata.
            foreach (var (selectionChannel, rotationChannel) in Data.Fixtures.Wheels.WheelGrouping.WheelsOf<Show.IFaderViewModel>(Data.Fixtures.ChannelType.Prism, fixture.Faders, n => Data.Fixtures.Wheels.WheelChannel.Of(n.Settings?.Metadata, n.Settings?.ChannelType ?? Data.Fixtures.ChannelType.Unmapped, (n.Settings?.Name ?? n.MappingName))))
            {
                // A channel counts as a prism wheel only if its presets include the Prism or
                // PrismOpen category.
                if (!IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.Prism)
                    && !IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.PrismOpen))
                {
                    continue;
                }

                const string fallback = "PRISM";
                var channelName = selectionChannel.Settings?.Name ?? selectionChannel.MappingName ?? fallback;
                // Example: "Prism2 Rot" upper-cases to "PRISM2 ROT", the pattern matches "PRISM2"
                // and the formatter yields "PRISM 2"; "Effect" has no match and stays "EFFECT".
                var wheelName = NormalizeWheelName(channelName, PrismWheelNormalizePattern,
                    value => System.Text.RegularExpressions.Regex.Replace(value, @"PRISM\s*(\d)", "PRISM $1"));
                if (!seen.Add(wheelName))
                {
                    continue;
                }

                // PrismRotation when a separate rotation channel has CW or CCW presets; otherwise
                // Prism when the selection channel itself has PrismRotationCW or PrismIndex
                // presets; otherwise Unmapped.
                var rotationChannelType = rotationChannel is not null
                    && (IsCategory(rotationChannel, Data.Fixtures.ChannelFunctionCategory.PrismRotationCW)
                        || IsCategory(rotationChannel, Data.Fixtures.ChannelFunctionCategory.PrismRotationCCW))
                    ? Data.Fixtures.ChannelType.PrismRotation
                    : IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.PrismRotationCW)
                      || IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.PrismIndex)
                        ? Data.Fixtures.ChannelType.Prism
                        : Data.Fixtures.ChannelType.Unmapped;
                infos.Add(new PrismWheelInfo(wheelName, channelName, Data.Fixtures.ChannelType.Prism, rotationChannelType));
            }
        }

        // Ordinal case-insensitive sorting compares character by character, so "PRISM 10" comes
        // before "PRISM 2".
        return [.. infos.OrderBy(w => w.WheelName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Finds animation wheels across the selected fixtures, sorted by wheel name.</summary>
    private static List<PrismWheelInfo> DiscoverAnimationWheels(List<Show.FixturePresenter> selected)
    {
        var infos = new List<PrismWheelInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fixture in selected)
        {
            // Unlike gobo and prism discovery, this reads faders directly instead of through
            // WheelGrouping.
            foreach (var fader in fixture.Faders)
            {
                var ch = fader.Settings;
                // A fader qualifies only if it has settings, its channel type is Animation and its
                // metadata has presets, one of which is AnimationRotationCW.
                if (ch is null || ch.ChannelType != Data.Fixtures.ChannelType.Animation
                    || ch.Metadata?.Presets is null)
                {
                    continue;
                }

                var animationPresets = ch.Metadata.Presets;
                if (!animationPresets.Any(p => p.Category == Data.Fixtures.ChannelFunctionCategory.AnimationRotationCW))
                {
                    continue;
                }

                var channelName = ch.Name ?? fader.MappingName ?? "ANIMATION";
                // Example: "Animation Wheel 1" matches whole, the first replacement gives
                // "ANIMATION 1" and the others leave it; "Animation Wheel" becomes "ANIMATION";
                // "Animation2" becomes "ANIMATION 2".
                var wheelName = NormalizeWheelName(channelName, AnimationWheelNormalizePattern,
                    value => System.Text.RegularExpressions.Regex.Replace(
                        System.Text.RegularExpressions.Regex.Replace(
                            System.Text.RegularExpressions.Regex.Replace(value, @"ANIMATION\s*WHEEL\s*(\d+)", "ANIMATION $1"),
                            @"ANIMATION\s*WHEEL", "ANIMATION"),
                        @"ANIMATION\s*(\d)", "ANIMATION $1"));
                if (!seen.Add(wheelName))
                {
                    continue;
                }

                // Both channel types are Animation; the record type is shared with prism
                // discovery.
                infos.Add(new PrismWheelInfo(wheelName, channelName, Data.Fixtures.ChannelType.Animation, Data.Fixtures.ChannelType.Animation));
            }
        }

        return [.. infos.OrderBy(w => w.WheelName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Finds gobo wheels across the selected fixtures, sorted by wheel name.</summary>
    private static List<GoboWheelInfo> DiscoverGoboWheels(List<Show.FixturePresenter> selected)
    {
        var infos = new List<GoboWheelInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fixture in selected)
        {
            foreach (var (selectionChannel, speedChannel) in Data.Fixtures.Wheels.WheelGrouping.WheelsOf<Show.IFaderViewModel>(Data.Fixtures.ChannelType.Gobo, fixture.Faders, n => Data.Fixtures.Wheels.WheelChannel.Of(n.Settings?.Metadata, n.Settings?.ChannelType ?? Data.Fixtures.ChannelType.Unmapped, (n.Settings?.Name ?? n.MappingName))))
            {
                // Only channels with a GoboWheel preset category qualify as gobo wheels.
                if (!IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.GoboWheel))
                {
                    continue;
                }

                const string fallback = "GOBO";
                var channelName = selectionChannel.Settings?.Name ?? selectionChannel.MappingName ?? fallback;
                // Example: "Gobo1 Shake" matches "GOBO1" and formats to "GOBO 1"; "Rotating Gobo
                // 2" matches whole as "ROTATING GOBO 2", so rotating and static wheels stay
                // separate entries.
                var wheelName = NormalizeWheelName(channelName, GoboWheelNormalizePattern,
                    value => System.Text.RegularExpressions.Regex.Replace(value, @"GOBO\s*(\d)", "GOBO $1"));
                if (!seen.Add(wheelName))
                {
                    continue;
                }

                // WheelRotation when a separate speed channel has CW or CCW wheel-rotation
                // presets; otherwise Gobo when the selection channel itself has WheelRotationCW
                // presets; otherwise Unmapped.
                var speedChannelType = speedChannel is not null
                    && (IsCategory(speedChannel, Data.Fixtures.ChannelFunctionCategory.WheelRotationCW)
                        || IsCategory(speedChannel, Data.Fixtures.ChannelFunctionCategory.WheelRotationCCW))
                    ? Data.Fixtures.ChannelType.WheelRotation
                    : IsCategory(selectionChannel, Data.Fixtures.ChannelFunctionCategory.WheelRotationCW)
                        ? Data.Fixtures.ChannelType.Gobo
                        : Data.Fixtures.ChannelType.Unmapped;
                // The speed channel name follows that type: the separate channel's settings name
                // or mapping name for WheelRotation, the selection channel's own name for Gobo,
                // and null for Unmapped.
                var speedChannelName = speedChannelType == Data.Fixtures.ChannelType.WheelRotation && speedChannel is not null
                    ? speedChannel.Settings?.Name ?? speedChannel.MappingName
                    : speedChannelType == Data.Fixtures.ChannelType.Gobo ? channelName : null;
                infos.Add(new GoboWheelInfo(
                    wheelName,
                    channelName,
                    Data.Fixtures.ChannelType.Gobo,
                    speedChannelType,
                    speedChannelName));
            }
        }

        return [.. infos.OrderBy(w => w.WheelName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Upper-cases a channel label and extracts the wheel name it contains, formatted by
    /// <paramref name="format"/>; a label that names no wheel is returned upper-cased.
    /// </summary>
    private static string NormalizeWheelName(string channelName, System.Text.RegularExpressions.Regex pattern, Func<string, string> format)
    {
        var upper = channelName.ToUpperInvariant();
        var match = pattern.Match(upper);
        // Only the matched part reaches format, so text around the wheel name is dropped: "GOBO 1
        // SHAKE" becomes "GOBO 1".
        return match.Success
            ? format(match.Value)
            : upper;
    }

    /// <summary>
    /// The patterns have no IgnoreCase option, which is why NormalizeWheelName upper-cases its
    /// input first; at a given position, numbered and ROTATING forms are tried before bare GOBO.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GoboWheelNormalizePattern =
        new(@"(ROTATING\s*GOBO\s*\d+|GOBO\s*\d+|ROTATING\s*GOBO|GOBO)", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex PrismWheelNormalizePattern =
        new(@"(PRISM\s*\d+|PRISM)", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex AnimationWheelNormalizePattern =
        new(@"(ANIMATION\s*(?:WHEEL\s*)?\d+|ANIMATION\s*WHEEL|ANIMATION)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns false when the fader has no settings, metadata or presets, since the null-propagated
    /// result is then not true.
    /// </summary>
    private static bool IsCategory(Show.IFaderViewModel fader, Data.Fixtures.ChannelFunctionCategory category) =>
        fader.Settings?.Metadata?.Presets?.Any(p => p.Category == category) is true;

    private void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated calls do nothing; the wheel lists are released only on
        // the disposing path.
        if (!_disposed)
        {
            if (disposing)
            {
                foreach (var wheel in _wheels)
                {
                    wheel.Dispose();
                }

                _wheels.Clear();

                foreach (var wheel in _prismWheels)
                {
                    wheel.Dispose();
                }

                _prismWheels.Clear();

                foreach (var wheel in _animationWheels)
                {
                    wheel.Dispose();
                }

                _animationWheels.Clear();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
