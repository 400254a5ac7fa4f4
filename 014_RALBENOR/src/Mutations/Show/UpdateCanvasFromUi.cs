/*
 * Performance mutation that copies a snapshot of a canvas's UI settings onto the canvas with the
 * matching id. It reports touching only that canvas's LedCanvas attribute. Apply hands
 * WithUpdatedCanvas a function that overwrites the listed fields of the existing canvas state in
 * one step.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record UpdateCanvasFromUi (Guid CanvasId, string SelectedContentName, ImmutableListWithValueSemantics<CanvasContentState> ContentStates,
                                         double LedSquareSize, uint GridColumns, uint GridRows, double PreviewOpacity, int ColorMode, uint PixelBorderColor)
    : IPerformanceShowMutation
{
    public string Description => "Update canvas from UI";
    /// <summary>
    /// The single key uses CanvasId with kind LedCanvas, so it names the same canvas that Apply
    /// rewrites.
    /// </summary>
    public IEnumerable<AttributeKey> Touches => [new(CanvasId, Data.Enums.AttributeKind.LedCanvas)];

    public ShowState Apply(ShowState state)
        => state.WithUpdatedCanvas(CanvasId,
            canvas =>
            {
                // The with expression copies the canvas and overwrites all eight UI fields. Any
                // field not listed keeps its existing value.
                CanvasState updated = canvas with
                {
                    SelectedContentName = this.SelectedContentName,
                    ContentStates = this.ContentStates,
                    LedSquareSize = this.LedSquareSize,
                    GridColumns = this.GridColumns,
                    GridRows = this.GridRows,
                    PreviewOpacity = this.PreviewOpacity,
                    ColorMode = this.ColorMode,
                    PixelBorderColor = this.PixelBorderColor
                };
                return updated;
            });
}
