using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Utils.LedMapping;

/// <summary>Holds the positions of a set of LED points and puts points back to them.</summary>
public interface ILedPointsStateContainer
{
    void ApplyState(IEnumerable<ILedPoint> points);
}
