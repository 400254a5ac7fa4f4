using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RALBENOR.Pages;
using RALBENOR.ViewModels;
using RALBENOR.Views;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The pages of 015 shown with their view models, as the program's content hosts show them.</summary>
public class PagesTests
{
    private static Window Show(object content)
    {
        var window = new Window { Width = 800, Height = 600, Content = content };
        window.DataTemplates.Add(new ViewLocator());
        window.Show();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Find<T>(Control root, string automationId) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => AutomationProperties.GetAutomationId(c) == automationId);

    [AvaloniaFact]
    public void ViewModelShownAsContent_GetsItsPageThroughTheViewLocator_AndEditsTheAddress()
    {
        var vm = new Ipv4AddressControlViewModel();
        vm.ParseIpAddress("127.0.0.1");
        var window = Show(vm);

        var page = window.GetLogicalDescendants().OfType<Ipv4AddressControl>().Single();
        Assert.Same(vm, page.DataContext);
        var lastByte = Find<NumericUpDown>(page, "Ipv4.Byte3");
        Assert.Equal(1m, lastByte.Value);

        lastByte.Value = 2;
        Assert.Equal("127.0.0.2", vm.IpAddress);
    }

    [AvaloniaFact]
    public void ViewLocator_MatchesOnlyViewModelsThatHaveAView()
    {
        var locator = new ViewLocator();

        Assert.True(locator.Match(new Ipv4AddressControlViewModel()));
        Assert.IsType<Ipv4AddressControl>(locator.Build(new Ipv4AddressControlViewModel()));
        Assert.False(locator.Match(new object()));
        Assert.False(locator.Match(null));
        Assert.Null(locator.Build("not a view model"));
    }
}
