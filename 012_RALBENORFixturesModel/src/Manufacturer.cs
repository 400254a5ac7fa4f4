/*
 * Manufacturer record whose rdmId is typed object, so it can hold a value of any type.
 */
namespace RALBENOR.Fixtures.Model;

public class Manufacturer
{
    public string id { get; set; }
    public object rdmId { get; set; }
    public string guid { get; set; }
    public string url { get; set; }
    public string shortName { get; set; }
}
