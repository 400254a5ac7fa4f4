namespace RALBENOR.Data.Models.Store.LedMapping;

/// <summary>
/// The XML form of an <see cref="State.LedMapping.IPositionDescription"/> (see
/// <see cref="PositionDescriptionStore"/> for the shapes XmlSerializer knows).
/// </summary>
public interface IPositionDescriptionStore
{
}
