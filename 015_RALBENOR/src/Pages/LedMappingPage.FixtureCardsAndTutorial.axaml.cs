/*
 * Loads the page's XAML and runs its LED mapping tutorial. StartTutorial waits briefly and stops
 * playback. It then builds a navigation context whose callbacks let tutorial steps switch tabs,
 * collapse registered groups and scroll registered elements into view. Finally it passes the steps
 * built with that context and a localization lookup to the tutorial service under the page's id.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using OxyPlot;
using Avalonia.ReactiveUI;
using RALBENOR.ViewModels;
using OxyPlot.Annotations;
using OxyPlot.Series;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{


    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    async Task StartTutorial()
    {
        // Half a second passes before playback is stopped and the tutorial begins.
        await Task.Delay(TimeSpan.FromMilliseconds(500));

        ViewModel?.StopPlayback();

        var navigationContext = new RALBENOR.Avalonia.Tutorial.Definitions.TutorialNavigationContext
        {
            SwitchTabs = (leftTab, rightTab) =>
            {
                // With no view model attached, tab requests are dropped.
                if (ViewModel is null)
                    return;

                // A null index leaves that side's current tab unchanged, so a step can switch just
                // the left tab or just the management tab.
                if (leftTab.HasValue)
                    ViewModel.LeftPanelTabSelectedIndex = leftTab.Value;

                if (rightTab.HasValue)
                    ViewModel.ManagementTabSelectedIndex = rightTab.Value;
            },
            SetGroupCollapsed = (stepId, collapsed) =>
            {
                // Only an RalbenorInteractiveGroup can be collapsed; any other element or an
                // unregistered step id leaves things as they are.
                if (_tutorialService.GetRegisteredElement(stepId) is RALBENOR.Avalonia.Views.RalbenorInteractiveGroup group)
                    group.ShowContent = !collapsed;
            },
            ScrollToElement = (stepId) =>
            {
                // An unregistered step id scrolls nothing.
                if (_tutorialService.GetRegisteredElement(stepId) is { } element)
                    element.BringIntoView();
            }
        };

        var steps = RALBENOR.Avalonia.Tutorial.Definitions.LedMappingTutorialSteps.GetSteps(
            App.Services.GetRequiredService<ILocalizationViewModel>().FindLocalizedStringOrReturnTheKey,
            navigationContext);

        _tutorialService.StartTutorial(
            RALBENOR.Avalonia.Tutorial.Definitions.LedMappingTutorialSteps.PageId,
            steps);
    }
}
