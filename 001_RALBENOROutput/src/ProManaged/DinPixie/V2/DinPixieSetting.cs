using System;
using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>One V2 setting as described by the command API.</summary>
/// <param name="Id">Setting id.</param>
/// <param name="Key">Command-API key (e.g. "pixelCount").</param>
/// <param name="Name">Command-API name (e.g. "PixelCount").</param>
/// <param name="Scope">Scope of the setting; blank when not delivered.</param>
/// <param name="Type">Value type, e.g. "BOOL", "uint8", "uint16" or "LIST".</param>
/// <param name="List">Enumerated values, comma separated; null when Type is not LIST.</param>
/// <param name="Unit">Unit of measure; blank when none.</param>
/// <param name="Size">Number of elements - 1 for scalars.</param>
/// <param name="Min">Minimum element value (as reported).</param>
/// <param name="Max">Maximum element value (as reported).</param>
/// <param name="Default">Default, one entry per element; empty when none is reported.</param>
public sealed record DinPixieSetting(
	ushort Id,
	string Key,
	string Name,
	string Scope,
	string Type,
	string? List,
	string Unit,
	int Size,
	uint Min,
	uint Max,
	IReadOnlyList<uint> Default)
{
	/// <summary>True when the setting's size allows it to be changed from the wire.</summary>
	public bool IsWireWritable
		=> Size is 1 or 2 or 4;

	/// <summary>Setting ids whose value upper-bounds this one's at lookup time (empty when unconstrained).</summary>
	public IReadOnlyList<ushort> LimitedBy { get; init; } = [];

	/// <summary>Ids that must carry pairwise distinct values (may repeat <see cref="LimitedBy"/>).</summary>
	public IReadOnlyList<ushort> DistinctFrom { get; init; } = [];
}
