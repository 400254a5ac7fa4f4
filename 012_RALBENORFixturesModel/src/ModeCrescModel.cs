/*
 * Nests mode detail: a mode lists channels, and each channel has a Type and optional presets with
 * text min and max bounds.
 */
namespace RALBENOR.Fixtures.Model;

/// <summary>
/// Inside this namespace the name Type binds to this class ahead of System.Type, so code here must
/// spell out System.Type.
/// </summary>
public class Type
{
    public string id { get; set; }
    public string name { get; set; }
}

public class Preset
{
    public string id { get; set; }
    public string name { get; set; }
    public string attribId { get; set; }
    public string? min { get; set; }
    public string? max { get; set; }
}

public class Channel
{
    public string id { get; set; }
    public string name { get; set; }
    public string attribId { get; set; }
    public Type type { get; set; }
    public string? @default { get; set; }
    public string? lowByte { get; set; }
    public string? highByte { get; set; }
    public int presetCount { get; set; }
    public List<Preset>? presets { get; set; }
}

public class DmxModeCrescModel
{
    public string id { get; set; }
    public object rdmId { get; set; }
    public string name { get; set; }
    public int channelCount { get; set; }
    public List<Channel> channels { get; set; }
}
