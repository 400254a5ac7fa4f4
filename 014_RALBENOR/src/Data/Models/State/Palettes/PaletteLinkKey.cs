using System;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.State.Palettes;

/// <summary>Identifies a (fixture, attribute family).</summary>
public readonly record struct PaletteLinkKey(Guid FixtureId, AttributeCategory Family);
