/*
 * Empty base for all position layouts; the XmlInclude attributes let XmlSerializer handle the four
 * listed subclasses wherever this type is declared.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Models.Store.LedMapping;

[XmlInclude(typeof(LinePositionDescriptionStore))]
[XmlInclude(typeof(CirclePositionDescriptionStore))]
[XmlInclude(typeof(RelativeMovePositionDescriptionStore))]
[XmlInclude(typeof(GridDescriptionStore))]
public class PositionDescriptionStore : IPositionDescriptionStore
{
}
