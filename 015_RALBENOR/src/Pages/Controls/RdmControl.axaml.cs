/*
 * Code-behind for an Avalonia user control that adds no logic beyond building itself from its
 * markup.
 */
namespace RALBENOR.Pages.Controls
{
    using global::Avalonia;
    using global::Avalonia.Automation;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Styling;
    using RALBENOR.Models;

    public partial class RdmControl : UserControl
    {
        public RdmControl()
        {
            // Keep this first in the constructor so that children defined in the markup exist
            // before later code uses them.
            this.InitializeComponent();
        }
    }
}
