/*
 * Last clicked piece as a list of Guids, plus a Picked event carrying a VisualiserPick.
 */
using System;
using System.Collections.Generic;

namespace RALBENOR.Visualiser
{
    public interface IVisualiserPicks
    {
        IReadOnlyList<Guid> LastClickedPiece { get; }
        event Action<VisualiserPick> Picked;
    }
}
