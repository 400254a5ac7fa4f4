/*
 * Settings window that closes on Escape or its close button and disposes its view model once
 * closed, reporting a fixed 1000 by 900 size through the dialog-size workaround interface.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using System;

namespace RALBENOR.Dialogs
{
    public partial class DmxUsbProMk2SettingsDialog : ReactiveWindow<DmxUsbProMk2SettingsDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
    {

        public double HardcodedHeight
        {
            get
            {
                // The 900 px height, in the units the window-size workaround expects.
                return 900;
            }
        }

        public double HardcodedWidth
        {
            get
            {
                // Same units as the height: 1000 px.
                return 1000;
            }
        }


        public DmxUsbProMk2SettingsDialog()
        {
            InitializeComponent();

            // Runs after the XAML load so the position workaround acts on the loaded window.
            this.FixWindowPositionWorkaround();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void ProManagerDialogWindow_KeyUp(object? sender, KeyEventArgs e)
        {
            // Only Escape is handled; other keys return early, leaving e.Handled false so the
            // event keeps routing.
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        public void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposing here ties the view model's lifetime to this window; the null check skips
            // windows without one.
            ViewModel?.Dispose();
        }
    }
}
