#pragma warning disable 1591, 0169, 219, 414, 649, 1573, 1574

namespace RALBENOR.Pages.Controls
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Input;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Media;
    using global::Avalonia.Media.TextFormatting;
    using global::Avalonia.Styling;
    using RALBENOR.Avalonia.Views.Controls;
    using RALBENOR.Avalonia;
    
    
    public partial class EshowParametersControl : UserControl
    {
        public EshowParametersControl()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
