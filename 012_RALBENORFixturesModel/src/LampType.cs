/*
 * Lamp category record holding only an id and a name.
 */
namespace RALBENOR.Fixtures.Model;

public class LampType
{
    public int LampTypeId { get; set; }
    public string Name { get; set; }
}
