/*
 * Fixture summary made of text fields, a short manufacturer record and a type record, with
 * discontinued and datemodified also held as strings.
 */
namespace RALBENOR.Fixtures.Model;

public class FixtureInfo
{
    public string id { get; set; }
    public string dtype { get; set; }
    public string model { get; set; }
    public string series { get; set; }
    public string image { get; set; }
    public string manual { get; set; }
    public string description { get; set; }
    public string discontinued { get; set; }
    public ManufacturerShort manufacturer { get; set; }
    public Type type { get; set; }
    public string datemodified { get; set; }
}
