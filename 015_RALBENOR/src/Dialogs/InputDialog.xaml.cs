/*
 * Collects a non-empty string from the user and reports it through OkPressed, or reports a cancel
 * through CancelPressed. Each constructor with parameters first runs the parameterless one, which
 * finds the controls and wires their handlers. It then sets an InputDialogModelView as DataContext
 * and gives it the text box. The submitted value is read from that view model's InputMessage, not
 * from the text box, so DataContext must be set before OK or Enter is used. Every button closes
 * the window after raising its event.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace RALBENOR.Dialogs
{
    public partial class InputDialog : Window
    {

        private RalbenorButton okButton;
        private RalbenorTextBox inputTextBox;

        public delegate void OkPressedHandler(string inputMessage);
        private event OkPressedHandler okPressed;
        /// <summary>
        /// Exposed through explicit add/remove over a private event so that only this class can
        /// raise it.
        /// </summary>
        public event OkPressedHandler OkPressed
        {
            add { okPressed += value; }
            remove { okPressed -= value; }
        }

        public delegate void CancelPressedHandler();
        private event CancelPressedHandler cancelPressed;
        public event CancelPressedHandler CancelPressed
        {
            add { cancelPressed += value; }
            remove { cancelPressed -= value; }
        }

        public InputDialog()
        {
            InitializeComponent();
            okButton = this.FindControl<RalbenorButton>("OkButton");
            okButton.Click += (_, _) =>
            {
                // The cast expects DataContext to be an InputDialogModelView, as both constructors
                // with parameters set it.
                okPressed?.Invoke(inputMessage: (((DataContext as InputDialogModelView).InputMessage)));
                Close();
            };
            this.FindControl<RalbenorButton>("CloseButton").Click += (_, _) =>
            {
                cancelPressed?.Invoke();
                Close();
            };
            this.FindControl<RalbenorButton>("CancelButton").Click += (_, _) =>
            {
                cancelPressed?.Invoke();
                Close();
            };

            inputTextBox = this.FindControl<RalbenorTextBox>("InputTextBox");
            // This runs on every property change of the text box, so the OK button's state follows
            // Text as the user types.
            inputTextBox.PropertyChanged += (_, _) =>
            {
                // Empty strings are not accepted as valid input for this dialog
                okButton.IsEnabled = !string.IsNullOrEmpty(inputTextBox.Text);
            };
            this.inputTextBox = this.FindControl<RalbenorTextBox>("InputTextBox");
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Focusing on open lets the user type and press Enter at once.
            inputTextBox.Focus();
        }

        /// <param name="title"> Window title</param>
        public InputDialog(string title) : this()
        {
            var viewModelServices = App.Services.GetRequiredService<ViewModelServices>(); //Store the ViewModelServices

            // Only the title is given here; the message and tip start empty.
            DataContext = new InputDialogModelView(viewModelServices, title,
                                                           string.Empty, string.Empty, inputTextBox);
        }

        /// <summary>
        /// StandardInit : Title, inputMessage, inputTip
        /// </summary>
        /// <param name="title">Window title</param>
        /// <param name="inputMessage">inputMessage</param> 
        /// <param name="tip">Tip message</param> 
        public InputDialog(string title, string inputMessage, string tip, string okButtonText="Create") : this()
        {
            ViewModelServices viewModelServices = App.Services.GetRequiredService<ViewModelServices>();
            var dialogModel = new InputDialogModelView(viewModelServices, title, inputMessage,
                                                               tip, inputTextBox, okButtonText);
            DataContext = dialogModel;
        }

        public void keyDownEventHandler(object sender, KeyEventArgs e)
        {
            // Enter submits only when the text is non-empty, matching the OK button's enabled
            // state. It is marked handled even when nothing is submitted.
            if (e.Key == Key.Enter)
            {
                if (!string.IsNullOrEmpty(inputTextBox.Text))
                {
                    okPressed?.Invoke(inputMessage: (((DataContext as InputDialogModelView).InputMessage)));
                    Close();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes the window without raising CancelPressed, unlike the Cancel and
                // Close buttons.
                Close();
                e.Handled = true;
            }
        }
    }
}
