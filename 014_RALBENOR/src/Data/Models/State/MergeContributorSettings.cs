/*
 * Holds one merge contributor's settings as XML attributes, with an empty name and a blend mode of
 * -1 by default.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Models.State;

public class MergeContributorSettings
{
    [XmlAttribute]
    public int SourceTypeValue { get; set; }
    [XmlAttribute]
    public string Name { get; set; } = string.Empty;
    [XmlAttribute]
    public int BlendModeValue { get; set; } = -1;
}
