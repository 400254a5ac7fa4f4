/*
 * Summarises one palette application: the palette name, a fixture count, and per-fixture lists of
 * skipped attribute families and closest gel names.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services;

/// <summary>
/// Each skip pairs a fixture with one attribute family and the reason it was skipped.
/// </summary>
public readonly record struct PaletteSkip(Guid FixtureId, AttributeCategory Family, PaletteSkipReason Reason);

public readonly record struct PaletteClosestGel(Guid FixtureId, string Gel);

public sealed record PaletteApplyReport(string PaletteName, int FixtureCount, IReadOnlyList<PaletteSkip> Skipped, IReadOnlyList<PaletteClosestGel> ClosestGel);
