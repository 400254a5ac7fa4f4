using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Platform;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels;

namespace RALBENOR.PageIntros;

/// <summary>
/// Decides when a page intro popup is shown: on a tab's first visit, after the startup popups have been cleared.
/// The intro is shown through <see cref="PageIntroOverlay"/> inside the window. While another owned window is
/// visible, it waits until that window closes.
/// </summary>
public sealed class PageIntroPresenter
{
    private readonly IAppSettings settings;
    private readonly ILocalizationViewModel localization;
    private readonly IScheduler clock;
    private readonly IReadOnlyList<PageIntro> library;
    private readonly IMotionPreference motion;
    private readonly SerialDisposable pageTracking = new SerialDisposable();
    private Window? window;
    private TabsType current;
    private bool startUpCleared;
    private Window? owner;
    private PageIntroOverlay? overlay;

    /// <param name="motion">The OS motion preference.</param>
    /// <param name="intros">The intros to use; defaults to all registered intros.</param>
    public PageIntroPresenter(IAppSettings settings, ILocalizationViewModel localization, IScheduler clock, IMotionPreference motion,
        IReadOnlyList<PageIntro>? intros = null)
    {
        this.motion = motion;
        this.settings = settings;
        this.localization = localization;
        this.clock = clock;
        this.library = intros ?? PageIntroRegistry.All;
    }

    /// <summary>
    /// Attaches to the window and the page stream: waits for the startup popups to finish, tracks the current tab,
    /// and shows an intro on a tab's first visit.
    /// </summary>
    /// <returns>A handle that stops the tab tracking when disposed.</returns>
    public IDisposable Attach(Window window, IObservable<TabsType> pages, Task startupPopups)
    {
        this.window = window;

        if (!Enabled())
        {
            return Disposable.Empty;
        }

        // Runs off the UI thread once the startup popups finish, faulted or cancelled alike; the
        // state change and the show are posted back to the UI thread.
        startupPopups.ContinueWith(
            _ => Dispatcher.UIThread.Post(() =>
            {
                startUpCleared = true;
                ShowIfEligible();
            }),
            TaskScheduler.Default);

        pageTracking.Disposable = pages.Subscribe(page =>
        {
            current = page;
            ShowIfEligible();
        });
        return pageTracking;
    }

    /// <summary>
    /// True while tutorials are on and at least one intro is unseen; when false, Attach subscribes
    /// to nothing and returns an empty handle.
    /// </summary>
    private bool Enabled() => !settings.TutorialSettings.DontShowTutorials && library.Any(l => !settings.CheckMessageShown(l.Id));

    /// <summary>The intro that would be shown on this page, or null when tutorials are switched off or all were seen.</summary>
    public PageIntro? Eligible(TabsType page) =>
        settings.TutorialSettings.DontShowTutorials
            ? null
            // the last wins, as the later added intro is the more advanced version for the page
            : library.LastOrDefault(l => l.Page == page && !settings.CheckMessageShown(l.Id));

    private void ShowIfEligible()
    {
        // Only one overlay at a time; a tab change while one is open is picked up again when it is
        // dismissed.
        if (window is null || !startUpCleared || overlay is not null)
        {
            return;
        }

        PageIntro? intro = Eligible(current);
        if (intro is null)
        {
            return;
        }

        // Owned windows come first, and only the first visible one is watched; when it closes the
        // check runs again and may find the next.
        Window? legacy = window.OwnedWindows.FirstOrDefault(w => w.IsVisible);
        if (legacy is not null)
        {
            // another owned window is open: try again once it has closed
            if (owner is null)
            {
                owner = legacy;
                legacy.Closed += OnLegacyClosed;
            }

            return;
        }

        // mark every unseen intro of this page as seen
        foreach (var l in library.Where(l => l.Page == current && !settings.CheckMessageShown(l.Id)))
        {
            settings.SetMessageShown(l.Id);
        }

        // Saved before the overlay opens, so the intro counts as seen even if the app exits while
        // it is up.
        settings.Save();

        Breadcrumbs.Drop("UI", "PageIntro.Shown", intro.Id);

        // Checked after marking: if this page held the last unseen intros, the page subscription
        // is replaced and disposed while the overlay still opens.
        if (!Enabled())
        {
            // nothing left to show: stop tracking the pages
            pageTracking.Disposable = Disposable.Empty;
        }

        Show(intro);
    }

    /// <summary>
    /// Shows the given intro whether or not it was seen, and records nothing.
    /// </summary>
    public void Preview(PageIntro intro)
    {
        if (window is not null && overlay is null)
        {
            Show(intro);
        }
    }

    private void Show(PageIntro intro)
    {
        // Show may return null, which leaves no overlay in place and lets the next check try
        // again.
        overlay = PageIntroOverlay.Show(window!, intro, localization, clock, motion.ReduceMotion);
        if (overlay is not null)
        {
            overlay.Dismissed += OnOverlayDismissed;
        }
    }

    private void OnOverlayDismissed(object? sender, EventArgs e)
    {
        if (overlay is not null)
        {
            overlay.Dismissed -= OnOverlayDismissed;
        }

        overlay = null;
        ShowIfEligible();
    }

    private void OnLegacyClosed(object? sender, EventArgs e)
    {
        if (owner is not null)
        {
            owner.Closed -= OnLegacyClosed;
        }

        owner = null;
        ShowIfEligible();
    }

    /// <summary>Marks all intros as seen on a fresh install, so a new user is not shown the existing intros.</summary>
    public static void MarkAllSeenOnFreshInstall(IAppSettings settings, IReadOnlyList<PageIntro>? intros = null)
    {
        if (!settings.IsFirstLaunch)
        {
            return;
        }

        foreach (PageIntro l in intros ?? PageIntroRegistry.All)
        {
            if (!settings.CheckMessageShown(l.Id))
            {
                // Added straight to ShownMessages without Save; the caller is left to persist it.
                settings.Preferences.ShownMessages.Add(l.Id);
            }
        }
    }
}
