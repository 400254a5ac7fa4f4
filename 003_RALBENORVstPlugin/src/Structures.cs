/*
 * Value types holding a fader id and a 0–255 value; FaderAdd adds a name.
 */
namespace RALBENOR.VstPlugin;

public struct FaderUpdate
{
    public ushort id { get; set; }
    public byte value { get; set; }
}

public struct FaderAdd
{
    public ushort id { get; set; }
    public byte value { get; set; }
    public string name { get; set; }
}
