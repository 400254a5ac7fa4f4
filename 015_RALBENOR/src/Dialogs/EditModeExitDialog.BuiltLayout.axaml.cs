/*
 * Builds the edit-mode exit dialog's whole visual tree in code. It sets up the borderless window
 * and its keyboard shortcuts, adds two converters and a set of local styles, and then fills a
 * rounded card. The card holds a header, a grouping and filter toolbar, a scrolling list of review
 * groups, a foldable list of setup changes and a footer of buttons. Nearly every text, command and
 * visibility comes from a binding on the DataContext, so this code wires structure while behaviour
 * lives in the bound object. Named buttons go into a NameScope that is attached to the window and
 * sealed as the last step.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using RALBENOR.Avalonia.Rendering;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Dialogs;

public partial class EditModeExitDialog : Window
{
    /// <summary>
    /// Configures an existing window instance in place and returns nothing. Each call adds key
    /// bindings, styles and controls again, so it must run once per window. The services argument
    /// is not read anywhere in this body.
    /// </summary>
    private static void InitializeComponentLocal(global::System.IServiceProvider services, global::RALBENOR.Dialogs.EditModeExitDialog target)
    {
        // Collects the named buttons while the tree is built. It is only attached to the window at
        // the end, so name lookups on the window can only succeed after this method returns.
        var nameScope = new NameScope();

        // Gives UI automation a fixed handle on the window itself; the child automation ids below
        // all start with this same prefix.
        AutomationProperties.SetAutomationId(target, "ExitDialog");
        target.Width = 540;
        // Width is pinned at 540 while the height follows the content. With CanResize off, the
        // window grows or shrinks only when bound visibilities or list contents change.
        target.SizeToContent = SizeToContent.Height;
        target.CanResize = false;
        // With no system decorations there is no OS title bar or close box. That is why the header
        // supplies its own close button and why Escape and Meta+W are bound below.
        target.SystemDecorations = SystemDecorations.None;
        target.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The transparent window background plus the transparency hint let the outer padding show
        // through, so the card's drop shadow is drawn over whatever lies behind the window.
        target.Background = Brushes.Transparent;
        target.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        // Bound as a dynamic resource, so the font follows any later change to the UiFont resource
        // rather than being read once.
        target.Bind(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        target.Bind(Window.TitleProperty, new Binding("Title"));

        // Escape and Meta+W both cancel the dialog.
        var escapeBinding = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        // A KeyBinding is not a control and inherits no DataContext. The binding therefore takes
        // the window as its source and walks to DataContext.CancelCommand, which also picks up a
        // DataContext assigned after construction.
        escapeBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelCommand") { Source = target });
        target.KeyBindings.Add(escapeBinding);

        // The second shortcut reaches the same CancelCommand by the same path, so both keys act
        // exactly like the header close button and the Stay button.
        var closeKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("Meta+W") };
        closeKeyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelCommand") { Source = target });
        target.KeyBindings.Add(closeKeyBinding);

        // The converters sit in the window's resources under fixed keys so that templates built
        // further down can find them by resource lookup up the tree; renaming a key here breaks
        // those lookups.
        target.Resources.Add("FamilyToBrush", CreateFamilyToBrushConverter());
        target.Resources.Add("KindToSwatch", CreateKindToSwatchConverter());

        // Styles
        var discardHoverStyle = new Style(x => x.OfType<RalbenorButton>().Name("DiscardAllButton").Class(":ghost").Class(":pointerover"));
        // The hover brush is built here because Red.900 is looked up as a colour and fed into the
        // brush's Color, unlike the brush resources used elsewhere.
        var discardHoverBrush = new SolidColorBrush();
        discardHoverBrush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension("Red.900"));
        discardHoverStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, discardHoverBrush));
        discardHoverStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush")));
        target.Styles.Add(discardHoverStyle);

        // The segment style swaps in the template from BuildSegmentTemplate, so the foreground,
        // font size and padding set here only show through as far as that template uses them.
        var segmentStyle = new Style(x => x.OfType<RadioButton>().Class("seg"));
        segmentStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush")));
        segmentStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 10d));
        segmentStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)));
        segmentStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        segmentStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>(BuildSegmentTemplate)));
        target.Styles.Add(segmentStyle);

        // This style is added after the base seg style, so when a segment is checked its
        // background and foreground setters take effect on top of the base ones.
        var segmentCheckedStyle = new Style(x => x.OfType<RadioButton>().Class("seg").Class(":checked"));
        segmentCheckedStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Surface.Active.Brush")));
        segmentCheckedStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush")));
        target.Styles.Add(segmentCheckedStyle);

        // Filter chips start dimmed at opacity 0.35 and get a template from BuildChipTemplate.
        // Together with the checked style below, opacity alone marks a chip as on (1) or off
        // (0.35).
        var chipStyle = new Style(x => x.OfType<ToggleButton>().Class("chip"));
        chipStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)));
        chipStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.35));
        chipStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        chipStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildChipTemplate)));
        target.Styles.Add(chipStyle);

        var chipCheckedStyle = new Style(x => x.OfType<ToggleButton>().Class("chip").Class(":checked"));
        chipCheckedStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        target.Styles.Add(chipCheckedStyle);

        // A corner radius of 100 is larger than half of any pill's height here, so both ends of a
        // valuePill border come out fully round.
        var valuePillStyle = new Style(x => x.OfType<Border>().Class("valuePill"));
        valuePillStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Primary.Brush")));
        valuePillStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(100)));
        valuePillStyle.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(6, 2, 6, 2)));
        valuePillStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        target.Styles.Add(valuePillStyle);

        // The fold-line class strips the background and border and uses BuildFoldLineTemplate; the
        // setup-changes toggle below is the control in this method that carries it.
        var foldLineStyle = new Style(x => x.OfType<ToggleButton>().Class("fold-line"));
        foldLineStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        foldLineStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        foldLineStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)));
        foldLineStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildFoldLineTemplate)));
        target.Styles.Add(foldLineStyle);

        // Chevron toggles get a transparent, borderless look with a hand cursor, and
        // BuildChevronTemplate supplies the template for the arrow they draw.
        var chevronStyle = new Style(x => x.OfType<ToggleButton>().Class("chevron"));
        chevronStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        chevronStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        chevronStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(2)));
        chevronStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        chevronStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        chevronStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildChevronTemplate)));
        target.Styles.Add(chevronStyle);

        // Puts the transform origin at the centre of each Path inside a chevron toggle, so the
        // rotation below pivots in place instead of around the top-left corner.
        var chevronPathStyle = new Style(x => x.OfType<ToggleButton>().Class("chevron").Descendant().OfType<Path>());
        chevronPathStyle.Setters.Add(new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)));
        target.Styles.Add(chevronPathStyle);

        // While a chevron toggle is not checked, its Path is turned a quarter turn
        // counter-clockwise; once it is checked the Path falls back to no rotation. Only
        // descendants of class-chevron toggles are affected.
        var chevronCollapsedStyle = new Style(x => x.OfType<ToggleButton>().Class("chevron").Not(y => y.Class(":checked")).Descendant().OfType<Path>());
        chevronCollapsedStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(-90deg)")));
        target.Styles.Add(chevronCollapsedStyle);

        // Layout
        var outerBorder = new Border
        {
            Padding = new Thickness(20),
            Background = Brushes.Transparent
        };
        target.Content = outerBorder;

        // ClipToBounds together with the 8px corner radius clips every child to the rounded card,
        // so square header and list corners do not poke out.
        var cardBorder = new Border
        {
            BoxShadow = BoxShadows.Parse("0 0 25 0 #50000000"),
            ClipToBounds = true,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        cardBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Base.Brush"));
        cardBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Light.Brush"));
        outerBorder.Child = cardBorder;

        // Row layout is a fixed 61px header, an auto-sized toolbar and a body that takes the rest.
        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("61,Auto,*") };
        cardBorder.Child = rootGrid;

        // Header
        var headerGrid = new Grid();
        // The header is a single grid cell shared by the left-aligned title panel and the
        // right-aligned close button, which overlap the same cell and are kept apart by their
        // alignments.
        Grid.SetRow(headerGrid, 0);
        rootGrid.Children.Add(headerGrid);

        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0)
        };
        headerGrid.Children.Add(headerPanel);

        var titleText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        headerPanel.Children.Add(titleText);

        var summaryPill = new Border
        {
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryPill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Light.Brush"));
        headerPanel.Children.Add(summaryPill);

        // Shows the view model's SummaryText inside a rounded pill beside the title; the
        // automation id lets tests read the summary directly.
        var summaryText = new TextBlock { FontSize = 10 };
        summaryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        AutomationProperties.SetAutomationId(summaryText, "ExitDialog.Summary");
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
        summaryPill.Child = summaryText;

        // The circular close button is registered by name so it can be found through the window's
        // name scope once that scope is attached at the end.
        var closeButton = new RalbenorButton
        {
            Name = "CloseButton",
            Icon = "fa-solid fa-xmark",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        nameScope.Register("CloseButton", closeButton);
        AutomationProperties.SetAutomationId(closeButton, "ExitDialog.Close");
        closeButton.Classes.Add("sm");
        closeButton.Classes.Add("circle");
        // Unlike the key bindings, this path is relative to the DataContext the button inherits
        // from the window.
        closeButton.Bind(RalbenorButton.CommandProperty, new Binding("CancelCommand"));
        closeButton.Bind(ToolTip.TipProperty, new Binding("CancelTooltip"));
        headerGrid.Children.Add(closeButton);

        // Grouping and filter bar
        var toolbarBorder = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(24, 12, 24, 12)
        };
        Grid.SetRow(toolbarBorder, 1);
        // The whole grouping and filter bar disappears when HasChanges is false, and the Grid's
        // auto row then collapses to zero height.
        toolbarBorder.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
        toolbarBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Base.Brush"));
        toolbarBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
        rootGrid.Children.Add(toolbarBorder);

        var toolbarPanel = new StackPanel { Spacing = 12 };
        toolbarBorder.Child = toolbarPanel;

        var groupByPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbarPanel.Children.Add(groupByPanel);

        var groupByText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        groupByText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        groupByText.Bind(TextBlock.TextProperty, new Binding("GroupByLabel"));
        groupByPanel.Children.Add(groupByText);

        var segmentBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2)
        };
        segmentBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Dark.Brush"));
        groupByPanel.Children.Add(segmentBorder);

        var segmentPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };
        segmentBorder.Child = segmentPanel;

        // All three segments share GroupName GroupBy, so checking one unchecks the other two. Each
        // IsChecked is bound two-way to its own flag, so clicking Fixture pushes IsGroupByFixture
        // true and IsGroupByProgram and IsGroupByAttribute false back to the view model.
        var groupByProgram = new RadioButton { GroupName = "GroupBy" };
        AutomationProperties.SetAutomationId(groupByProgram, "ExitDialog.GroupBy.Program");
        groupByProgram.Classes.Add("seg");
        groupByProgram.Bind(ContentControl.ContentProperty, new Binding("GroupByProgramLabel"));
        groupByProgram.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGroupByProgram") { Mode = BindingMode.TwoWay });
        segmentPanel.Children.Add(groupByProgram);

        var groupByFixture = new RadioButton { GroupName = "GroupBy" };
        AutomationProperties.SetAutomationId(groupByFixture, "ExitDialog.GroupBy.Fixture");
        groupByFixture.Classes.Add("seg");
        groupByFixture.Bind(ContentControl.ContentProperty, new Binding("GroupByFixtureLabel"));
        groupByFixture.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGroupByFixture") { Mode = BindingMode.TwoWay });
        segmentPanel.Children.Add(groupByFixture);

        var groupByAttribute = new RadioButton { GroupName = "GroupBy" };
        AutomationProperties.SetAutomationId(groupByAttribute, "ExitDialog.GroupBy.Attribute");
        groupByAttribute.Classes.Add("seg");
        groupByAttribute.Bind(ContentControl.ContentProperty, new Binding("GroupByAttributeLabel"));
        groupByAttribute.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGroupByAttribute") { Mode = BindingMode.TwoWay });
        segmentPanel.Children.Add(groupByAttribute);

        var filterPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbarPanel.Children.Add(filterPanel);

        var filterText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        filterText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        filterText.Bind(TextBlock.TextProperty, new Binding("FamilyFilterLabel"));
        filterPanel.Children.Add(filterText);

        // Each FamilyFilterChip in FamilyFilters gets its visuals from BuildFamilyChipTemplate,
        // laid out in the panel that BuildFamilyChipsPanel returns.
        var familyChips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildFamilyChipsPanel),
            ItemTemplate = new FuncDataTemplate<FamilyFilterChip>(BuildFamilyChipTemplate)
        };
        familyChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("FamilyFilters"));
        filterPanel.Children.Add(familyChips);

        // Body
        var bodyPanel = new StackPanel { Spacing = 0 };
        Grid.SetRow(bodyPanel, 2);
        rootGrid.Children.Add(bodyPanel);

        // The list border draws left, right and bottom edges but no top, since the toolbar's
        // bottom border already draws that line. It is hidden together with the toolbar when
        // HasChanges is false.
        var listBorder = new Border
        {
            BorderThickness = new Thickness(1, 0, 1, 1),
            ClipToBounds = true
        };
        listBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
        listBorder.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
        bodyPanel.Children.Add(listBorder);

        var listPanel = new StackPanel();
        listBorder.Child = listPanel;

        var listHeaderBorder = new Border { Padding = new Thickness(24, 8, 24, 8) };
        listHeaderBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Dark.Brush"));
        listPanel.Children.Add(listHeaderBorder);

        // The four columns hold the checkbox, its label, a star filler and the selection count, so
        // the filler pushes the count to the right edge.
        var listHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        listHeaderBorder.Child = listHeaderGrid;

        var selectAllCheckBox = new RalbenorCheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        AutomationProperties.SetAutomationId(selectAllCheckBox, "ExitDialog.SelectAll");
        Grid.SetColumn(selectAllCheckBox, 0);
        selectAllCheckBox.Classes.Add("filled");
        // Two-way, so ticking the box writes AreAllSelected back to the view model and a change
        // there updates the box.
        selectAllCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("AreAllSelected") { Mode = BindingMode.TwoWay });
        listHeaderGrid.Children.Add(selectAllCheckBox);

        var selectAllText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectAllText, 1);
        selectAllText.Bind(TextBlock.TextProperty, new Binding("SelectAllLabel"));
        selectAllText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        listHeaderGrid.Children.Add(selectAllText);

        var selectionCountText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectionCountText, 3);
        selectionCountText.Bind(TextBlock.TextProperty, new Binding("SelectionCountText"));
        selectionCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        listHeaderGrid.Children.Add(selectionCountText);

        // MaxHeight 380 caps the list, so with SizeToContent a long list scrolls instead of
        // growing the window. Turning off horizontal scrolling makes items measure to the viewport
        // width.
        var groupsScrollViewer = new ScrollViewer
        {
            MaxHeight = 380,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        listPanel.Children.Add(groupsScrollViewer);

        // Each ReviewGroup in Groups is rendered by BuildReviewGroupTemplate.
        var groupsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ReviewGroup>(BuildReviewGroupTemplate)
        };
        groupsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        groupsScrollViewer.Content = groupsList;

        // Setup changes
        var setupBorder = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 10, 24, 10)
        };
        setupBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Dark.Brush"));
        // The setup section depends on HasSetupChanges alone, so it can appear even when
        // HasChanges is false and the change list is hidden.
        setupBorder.Bind(Visual.IsVisibleProperty, new Binding("HasSetupChanges"));
        bodyPanel.Children.Add(setupBorder);

        var setupPanel = new StackPanel { Spacing = 6 };
        setupBorder.Child = setupPanel;

        var setupToggle = new ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        AutomationProperties.SetAutomationId(setupToggle, "ExitDialog.SetupToggle");
        // The toggle's content is a panel rather than plain text, so its accessible name is bound
        // to the same label the visible text shows.
        setupToggle.Bind(AutomationProperties.NameProperty, new Binding("SetupChangesLabel"));
        setupToggle.Classes.Add("fold-line");
        // Two-way, so clicking writes IsSetupExpanded back to the view model. The chevrons and the
        // list below read that property, not the toggle's own checked state.
        setupToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSetupExpanded") { Mode = BindingMode.TwoWay });
        setupPanel.Children.Add(setupToggle);

        var setupTogglePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        setupToggle.Content = setupTogglePanel;

        // A fixed 10x10 box holds two chevron paths, and exactly one of them is visible at a time.
        // This toggle carries fold-line, not chevron, so the rotation styles above do not touch
        // these paths.
        var chevronPanel = new Panel
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        setupTogglePanel.Children.Add(chevronPanel);

        // The expanded path is a V opening upward, pointing down, drawn from (2,3.5) through
        // (5,6.5) to (8,3.5) inside the 10x10 box.
        var expandedChevron = new Path
        {
            Data = Geometry.Parse("M 2 3.5 L 5 6.5 L 8 3.5"),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        expandedChevron.Bind(Visual.IsVisibleProperty, new Binding("IsSetupExpanded"));
        expandedChevron.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        chevronPanel.Children.Add(expandedChevron);

        var collapsedChevron = new Path
        {
            Data = Geometry.Parse("M 3.5 2 L 6.5 5 L 3.5 8"),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        // The leading ! negates the bound value, so this right-pointing arrow shows only while
        // IsSetupExpanded is false.
        collapsedChevron.Bind(Visual.IsVisibleProperty, new Binding("!IsSetupExpanded"));
        collapsedChevron.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        chevronPanel.Children.Add(collapsedChevron);

        var setupToggleText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        setupToggleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        setupToggleText.Bind(TextBlock.TextProperty, new Binding("SetupChangesLabel"));
        setupTogglePanel.Children.Add(setupToggleText);

        // The setup list shows only while expanded and scrolls once it exceeds 160px, which keeps
        // the window height bounded.
        var setupScrollViewer = new ScrollViewer
        {
            MaxHeight = 160,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        setupScrollViewer.Bind(Visual.IsVisibleProperty, new Binding("IsSetupExpanded"));
        setupPanel.Children.Add(setupScrollViewer);

        // Items are plain strings, each built by BuildSetupChangeTemplate. The 17px left margin
        // indents the entries under the toggle's label.
        var setupList = new ItemsControl
        {
            Margin = new Thickness(17, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>(BuildSetupChangeTemplate)
        };
        setupList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SetupChanges"));
        setupScrollViewer.Content = setupList;

        // Footer
        var footerBorder = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 16, 24, 16)
        };
        footerBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Dark.Brush"));
        bodyPanel.Children.Add(footerBorder);

        var footerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        footerBorder.Child = footerPanel;

        // The Name must stay DiscardAllButton for the red hover style above to match. The button
        // also hides when HasChanges is false.
        var discardAllButton = new RalbenorButton
        {
            Name = "DiscardAllButton",
            Style = RalbenorButtonStyle.Ghost,
            FontSize = 12
        };
        nameScope.Register("DiscardAllButton", discardAllButton);
        AutomationProperties.SetAutomationId(discardAllButton, "ExitDialog.Discard");
        discardAllButton.Classes.Add("sm");
        discardAllButton.Bind(RalbenorButton.TextProperty, new Binding("DiscardLabel"));
        discardAllButton.Bind(RalbenorButton.CommandProperty, new Binding("DiscardAllCommand"));
        discardAllButton.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
        discardAllButton.Bind(ToolTip.TipProperty, new Binding("DiscardTooltip"));
        footerPanel.Children.Add(discardAllButton);

        // Stay runs the same CancelCommand as the close button, Escape and Meta+W, and shows the
        // same tooltip as the close button.
        var stayButton = new RalbenorButton
        {
            Name = "StayButton",
            Style = RalbenorButtonStyle.Default,
            FontSize = 12
        };
        nameScope.Register("StayButton", stayButton);
        AutomationProperties.SetAutomationId(stayButton, "ExitDialog.Stay");
        stayButton.Classes.Add("sm");
        stayButton.Bind(RalbenorButton.TextProperty, new Binding("StayLabel"));
        stayButton.Bind(RalbenorButton.CommandProperty, new Binding("CancelCommand"));
        stayButton.Bind(ToolTip.TipProperty, new Binding("CancelTooltip"));
        footerPanel.Children.Add(stayButton);

        // The added fill class sets this button apart from Stay, which shares the Default style;
        // its command is SaveSelectedCommand.
        var saveSelectedButton = new RalbenorButton
        {
            Name = "SaveSelectedButton",
            Style = RalbenorButtonStyle.Default,
            FontSize = 12
        };
        nameScope.Register("SaveSelectedButton", saveSelectedButton);
        AutomationProperties.SetAutomationId(saveSelectedButton, "ExitDialog.Save");
        saveSelectedButton.Classes.Add("sm");
        saveSelectedButton.Classes.Add("fill");
        saveSelectedButton.Bind(RalbenorButton.TextProperty, new Binding("SaveLabel"));
        saveSelectedButton.Bind(RalbenorButton.CommandProperty, new Binding("SaveSelectedCommand"));
        saveSelectedButton.Bind(ToolTip.TipProperty, new Binding("SaveTooltip"));
        footerPanel.Children.Add(saveSelectedButton);

        // Attaching the scope to the window makes the registered buttons findable by name from it.
        // Complete then seals the scope, so no further names can be registered after it.
        NameScope.SetNameScope(target, nameScope);
        nameScope.Complete();
    }
}
