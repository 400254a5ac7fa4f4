/*
 * Configures a wheel attribute for gobos by supplying the category tables that
 * WheelAttributeViewModelBase reads, and turns a chosen mode into fader writes for each fixture. A
 * tile choice is applied as a Gobo preset. A mode choice goes through ApplyModeToFixtures, which
 * picks one of two strategies for each fixture depending on whether that fixture's
 * selection-channel presets contain a GoboShake entry. Both strategies set the selection fader to
 * a preset's MidpointValue, and in the Shake and Speed modes they then reapply the current
 * SpeedPercent.
 */
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed class GoboWheelViewModel : WheelAttributeViewModelBase
{
    public GoboWheelViewModel(
        string wheelName,
        string channelName,
        ChannelType selectionChannelType,
        ChannelType speedChannelType,
        IEnumerable<FixturePresenter> fixtures,
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore,
        ILocalizationViewModel localization,
        GdtfLibraryStore? gdtfStore = null,
        string? speedChannelName = null)
        : base(wheelName, channelName, selectionChannelType, speedChannelType, fixtures, midiLearnService, configStore, localization, gdtfStore, speedChannelName)
    {
    }

    /// <summary>
    /// Pairs each mode's display key with the category that reaches ApplyModeToFixtures as
    /// mode.Category. The switches below match on these categories, not on the names, so changing a
    /// category here changes which branch a mode runs.
    /// </summary>
    protected override IReadOnlyList<(string ModeName, ChannelFunctionCategory Category)> ModeOrder =>
    [
        ("AttributeModeSpin", ChannelFunctionCategory.Shake),
        ("Index", ChannelFunctionCategory.Speed),
        ("AttributeModeShake", ChannelFunctionCategory.Composed),
        ("AttributeModeWheelSpin", ChannelFunctionCategory.Rotation),
    ];

    protected override ChannelFunctionCategory TileCategory => ChannelFunctionCategory.Gobo;
    protected override ChannelFunctionCategory StopCategory => ChannelFunctionCategory.Stop;
    protected override IEnumerable<ChannelFunctionCategory> SpeedCategories =>
    [
        ChannelFunctionCategory.Shake,
        ChannelFunctionCategory.Rotation,
    ];

    protected override void ApplyTileToFixtures(WheelTileViewModel tile) =>
        ApplyTilePreset(tile, ChannelFunctionCategory.Gobo);

    protected override void ApplyModeToFixtures(WheelModeOption mode, WheelTileViewModel? selectedTile)
    {
        // Each fixture is handled on its own, so fixtures of different types in one selection can
        // take different strategies.
        foreach (FixturePresenter fixture in _fixtures)
        {
            IFaderViewModel? selectionFader = GetSelectionFader(fixture);
            // A missing fader, settings or metadata all yield null and the fixture is skipped,
            // which is what lets the null-forgiving selectionFader! below hold.
            IReadOnlyList<ChannelPreset>? presets = selectionFader?.Settings?.Metadata?.Presets;
            if (presets is null)
                continue;

            // For example, in Shake mode a fixture that has GoboShake presets gets the selected
            // tile's GoboShake preset, while one without them gets the tile's plain Gobo preset.
            if (presets.Any(p => p.Category == ChannelFunctionCategory.GoboShake))
                ApplyShakePrismMode(fixture, selectionFader!, presets, mode.Category, selectedTile);
            else
                ApplyRotationPrismMode(fixture, selectionFader!, presets, mode.Category, selectedTile);
        }
    }

    private void ApplyShakePrismMode(
        FixturePresenter fixture,
        IFaderViewModel selectionFader,
        IReadOnlyList<ChannelPreset> presets,
        ChannelFunctionCategory mode,
        WheelTileViewModel? selectedTile)
    {
        switch (mode)
        {
            case ChannelFunctionCategory.Shake:
                // The selection fader is written before ApplySpeedToFixtures. Speed is reapplied
                // even when no preset matches the tile.
                ChannelPreset? indexPreset = PresetForTile(presets, selectedTile, ChannelFunctionCategory.GoboShake);
                if (indexPreset is not null)
                    selectionFader.SetFaderValueByUserAction(indexPreset.MidpointValue);
                ApplySpeedToFixtures(SpeedPercent);
                break;

            case ChannelFunctionCategory.Speed:
                ChannelPreset? speedIndexPreset = PresetForTile(presets, selectedTile, ChannelFunctionCategory.Gobo);
                if (speedIndexPreset is not null)
                    selectionFader.SetFaderValueByUserAction(speedIndexPreset.MidpointValue);
                ApplySpeedToFixtures(SpeedPercent);
                break;

            case ChannelFunctionCategory.Composed:
                // When a Composed preset matches, the method returns after the write. Otherwise
                // the fader keeps its current value.
                ChannelPreset? shakeMode = PresetForTile(presets, selectedTile, ChannelFunctionCategory.Composed);
                if (shakeMode is not null)
                { selectionFader.SetFaderValueByUserAction(shakeMode.MidpointValue); return; }
                break;

            case ChannelFunctionCategory.Rotation:
                // Rotation ignores the selected tile and uses the first Rotation preset in list
                // order.
                ChannelPreset? rotPreset = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.Rotation);
                if (rotPreset is not null) selectionFader.SetFaderValueByUserAction(rotPreset.MidpointValue);
                break;
        }
    }

    private void ApplyRotationPrismMode(
        FixturePresenter fixture,
        IFaderViewModel selectionFader,
        IReadOnlyList<ChannelPreset> presets,
        ChannelFunctionCategory mode,
        WheelTileViewModel? selectedTile)
    {
        // This switch differs from the shake variant only in the Shake case, which looks up the
        // Gobo category here. As a result, Shake and Speed write the same preset on these
        // fixtures.
        switch (mode)
        {
            case ChannelFunctionCategory.Shake:
                ChannelPreset? indexPreset = PresetForTile(presets, selectedTile, ChannelFunctionCategory.Gobo);
                if (indexPreset is not null)
                    selectionFader.SetFaderValueByUserAction(indexPreset.MidpointValue);
                ApplySpeedToFixtures(SpeedPercent);
                break;

            case ChannelFunctionCategory.Speed:
                ChannelPreset? speedIndexPreset = PresetForTile(presets, selectedTile, ChannelFunctionCategory.Gobo);
                if (speedIndexPreset is not null)
                    selectionFader.SetFaderValueByUserAction(speedIndexPreset.MidpointValue);
                ApplySpeedToFixtures(SpeedPercent);
                break;

            case ChannelFunctionCategory.Composed:
                ChannelPreset? composedMode = PresetForTile(presets, selectedTile, ChannelFunctionCategory.Composed);
                if (composedMode is not null)
                { selectionFader.SetFaderValueByUserAction(composedMode.MidpointValue); return; }
                break;

            case ChannelFunctionCategory.Rotation:
                // With no Rotation preset in the list, nothing is written and the speed channel is
                // also left untouched.
                ChannelPreset? rotationPreset = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.Rotation);
                if (rotationPreset is not null) selectionFader.SetFaderValueByUserAction(rotationPreset.MidpointValue);
                break;
        }
    }
}
