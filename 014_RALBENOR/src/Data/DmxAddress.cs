/*
 * XML-serialized DMX range whose label maps a one-based absolute start onto a universe and a
 * channel.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data;

public sealed record DmxAddress
{
    [XmlAttribute]
    public int Start { get; init; }

    [XmlAttribute]
    public int End { get; init; }

    public string ToUniverseLabel()
    {
        // Start 1 gives U1:1, and Start UniverseSize+1 gives U2:1.
        var universe = ((Start - 1) / AppConstraints.UniverseSize) + 1;
        var address = ((Start - 1) % AppConstraints.UniverseSize) + 1;
        return $"U{universe}:{address}";
    }
}
