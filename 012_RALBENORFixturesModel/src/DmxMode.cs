/*
 * Holds one DMX mode: its name, channel text and linked File record.
 */
namespace RALBENOR.Fixtures.Model;

public class DmxMode
{
    public int DmxModeId { get; set; }

    public string Name { get; set; }

    public string Channels { get; set; }

    public File File { get; set; }
}
