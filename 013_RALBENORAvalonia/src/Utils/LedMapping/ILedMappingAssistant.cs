using RALBENOR.ViewModels.Show;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Avalonia.Utils.LedMapping;

/// <summary>
/// LED mapping helpers for positions, colour scaling, flips and DMX gap search.
/// </summary>
public interface ILedMappingAssistant
{
    /// <summary>
    /// Filters the selection down to mappings that have no window.
    /// </summary>
    IEnumerable<DmxAddressMappingViewModel> GetSelectedMappingsWithoutWindow(IEnumerable<DmxAddressMappingViewModel> mappings);
    FixtureLedMappingState? FindState(FixturePresenter fixture, IEnumerable<FixtureLedMappingState> states);
    /// <summary>
    /// Positions are handled as relative values, where 0 and 1 are the canvas edges.
    /// </summary>
    double NormalizePosition(double position);
    /// <summary>
    /// Widens an 8-bit colour value to the 16-bit range.
    /// </summary>
    double ColorTo16Bit(byte color);

    /// <summary>
    /// Calculates new position based on swapping left/right for horizontal flips.
    /// </summary>
    /// <param name="leftOrTop">True if it's left/right swapping, false if it's top/bottom swapping</param>
    /// <param name="oldPosition">The current position value</param>
    /// <returns>New position: 1.0 - oldPosition if leftOrTop is true, otherwise oldPosition</returns>
    double GetNewPosition(bool leftOrTop, double oldPosition);

    /// <summary>
    /// Saves current scene parameters to ContentState, preserving existing manual/transform panel state.
    /// </summary>
    void SaveCurrentSceneParametersToContentState();

    /// <summary>
    /// Restores LED mapping state from canvas states, selecting the first content scene.
    /// LED mapping content is stored separately from projector content in ContentState.
    /// </summary>
    Task RestoreLedMappingStateAsync(IEnumerable<CanvasState> canvasStates);

    /// <summary>
    /// Finds the first available DMX address.
    /// Starts at universe 0, address 0 and searches through universes until finding
    /// an address with minimum consecutive free channels, or creates a new universe.
    /// </summary>
    uint FindFirstAvailableDmxAddress(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3);

    /// <summary>
    /// Same search as FindFirstAvailableDmxAddress but returns the whole gap, so a caller can pick
    /// either end.
    /// </summary>
    DmxAddressGap FindFirstAvailableGap(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3);

    /// <summary>
    /// Finds the first available gap, preferring the end of the last fixture when the last
    /// aggregation group is partially full (fewer than MaxFixturesPerTranslator members).
    /// </summary>
    DmxAddressGap FindFirstAvailableGapWithAggregation(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3);
}
