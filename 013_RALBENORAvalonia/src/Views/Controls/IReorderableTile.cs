/*
 * A tile that can be dragged to reorder, exposing its drag state and label.
 */
namespace RALBENOR.Avalonia.Views.Controls;

public interface IReorderableTile
{
    bool CanStartDrag { get; }

    bool IsDragging { get; set; }

    string Text { get; }
}
