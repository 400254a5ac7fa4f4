using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Pages.Controls;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>
/// The main window's pages and panels over the program's own services and main view model, driven
/// through their views or their view models as the views bind them.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class PageJobsTests
{
    private static Window Show(Control content)
    {
        var window = new Window { Width = 1400, Height = 900, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static void Press(Control root, string name)
    {
        var button = root.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == name);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void TopBar_TabButtonsOpenTheirPages_AgainReturnsToFaders_AndTheModeSwitchEntersEditAndLive()
    {
        var main = ProgramServices.OpenMain();
        var bar = new NavigationTopBar { DataContext = main };
        var window = Show(bar);
        var previewStopped = 0;
        main.LedMappingPageViewModel.OnPreviewFrameReady = frame => previewStopped += frame is null ? 1 : 0;

        // Each tab button opens its page at the index the window's tab control shows it.
        Press(bar, "TabOutputs");
        Assert.Equal((int)TabsType.Programs, main.TabSelectedIndex);
        Press(bar, "TabOutputConfig");
        Assert.Equal(2, main.TabSelectedIndex);
        // The LED mapping page is tab 4: leaving it stops its preview.
        Press(bar, "TabInsideMix");
        Assert.Equal(4, main.TabSelectedIndex);
        Press(bar, "TabFixtureSetting");
        Assert.Equal((int)TabsType.FxLooks, main.TabSelectedIndex);
        Assert.Equal(1, previewStopped);
        // The open tab's button again goes back to the faders.
        Press(bar, "TabFixtureSetting");
        Assert.Equal((int)TabsType.Faders, main.TabSelectedIndex);

        Press(bar, "EditModeButton");
        Assert.True(main.IsInEditMode);
        Assert.Equal(1.0, bar.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "EditModeButton").Opacity);
        Press(bar, "LiveModeButton");
        Assert.True(main.IsInLiveMode);
        window.Close();
    }
}
