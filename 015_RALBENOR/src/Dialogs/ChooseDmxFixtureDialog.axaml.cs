/*
 * Shows a window where the user picks a fixture node from a list of manufacturers and reports the
 * pick through OkPressed. The view model built in the second constructor raises
 * SelectedFixtureChanged, and the window keeps the latest node it reports. Enter or the OK button
 * closes the window and then invokes OkPressed with that node, while Escape or Cancel only closes
 * it.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Dialogs
{
    public partial class ChooseDmxFixtureDialog : Window, RALBENOR.Utils.IAvaloniaDialogWindowSizeWorkaround
    {
        /// <summary>
        /// Fixed dimensions required by the dialog size workaround interface.
        /// </summary>
        public double HardcodedHeight => 500f;

        public double HardcodedWidth => 700f;

        /// <summary>
        /// Stays null until the view model reports a pick, so OkPressed can receive null.
        /// </summary>
        private Node selectedFixture;

        public delegate void OkPressedHandler(Node node);
        public event OkPressedHandler OkPressed;

        public ChooseDmxFixtureDialog()
        {
            InitializeComponent();
            this.FixWindowPositionWorkaround();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML and button handlers are loaded
        /// before the view model becomes the DataContext.
        /// </summary>
        public ChooseDmxFixtureDialog(string title, string outputMessage, List<Node> manufactures) : this()
        {
            var vm = new ChooseDmxFixtureModelView(title, outputMessage, manufactures);
            vm.SelectedFixtureChanged += selectedFixtureChanged;
            DataContext = vm;
        }

        private void selectedFixtureChanged(Node s)
        {
            this.selectedFixture = s;
        }

        public void keyDownEventHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Close();
                // Listeners are invoked after Close is called, with the stored node.
                OkPressed?.Invoke(this.selectedFixture);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            this.FindControl<RalbenorButton>("OkButton").Click += OkButton_Click;
            this.FindControl<RalbenorButton>("CancelButton").Click += CancelButton_Click;
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Close();
            OkPressed?.Invoke(this.selectedFixture);
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
