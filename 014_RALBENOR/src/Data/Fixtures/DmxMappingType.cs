/*
 * Two DMX mapping kinds whose XML names match their member names.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Fixtures;

public enum DmxMappingType
{
    [XmlEnum(Name = "Numerical")]
    Numerical,

    [XmlEnum(Name = "Alphabetical")]
    Alphabetical
}
