/*
 * Picks one colour-handler set for a fader group by asking the RGB factory first and falling back
 * to the CMY factory only when RGB yields no handlers, so the result always comes from a single
 * factory.
 */
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public sealed class CompositeColorHandlerFabric : FaderUserValueHandlerFabric, ICompositeColorHandlerFabric
{
    private readonly IRgbFaderUserValueHandlerFabric _rgbFabric;
    private readonly ICmyFaderUserValueHandlerFabric _cmyFabric;
        
    /// <summary>
    /// Either factory may be injected; a null argument falls back to the default concrete factory.
    /// </summary>
    public CompositeColorHandlerFabric(
        IRgbFaderUserValueHandlerFabric? rgbFabric = null,
        ICmyFaderUserValueHandlerFabric? cmyFabric = null)
    {
        this._rgbFabric = rgbFabric ?? new RgbFaderUserValueHandlerFabric();
        this._cmyFabric = cmyFabric ?? new CmyFaderUserValueHandlerFabric();
    }

    private IRgbFaderUserValueHandlerFabric RgbFabric => this._rgbFabric;

    private ICmyFaderUserValueHandlerFabric CmyFabric => this._cmyFabric;

    public override IEnumerable<IFaderUserValueHandler> Create(IEnumerable<IFaderViewModel> faders)
    {
        var rgbHandlers = this.RgbFabric.Create(faders).ToList();
            
        // Any RGB handler at all wins, and then the CMY factory is never called.
        if (rgbHandlers.Any()) return rgbHandlers;
            
        return this.CmyFabric.Create(faders).ToList();
    }
}
