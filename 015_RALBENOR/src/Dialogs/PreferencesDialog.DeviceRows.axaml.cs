/*
 * Builds, in code, the visuals for one device entry in the preferences list: a fixed-height grid
 * row with a one-pixel separator stacked beneath it. The cells bind to the entry's data context,
 * which supplies IsNew, IsLast and a Config object. The gear button and the toggle bind their
 * commands to the dialog's view model, reached through the enclosing window. The font and brushes
 * are looked up as dynamic resources, so theme changes also reach rows that were already built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, RALBENOR.Utils.IAvaloniaDialogWindowSizeWorkaround
{
	private static class DeviceRowTemplate
	{
		public static object Build(IServiceProvider serviceProvider)
		{
			var root = new StackPanel();

			// The first three columns share the width left after the two fixed 80-pixel columns in
			// the ratio 190:120:208. For example, a 678-pixel row leaves 518 pixels, so those
			// columns get 190, 120 and 208 pixels.
			var row = new Grid
			{
				Height = 34D,
				ColumnDefinitions = new ColumnDefinitions
				{
					new ColumnDefinition(new GridLength(190D, GridUnitType.Star)),
					new ColumnDefinition(new GridLength(120D, GridUnitType.Star)),
					new ColumnDefinition(new GridLength(208D, GridUnitType.Star)),
					new ColumnDefinition(new GridLength(80D, GridUnitType.Pixel)),
					new ColumnDefinition(new GridLength(80D, GridUnitType.Pixel))
				}
			};
			root.Children.Add(row);


			// The tint is added before the other cells, so it is drawn beneath them across all
			// five columns.
			var rowTint = new Border();
			row.Children.Add(rowTint);
			Grid.SetColumnSpan(rowTint, 5);
			rowTint.Classes.Add("new-row-tint");
			// The "active" class is on only while the entry's IsNew is true, which lets styles
			// highlight newly added devices.
			rowTint.BindClass("active", Reflect("IsNew", serviceProvider), null);
			// Clicks pass through the tint to the button and toggle drawn above it.
			rowTint.IsHitTestVisible = false;

			var deviceName = new TextBlock();
			row.Children.Add(deviceName);
			Grid.SetColumn(deviceName, 0);
			deviceName.Margin = new Thickness(16D, 0D, 12D, 0D);
			deviceName.HorizontalAlignment = HorizontalAlignment.Stretch;
			deviceName.VerticalAlignment = VerticalAlignment.Center;
			deviceName.Bind(TextBlock.FontFamilyProperty, Resource("UiFont", serviceProvider));
			deviceName.FontSize = 12D;
			deviceName.Bind(TextBlock.ForegroundProperty, Resource("Text.Primary.Brush", serviceProvider));
			deviceName.Bind(TextBlock.TextProperty, Reflect("Config.DeviceName", serviceProvider, BindingMode.OneWay));
			deviceName.TextAlignment = TextAlignment.Left;

			var outputMethod = new TextBlock();
			row.Children.Add(outputMethod);
			Grid.SetColumn(outputMethod, 1);
			outputMethod.Classes.Add("cell");
			outputMethod.Bind(TextBlock.TextProperty, Reflect("Config.OutputMethodName", serviceProvider, BindingMode.OneWay));

			var address = new TextBlock();
			row.Children.Add(address);
			Grid.SetColumn(address, 2);
			address.Classes.Add("cell");
			address.Bind(TextBlock.TextProperty, Reflect("Config.AddressForOutput", serviceProvider, BindingMode.OneWay));
			address.Bind(ToolTip.TipProperty, Reflect("Config.AddressForOutput", serviceProvider, BindingMode.OneWay));

			var configureButton = new RalbenorButton();
			row.Children.Add(configureButton);
			AutomationProperties.SetAutomationId(configureButton, "Settings.Device.Configure");
			Grid.SetColumn(configureButton, 3);
			configureButton.Width = 24D;
			configureButton.Height = 24D;
			configureButton.HorizontalAlignment = HorizontalAlignment.Center;
			configureButton.BorderThickness = new Thickness(0D, 0D, 0D, 0D);
			configureButton.Classes.Add("xs");
			configureButton.Classes.Add("circle");
			configureButton.CornerRadius = new CornerRadius(12D, 12D, 12D, 12D);
			// Both row commands receive the entry's Config as their parameter, so the shared view
			// model command knows which device the user acted on.
			configureButton.Bind(RalbenorButton.CommandProperty, Reflect("DataContext.NavigateToDeviceDetailCommand", serviceProvider, elementName: "MainBorder"));
			configureButton.Bind(RalbenorButton.CommandParameterProperty, Reflect("Config", serviceProvider));
			configureButton.Icon = "fa-solid fa-gear";
			configureButton.Bind(Visual.IsVisibleProperty, Reflect("Config.IsConfigurable", serviceProvider));

			var enabledToggle = new RalbenorToggle();
			row.Children.Add(enabledToggle);
			AutomationProperties.SetAutomationId(enabledToggle, "Settings.Device.Enabled");
			Grid.SetColumn(enabledToggle, 4);
			enabledToggle.HorizontalAlignment = HorizontalAlignment.Center;
			enabledToggle.VerticalAlignment = VerticalAlignment.Center;
			enabledToggle.Classes.Add("sm");
			enabledToggle.Bind(Button.CommandProperty, Reflect("DataContext.ToggleDeviceEnabledCommand", serviceProvider, elementName: "MainBorder"));
			enabledToggle.Bind(Button.CommandParameterProperty, Reflect("Config", serviceProvider));
			// The binding is two-way, so a change to the toggle's state is written back to
			// Config.IsEnabled as well as read from it.
			enabledToggle.Bind(RalbenorToggle.EnabledProperty, Reflect("Config.IsEnabled", serviceProvider, BindingMode.TwoWay));
			enabledToggle.Bind(Visual.IsVisibleProperty, Reflect("Config.CanBeEnabledByUser", serviceProvider, BindingMode.OneWay));

			var separator = new Border();
			root.Children.Add(separator);
			separator.Height = 1D;
			separator.Bind(Border.BackgroundProperty, Resource("Surface.Light.Brush", serviceProvider));
			// The negated path hides the separator under the last entry, so the list ends without
			// a trailing line.
			separator.Bind(Visual.IsVisibleProperty, Reflect("!IsLast", serviceProvider));

			return root;
		}

		// The row is built in code, with no markup name scope: the dialog's view model ("MainBorder"'s
		// DataContext) is reached through the window the row is shown in.
		private static Binding Reflect(string path, IServiceProvider serviceProvider, BindingMode mode = BindingMode.Default, string elementName = null)
		{
			var binding = new Binding(path, mode);
			// A non-null elementName switches the binding source to the nearest ancestor Window,
			// and the path is then resolved against that window.
			if (elementName != null)
				binding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) };
			return binding;
		}

		private static IBinding Resource(string key, IServiceProvider serviceProvider)
		{
			// A dynamic resource binding follows later changes to the resource, such as a theme
			// switch, instead of reading it once.
			return new DynamicResourceExtension(key);
		}
	}
}
