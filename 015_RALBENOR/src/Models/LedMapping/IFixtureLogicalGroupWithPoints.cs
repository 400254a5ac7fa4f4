using RALBENOR.Data.Models.LedMapping;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Models.LedMapping;

/// <summary>
/// Logical fixture group bound to its pixels; dispose it to release that binding.
/// </summary>
public interface IFixtureLogicalGroupWithPoints : IDisposable
{
    IFixturesLogicalGroupViewModel Group { get; }

    /// <summary>
    /// Indices of the pixels belonging to <see cref="Group"/>, indexing into <see cref="PixelStore"/>.
    /// </summary>
    int[] PixelIndices { get; }

    LedPixelStore PixelStore { get; }

    /// <summary>
    /// Derived flags over the group's pixels, saying whether any are visible or mapped.
    /// </summary>
    bool HasVisiblePoints { get; }
    bool HasMappedPoints { get; }

    string FormattedAddressRange { get; }

    int FixtureCount { get; }

    bool ContainsFixture(Guid fixtureId);

    void SetPointsVisible(bool isVisible);
}
