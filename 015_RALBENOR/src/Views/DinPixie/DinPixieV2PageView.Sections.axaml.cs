/*
 * Loads the page's user control from its XAML and provides helpers for section visuals: a text
 * label bound to a section's name and a data template that builds content for each
 * DinPixieV2SectionViewModel.
 */
using Avalonia.Controls;
using RALBENOR.ViewModels.DinPixie;
using Avalonia.Markup.Xaml;
using RALBENOR.Output.OPC;
using Avalonia.Interactivity;
using RALBENOR.ViewModels.DinPixieV2;
using RALBENOR.Avalonia.Views.Patching;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data;
using RALBENOR.Data.Tables;
using RalvoVo.Commands;
using Avalonia.Platform.Storage;
using RALBENOR.Utils.Helpers;
using DeviceId;
using RALBENOR.Utils.CloudModels;
using RALBENOR.Hal.Managers;
using Avalonia.Data.Converters;
using RALBENOR.Output.DinPixieV2;
using RALBENOR.Output;
using RALBENOR.Avalonia.Common;
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls.Templates;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2PageView : UserControl
{

    public DinPixieV2PageView()
    {
        // Loads the markup paired with this class so its declared controls are created.
        AvaloniaXamlLoader.Load(this);
    }

    private static TextBlock CreateSectionLabel()
    {
        // The binding has no explicit source, so Name resolves against the label's DataContext.
        return new TextBlock
        {
            Margin = new Thickness(2),
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
    }

    private static IDataTemplate CreateSectionTemplate()
    {
        // The lambda ignores both the section item and the name scope, so the content is built the
        // same way for every section.
        return new FuncDataTemplate<DinPixieV2SectionViewModel>((section, _) => CreateSectionContent());
    }
}
