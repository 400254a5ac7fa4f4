/*
 * Applies animation wheel tile and mode choices to each fixture's animation fader by writing the
 * midpoint value of a matching channel preset. For each mode change, the fixture's own preset list
 * picks one of two paths. If any SpeedFunction preset exists, every mode writes to that same
 * fader. Otherwise only shake, bounce and random write there, and speed mode writes to the fader
 * found by IsSpeedFader instead. Writes go through SetFaderValueByUserAction.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed class AnimationWheelViewModel : WheelAttributeViewModelBase {
    /// <summary>
    /// Both channel types passed to the base are the animation wheel's own, so the selection fader
    /// and the speed fader looked up by IsSpeedFader are the same channel.
    /// </summary>
    public AnimationWheelViewModel(string wheelName, string channelName, IEnumerable<FixturePresenter> fixtures, IMidiLearnService midiLearnService, IConfigurationStore configStore, ILocalizationViewModel localization, GdtfLibraryStore? gdtfStore = null) : base(wheelName, channelName, ChannelType.Animation, ChannelType.Animation, fixtures, midiLearnService, configStore, localization, gdtfStore) { }

    /// <summary>
    /// The "Index" mode uses the same category as TileCategory, so choosing it re-selects the tile
    /// preset rather than a motion mode.
    /// </summary>
    protected override IReadOnlyList<(string ModeName, ChannelFunctionCategory Category)> ModeOrder => [("Index", ChannelFunctionCategory.AnimationFunction), ("AttributeModeRotate", ChannelFunctionCategory.SpeedFunction), ("AttributeModeShake", ChannelFunctionCategory.ShakeFunction), ("AttributeModeBounce", ChannelFunctionCategory.BounceFunction), ("AttributeModeRandom", ChannelFunctionCategory.RandomFunction)];
    protected override ChannelFunctionCategory TileCategory => ChannelFunctionCategory.AnimationFunction;
    protected override ChannelFunctionCategory StopCategory => ChannelFunctionCategory.AnimationFunction;
    /// <summary>
    /// StopFunction is listed next to SpeedFunction to match the fallback used in
    /// RestoreStopValueIfAvailable.
    /// </summary>
    protected override IEnumerable<ChannelFunctionCategory> SpeedCategories => [ChannelFunctionCategory.SpeedFunction, ChannelFunctionCategory.StopFunction];
    protected override void ApplyTileToFixtures(WheelTileViewModel tile) => ApplyTilePreset(tile, ChannelFunctionCategory.AnimationFunction);

    protected override void ApplyModeToFixtures(WheelModeOption mode, WheelTileViewModel? selectedTile) {
        // With no tile selected, index 0 is used, so each mode falls back to the first preset of
        // its category.
        var tileIndex = selectedTile?.Index ?? 0;
        foreach (var fixture in _fixtures) {
            var speedFader = GetSelectionFader(fixture);
            var presets = speedFader?.Settings?.Metadata?.Presets;
            // Fixtures whose fader has no settings, metadata or preset list are skipped, and the
            // loop moves on to the next fixture.
            if (presets is null) { continue; }
            // The strategy is chosen per fixture, so one call can send different fixtures down
            // different paths.
            if (presets.Any(p => p.Category == ChannelFunctionCategory.SpeedFunction)) {
                ApplyModeMasteredAnimationValues(fixture, speedFader!, presets, mode.Category, tileIndex);
            } else {
                ApplyLinearAnimationValues(fixture, speedFader!, presets, mode.Category, tileIndex);
            }
        }
    }

    void ApplyModeMasteredAnimationValues(FixturePresenter fixture, IFaderViewModel speedFader, IReadOnlyList<ChannelPreset> presets, ChannelFunctionCategory category, int tileIndex) {
        switch (category) {
            case ChannelFunctionCategory.AnimationFunction: {
                    var sub = presets.Where(p => p.Category == ChannelFunctionCategory.AnimationFunction).ToList();
                    // An index past the end writes nothing. For example, tile 5 with 3 animation
                    // presets leaves the fader unchanged.
                    if (tileIndex < sub.Count) { speedFader.SetFaderValueByUserAction(sub[tileIndex].MidpointValue); }
                    break;
                }
            case ChannelFunctionCategory.SpeedFunction: {
                    var pos = presets.Where(p => p.Category == ChannelFunctionCategory.SpeedFunction).ToList();
                    // Unlike the other cases, an index past the end falls back to the first speed
                    // preset. For example, tile 4 with 2 speed presets writes pos[0]. No speed
                    // presets writes nothing.
                    if (tileIndex < pos.Count) { speedFader.SetFaderValueByUserAction(pos[tileIndex].MidpointValue); } else if (pos.Count > 0) {
                        speedFader.SetFaderValueByUserAction(pos[0].MidpointValue);
                    }
                    // This runs after the tile value is written; it is skipped when the speed fader it
                    // finds is the same fader, so the value just set is kept.
                    if (!ReferenceEquals(fixture.Faders.FirstOrDefault(IsSpeedFader), speedFader)) { RestoreStopValueIfAvailable(fixture); }
                    break;
                }
            case ChannelFunctionCategory.ShakeFunction: {
                    var sub = presets.Where(p => p.Category == ChannelFunctionCategory.ShakeFunction).ToList();
                    if (tileIndex < sub.Count) { speedFader.SetFaderValueByUserAction(sub[tileIndex].MidpointValue); }

                    break;
                }
            case ChannelFunctionCategory.BounceFunction: {
                    // Bounce ignores tileIndex and always uses the first bounce preset, if there
                    // is one.
                    var gen = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.BounceFunction);
                    if (gen is not null) { speedFader.SetFaderValueByUserAction(gen.MidpointValue); }

                    break;
                }
            case ChannelFunctionCategory.RandomFunction: {
                    // Random also ignores tileIndex and writes only the first random preset.
                    var gen = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.RandomFunction) ;
                    if (gen is not null) {
                        speedFader.SetFaderValueByUserAction(gen.MidpointValue);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// This path has no AnimationFunction case, so "Index" mode writes nothing here. Tile values
    /// reach these fixtures only through ApplyTileToFixtures.
    /// </summary>
    void ApplyLinearAnimationValues(FixturePresenter fixture, IFaderViewModel speedFader, IReadOnlyList<ChannelPreset> presets, ChannelFunctionCategory category, int tileIndex) {
        switch (category) {
            case ChannelFunctionCategory.SpeedFunction: {
                    // The selection fader has no speed presets on this path, so speed mode only
                    // writes to the separate speed fader.
                    RestoreStopValueIfAvailable(fixture);
                    break;
                }
            case ChannelFunctionCategory.ShakeFunction: {
                    var sub = presets.Where(p => p.Category == ChannelFunctionCategory.ShakeFunction).ToList();
                    if (tileIndex < sub.Count) { speedFader.SetFaderValueByUserAction(sub[tileIndex].MidpointValue); }

                    break;
                }
            case ChannelFunctionCategory.BounceFunction: {
                    var gen = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.BounceFunction) ;
                    if (gen is not null) { speedFader.SetFaderValueByUserAction(gen.MidpointValue); }

                    break;
                }
            case ChannelFunctionCategory.RandomFunction: {
                    var gen = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.RandomFunction) ;
                    if (gen is not null) { speedFader.SetFaderValueByUserAction(gen.MidpointValue); }

                    break;
                }
        }
    }

    /// <summary>
    /// Finds the first fader of SpeedChannelType and writes its first SpeedFunction preset
    /// midpoint, or else its first StopFunction midpoint. Nothing is written if neither preset
    /// exists or the fader has no presets.
    /// </summary>
    void RestoreStopValueIfAvailable(FixturePresenter fixture) {
        var speedFader = fixture.Faders.FirstOrDefault(IsSpeedFader);
        var presets = speedFader?.Settings?.Metadata?.Presets;
        if (presets is null) { return; }

        var positive = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.SpeedFunction) ?? presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.StopFunction);
        if (positive is not null) { speedFader!.SetFaderValueByUserAction(positive.MidpointValue); }
    }

    /// <summary>
    /// A fader whose Settings is null gives null here, so it does not match a non-null
    /// SpeedChannelType.
    /// </summary>
    bool IsSpeedFader(IFaderViewModel fader) => fader.Settings?.ChannelType == SpeedChannelType;
}
