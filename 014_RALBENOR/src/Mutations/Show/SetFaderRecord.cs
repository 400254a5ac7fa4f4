using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>Replaces one fader's whole state, after unlinking hand-written palette links.</summary>
/// <param name="Key">When set, the write is keyed to and touches that attribute; <c>null</c> touches nothing.</param>
public sealed record SetFaderRecord(
	Guid FaderId,
	FaderState NewState,
	AttributeKey? Key
	) : IPerformanceShowMutation, ILastWriteWins, IFixtureStampedShowMutation
{
	public string Description => "Update fader state";

	/// <summary>
	/// The trailing -1 here and 1 in SetFaderValue give the two commands different write keys for
	/// the same fader and key, so one never supersedes the other.
	/// </summary>
	public object WriteKey => FaderWrite.For(Key, FaderId, -1);

	public IEnumerable<AttributeKey> Touches =>
		Key is { } aha ? [aha] : [];

	public IReadOnlyDictionary<Guid, FixtureRecord> Fixtures { get; init; }

	/// <summary>
	/// Fixtures is filled in only through this; Apply passes it on as it stands.
	/// </summary>
	public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) => this with { Fixtures = fixtures };

	/// <summary>
	/// Palette links are unlinked before the new state is written, so the replacement state is what
	/// remains afterwards.
	/// </summary>
	public ShowState Apply(ShowState state) =>
		PaletteLinks.WithHandWritesUnlinked(state, Fixtures, [FaderId])
			.WithFaderUpdate(FaderId, _ => NewState);
}
