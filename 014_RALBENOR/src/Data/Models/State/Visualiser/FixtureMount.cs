namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// A fixture's physical mounting.
/// </summary>
public abstract record FixtureMount
{
	/// <summary>
	/// The private constructor closes the hierarchy: only the nested records can derive, so a
	/// switch over these six kinds sees every case. A new mount kind must be added here. Records
	/// compare by value, so a fresh new OnRig() equals the shared Rig instance, and Free equals new
	/// FreeMount(false).
	/// </summary>
	private FixtureMount()
	{
	}

	/// <summary>Stands on the floor.</summary>
	public sealed record FloorMount : FixtureMount;

	/// <summary>
	/// Hung on the built truss rig, optionally standing instead of hanging upside-down.
	/// </summary>
	public sealed record OnRig(bool Standing = false) : FixtureMount;

	/// <summary>
	/// Hung on a specific truss, at an offset along it (metres, free), optionally standing instead of hanging upside-down.
	/// </summary>
	public sealed record OnTruss(Guid TrussId, float Offset, bool Standing = false) : FixtureMount;

	/// <summary>Sits on a deck.</summary>
	public sealed record OnDeck(Guid DeckId) : FixtureMount;

	/// <summary>Free in space (unattached), optionally standing instead of hanging.</summary>
	public sealed record FreeMount(bool Standing = false) : FixtureMount;

	/// <summary>A kind this build doesn't recognise (round-trip passthrough).</summary>
	public sealed record Other(string Kind, string? MountId, string? Offset) : FixtureMount;

	/// <summary>The shared floor mounting (no per-fixture parameters).</summary>
	public static FixtureMount Floor { get; } = new FloorMount();

	/// <summary>The shared hanging-on-the-rig mounting (upside-down, inverted yoke).</summary>
	public static FixtureMount Rig { get; } = new OnRig();

	/// <summary>The shared free, hanging mounting.</summary>
	public static FixtureMount Free { get; } = new FreeMount();

	/// <summary>The shared free, standing mounting.</summary>
	public static FixtureMount FreeStanding { get; } = new FreeMount(true);
}
