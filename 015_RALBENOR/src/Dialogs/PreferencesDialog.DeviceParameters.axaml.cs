/*
 * Builds, in code rather than markup, the device-parameters section of the preferences dialog. It
 * is a read-only grid of parameters, a button that fetches them from the device, a status line and
 * a busy indicator. Every value, text, brush and command is bound by path or resource key, so the
 * panel shows nothing useful until the host supplies a data context exposing Parameters, Message,
 * IsBusy, WaitAndGetParametersCommand and the localized strings. CreateParameterLabel supplies the
 * left-hand label for each grid row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using AvaloniaProgressRing;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Pages;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs
{
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
    {
        public PreferencesDialog()
        {
            // Loads the dialog's markup part; the window's markup-defined content only exists
            // after this call.
            InitializeComponent();
        }

        /// <summary>
        /// Stacks four elements vertically with 8 px spacing, in this order: the bordered parameter
        /// grid, the fetch button, the status message and the progress ring.
        /// </summary>
        private static Control CreateDeviceParametersPanel()
        {
            var panel = new StackPanel { Spacing = 8 };

            // Columns are the label column (takes the remaining width), an 8 px gutter, and the
            // value column (sized to its content). IsEnabled false is inherited by every child, so
            // the address and universe controls display values but cannot be edited here, even
            // though the universe value binding is two-way.
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                IsEnabled = false,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };

            var notice = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12
            };
            // Row 0 spanning all three columns places the notice above both label/value rows,
            // centred across the whole grid.
            Grid.SetRow(notice, 0);
            Grid.SetColumn(notice, 0);
            Grid.SetColumnSpan(notice, 3);
            notice.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            notice.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Warning.Brush"));
            notice.Bind(TextBlock.TextProperty, new Binding("LocalizationStrings[ForInformationOnly]"));
            grid.Children.Add(notice);

            grid.Children.Add(CreateParameterLabel(1, "Localization.Strings[IpAddress]"));

            var ipAddress = new Ipv4AddressControl
            {
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(ipAddress, 1);
            Grid.SetColumn(ipAddress, 2);
            // Rebinding DataContext makes the address control's own internal bindings resolve
            // against Parameters.IpAddress instead of the dialog's whole context.
            ipAddress.Bind(StyledElement.DataContextProperty, new Binding("Parameters.IpAddress"));
            ipAddress.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            grid.Children.Add(ipAddress);

            grid.Children.Add(CreateParameterLabel(2, "Localization.Strings[UniverseNumberForPort1]"));

            var universe = new RalbenorNumericUpDown
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(universe, "Device.Universe1");
            Grid.SetRow(universe, 2);
            Grid.SetColumn(universe, 2);
            universe.Classes.Add("sm");
            // OneTime reads the bounds only once, when the binding attaches, so later changes to
            // the min/max properties do not reach the control; the value binding stays live.
            universe.Bind(RalbenorNumericUpDown.MaximumProperty,
                new Binding("Parameters.UniverseNumberForPortMax") { Mode = BindingMode.OneTime });
            universe.Bind(RalbenorNumericUpDown.MinimumProperty,
                new Binding("Parameters.UniverseNumberForPortMin") { Mode = BindingMode.OneTime });
            universe.Bind(RalbenorNumericUpDown.ValueProperty,
                new Binding("Parameters.UniverseNumberForPort1") { Mode = BindingMode.TwoWay });
            grid.Children.Add(universe);

            // The border frames only the grid, so the button, message and ring below it sit
            // outside the disabled area.
            var border = new Border
            {
                Padding = new Thickness(12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = grid
            };
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
            panel.Children.Add(border);

            var getParametersButton = new RalbenorButton
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            AutomationProperties.SetAutomationId(getParametersButton, "Device.GetParameters");
            getParametersButton.Classes.Add("sm");
            // Because the button is outside the disabled grid, it stays clickable; its command
            // comes from the data context.
            getParametersButton.Bind(RalbenorButton.CommandProperty, new Binding("WaitAndGetParametersCommand"));
            getParametersButton.Bind(RalbenorButton.TextProperty, new Binding("LocalizationStrings[GetParametersFromDeviceButton]"));
            panel.Children.Add(getParametersButton);

            var message = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12
            };
            message.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
            // The message text is bound from the data context, so it changes whenever Message
            // does.
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            panel.Children.Add(message);

            var busyRing = new ProgressRing
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            busyRing.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
            // The ring spins only while IsBusy is true.
            busyRing.Bind(ProgressRing.IsActiveProperty, new Binding("IsBusy"));
            panel.Children.Add(busyRing);

            return panel;
        }

        /// <summary>
        /// Places a label in column 0 of the given row. textPath is a binding path resolved against
        /// the data context, not literal text. The 8 px top margin matches the address control's
        /// margin, so the label lines up with it.
        /// </summary>
        private static TextBlock CreateParameterLabel(int row, string textPath)
        {
            var label = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 12
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            label.Bind(TextBlock.TextProperty, new Binding(textPath));
            return label;
        }
    }
}
