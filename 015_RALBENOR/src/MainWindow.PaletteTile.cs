using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one palette tile bound to its palette view model.
    /// </summary>
    private static RalbenorPaletteItem CreatePaletteTile()
    {
        var tile = new RalbenorPaletteItem();
        tile.BeginInit();

        tile.Bind(RalbenorPaletteItem.ApplyCommandProperty, OneWay("ApplyCommand"));
        tile.Bind(RalbenorPaletteItem.CommitRenameCommandProperty, OneWay("CommitRenameCommand"));
        tile.Bind(RalbenorPaletteItem.DeleteCommandProperty, OneWay("DeleteCommand"));
        tile.Bind(RalbenorPaletteItem.DeleteTextProperty, LocalizedText("Delete"));
        tile.Bind(RalbenorPaletteItem.FamilyIconsProperty, new Binding("FamilyIcons"));
        tile.IsDraggable = true;
        tile.Bind(RalbenorPaletteItem.IsPickedProperty, new Binding("IsPicked"));
        tile.Bind(RalbenorPaletteItem.PickRangeCommandProperty, OneWay("PickRangeCommand"));
        tile.Bind(RalbenorPaletteItem.RenameTextProperty, LocalizedText("Rename"));
        tile.Bind(RalbenorPaletteItem.StateProperty, new Binding("State"));
        tile.Bind(RalbenorPaletteItem.SummaryProperty, new Binding("Summary"));
        tile.Bind(RalbenorPaletteItem.SwatchProperty, new Binding("Swatch"));
        tile.Bind(RalbenorPaletteItem.TextProperty, new Binding("Name"));
        tile.Bind(RalbenorPaletteItem.TogglePickCommandProperty, OneWay("TogglePickCommand"));
        tile.Bind(RalbenorPaletteItem.UpdateCommandProperty, OneWay("UpdateCommand"));
        tile.Bind(RalbenorPaletteItem.UpdateTextProperty, LocalizedText("PaletteUpdate"));
        tile.Bind(RalbenorPaletteItem.UnlinkCommandProperty, OneWay("UnlinkCommand"));
        tile.Bind(RalbenorPaletteItem.CanUnlinkProperty, new Binding("CanUnlink"));
        tile.Bind(RalbenorPaletteItem.UnlinkTextProperty, LocalizedText("PaletteUnlinkSelection"));

        tile.EndInit();
        return tile;
    }

    /// <summary>
    /// Items panel laying tiles out in a single row of fixed height.
    /// </summary>
    private static UniformGrid CreateSingleRowUniformGrid()
    {
        var grid = new UniformGrid();
        grid.BeginInit();
        grid.SetValue(Layoutable.HeightProperty, 32d, BindingPriority.Template);
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        grid.EndInit();
        return grid;
    }

    /// <summary>
    /// Items panel stacking its children vertically.
    /// </summary>
    private static StackPanel CreateVerticalStackPanel()
    {
        var panel = new StackPanel();
        panel.BeginInit();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        panel.EndInit();
        return panel;
    }

    private static Binding OneWay(string path) => new(path) { Mode = BindingMode.OneWay };

    /// <summary>
    /// Binds to a localized string of the window's view model.
    /// </summary>
    private static Binding LocalizedText(string key) => new($"DataContext.LocalizationStrings[{key}]")
    {
        Mode = BindingMode.OneWay,
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };
}
