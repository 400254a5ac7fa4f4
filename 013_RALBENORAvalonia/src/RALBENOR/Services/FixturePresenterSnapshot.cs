using System.Collections.Frozen;
using System.Collections.Immutable;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Services;

/// <summary>
/// Atomic snapshot of the per-fixture presenters, the set of LED-mapped fixtures
/// and the fader VMs, published together under one version.
/// </summary>
/// <param name="Version">Monotonic counter identifying this snapshot.</param>
/// <param name="Presenters">Per-fixture <see cref="FixturePresenter"/>s keyed by fixture Guid.</param>
/// <param name="LedMappedFixtureIds">Subset of fixture Guids with at least one LED-mapped fader.</param>
/// <param name="AllFaders">Concatenated fader list across all fixtures.</param>
[ShowScoped]
public readonly record struct FixturePresenterSnapshot(
    long Version,
    FrozenDictionary<Guid, FixturePresenter> Presenters,
    FrozenSet<Guid> LedMappedFixtureIds,
    ImmutableArray<IFaderViewModel> AllFaders)
{
    /// <summary>Empty snapshot with version 0.</summary>
    public static FixturePresenterSnapshot Empty { get; } = new(
        Version: 0,
        Presenters: FrozenDictionary<Guid, FixturePresenter>.Empty,
        LedMappedFixtureIds: FrozenSet<Guid>.Empty,
        AllFaders: ImmutableArray<IFaderViewModel>.Empty);
}
