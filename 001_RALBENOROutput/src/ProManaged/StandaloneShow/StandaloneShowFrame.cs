using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
///     Represents a single ESHOW frame
/// </summary>
public record StandaloneShowFrame
{
	/// <summary>
	///     Datetime of receiving
	/// </summary>
	public DateTimeOffset ReceivedAtUtc { get; init; }

	/// <summary>
	///     DMX Values. A sequence of sequences (for all present universes)
	///     Cannot be null.
	///     Empty by default
	/// </summary>
	public IEnumerable<IEnumerable<byte>> Universes { get; set; } = [];
}
