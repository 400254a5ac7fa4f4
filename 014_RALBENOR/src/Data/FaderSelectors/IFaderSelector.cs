using System.Collections.Generic;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderSelectors;

/// <summary>
/// Picks the faders of one kind out of a list.
/// </summary>
public interface IFaderSelector
{
    IEnumerable<IFaderViewModel> Select(IEnumerable<IFaderViewModel>? faders);
}
