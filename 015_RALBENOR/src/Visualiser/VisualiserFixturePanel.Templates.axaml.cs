/*
 * Supplies the fixture panel's static presentation pieces: a converter that turns an expanded flag
 * into a chevron icon class string, item-panel templates that lay items out as single-row or
 * six-column uniform grids, and a data template that builds each model tile's face in code. The
 * tile face binds to a VisualiserModelTile. It stacks a 52×36 picture area over a text label, and
 * the tile's HasImage flag chooses between its bitmap and its vector glyph.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage;
using RALBENOR.Utils;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserFixturePanel : UserControl
{
    /// <summary>The chevron icon of an expandable section, pointing down when expanded.</summary>
    public static readonly FuncValueConverter<bool, string> ChevronIcon =
        new(expanded => expanded ? "fa-solid fa-chevron-down" : "fa-solid fa-chevron-right");

    /// <summary>
    /// Rows = 1 puts every item in one row of equal-width cells, so the number of columns follows
    /// the number of items.
    /// </summary>
    private static readonly FuncTemplate<Panel?> FirstRowItemsPanel = new(() => new UniformGrid { Rows = 1 });

    private static readonly FuncTemplate<Panel?> SecondRowItemsPanel = new(() => new UniformGrid { Rows = 1 });

    private static readonly FuncTemplate<Panel?> ThirdRowItemsPanel = new(() => new UniformGrid { Rows = 1 });

    private static readonly FuncTemplate<Panel?> SixColumnItemsPanel = new(() => new UniformGrid { Columns = 6 });

    private static readonly FuncDataTemplate<VisualiserModelTile> ModelTileTemplate = new((_, _) =>
    {
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding(nameof(VisualiserModelTile.Image), BindingMode.OneWay));
        image.Bind(IsVisibleProperty, new Binding(nameof(VisualiserModelTile.HasImage), BindingMode.OneWay));

        var picture = new ShapePath();
        picture.Bind(ShapePath.DataProperty, new Binding(nameof(VisualiserModelTile.Picture), BindingMode.OneWay));
        // The "!" prefix negates HasImage, so exactly one of the bitmap and the glyph path is
        // visible at a time, and both are drawn in the same 52×36 cell.
        picture.Bind(IsVisibleProperty, new Binding("!" + nameof(VisualiserModelTile.HasImage), BindingMode.OneWay));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding(nameof(VisualiserModelTile.Label), BindingMode.OneWay));

        var face = new Border
        {
            Child = new StackPanel
            {
                Children =
                {
                    new Panel { Width = 52, Height = 36, Children = { image, picture } },
                    label,
                },
            },
        };
        face.Classes.Add("visTileFace");
        face.Classes.Add("model");
        return face;
    });
}
