using System;
using System.Collections.Generic;

namespace RALBENOR.Data.Models.LedMapping;

/// <summary>
/// Read-only snapshot consumed by ILedEffectScene impls. Carries the fixture-ID
/// list and a per-fixture pixel-index subset for geometric shapes. Editor surface
/// stays in LedMappingStoreState.LedSelectionState.
/// </summary>
public interface ISelectionView
{
    /// <summary>
    /// Ordered list of fixtures, so consumers can rely on the selection order.
    /// </summary>
    IReadOnlyList<Guid> SelectedFixtureIds { get; }
    /// <summary>
    /// Subset of pixel indices for one fixture; ushort indices cap a fixture at 65,536 pixels.
    /// </summary>
    IReadOnlySet<ushort>? SelectedPixelSubset(Guid fixtureId);
}
