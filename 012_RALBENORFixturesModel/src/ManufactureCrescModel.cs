/*
 * Manufacturer summary listing its dtypes and an integer count.
 */
namespace RALBENOR.Fixtures.Model;

public class ManufactureCrescModel
{
    public string id { get; set; }
    public string shortName { get; set; }
    public List<string> dtypes { get; set; }
    public int count { get; set; }
}
