/*
 * Lets the user pick a DMX address for a fixture, relaying the view model's address changes to
 * callers through DmxAddressChanged. The parameterised constructor builds the view model from the
 * fixture details and sets it as DataContext. OK, Cancel or Enter raises the matching event and
 * then closes the window, while Escape only closes it.
 */
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Dialogs
{
    public partial class ChooseDmxAddressDialog : Window,IAvaloniaDialogWindowSizeWorkaround
    {
        public delegate void OkPressedHandler();
        public delegate void DmxAddressChangedHandler(DmxAddress address);
        public delegate void CancelPressedHandler();
        public event OkPressedHandler OkPressed;
        public event CancelPressedHandler CancelPressed;
        public event DmxAddressChangedHandler DmxAddressChanged;// Fires when a Dmxaddress is selected in the combobox

        public double HardcodedHeight { get { return 200; } }
        public double HardcodedWidth { get { return 320; } }

        public ChooseDmxAddressDialog()
        {
            InitializeComponent();
            // Lookups must follow InitializeComponent because the named buttons exist only once
            // the XAML is loaded.
            var NotifyOkButton = this.FindControl<RalbenorButton>("OkButton");
            NotifyOkButton.Click += NotifyOkButton_Click;
            var NotifyCancelButton = this.FindControl<RalbenorButton>("CancelButton");
            NotifyCancelButton.Click += NotifyCancelButton_Click;

            this.FixWindowPositionWorkaround();
        }

        /// <summary>
        /// Chaining to this() loads the XAML and wires the buttons before the view model is created
        /// and bound.
        /// </summary>
        public ChooseDmxAddressDialog(string title, string outputMessage, string fixtureName, int fixtureSize, int start,
            List<int> indexes) : this()
        {
            var viewModel = new ChooseDmxAddressDialogModelView(title, outputMessage, fixtureName, fixtureSize, start,
                indexes);
            // Forwarding the view model's event lets callers subscribe to the window alone.
            viewModel.OnDmxAddressChanged += ViewModel_OnDmxAddressChanged;
            DataContext = viewModel;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void keyDownEventHandler(object sender, KeyEventArgs e)
        {
            //ENTER PRESSED, acts as OK
            if (e.Key == Key.Enter)
            {
                // The event is raised before Close, so listeners run while the window is still
                // open.
                OkPressed?.Invoke();
                Close();
                // Marking the key handled stops the routed event from reaching other handlers.
                e.Handled = true;
            }
            //ESC PRESSED, closes without notifying
            else if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void ViewModel_OnDmxAddressChanged(DmxAddress address)
        {
            DmxAddressChanged?.Invoke(address);
        }

        private void NotifyCancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // The event is raised before closing, as with OK.
            CancelPressed?.Invoke();
            Close();
        }

        private void NotifyOkButton_Click(object? sender, RoutedEventArgs e)
        {
            OkPressed?.Invoke();
            Close();
        }

    }
}
