/*
 * Wraps a list of fixtures, each carrying a manufacturer and DMX modes that hold channels.
 */
namespace RALBENOR.Fixtures.Model;

public class ModeFixture
{
    public string refId { get; set; }
    public string guid { get; set; }
    public string dtype { get; set; }
    /// <summary>
    /// rdmId and series are typed object, so they can hold a value of any type, or null.
    /// </summary>
    public object rdmId { get; set; }
    public string name { get; set; }
    public object series { get; set; }
    public string dateModified { get; set; }
    public Manufacturer manufacturer { get; set; }
    public string manualUrl { get; set; }
    public List<DmxModeCrescModel> dmxModes { get; set; }
}

public class ModeCrescModel
{
    public List<ModeFixture> fixtures { get; set; }
}
