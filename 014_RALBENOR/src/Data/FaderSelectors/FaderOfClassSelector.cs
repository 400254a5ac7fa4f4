using RALBENOR.Data.FaderClassificators;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderSelectors;

/// <summary>
/// Generic fader selector that filters faders using a classificator.
/// Reusable for any fader class (rectangular group, per-fixture RGB strip, beam controls, etc.).
/// </summary>
public sealed class FaderOfClassSelector : IFaderSelector
{
    /// <summary>
    /// Gets the classificator used to determine which faders belong to this class.
    /// </summary>
    public IFaderClassificator Classificator { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="FaderOfClassSelector"/> class.
    /// </summary>
    /// <param name="classificator">The classificator to use for filtering.</param>
    public FaderOfClassSelector(IFaderClassificator classificator)
    {
        // A null classificator is rejected here, because Select calls it for every fader and would
        // otherwise fail later.
        CommunityToolkit.Diagnostics.Guard.IsNotNull(classificator);
        Classificator = classificator;
    }

    /// <summary>
    /// Selects faders that belong to the classified group.
    /// </summary>
    public IEnumerable<IFaderViewModel> Select(IEnumerable<IFaderViewModel>? faders)
    {
        // A null input yields an empty sequence rather than throwing; the filter is lazy and runs
        // on each enumeration.
        return faders?.Where(Classificator.BelongsToThisClass) ?? [];
    }
}
