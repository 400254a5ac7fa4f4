using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>Sets one fader's live <c>Value</c>, after unlinking hand-written palette links.</summary>
/// <param name="Key">When set, the write is keyed to and touches that attribute; <c>null</c> touches nothing.</param>
public sealed record SetFaderValue(
	Guid FaderId,
	byte Value,
	AttributeKey? Key
	) : IPerformanceShowMutation, ILastWriteWins, IFixtureStampedShowMutation
{
	public string Description => "Set fader value";

	/// <summary>
	/// Keyed apart from SetFaderRecord's write key, so a value write and a whole-state write for
	/// the same fader both survive last-write-wins.
	/// </summary>
	public object WriteKey => FaderWrite.For(Key, FaderId, 1);

	public IEnumerable<AttributeKey> Touches =>
		Key is { } aha ? [aha] : [];

	public IReadOnlyDictionary<Guid, FixtureRecord> Fixtures { get; init; }

	public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) => this with { Fixtures = fixtures };

	/// <summary>
	/// Only Value changes; the fader's other fields, audio binding included, are kept.
	/// </summary>
	public ShowState Apply(ShowState state) =>
		PaletteLinks.WithHandWritesUnlinked(state, Fixtures, [FaderId])
			.WithFaderUpdate(FaderId, f => f with { Value = Value });
}
