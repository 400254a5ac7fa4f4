/*
 * Builds a user control whose visual content comes entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Pages.Controls
{
    public partial class AppSettingsControl : UserControl
    {
        public AppSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the XAML matching this type and applies it to this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
