/*
 * Manufacturer record with an id, a name, and link and logo strings.
 */
namespace RALBENOR.Fixtures.Model;

public class FixtureManufacture
{
    public int FixtureManufactureId { get; set; }
    public string Name { get; set; }
    public string Link { get; set; }
    public string Logo { get; set; }
}
