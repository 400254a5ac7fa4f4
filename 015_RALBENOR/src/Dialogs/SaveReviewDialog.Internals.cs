using RALBENOR.Data.Enums;
using RALBENOR.Mutations;
using ReactiveUI;

namespace RALBENOR.Dialogs;

/// <summary>
/// Family filter chip view-model: the family, its change count,
/// and a human-readable label.
/// </summary>
public sealed class FamilyFilterChip : ReactiveObject
{
	public FamilyFilterChip(AttributeFamily family, int count, string displayName)
	{
		Family = family;
		Count = count;
		DisplayName = displayName;
	}

	public AttributeFamily Family { get; }

	public int Count { get; }

	public string DisplayName { get; }

	/// <summary>
	/// Renders as name·count, for example "Color·3" for three color changes.
	/// </summary>
	public string Label => $"{DisplayName}·{Count}";

	/// <summary>
	/// Chips start active, so the full list shows until a family is turned off.
	/// </summary>
	private bool isActive = true;
	public bool IsActive
	{
		get => isActive;
		set => this.RaiseAndSetIfChanged(ref isActive, value);
	}
}

/// <summary>
/// One row in the attribute-changes grid. Wraps an
/// <see cref="AttributeChange"/> with selection state + resolved
/// labels.
/// </summary>
public sealed class AttributeChangeRow : ReactiveObject
{
	/// <summary>
	/// Each display label comes from its ReviewText through localize when one is present, otherwise
	/// from the raw name or value on the change; localize is called only in that first case.
	/// </summary>
	public AttributeChangeRow(AttributeChange change, Func<ReviewText, string> localize)
	{
		ArgumentNullException.ThrowIfNull(change);
		ArgumentNullException.ThrowIfNull(localize);

		var labels = change.Labels;
		ProgramId = change.ProgramId;
		ProgramName = Resolve(labels?.Program, change.ProgramName, localize);
		FixtureId = change.FixtureId;
		FixtureName = Resolve(labels?.Fixture, change.FixtureName, localize);
		Key = change.Key;
		AttributeName = Resolve(labels?.Attribute, change.AttributeName, localize);
		Family = change.Family;
		// Before and After go through the same fallback, so a null text is kept only when there is
		// no label.
		Before = Resolve(labels?.Before, change.Before, localize);
		After = Resolve(labels?.After, change.After, localize);
	}

	public Guid ProgramId { get; }

	public string ProgramName { get; }

	public Guid FixtureId { get; }

	public string FixtureName { get; }

	public AttributeKey Key { get; }

	public AttributeKind Kind => Key.Kind;

	public string AttributeName { get; }

	public AttributeFamily Family { get; }

	/// <summary>Resolved "before" value text; may be <c>null</c>.</summary>
	public string? Before { get; }

	/// <summary>Resolved "after" value text; may be <c>null</c>.</summary>
	public string? After { get; }

	/// <summary>True when either side is non-null.</summary>
	public bool HasValueDiff => Before is not null || After is not null;

	/// <summary>Display-ready "before" text, with "—" for missing.</summary>
	public string BeforeText => Before ?? "—";

	/// <summary>Display-ready "after" text, with "—" for missing.</summary>
	public string AfterText => After ?? "—";

	/// <summary>
	/// Rows start selected, so every change is saved unless the user clears it.
	/// </summary>
	private bool isSelected = true;
	public bool IsSelected
	{
		get => isSelected;
		set => this.RaiseAndSetIfChanged(ref isSelected, value);
	}

	/// <summary>
	/// A null rt falls back to the raw text unchanged, so a missing label never reaches localize.
	/// </summary>
	private static string Resolve(ReviewText? rt, string fallback, Func<ReviewText, string> localize)
		=> rt is null ? fallback : localize(rt);
}
