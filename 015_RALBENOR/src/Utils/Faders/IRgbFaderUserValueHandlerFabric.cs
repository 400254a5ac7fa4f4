/*
 * Extends the fader handler factory to build a red, a green and a blue value handler from a set of
 * faders. It offers two variants: one for 16-bit faders and one for 8-bit faders.
 */
using System.Collections.Generic;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public interface IRgbFaderUserValueHandlerFabric : IFaderUserValueHandlerFabric
{
    (IFaderUserValueHandler redHandler, IFaderUserValueHandler greenHandler, IFaderUserValueHandler blueHandler) Create16BitRgbHandlers(IEnumerable<IFaderViewModel> faders);
    (IFaderUserValueHandler redHandler, IFaderUserValueHandler greenHandler, IFaderUserValueHandler blueHandler) Create8BitRgbHandlers(IEnumerable<IFaderViewModel> faders);
}
