/*
 * A selectable wheel slot with a name, an index, optional image bytes, a facet count and a select
 * command.
 */
using System.Windows.Input;

namespace RALBENOR.Avalonia.Views.Controls;

public interface IWheelTileItem
{
    string Name { get; }

    int Index { get; }

    byte[]? ImageData { get; }

    int? FacetCount { get; }

    bool HasImage { get; }

    bool IsSelected { get; }

    ICommand SelectCommand { get; }
}
