using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// The slots of a colour or gobo wheel as a wrap of tiles (<see cref="IWheelTileItem"/>): each
/// tile shows the slot's picture, or its name when it has none, is marked while selected, and
/// runs the slot's SelectCommand when pressed.
/// </summary>
public class RalbenorWheelControl : ItemsControl
{
    public static readonly StyledProperty<double> TileSizeProperty =
        AvaloniaProperty.Register<RalbenorWheelControl, double>(nameof(TileSize), 40);

    protected override Type StyleKeyOverride => typeof(ItemsControl);

    static RalbenorWheelControl()
    {
        ItemsPanelProperty.OverrideDefaultValue<RalbenorWheelControl>(
            new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }));
    }

    public RalbenorWheelControl()
    {
        ItemTemplate = new FuncDataTemplate<IWheelTileItem>((tile, _) => tile is null ? null : CreateTile(tile));
    }

    public double TileSize
    {
        get => GetValue(TileSizeProperty);
        set => SetValue(TileSizeProperty, value);
    }

    private Control CreateTile(IWheelTileItem tile)
    {
        var button = new Button
        {
            Width = TileSize,
            Height = TileSize,
            Margin = new Thickness(2),
            Padding = new Thickness(2),
            Command = tile.SelectCommand,
            Content = tile.HasImage ? new Image { Source = Decode(tile.ImageData!) } : new TextBlock
            {
                Text = tile.Name,
                FontSize = 9,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        ToolTip.SetTip(button, tile.Name);
        global::Avalonia.Automation.AutomationProperties.SetName(button, tile.Name);
        // The selected look follows the item, whose IsSelected changes as the picker moves it.
        button.Classes.Set("selected", tile.IsSelected);
        if (tile is System.ComponentModel.INotifyPropertyChanged observable)
        {
            observable.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is null or nameof(IWheelTileItem.IsSelected))
                    button.Classes.Set("selected", tile.IsSelected);
            };
        }
        return button;
    }

    private static Bitmap? Decode(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // A picture that does not decode shows as an empty tile.
            return null;
        }
    }
}
