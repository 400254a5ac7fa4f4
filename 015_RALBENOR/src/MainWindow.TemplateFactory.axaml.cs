/*
 * Builds the controls for MainWindow's data templates in code, one static method per template,
 * each returning a fresh control as an object. Every method brackets its property setup with
 * BeginInit and EndInit and mostly binds to properties of the item the template shows, such as
 * Name, IsSelected, Translation or PixelColor. The strobe button is the exception and reaches past
 * its item to the window's DataContext for its command. The colour swatch uses the service
 * provider to get the root MainWindow, then takes a converter resource and a pointer handler from
 * it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using RALBENOR.Avalonia.Views.Controls;
using System;

namespace RALBENOR;
public partial class MainWindow : Window
{
   private class TemplateFactory
   {
       public static object CreateAttributeOverviewPanel(IServiceProvider serviceProvider)
       {
         var uniformGrid = new UniformGrid();
         uniformGrid.BeginInit();
         // A single row makes the grid split its width evenly among all children; Template
         // priority lets a local value set on the panel override it.
         uniformGrid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
         uniformGrid.EndInit();
         return uniformGrid;
       }

       public static object CreateStrobeModeButton(IServiceProvider serviceProvider)
       {
         var ralbenorButton = new RalbenorButton();
         ralbenorButton.BeginInit();
         AutomationProperties.SetAutomationId(ralbenorButton, "Attributes.StrobeMode");
         ralbenorButton.Margin = new Thickness(5, 0, 5, 0);
         ralbenorButton.Classes.Add("sm");
         ralbenorButton.FontSize = 12;
         // The button's DataContext is the item, so the command is found through the ancestor
         // Window's DataContext while the empty binding below passes the item itself as the
         // parameter.
         ralbenorButton.Bind(RalbenorButton.CommandProperty, new Binding("DataContext.DisplayedAttributes.StrobeManager.SelectModeCommand")
         {
           RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
           {
             AncestorType = typeof(Window)
           }
         });
         ralbenorButton.Bind(RalbenorButton.CommandParameterProperty, new Binding());
         // TwoWay writes the toggle state back to the item's IsSelected.
         ralbenorButton.Bind(RalbenorButton.IsToggledProperty, new Binding("IsSelected")
         {
           Mode = BindingMode.TwoWay
         });
         ralbenorButton.Mode = RalbenorButtonMode.Toggle;
         ralbenorButton.Bind(RalbenorButton.TextProperty, new Binding("Name"));
         ralbenorButton.EndInit();
         return ralbenorButton;
       }

       public static object CreateFilterTargetText(IServiceProvider serviceProvider)
       {
         var textBlock = new TextBlock();
         textBlock.BeginInit();
         textBlock.Background = new ImmutableSolidColorBrush(16777215u);
         // Same construction as CreateFilterParameterText; both show the item's Translation.
         textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
         textBlock.EndInit();
         return textBlock;
       }

       public static object CreateFilterParameterText(IServiceProvider serviceProvider)
       {
         var textBlock = new TextBlock();
         textBlock.BeginInit();
         textBlock.Background = new ImmutableSolidColorBrush(16777215u);
         textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
         textBlock.EndInit();
         return textBlock;
       }

       public static object CreateEffectLooksPanel(IServiceProvider serviceProvider)
       {
         var wrapPanel = new WrapPanel();
         wrapPanel.BeginInit();
         wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
         wrapPanel.EndInit();
         return wrapPanel;
       }

       public static object CreateColorSwatch(IServiceProvider serviceProvider)
       {
         // The casts require the root object to be a MainWindow, otherwise they throw.
         var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
         var rootObject = (MainWindow)rootProvider.RootObject;
         var ellipse = new Ellipse();
         ellipse.BeginInit();
         ellipse.Width = 28;
         ellipse.Height = 28;
         ellipse.Margin = new Thickness(3, 3, 3, 3);
         ellipse.Cursor = new Cursor(StandardCursorType.Hand);
         ellipse.Bind(Shape.FillProperty, new Binding("PixelColor"));
         ellipse.Bind(Visual.OpacityProperty, new Binding("IsSelected")
         {
           Converter = (IValueConverter)rootObject.FindResource("EnabledToOpacityConverter")
         });
         // With handledEventsToo false, presses already marked handled do not reach
         // ColorSwatch_PointerPressed.
         ellipse.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(rootObject.ColorSwatch_PointerPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
         ellipse.EndInit();
         return ellipse;
       }
   }
}
