/*
 * Performance mutation, locked in live, that removes one canvas from the show state and touches
 * only that canvas's LedCanvas attribute key.
 */
using System;
using System.Collections.Generic;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveCanvas(Guid CanvasId) : IPerformanceShowMutation, ILockedInLiveMutation
{
    public string Description => "Remove canvas";

    public IEnumerable<AttributeKey> Touches => [new AttributeKey(CanvasId, Data.Enums.AttributeKind.LedCanvas)];

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state) => state.WithRemovedCanvas(CanvasId);
}
