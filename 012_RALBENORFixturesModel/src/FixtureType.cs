/*
 * Fixture category record made of an id and a name.
 */
namespace RALBENOR.Fixtures.Model;

public class FixtureType
{
    public int FixtureTypeId { get; set; }
    public string Name { get; set; }
}
