/*
 * A window that closes itself when its Button control is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RALBENOR.Dialogs
{
    public partial class RalbenorButtonStylePreviewDialog : Window
    {
        public RalbenorButtonStylePreviewDialog()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, which loads the markup that sets Button.
            Button.Click += OnClose;
        }
        private void OnClose(object? sender, RoutedEventArgs e) => Close();
    }
}
