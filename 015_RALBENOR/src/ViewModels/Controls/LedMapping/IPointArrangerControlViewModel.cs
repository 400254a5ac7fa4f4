/*
 * Pixel arranger contract in which Arrange takes the canvas width, height and selected pixel
 * indices. Six commands move or flip the pixels, and PixelsRearranged is an Action event with no
 * arguments.
 */
using System;
using System.Windows.Input;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.ViewModels.Controls.LedMapping
{
    public interface IPointArrangerControlViewModel
    {
        void Arrange(double canvasWidth, double canvasHeight, int[] selectedPixelIndices);
        ICommand MoveUpCommand { get; }
        ICommand MoveDownCommand { get; }
        ICommand MoveLeftCommand { get; }
        ICommand MoveRightCommand { get; }
        ICommand FlipXCommand { get; }
        ICommand FlipYCommand { get; }
        event Action PixelsRearranged;
    }
}
