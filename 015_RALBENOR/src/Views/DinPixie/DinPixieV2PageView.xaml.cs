/*
 * Builds parts of the page view in code rather than markup. The fields section shows the view
 * model's Fields in a DinPixieFieldRowPanel, whose minimum item width follows MinFieldWidth. The
 * new-patch section is an expandable item that lists NewPatch.Cards in a spaced stack. The two
 * template factories let each of these trees be built on demand for a DinPixieV2PageViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2PageView : UserControl
{
    private static Panel CreateSectionPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at Template priority, so a value set directly on the panel takes
        // precedence over it.
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }

    private Control CreateFieldsSection()
    {
        var fields = new ItemsControl { Margin = new Thickness(0, 0, -8, 0) };
        fields.Classes.Add("fields");
        // The resource lookup starts at this control, and the as-cast gives null when the resource
        // is not an IDataTemplate.
        fields.ItemTemplate = this.FindResource("Field") as IDataTemplate;
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        // The items control calls CreateFieldRowPanel each time it needs a panel, so each call
        // yields a new panel with its own binding.
        fields.ItemsPanel = new FuncTemplate<Panel>(CreateFieldRowPanel);

        var border = new Border { Child = fields };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(border);
        return panel;
    }

    private static Panel CreateFieldRowPanel()
    {
        var panel = new DinPixieFieldRowPanel();
        panel.Bind(DinPixieFieldRowPanel.MinItemWidthProperty, new Binding("MinFieldWidth"));
        return panel;
    }

    private IDataTemplate CreateNewPatchTemplate() =>
        new FuncDataTemplate<DinPixieV2PageViewModel>((_, _) => CreateNewPatchItem());

    private Control CreateNewPatchItem()
    {
        var item = new RalbenorExpandableItem();
        item.Classes.Add("disclosure");
        item.Classes.Add("noRule");
        item.Bind(HeaderedContentControl.HeaderProperty, new Binding("Strings.NewPatchHeader"));
        // Two-way, so expanding or collapsing the item writes back to IsNewPatchExpanded.
        item.Bind(RalbenorExpandableItem.IsExpandedProperty, new Binding("IsNewPatchExpanded") { Mode = BindingMode.TwoWay });
        item.Bind(RalbenorExpandableItem.TagProperty, new Binding("NewPatch.Summary"));

        var cards = new ItemsControl();
        item.Content = cards;
        cards.ItemTemplate = this.FindResource("Card") as IDataTemplate;
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("NewPatch.Cards"));
        cards.ItemsPanel = new FuncTemplate<Panel>(CreateCardPanel);
        return item;
    }

    private static Panel CreateCardPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    private IDataTemplate CreatePageTemplate() =>
        new FuncDataTemplate<DinPixieV2PageViewModel>((_, _) => CreatePageContent());
}
