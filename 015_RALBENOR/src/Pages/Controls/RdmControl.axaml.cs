namespace RALBENOR.Pages.Controls
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using Avalonia.Styling;
    using RALBENOR.Models;

    public partial class RdmControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the data context must be an RdmDeviceInfo.
        /// </summary>
        public RdmControl()
        {
            // Must run first so the bindings to the data context get wired up.
            this.InitializeComponent();
        }
    }
}
