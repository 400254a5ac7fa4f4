/*
 * A dialog window bound to DmxUsbProDialogViewModel that loads its XAML layout, applies a
 * window-position workaround when constructed, closes on Escape or a close button, and disposes
 * its view model after closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using RALBENOR.ViewModels;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Pages.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Serilog;

namespace RALBENOR.Dialogs
{
    public class DmxUsbProDialog : global::Avalonia.ReactiveUI.ReactiveWindow<DmxUsbProDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
    {
        /// <summary>
        /// Fixed size reported through the size-workaround interface: 80 * 6 gives 480 high and 79
        /// * 6 gives 474 wide.
        /// </summary>
        public double HardcodedHeight => 80 * 6;
        public double HardcodedWidth => 79 * 6;


        public DmxUsbProDialog()
        {
            InitializeComponent();
            this.FixWindowPositionWorkaround();
            
        }



        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public  void ProManagerDialogWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // The Escape key event is left unhandled after closing, so other handlers can
                // still receive it.
                e.Handled = false;
            }
        }

        public void CloseButton_Click(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Base close handling runs first, then the view model is disposed; the
            // null-conditional call skips disposal when no view model is set.
            base.OnClosed(e);
            // Clean up the view model and dispose resources
            ViewModel?.Dispose();
        }

    }
}
