/*
 * Builds in code one row of the firmware release timeline, meant to be repeated per release with
 * the release object as its DataContext. Every binding without an explicit Source reads a property
 * of that object, such as IsCurrent, IsNew, IsExpanded, Version, Notes and Sections. The row is a
 * three-column grid: the axis line and a stacked dot node sit in the first column, and the header
 * and notes sit in the third. The header toggle's IsChecked drives the chevron icons and the notes
 * block, so expanding and collapsing happens entirely in the view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using RALBENOR.ViewModels.Firmware;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Views.Firmware;

/// <summary>
/// Right-side firmware panel: a timeline of firmware releases. The leftmost column is
/// the timeline axis — a line per row and a node dot per release (the current one
/// green, a new one filled, the others hollow). Each row is a header (chevron, version,
/// "new" chip and date) over a collapsible block of notes and
/// <see cref="RALBENOR.ViewModels.Firmware.FirmwareReleaseSection"/> entries.
/// </summary>
public partial class FirmwarePanelView : UserControl
{
    /// <summary>
    /// Wraps a resource key in a dynamic resource binding, so the brush is looked up from the
    /// control's resources and follows later changes to that resource, such as a theme switch.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    private Control BuildReleaseRow()
    {
        // Column 0 is exactly the 9-pixel width of the node dot, column 1 is an 11-pixel gap, and
        // column 2 takes the remaining width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("9,11,*") };

        // Timeline axis
        var line = new Border();
        Grid.SetColumn(line, 0);
        // No size is set here, so the line stretches over the whole row height; its look comes
        // only from the timelineLine style class.
        line.Classes.Add("timelineLine");
        row.Children.Add(line);

        // The node shares column 0 with the line and is drawn over it, 12 pixels below the row's
        // top.
        var node = new Panel
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(0, 12, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(node, 0);
        row.Children.Add(node);

        var currentDot = new Ellipse();
        currentDot.Bind(Shape.FillProperty, Resource("State.Success.Brush"));
        // The current release gets the success-coloured dot.
        currentDot.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        node.Children.Add(currentDot);

        var newDot = new Ellipse();
        newDot.Bind(Shape.FillProperty, Resource("Text.Primary.Brush"));
        // This dot shows only when IsNew is true and IsCurrent is false, so a new current release
        // shows the green dot alone.
        var newNotCurrent = new MultiBinding { Converter = BoolConverters.And };
        newNotCurrent.Bindings.Add(new Binding("IsNew"));
        newNotCurrent.Bindings.Add(new Binding("!IsCurrent"));
        newDot.Bind(Visual.IsVisibleProperty, newNotCurrent);
        node.Children.Add(newDot);

        // No Fill is set, so only the 1.5-pixel stroke is drawn, inset 0.75 from each edge of the
        // 9-pixel node.
        var hollowDot = new Ellipse { Margin = new Thickness(0.75) };
        // When IsCurrent is true and IsNew is false, both the green dot and this hollow dot are
        // visible, with the hollow one drawn last, on top.
        hollowDot.Bind(Visual.IsVisibleProperty, new Binding("!IsNew"));
        hollowDot.Bind(Shape.StrokeProperty, Resource("Text.Tertiary.Brush"));
        hollowDot.StrokeThickness = 1.5;
        node.Children.Add(hollowDot);

        // Release content
        var content = new StackPanel();
        Grid.SetColumn(content, 2);
        row.Children.Add(content);

        var toggle = new ToggleButton { Name = "ReleaseToggle" };
        AutomationProperties.SetAutomationId(toggle, "FirmwarePanel.Release");
        toggle.Classes.Add("release");
        // OneTime reads IsExpanded only once to set the initial state. After that, clicking the
        // toggle does not write back to it, and later changes to IsExpanded do not move the
        // toggle.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.OneTime });
        content.Children.Add(toggle);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("10,8,*,Auto") };
        toggle.Content = header;

        var chevron = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 0);
        header.Children.Add(chevron);

        var collapsedIcon = new Icon { FontSize = 10 };
        collapsedIcon.Bind(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush"));
        // These bindings use the toggle itself as their source instead of the DataContext, so
        // exactly one of the two chevrons follows the checked state.
        collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsChecked") { Source = toggle });
        collapsedIcon.Value = "fa-solid fa-chevron-right";
        chevron.Children.Add(collapsedIcon);

        var expandedIcon = new Icon { FontSize = 10 };
        expandedIcon.Bind(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush"));
        expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = toggle });
        expandedIcon.Value = "fa-solid fa-chevron-down";
        chevron.Children.Add(expandedIcon);

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(title, 2);
        header.Children.Add(title);

        var version = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        };
        version.Bind(TextBlock.ForegroundProperty, Resource("Text.Primary.Brush"));
        // For example, a Version of "1.4.2" is shown as "v1.4.2".
        version.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "v{0}" });
        title.Children.Add(version);

        var chip = new Border { Padding = new Thickness(6, 1, 6, 1) };
        chip.Classes.Add("chip");
        // The chip carries the extra "new" style class while IsCurrent is true, but it is visible
        // only while IsNew is true.
        chip.BindClass("new", new Binding("IsCurrent"), null);
        chip.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
        var chipText = new TextBlock { FontSize = 10 };
        chipText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        chip.Child = chipText;
        title.Children.Add(chip);

        var date = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        Grid.SetColumn(date, 3);
        date.Bind(TextBlock.ForegroundProperty, Resource("Text.Tertiary.Brush"));
        date.Bind(TextBlock.TextProperty, new Binding("LatestDate"));
        header.Children.Add(date);

        // Collapsible notes block
        var notesBlock = new StackPanel { Margin = new Thickness(18, 0, 0, 10) };
        // Collapsing hides notes and sections together, while the header and the divider below
        // stay visible.
        notesBlock.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = toggle });
        notesBlock.Spacing = 10;
        content.Children.Add(notesBlock);

        var notes = new ItemsControl();
        // HasNotes hides only the notes list; the sections list is shown regardless.
        notes.Bind(Visual.IsVisibleProperty, new Binding("HasNotes"));
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Notes"));
        // Each note string is rendered by BuildNoteItem; the second template argument is ignored.
        notes.ItemTemplate = new FuncDataTemplate<string>((note, _) => BuildNoteItem(note));
        notesBlock.Children.Add(notes);

        var sections = new ItemsControl();
        sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        // The panel that lays out the sections comes from BuildSectionsPanel instead of the
        // default one.
        sections.ItemsPanel = new FuncTemplate<Panel?>(BuildSectionsPanel);
        sections.ItemTemplate = new FuncDataTemplate<FirmwareReleaseSection>((section, _) => BuildSectionItem(section));
        notesBlock.Children.Add(sections);

        var divider = new Border { Height = 1 };
        divider.Bind(Border.BackgroundProperty, Resource("Surface.Divider.Brush"));
        // The divider is added after the notes block, so it always closes the row, whether
        // expanded or collapsed.
        content.Children.Add(divider);

        return row;
    }
}
