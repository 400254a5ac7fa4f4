using System.Collections.Generic;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// Which channel categories group together in a designer's turn, by how the device
/// reads them.
/// </summary>
public static class FunctionCategories
{
	/// <summary>
	/// Shared arrays returned to callers; changing their contents changes every group handed out.
	/// </summary>
	private static readonly ChannelFunctionCategory[] GoboTurnGroup =
	[
		ChannelFunctionCategory.GoboWheel1, ChannelFunctionCategory.GoboWheel2,
	];

	private static readonly ChannelFunctionCategory[] BreakupTurnGroup =
	[
		ChannelFunctionCategory.ImagingGobo1, ChannelFunctionCategory.ImagingGobo2,
	];

	private static readonly ChannelFunctionCategory[] BladeTurnGroup =
	[
		ChannelFunctionCategory.LeftShutter, ChannelFunctionCategory.RightShutter,
	];

	private static readonly ChannelFunctionCategory[] ColourTurnGroup =
	[
		ChannelFunctionCategory.ColourWheel,
	];

	/// <summary>
	/// What a turn in <paramref name="category"/> spreads across, or null for a turn
	/// of nothing but that one setting.
	/// </summary>
	public static IReadOnlyList<ChannelFunctionCategory> TurnGroupOf(ChannelFunctionCategory category)
	{
		// Both members of a pair return the same array, so either gobo wheel, shutter blade or
		// imaging gobo spreads its turn over the pair.
		if (category is ChannelFunctionCategory.GoboWheel1 or ChannelFunctionCategory.GoboWheel2) return GoboTurnGroup;
		// The colour wheel's group holds only itself, yet it still counts as a turn for Turns.
		if (category == ChannelFunctionCategory.ColourWheel) return ColourTurnGroup;
		if (category is ChannelFunctionCategory.LeftShutter or ChannelFunctionCategory.RightShutter) return BladeTurnGroup;
		if (category is ChannelFunctionCategory.ImagingGobo1 or ChannelFunctionCategory.ImagingGobo2) return BreakupTurnGroup;
		// Every other category turns alone, including BreakupWheel, BreakupGobo and GoboSlot,
		// which Indexes or IndexesWheel still cover.
		return null;
	}

	/// <summary>Whether a turn in <paramref name="category"/> spreads across a group of categories.</summary>
	public static bool Turns(ChannelFunctionCategory category) => TurnGroupOf(category) is not null;

	/// <summary>
	/// Frost and prism are the categories this reports as stopping.
	/// </summary>
	public static bool Stops(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.Frost or ChannelFunctionCategory.Prism;

	/// <summary>
	/// Character and Effect shake here as well; ShakesGobo leaves out Effect.
	/// </summary>
	public static bool Shakes(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.GoboShake or ChannelFunctionCategory.BreakupShake
			or ChannelFunctionCategory.Character or ChannelFunctionCategory.Effect;

	/// <summary>
	/// Unlike IndexesWheel, this covers GoboSlot, BreakupGobo, PrismRotation and ColourEffect, and
	/// leaves out BreakupWheel.
	/// </summary>
	public static bool Indexes(ChannelFunctionCategory category)
		=> category
			is ChannelFunctionCategory.GoboWheel1
			or ChannelFunctionCategory.GoboWheel2
			or ChannelFunctionCategory.ImagingGobo1
			or ChannelFunctionCategory.ImagingGobo2
			or ChannelFunctionCategory.ColourWheel
			or ChannelFunctionCategory.ColourMixing
			or ChannelFunctionCategory.GoboSlot
			or ChannelFunctionCategory.BreakupGobo
			or ChannelFunctionCategory.Prism
			or ChannelFunctionCategory.PrismRotation
			or ChannelFunctionCategory.ColourEffect;

	/// <summary>
	/// Prism counts as a wheel here, so an indexed prism is treated like a wheel position.
	/// </summary>
	public static bool IndexesWheel(ChannelFunctionCategory category)
		=> category
			is ChannelFunctionCategory.GoboWheel1
			or ChannelFunctionCategory.GoboWheel2
			or ChannelFunctionCategory.ImagingGobo1
			or ChannelFunctionCategory.ImagingGobo2
			or ChannelFunctionCategory.ColourWheel
			or ChannelFunctionCategory.ColourMixing
			or ChannelFunctionCategory.BreakupWheel
			or ChannelFunctionCategory.Prism;

	/// <summary>
	/// Whether a control in <paramref name="category"/> rotates a gobo wheel carrier.
	/// </summary>
	public static bool SpinsGoboWheel(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.GoboWheel1
			or ChannelFunctionCategory.GoboWheel2
			or ChannelFunctionCategory.ImagingGobo1
			or ChannelFunctionCategory.ImagingGobo2;

	/// <summary>Whether a control in <paramref name="category"/> rotates a colour wheel.</summary>
	public static bool SpinsColourWheel(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.ColourWheel;

	/// <summary>
	/// Whether a control in <paramref name="category"/> shakes a gobo wheel.
	/// </summary>
	public static bool ShakesGobo(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.GoboShake or ChannelFunctionCategory.BreakupShake or ChannelFunctionCategory.Character;

	/// <summary>
	/// Whether a control in <paramref name="category"/> puts the prism in the beam.
	/// </summary>
	public static bool PutsPrismIn(ChannelFunctionCategory category)
		=> category is ChannelFunctionCategory.Prism
			or ChannelFunctionCategory.FacetsPrism
			or ChannelFunctionCategory.BeamShaper
			or ChannelFunctionCategory.Effects
			or ChannelFunctionCategory.PrismGobo;
}
