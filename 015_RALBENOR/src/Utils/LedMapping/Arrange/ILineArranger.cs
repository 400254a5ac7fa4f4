using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

/// <summary>Lays LED points out along a line.</summary>
public interface ILineArranger : IPointArranger<LinePositionDescription>
{
}
