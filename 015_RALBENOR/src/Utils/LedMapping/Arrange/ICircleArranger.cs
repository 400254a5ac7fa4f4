using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

/// <summary>Lays LED points out on a circle.</summary>
public interface ICircleArranger : IPointArranger<CirclePositionDescription>
{
}
