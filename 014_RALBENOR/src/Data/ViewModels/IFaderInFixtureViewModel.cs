/*
 * Pairs a fader view model with its settable index within a fixture.
 */
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.ViewModels;

public interface IFaderInFixtureViewModel
{
    ushort FaderIndex { get; set; }

    IFaderViewModel Fader { get; }
}
