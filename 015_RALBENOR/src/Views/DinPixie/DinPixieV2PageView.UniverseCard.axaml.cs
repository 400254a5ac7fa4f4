/*
 * Builds a card control in code for the current data context. When no universe is assigned it
 * shows a title and status header and a line list; when one is, it shows a universe header and
 * editor. Each card gets its own name scope, so named parts resolve inside that card. Visibility
 * is driven by bindings: the editor follows the universe header's IsOpen, and the line list
 * follows the toggle and the Universe value. Page-wide strings are read from the DataContext of
 * the nearest UserControl ancestor.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using System;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2PageView : UserControl
{
    // Card for one output: header with title/status and collapse toggle,
    // the universe editor when a universe is assigned, otherwise the line list.
    private Control CreateUniverseCard()
    {
        // A separate scope per card lets every card register "CardToggle" and "UniverseHeader"
        // without a duplicate-name clash, since Register rejects a name already in the same scope.
        var nameScope = new NameScope();
        // Bindings that use this source skip the card's item context and read DataContext.Strings
        // from the nearest UserControl above the card.
        var pageContext = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) };

        var card = new Border();
        NameScope.SetNameScope(card, nameScope);
        card.Classes.Add("card");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var root = new Panel();
        card.Child = root;

        // Added first to the Panel, so it draws underneath the body. The negative margin pushes it
        // 12 past the left, right and bottom edges and 10 past the top.
        var spotlight = new Border();
        root.Children.Add(spotlight);
        spotlight.Classes.Add("spotlight");
        spotlight.Margin = new Thickness(-12, -10, -12, -12);

        var body = new StackPanel { Spacing = 10 };
        root.Children.Add(body);

        var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(headerRow);
        // This is the IsNull counterpart of universeSection's IsNotNull binding, so exactly one of
        // the two shows at a time.
        headerRow.Bind(Visual.IsVisibleProperty, new Binding("Universe") { Converter = ObjectConverters.IsNull });

        var cardToggle = new ToggleButton();
        headerRow.Children.Add(cardToggle);
        AutomationProperties.SetAutomationId(cardToggle, "DinPixie.CardToggle");
        cardToggle.Name = "CardToggle";
        nameScope.Register("CardToggle", cardToggle);
        Grid.SetColumn(cardToggle, 1);
        cardToggle.Classes.Add("cardToggle");
        cardToggle.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        // The toggle starts checked, so the line list is visible at first whenever Universe is
        // null.
        cardToggle.IsChecked = true;
        // The toggle is shown only when Section.Kind equals "strip". When it is hidden it stays
        // checked, so the lines remain visible.
        cardToggle.Bind(Visual.IsVisibleProperty, new Binding("Section.Kind")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "strip"
        });

        // This draws a 9×9 open V from (0,2.25) down to (4.5,6.75) and back up to (9,2.25).
        var chevron = new Path
        {
            Width = 9,
            Height = 9,
            Data = Geometry.Parse("M 0 2.25 L 4.5 6.75 L 9 2.25")
        };
        cardToggle.Content = chevron;
        // A resource observable is used instead of a fixed brush, so the stroke follows changes to
        // the theme resource.
        chevron.Bind(Shape.StrokeProperty, chevron.GetResourceObservable("Text.Secondary.Brush"));
        chevron.StrokeJoin = PenLineJoin.Round;
        chevron.StrokeLineCap = PenLineCap.Round;
        chevron.StrokeThickness = 1.5;

        var titleRow = new StackPanel();
        headerRow.Children.Add(titleRow);
        Grid.SetColumn(titleRow, 0);
        titleRow.Orientation = Orientation.Horizontal;
        titleRow.Spacing = 8;

        var title = new TextBlock();
        titleRow.Children.Add(title);
        title.Classes.Add("cardTitle");
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleRow.Children.Add(status);
        // The string "False" is converted to bool. If Status is null or the path fails, the status
        // block is hidden instead of taking a default.
        status.Bind(Visual.IsVisibleProperty, new Binding("Status.HasStatus")
        {
            TargetNullValue = "False",
            FallbackValue = "False"
        });
        // The tooltip sits on the outer block, so Status.Text stays reachable even when the inner
        // indicator is hidden.
        status.Bind(ToolTip.TipProperty, new Binding("Status.Text"));

        var statusIndicator = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        status.Children.Add(statusIndicator);
        // The dot and text appear only while Status.Error is null or empty. If an error is set and
        // HasStatus is true, only the empty outer block with its tooltip remains.
        statusIndicator.Bind(Visual.IsVisibleProperty, new Binding("Status.Error") { Converter = StringConverters.IsNullOrEmpty });

        var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        statusIndicator.Children.Add(dot);
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Accent.Primary.Brush"));

        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusIndicator.Children.Add(statusText);
        statusText.Classes.Add("fieldNote");
        statusText.Bind(TextBlock.TextProperty, new Binding("Status.Text"));
        // Trimming without wrapping keeps the status on a single header line.
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusText.TextWrapping = TextWrapping.NoWrap;

        var universeSection = new StackPanel { Spacing = 10 };
        body.Children.Add(universeSection);
        universeSection.Bind(Visual.IsVisibleProperty, new Binding("Universe") { Converter = ObjectConverters.IsNotNull });

        var universeHeader = new DinPixieUniverseHeader();
        universeSection.Children.Add(universeHeader);
        universeHeader.Name = "UniverseHeader";
        nameScope.Register("UniverseHeader", universeHeader);
        universeHeader.Bind(DinPixieUniverseHeader.ClosedSummaryProperty, new Binding("Universe.ClosedSummary"));
        universeHeader.Bind(DinPixieUniverseHeader.OpenSummaryProperty, new Binding("Universe.OpenSummary"));
        universeHeader.Bind(DinPixieUniverseHeader.TipProperty, new Binding("DataContext.Strings.UniverseTip") { RelativeSource = pageContext });
        universeHeader.Bind(DinPixieUniverseHeader.TitleProperty, new Binding("Title"));
        universeHeader.Bind(DinPixieUniverseHeader.WasTextProperty, new Binding("Universe.WasText"));

        var universeEditor = new StackPanel { Spacing = 6 };
        universeSection.Children.Add(universeEditor);
        // Source points at the header control, so this binding follows the header's IsOpen state,
        // not the data context.
        universeEditor.Bind(Visual.IsVisibleProperty, new Binding("IsOpen") { Source = universeHeader });

        var universeRun = new RalbenorUniverseRun();
        universeEditor.Children.Add(universeRun);
        AutomationProperties.SetAutomationId(universeRun, "DinPixie.UniverseRun");
        universeRun.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        universeRun.Bind(RalbenorUniverseRun.CommandProperty, new Binding("Universe.EditCommand"));
        universeRun.Bind(RalbenorUniverseRun.IsEditableProperty, new Binding("Universe.IsEditable"));
        // Like the universe tip, this format string comes from the page's view model, not from the
        // card's item.
        universeRun.Bind(RalbenorUniverseRun.PreviewTipFormatProperty, new Binding("DataContext.Strings.PreviewTipFormat") { RelativeSource = pageContext });
        universeRun.Bind(RalbenorUniverseRun.RunProperty, new Binding("Universe.Run"));

        var universeWarning = new TextBlock();
        universeEditor.Children.Add(universeWarning);
        universeWarning.Classes.Add("fieldNote");
        universeWarning.Classes.Add("warn");
        // The warning line takes up no space unless Universe.Warning has text.
        universeWarning.Bind(Visual.IsVisibleProperty, new Binding("Universe.Warning") { Converter = StringConverters.IsNotNullOrEmpty });
        universeWarning.Bind(TextBlock.TextProperty, new Binding("Universe.Warning"));

        var lines = new ItemsControl();
        body.Children.Add(lines);
        lines.Classes.Add("lines");
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // Both inputs must be true. For example, if the toggle is unchecked and Universe is null,
        // the result is true AND false, so the lines are hidden. Any assigned Universe also hides
        // them.
        lines.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsChecked") { Source = cardToggle },
                new Binding("Universe") { Converter = ObjectConverters.IsNull }
            }
        });
        lines.ItemsPanel = new FuncTemplate<Panel?>(CreateLinesPanel);
        // Both template arguments are ignored. Each DinPixieV2LineViewModel item gets a fresh
        // view, and the item is supplied to it as the DataContext.
        lines.ItemTemplate = new FuncDataTemplate<DinPixieV2LineViewModel>((_, _) => CreateLineView());

        return card;
    }
}
