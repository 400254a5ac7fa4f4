using System;
using System.Linq;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Utils.LedMapping.PathEngine;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>Arranging LED pixels as a circle and as a grid, through the path engine the arranger uses.</summary>
public class LedPathEngineTests
{
    [Fact]
    public void Circle_SpreadsPixelsEvenlyAndRoundOnAWideCanvas_GridMakesOneRowPerStrip()
    {
        var circle = ArrangementPathFactory.CreateCircle(4, 0.5, 0.5, 800, 400);
        var onCircle = PathDistributor.DistributeEven(circle, new CirclePathEvaluator(), 4);

        // Four distinct quarter points; the horizontal radius is halved on a 2:1 canvas.
        Assert.Equal(4, onCircle.Distinct().Count());
        Assert.Equal(0.625, onCircle[0].X, 6);
        Assert.Equal(0.5, onCircle[0].Y, 6);
        Assert.Equal(0.75, onCircle[1].Y, 6);

        var strips = Enumerable.Repeat(Guid.NewGuid(), 3).Concat(Enumerable.Repeat(Guid.NewGuid(), 3)).ToArray();
        var grid = GridPathLayout.FitToCanvas(ArrangementPathFactory.CreateGrid(strips));
        var cells = GridPathLayout.Distribute(grid, 6);

        Assert.Equal((3u, 2u), (grid.ColumnCount, grid.RowCount));
        Assert.Equal(cells[0].Y, cells[2].Y, 6);
        Assert.True(cells[3].Y > cells[0].Y);
        Assert.Equal(cells[0].X, cells[3].X, 6);
    }
}
