using System.Collections.Generic;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Gives each fader the DMX value calculator that fits it (<see cref="FaderDmxValueCalculatorAssigner"/>).
/// </summary>
public interface IFaderDmxValueCalculatorAssigner
{
    IFaderSelector MasterControlledSelector { get; }
    IFaderSelector DimmersSelector { get; }
    void Assign(IEnumerable<IFaderViewModel> faders);
}
