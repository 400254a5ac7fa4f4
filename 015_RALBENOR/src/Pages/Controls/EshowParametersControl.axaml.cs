#pragma warning disable 1591, 0169, 219, 414, 649, 1573, 1574

namespace RALBENOR.Pages.Controls
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Media.TextFormatting;
    using Avalonia.Styling;
    using RALBENOR.Avalonia.Views.Controls;
    using RALBENOR.Avalonia;
    
    
    public class EshowParametersControl : UserControl
    {
        public EshowParametersControl()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.23.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
