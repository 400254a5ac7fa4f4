/*
 * Unlinks the given family keys from one palette in the active program, leaving those families
 * plain. Touches and Only both fold the fixtures into families to find each key's affected
 * attributes. Only uses this to narrow the mutation to keys whose attributes all pass a filter.
 * Apply acts only on keys still linked to this palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

// Breaks family palette links by making all selected families plain.
public sealed record UnlinkPalette(
	Guid PaletteId,
	IReadOnlyList<PaletteLinkKey> Keys,
	IReadOnlyCollection<FixtureRecord> Fixtures) : IDivisiblePerformanceShowMutation
{
	public string Description => $"Unlink {Keys.Count} famil{(Keys.Count == 1 ? "y" : "ies")}"
	+ $" from palette {PaletteId}";

	public IEnumerable<AttributeKey> Touches
	{
		get
		{
			var byFamily = PaletteLinks.Fold(Fixtures);
			return Keys.Distinct().SelectMany(k => LinkPalette.Affected(k, byFamily)).Distinct();
		}
	}

	public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
	{
		var byFamily = PaletteLinks.Fold(Fixtures);
		var keys = Keys.Where(k => LinkPalette.Affected(k, byFamily).All(keeps)).ToList();
		// If every key is kept, the same instance is returned; if none is kept, Only returns null.
		if (keys.Count == Keys.Count) return this;
		return keys.Count == 0 ? null : this with { Keys = keys };
	}

	public ShowState Apply(ShowState state)
	{
		var program = state.ActiveProgram;
		if (program is null) return state;
		// Keys that are unlinked or linked to another palette are skipped, so the state stays
		// unchanged when none match.
		var keys = Keys
				.Where(k => program.PaletteLinks.TryGetValue(k, out var p) && p == PaletteId)
				.Distinct()
				.ToList();
		return keys.Count == 0
			   ? state
			   : state.WithFamiliesMadePlain(program.Id, keys, PaletteLinks.Fold(Fixtures));
	}
}
