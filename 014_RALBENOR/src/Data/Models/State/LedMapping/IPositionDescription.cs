namespace RALBENOR.Data.Models.State.LedMapping;

/// <summary>
/// How the pixels of a LED strip are placed on a mapping canvas: along a line or circle, in a grid,
/// or moved relative to their last place. The shapes share no member; each record carries its own.
/// </summary>
public interface IPositionDescription
{
}
