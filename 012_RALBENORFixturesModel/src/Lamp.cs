/*
 * Lamp record tying a lamp manufacture and type to voltage, wattage and life strings.
 */
namespace RALBENOR.Fixtures.Model;

public class Lamp
{
    public int LampId { get; set; }

    public LampManufacture Manufacture { get; set; }

    public LampType Type { get; set; }
    public string Voltage { get; set; }
    public string Wattage { get; set; }

    public string Life { get; set; }
}
