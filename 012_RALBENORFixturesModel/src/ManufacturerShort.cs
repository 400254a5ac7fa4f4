/*
 * Minimal manufacturer reference: an id and a shortname.
 */
namespace RALBENOR.Fixtures.Model;

public class ManufacturerShort
{
    public string id { get; set; }
    public string shortname { get; set; }
}
