/*
 * Factory for handlers that set fader values, over either a single 8-bit fader or a most/least
 * significant pair that forms a 16-bit value.
 */
using System.Collections.Generic;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Avalonia.Utils.Faders;

public interface IFaderUserValueHandlerFabric
{
    IEnumerable<IFaderUserValueHandler> Create(IEnumerable<IFaderViewModel> faders);
    IFaderUserValueHandler CreateFader8BitHandler(IFaderViewModel fader);
    IFaderUserValueHandler CreateFader16BitHandler(IFaderViewModel mostSignificantPart, IFaderViewModel leastSignificantPart);
    void LeaveFaderHandlersOnlyForSelectedFaders(List<IFaderUserValueHandler> faderHandlers, IEnumerable<IFaderViewModel> selectedFaders);
}
