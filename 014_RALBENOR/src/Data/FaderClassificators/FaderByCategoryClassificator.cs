using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Classificator for faders that belong to a specific attribute category.
/// </summary>
public sealed class FaderByCategoryClassificator : IFaderClassificator
{
    private readonly AttributeCategory category;

    /// <summary>
    /// Initializes a new instance of the <see cref="FaderByCategoryClassificator"/> class.
    /// </summary>
    /// <param name="category">The attribute category to classify by.</param>
    public FaderByCategoryClassificator(AttributeCategory category)
    {
        this.category = category;
    }

    private AttributeCategory Category => category;

    /// <summary>
    /// Returns true when the fader's category equals the configured category.
    /// </summary>
    public bool BelongsToThisClass(IFaderViewModel fader)
    {
        // A null fader or settings compares the default category value, so it can match when that
        // default is the configured category.
        return (fader?.Settings?.Category).GetValueOrDefault() == Category;
    }
}
