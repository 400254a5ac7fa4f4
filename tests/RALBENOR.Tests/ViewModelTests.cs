using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Models;
using Xunit;

namespace RALBENOR.Tests;

public class ViewModelTests
{
    private static Node Fixture(string name, bool free) => new(name) { Name = name, Active = free };

    [Fact]
    public void FixtureBrowser_search_keeps_the_matching_fixtures_and_reports_an_empty_result()
    {
        var browser = new FixtureBrowserViewModel("Mode", "Search", "Search tip",
            [Fixture("Spot 150", true), Fixture("Wash 300", true), Fixture("Beam 7R", false)]);

        browser.ApplyFilter("wash");
        Assert.Equal(["Wash 300"], browser.Nodes.Select(n => n.Name));
        Assert.False(browser.HasNoSearchResults);

        browser.ApplyFilter("zzz");
        Assert.Empty(browser.Nodes);
        Assert.True(browser.HasNoSearchResults);

        browser.ApplyFilter(null);
        Assert.Equal(3, browser.Nodes.Count);
    }

    [Fact]
    public void FixtureBrowser_marks_the_free_and_premium_groups_only_when_unfiltered()
    {
        var nodes = new[] { Fixture("Spot 150", true), Fixture("Wash 300", true), Fixture("Beam 7R", false) };
        var browser = new FixtureBrowserViewModel("Mode", "Search", "Search tip", nodes);

        // Two free (licensed) fixtures open the list; the first locked one starts the premium group.
        Assert.True(nodes[0].ShowGroupHeader);
        Assert.Equal("2", nodes[0].GroupHeaderCount);
        Assert.True(nodes[2].ShowGroupHeader);
        Assert.True(nodes[2].GroupHeaderIsPremium);

        browser.ApplyFilter("beam");
        Assert.All(nodes, n => Assert.False(n.ShowGroupHeader));
    }

    [Fact]
    public void Notification_toast_runs_its_primary_action_then_dismisses_itself()
    {
        var time = new HistoricalScheduler();
        var ran = false;
        var dismissed = false;
        using var toast = new NotificationItemViewModel("Saved", "Show saved", NotificationLevel.Success,
            TimeSpan.FromSeconds(5), [new NotificationAction("Open", () => ran = true, IsPrimary: true)], time,
            postAfterPaint: action => action());
        toast.DismissRequested.Subscribe(_ => dismissed = true);

        toast.OpenCommand.Execute().Subscribe();

        Assert.True(ran);
        Assert.True(dismissed);
    }

    [Fact]
    public void Notification_toast_expires_and_an_update_restarts_its_timer()
    {
        var time = new HistoricalScheduler();
        var dismissed = false;
        using var toast = new NotificationItemViewModel("Device", "Connected", NotificationLevel.Information,
            TimeSpan.FromSeconds(5), [], time);
        toast.DismissRequested.Subscribe(_ => dismissed = true);

        time.AdvanceBy(TimeSpan.FromSeconds(4));
        toast.Update("Device", "Still connected", NotificationLevel.Information, TimeSpan.FromSeconds(5), []);
        time.AdvanceBy(TimeSpan.FromSeconds(4));
        Assert.False(dismissed);

        time.AdvanceBy(TimeSpan.FromSeconds(2));
        Assert.True(dismissed);
        Assert.Equal("Still connected", toast.Message);
    }
}
