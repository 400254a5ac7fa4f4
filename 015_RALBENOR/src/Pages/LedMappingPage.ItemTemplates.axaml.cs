/*
 * Builds, in code, the shared panel and item templates that the LED mapping page's lists use. The
 * panel factories return wrap, virtualizing, single-row grid and spaced stack layouts. The item
 * factories return pixel circles, program rows and resolution labels. Item controls bind to their
 * own item for per-item values and reach page-wide state through the DataContext of an ancestor
 * UserControl or ListBox. Each field is static, so every page instance shares one template object,
 * but each factory call creates fresh controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Pages.Converters;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    /// <summary>
    /// Setting values at Template priority lets a local value on the panel still take precedence
    /// over these defaults.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CenteredWrapPanelTemplate = new(() =>
    {
        var panel = new WrapPanel();
        panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// The template ignores its arguments; all data reaches the circle through bindings once it
    /// sits in the visual tree.
    /// </summary>
    private static readonly FuncDataTemplate<object> PixelTemplate = new((_, _) =>
    {
        var pixel = new PixelCircle();

        // Bind generic properties
        pixel.Bind(PixelCircle.FrameVersionProperty,
            new Binding("DataContext.PreviewFrameVersion")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(UserControl) },
                Mode = BindingMode.OneWay
            });

        // A binding with no path takes the whole DataContext, so each item in the source must
        // itself be the pixel's index.
        pixel.Bind(PixelCircle.PixelIndexProperty,
            new Binding());

        pixel.Bind(PixelCircle.PixelStoreProperty,
            new Binding("DataContext.LedPixelStore")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(UserControl) },
                Mode = BindingMode.OneWay
            });

        // 28 plus 2 on each side gives every pixel a 32 by 32 cell in the wrap panel.
        pixel.Width = 28;
        pixel.Height = 28;
        pixel.Margin = new Thickness(2);

        return pixel;
    });

    /// <summary>
    /// Only items that are realized in view get controls, which keeps long lists cheap.
    /// </summary>
    private static readonly FuncTemplate<Panel?> VerticalVirtualizingPanelTemplate = new(() =>
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    });

    private static readonly FuncDataTemplate<object> ProgramItemTemplate = new((_, _) =>
    {
        var item = new RalbenorListItem();
        item.Cursor = new Cursor(StandardCursorType.Hand);
        item.Classes.Add("compact");
        item.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The delete command and the live lock come from the ListBox's DataContext, while the
        // delete text comes from the UserControl's, so both ancestors must carry the expected view
        // models.
        item.Bind(RalbenorListItem.DeleteCommandProperty,
            new Binding("DataContext.MainWindowViewModel.ProgramViewModel.DeleteProgramCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(ListBox) }
            });

        // The command receives the item's Id, not the item itself.
        item.Bind(RalbenorListItem.DeleteCommandParameterProperty,
            new Binding("Id"));

        // The indexer key is the literal Delete.
        item.Bind(RalbenorListItem.DeleteTextProperty,
            new Binding("DataContext.LocalizationStrings[Delete]")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(UserControl) },
                Mode = BindingMode.OneWay
            });

        item.Bind(RalbenorListItem.IsDeleteLockedProperty,
            new Binding("DataContext.IsLiveLocked")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(ListBox) },
                Mode = BindingMode.OneWay
            });

        // Drag reordering and MIDI learn are switched off for rows in this list.
        item.IsDraggable = false;
        item.IsMidiLearnEnabled = false;

        // One-way, so selection shown here is never written back to Selected, while renames flow
        // back into Name.
        item.Bind(RalbenorListItem.IsSelectedProperty,
            new Binding("Selected") { Mode = BindingMode.OneWay });

        item.Bind(RalbenorListItem.TextProperty,
            new Binding("Name") { Mode = BindingMode.TwoWay });

        return item;
    });

    /// <summary>
    /// With one row and no column count set, the grid makes one equal-width column per item, e.g. 4
    /// items get a quarter of the width each.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SingleRowGridTemplate = new(() =>
    {
        var grid = new UniformGrid();
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return grid;
    });

    private static readonly FuncDataTemplate<object> ResolutionLabelTemplate = new((_, _) =>
    {
        var text = new TextBlock();

        // The converter receives the strings collection first and the item's Label second, with
        // LedPreviewResolution as its key, so the order of the added bindings matters.
        var multiBinding = new MultiBinding
        {
            Converter = LocalizedKeyMultiConverter.Instance,
            ConverterParameter = "LedPreviewResolution"
        };
        multiBinding.Bindings.Add(new Binding("DataContext.LocalizationStrings")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                { AncestorType = typeof(UserControl) }
        });
        multiBinding.Bindings.Add(new Binding("Label"));

        text.Bind(TextBlock.TextProperty, multiBinding);
        return text;
    });

    private static readonly FuncTemplate<Panel?> VerticalSpacedPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        // Children are stacked with 8 units between each pair.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    });
}
