using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data;

/// <summary>
/// The faders of one fixture that fall in one channel-type bucket of a
/// <see cref="FaderClassification"/>; a bucket holds at most one slice per fixture.
/// </summary>
public sealed record FaderSlice(FixturePresenter Fixture, IReadOnlyList<IFaderViewModel> Faders);
