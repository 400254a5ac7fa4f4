using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
#pragma warning disable 219, 414, 649, 1591, 0169

namespace RALBENOR.Dialogs
{
    public class RemoteControlSettingsPageView : global::Avalonia.Controls.UserControl
    {
        public RemoteControlSettingsPageView()
        {
            // Loads the paired AXAML, which builds the DMX tab and binds its view to the Dmx
            // property of the RemoteControlSettingsPageViewModel data context.
            InitializeComponent();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.23.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
