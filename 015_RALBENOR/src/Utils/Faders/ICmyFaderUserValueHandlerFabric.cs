/*
 * Extends the fader handler factory to build a cyan, a magenta and a yellow value handler from a
 * set of faders. It offers two variants: one for 16-bit faders and one for 8-bit faders.
 */
using System.Collections.Generic;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public interface ICmyFaderUserValueHandlerFabric : IFaderUserValueHandlerFabric
{
    (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler) Create16BitCmyHandlers(IEnumerable<IFaderViewModel> faders);
    (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler) Create8BitCmyHandlers(IEnumerable<IFaderViewModel> faders);
}
