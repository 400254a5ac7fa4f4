/*
 * Placement contract returning immutable arrays of FixturePlacement: one call for new fixtures and
 * one for copies given as (original, copy) pairs.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Visualiser
{
    public interface IVisualiserPlacing
    {
        ImmutableArray<FixturePlacement> PlacesForNew(IReadOnlyList<FixtureRecord> fixtures);
        ImmutableArray<FixturePlacement> PlacesForCopies(IReadOnlyList<(FixtureRecord original, FixtureRecord copy)> copies);
    }
}
