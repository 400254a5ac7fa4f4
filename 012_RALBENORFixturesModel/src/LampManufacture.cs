/*
 * Lamp maker record holding only an id and a name.
 */
namespace RALBENOR.Fixtures.Model;

public class LampManufacture
{
    public int LampManufactureId { get; set; }
    public string Name { get; set; }
}
