/*
 * Routes fixture patch and unpatch requests, and tab navigation, to the main window's view model,
 * which is looked up on each call from a late-bound holder. If that view model does not exist yet,
 * every call throws. Patch and unpatch calls made off the UI thread are moved onto it through the
 * dispatcher; calls already on the UI thread go straight through.
 */
using RALBENOR.Data.Services;

using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels;
using RALBENOR.Data;

namespace RALBENOR.Services;

internal sealed class AvaloniaFixturePatcher : IFixturePatcher
{
    public Task PatchAsync(RALBENOR.Data.Fixtures.FixtureRecord fixture)
    {
        var vm = LateBoundServices.MainWindowViewModel
            ?? throw new InvalidOperationException(
                "Cannot patch — MainWindowViewModel has not been created yet. Patching is only available after the main window is up.");
        // CheckAccess is false on worker threads, and InvokeAsync then runs the view-model call on
        // the UI thread, so the returned task follows that call.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => vm.FixturesViewModel.PatchAsync(fixture));
        return vm.FixturesViewModel.PatchAsync(fixture);
    }

    public Task UnpatchAsync(Guid structuralGuid)
    {
        var vm = LateBoundServices.MainWindowViewModel
            ?? throw new InvalidOperationException(
                "Cannot delete — MainWindowViewModel has not been created yet. Deleting is only available after the main window is up.");
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => vm.FixturesViewModel.UnpatchAsync(structuralGuid));
        return vm.FixturesViewModel.UnpatchAsync(structuralGuid);
    }
}

internal sealed class AvaloniaPageNavigator : IPageNavigator
{
    /// <summary>
    /// Unlike the patcher, navigation makes no thread check and calls the view model directly on
    /// the caller's thread.
    /// </summary>
    public void NavigateToTab(TabsType tab, string? subPath = null)
    {
        var vm = LateBoundServices.MainWindowViewModel
            ?? throw new System.InvalidOperationException(
                "Cannot navigate to tab — MainWindowViewModel has not been created yet. Page navigation is only available after the main window is up.");

        vm.NavigateToTab(tab, subPath);
    }
}
