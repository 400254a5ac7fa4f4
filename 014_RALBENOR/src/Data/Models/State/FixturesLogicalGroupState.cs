/*
 * Describes a named, colored group of fixture IDs with selection and ordering flags as an
 * immutable record. The constructor sets every reference member to an empty value rather than
 * null.
 */
namespace RALBENOR.Data.Models.State;

public record FixturesLogicalGroupState
{
    public FixturesLogicalGroupState()
    {
        Fixtures = new ImmutableListWithValueSemantics<Guid>();
        Id = Guid.Empty;
        Name = string.Empty;
        GroupColor = "";
    }

	public ImmutableListWithValueSemantics<Guid> Fixtures { get; init; }
	public Guid Id { get; init; }
    public bool IsSelected { get; init; }
	public string Name { get; init; }

	public string GroupColor { get; init; }
	public bool OrderPicked { get; init; }
}
