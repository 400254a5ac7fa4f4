/*
 * Drives a prism-wheel control over a set of fixtures, building on the shared wheel base class.
 * RebuildTiles reads the presets of one matching selection fader to make an open tile and one tile
 * per prism slot. It then sets the availability, stop and speed flags and lets the base detect
 * modes and restore the current selection. Selecting a tile or a mode writes preset midpoints back
 * to every fixture's selection fader and, for some modes, to a separate speed fader. The tile and
 * mode lists and the selection are shared base state that each rebuild clears and refills.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Prism / effect wheel dispatcher built on <c>WheelAttributeViewModelBase</c>.
/// Overrides the seams where behaviour differs from Gobo: the mode list,
/// tile/stop/speed categories, and how tiles and modes are written to the fixtures.
/// </summary>
public sealed class PrismWheelViewModel : WheelAttributeViewModelBase
{
    /// <summary>
    /// Passes every argument straight to the base and adds no state of its own.
    /// </summary>
    public PrismWheelViewModel(
        string wheelName,
        string channelName,
        RALBENOR.Data.Fixtures.ChannelType selectionChannelType,
        RALBENOR.Data.Fixtures.ChannelType speedChannelType,
        IEnumerable<RALBENOR.ViewModels.Show.FixturePresenter> fixtures,
        RALBENOR.Data.Services.IMidiLearnService midiLearnService,
        RALBENOR.Data.Services.IConfigurationStore configStore,
        RALBENOR.ViewModels.ILocalizationViewModel localization,
        RALBENOR.Utils.GdtfLibraryStore? gdtfStore = null)
        : base(wheelName, channelName, selectionChannelType, speedChannelType,
               fixtures, midiLearnService, configStore, localization, gdtfStore)
    {
    }

    // Prism is emitted first so the rendered strip's leftmost button is the prism state.
    protected override IReadOnlyList<(string ModeName, RALBENOR.Data.Fixtures.ChannelFunctionCategory Category)> ModeOrder =>
        new[]
        {
            ("Index",               RALBENOR.Data.Fixtures.ChannelFunctionCategory.PrismEffects),
            ("AttributeModeRotate", RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeRotate),
            ("AttributeModeSpin",   RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeSpin),
            ("AttributeModeShake",  RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeShake),
        };

    /// <summary>
    /// Presets in this category become the wheel tiles that follow the open tile.
    /// </summary>
    protected override RALBENOR.Data.Fixtures.ChannelFunctionCategory TileCategory =>
        RALBENOR.Data.Fixtures.ChannelFunctionCategory.Prism;

    /// <summary>
    /// NoFunction presets mark the stop state, the same category this class uses for the open tile.
    /// </summary>
    protected override RALBENOR.Data.Fixtures.ChannelFunctionCategory StopCategory =>
        RALBENOR.Data.Fixtures.ChannelFunctionCategory.NoFunction;

    // PrismEffects is the Prism tile state (not a motion), so it does not enable speed controls.
    protected override IEnumerable<RALBENOR.Data.Fixtures.ChannelFunctionCategory> SpeedCategories =>
        new[]
        {
            RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeRotate,
            RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeSpin,
        };

    /// <summary>
    /// Must leave the tiles, modes and visibility flags consistent, because the base's mode
    /// detection and state restore run at its end and read them.
    /// </summary>
    protected override void RebuildTiles()
    {
        // State is cleared first, so the early return below leaves empty lists and no selection.
        _tiles.Clear();
        SelectedTile = null;
        _availableModes.Clear();
        SelectedMode = null;

        // Only the first matching fader across all fixtures supplies tiles, so presets that exist
        // only on other fixtures add no tiles.
        var sel = _fixtures
            .SelectMany(p => p.Faders)
            .FirstOrDefault(f =>
                   f.Settings?.ChannelType == SelectionChannelType
                && IsMatchingChannel(f)
                && f.Settings?.Metadata?.Presets != null
                && f.Settings.Metadata.Presets.Any(p =>
                       p.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.Prism
                       || p.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.NoFunction));

        // With no such fader every control is hidden, and mode detection and state restore are
        // skipped.
        if (sel?.Settings?.Metadata?.Presets is not { } presets)
        {
            IsAvailable = false;
            HasStopControl = false;
            HasSpeedControl = false;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;
            HasModeButtons = false;
            return;
        }

        // The open tile uses the NoFunction preset's midpoint when one exists, so selecting it
        // lands inside that range.
        var open = presets.FirstOrDefault(p => p.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.NoFunction);
        if (open is not null)
        {
            var (thumb, ball) = ResolveWheelSlotVisuals(open);
            _tiles.Add(new WheelTileViewModel(open.Name, index: 0, dmxValue: open.MidpointValue,
                selectAction: OnTileSelected, imageData: thumb, facetCount: ball,
                isOpen: true, wheelSlotIndex: open.WheelSlotIndex));
        }
        else
        {
            // Without a NoFunction preset, a localized open tile at DMX 0 stands in.
            _tiles.Add(new WheelTileViewModel(Localize("AttributeOpen"), index: 0, dmxValue: 0,
                selectAction: OnTileSelected, imageData: null, facetCount: null, isOpen: true));
        }

        // Tiles are deduplicated by wheel slot index, or by name when there is no slot index,
        // ignoring case, and the first preset in list order wins. For example, two Prism presets
        // on slot 2 yield one tile.
        var gobos = presets.Where(p => p.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.Prism)
                           .GroupBy(p => p.WheelSlotIndex?.ToString() ?? p.Name, StringComparer.OrdinalIgnoreCase)
                           .Select(g => g.First())
                           .ToList();
        // Wheel tiles follow the open tile, so each one's switch index is its position in the list.
        for (int i = 0; i < gobos.Count; i++)
        {
            var preset = gobos[i];
            var (thumb, ball) = ResolveWheelSlotVisuals(preset);
            _tiles.Add(new WheelTileViewModel(preset.Name, index: i + 1, dmxValue: preset.MidpointValue,
                selectAction: OnTileSelected, imageData: thumb, facetCount: ball,
                isOpen: false, wheelSlotIndex: preset.WheelSlotIndex));
        }

        // The open tile is always added on this path, so this is true here.
        IsAvailable = _tiles.Count > 0;
        // The stop control checks all fixtures, not only the fader that supplied the tiles.
        HasStopControl = _fixtures.SelectMany(p => p.Faders).Any(f =>
               f.Settings?.ChannelType == SelectionChannelType
            && IsMatchingChannel(f)
            && f.Settings?.Metadata?.Presets?.Any(p => p.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.NoFunction) == true);

        var speedCategories = SpeedCategories.ToList();
        // The speed control may come from either the selection or the speed channel type, and
        // unlike the other checks it does not filter by IsMatchingChannel.
        HasSpeedControl = _fixtures.SelectMany(p => p.Faders).Any(f =>
               (f.Settings?.ChannelType == SelectionChannelType || f.Settings?.ChannelType == SpeedChannelType)
            && f.Settings?.Metadata?.Presets?.Any(p => speedCategories.Contains(p.Category)) == true);

        // Modes must be detected before the state restore picks the selected tile. The speed value
        // is refreshed only when a speed control exists.
        DetectModes();
        if (HasSpeedControl) RefreshSpeedFromFaders();
        RestoreStateFromFaders();

        // This runs after the restore, because the restore is what may select the open tile; it
        // then overrides any mode or speed visibility set above.
        if (SelectedTile?.IsOpen == true)
        {
            HasModeButtons = false;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;
        }
    }

    /// <summary>
    /// Choosing the open tile leaves any active mode.
    /// </summary>
    protected override bool ShouldExitModeForTile(WheelTileViewModel tile) => tile.IsOpen;

    protected override void ApplyTileToFixtures(WheelTileViewModel tile)
    {
        // Each fixture parks at its own NoFunction midpoint, or at 0 when its selection fader has
        // none.
        if (tile.IsOpen)
        {
            // Park at the open preset's midpoint (not literal 0).
            foreach (var p in _fixtures)
            {
                var openFader = GetSelectionFader(p);
                var openPreset = openFader?.Settings?.Metadata?.Presets?
                    .FirstOrDefault(x => x.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.NoFunction);
                openFader?.SetFaderValueByUserAction(openPreset?.MidpointValue ?? 0);
            }
        }
        else
        {
            // Prism tiles go through the base helper with the Prism category, which matches
            // TileCategory.
            ApplyTilePreset(tile, RALBENOR.Data.Fixtures.ChannelFunctionCategory.Prism);
        }
        // Mode buttons are shown only for a non-open tile when at least one mode was detected.
        HasModeButtons = !tile.IsOpen && _availableModes.Count > 0;
        if (tile.IsOpen)
        {
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;
        }
    }

    protected override void ApplyModeToFixtures(WheelModeOption mode, WheelTileViewModel selectedTile)
    {
        foreach (var p in _fixtures)
        {
            var selFader = GetSelectionFader(p);
            var presets = selFader?.Settings?.Metadata?.Presets;
            if (presets is null) continue;
            // First the mode preset tied to this tile is tried. Only for Spin does it fall back to
            // the channel's first Spin preset regardless of tile.
            var preset = PresetForTile(presets, selectedTile, mode.Category)
                      ?? (mode.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeSpin
                            ? presets.FirstOrDefault(x => x.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeSpin)
                            : null);
            if (preset is not null)
            {
                // selFader cannot be null here because presets came from it. Rotate also writes
                // its direction preset to the speed fader.
                selFader!.SetFaderValueByUserAction(preset.MidpointValue);
                if (mode.Category == RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeRotate)
                    ApplyModeDirectional(p, RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeRotate);
            }
            else if (mode.Category is RALBENOR.Data.Fixtures.ChannelFunctionCategory.PrismEffects or RALBENOR.Data.Fixtures.ChannelFunctionCategory.AttributeModeRotate)
            {
                // No mode preset for this tile: keep the tile's wheel position and carry
                // the mode on the speed channel instead.
                var tilePreset = PresetForTile(presets, selectedTile, RALBENOR.Data.Fixtures.ChannelFunctionCategory.Prism);
                // The tile's Prism position is written again if found, then the mode goes to the
                // speed channel.
                if (tilePreset is not null) selFader!.SetFaderValueByUserAction(tilePreset.MidpointValue);
                ApplyModeDirectional(p, mode.Category);
            }
        }
    }

    /// <summary>
    /// Writes the midpoint of the first preset in the given category to a speed fader, but only
    /// when it is separate from the selection fader.
    /// </summary>
    private void ApplyModeDirectional(RALBENOR.ViewModels.Show.FixturePresenter p, RALBENOR.Data.Fixtures.ChannelFunctionCategory modeCategory)
    {
        var speedFader = GetSpeedFader(p);
        // If the speed fader is the selection fader, writing here would overwrite the tile or mode
        // value just set, so nothing is written.
        if (speedFader is null || speedFader == GetSelectionFader(p)) return;
        var presets = speedFader.Settings?.Metadata?.Presets;
        if (presets is null) return;
        var preset = presets.FirstOrDefault(pp => pp.Category == modeCategory);
        if (preset is not null) speedFader.SetFaderValueByUserAction(preset.MidpointValue);
    }
}
