using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.ViewModels.DinPixieV2;

// The configuration page's structure, in one place.

// One widget page.
public sealed record DinPixieV2LayoutSection(
	string Key,
	string LabelKey,
	IReadOnlyList<DinPixieV2LayoutLine> Lines,
	bool IsAdvanced
)
{
	/// <summary>
	/// Flattens every line's rows in line order. The query is lazy, so it runs again on each
	/// enumeration and yields nothing when there are no lines.
	/// </summary>
	public IEnumerable<DinPixieV2LayoutRow> Rows => Lines.SelectMany(l => l.Rows);
}

// One shelf on a page.
public sealed record DinPixieV2LayoutLine(
	IReadOnlyList<DinPixieV2LayoutRow> Rows,
	double MinFieldWidth = 200
);

// One tile.
public sealed record DinPixieV2LayoutRow(
	ushort SettingId,
	string LabelKey,
	string? SummaryKey = null,
	bool ShowsUnit = true,
	bool ShowsLabel = true,
	ushort? ShownWhen = null,
	bool NeverShown = false
);
