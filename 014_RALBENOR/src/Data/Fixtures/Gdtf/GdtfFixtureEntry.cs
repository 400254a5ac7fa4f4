using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
/// Metadata for a .gdtf fixture type definition.
///
/// Channel layout for each mode is carried as GdtfModeDefinition. Rendering
/// properties (wheels, beam, body size) are stored here directly.
/// </summary>
public sealed record GdtfFixtureEntry
{
	/// <summary>
	/// Stable identity of the fixture type.
	/// </summary>
	public required Guid FixtureTypeId { get; init; }

	public required string Name { get; init; }

	/// <summary>
	/// FixtureType “ShortName” (when present).
	/// </summary>
	public required string ShortName { get; init; }

	public required string Manufacturer { get; init; }

	public required DateTime ImportedAt { get; init; }

	public required string GdtfVersion { get; init; }

	/// <summary>
	/// All modes defined in the file. Typically one main mode; modern profiles may have several.
	/// </summary>
	public required List<GdtfModeDefinition> Modes { get; init; }

	/// <summary>
	/// Named wheels used by this fixture (gobo wheel, animation wheel, etc.).
	/// </summary>
	public List<GdtfWheelData>? Wheels { get; init; }

	/// <summary>
	/// Beam, long name, description and body are optional and may be null, so renderers need their
	/// own fallbacks.
	/// </summary>
	public GdtfBeamData? Beam { get; init; }
	public string? LongName { get; init; }
	public string? Description { get; init; }
	public GdtfBodySize? Body { get; init; }

	/// <summary>
	/// Returns the wheel slot for a given wheel name and 1-based slot index, or null.
	/// </summary>
	public GdtfWheelSlotData? WheelSlot(string wheelName, int slotIndex)
	{
		// Wheel names are matched ignoring case, and the first match wins when two wheels share a
		// name. With Wheels null or no match, the result is null.
		var wheel = this.Wheels?.FirstOrDefault(w => w.Name.Equals(wheelName, StringComparison.OrdinalIgnoreCase));
		// The slot index is 1-based: slot 1 maps to Slots[0], so index 3 reads Slots[2]. Zero,
		// negative or past-the-end indexes yield null rather than throwing.
		return wheel?.Slots.ElementAtOrDefault(slotIndex - 1);  // slotIndex is 1-based
	}

}

/// <summary>
/// Physical body dimensions of the fixture.
/// </summary>
public sealed record GdtfBodySize(float Length, float Width, float Height);
