/*
 * Describes one fixture, linking its type, manufacture, lamp and list of DMX modes, with every
 * specification kept as a string.
 */
namespace RALBENOR.Fixtures.Model;

public class Fixture
{
    public int FixtureId { get; set; }
    public FixtureType Type { get; set; }
    public FixtureManufacture Manufacture { get; set; }
    public Lamp Lamp { get; set; }
    public List<DmxMode> Modes { get; set; }

    /// <summary>
    /// Ratings and dimensions are strings, so units or ranges are stored as given, and any numeric
    /// comparison needs parsing first.
    /// </summary>
    public string Image { get; set; }
    public string Scheme { get; set; }
    public string Description { get; set; }
    public string Model { get; set; }
    public string ColourTemp { get; set; }
    public string FieldAngle { get; set; }
    public string BeamAngle { get; set; }
    public string PeakCandela { get; set; }
    public string Voltage { get; set; }
    public string Wattage { get; set; }
    public string Amps { get; set; }
    public string IpRating { get; set; }
    public string Width { get; set; }
    public string Height { get; set; }
    public string Depth { get; set; }
    public string Weight { get; set; }
}
