/*
 * Places an intro card over a window's root panel and removes it once the user dismisses it. Show
 * turns a page intro into card data, resolving text keys through localization and accents to theme
 * colours. While attached, the overlay catches Escape at the top level. The button, a press on the
 * veil and Escape all call Dismiss, which acts once, raises Dismissed and removes the overlay
 * either at once or after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.PageIntros
{
  /// <summary>
  /// Dimmed card that introduces a page's features. It is dismissed by its
  /// button, a click on the dim veil or Escape; with reduced motion it is
  /// removed at once, otherwise after the exit animation.
  /// </summary>
  public partial class PageIntroOverlay : UserControl
  {
    public event EventHandler? Dismissed;

    /// <summary>
    /// The timer in Dismiss waits this long on the local scheduler before taking the overlay out of
    /// its panel.
    /// </summary>
    private static readonly TimeSpan AutoDismissAfter = TimeSpan.FromMilliseconds(120);

    private readonly IScheduler localScheduler;
    /// <summary>
    /// Kept so the Escape handler is removed from the same element it was added to.
    /// </summary>
    private TopLevel? topLevel;

    public PageIntroOverlay()
      : this(Scheduler.Default, reduceMotion: false)
    {
    }

    private PageIntroOverlay(IScheduler sched, bool reduceMotion)
    {
      localScheduler = sched;
      InitializeComponent();
      if (reduceMotion)
      {
        // Dismiss checks for this class to skip the delayed removal.
        Classes.Add("still");
      }
      this.FindControl<RalbenorButton>("GotItButton")!.Click += (_, _) => Dismiss();
      this.FindControl<Border>("Dim")!.PointerPressed += (_, e) =>
      {
        // Handling the press stops it from bubbling on to the overlay's ancestors.
        e.Handled = true;
        Dismiss();
      };
    }

    public static PageIntroOverlay? Show(
      Window window,
      PageIntro intro,
      ILocalizationViewModel localization,
      IScheduler clock,
      bool reduceMotion)
    {
      // Only a panel can take the overlay as an extra child, so any other window content yields
      // null and nothing is shown.
      if (window.Content is not Panel host)
      {
        return null;
      }
      var overlay = new PageIntroOverlay(clock, reduceMotion)
      {
        DataContext = BuildCard(intro, localization),
        ZIndex = 1000,
      };
      if (host is Grid grid)
      {
        // Spanning every row and column keeps the veil over the whole window; a grid with no rows
        // or columns still gets a span of 1.
        Grid.SetRowSpan(overlay, Math.Max(1, grid.RowDefinitions.Count));
        Grid.SetColumnSpan(overlay, Math.Max(1, grid.ColumnDefinitions.Count));
      }
      host.Children.Add(overlay);
      return overlay;
    }

    private static PageIntroCard BuildCard(PageIntro intro, ILocalizationViewModel loc)
    {
      string L(string key) => loc.FindLocalizedStringOrReturnTheKey(key);
      var rows = intro.Rows
        .Select(r =>
        {
          // Each row gets a solid brush and the same hue at the accent's opacity for the chip;
          // Yellow, for example, gives 0.18.
          var (hue, alpha) = AccentChip(r.Accent);
          return new PageIntroCardRow(
            r.Icon,
            new SolidColorBrush(hue),
            new SolidColorBrush(hue, alpha),
            L(r.TitleKey),
            L(r.BodyKey));
        })
        .ToList();
      return new PageIntroCard(L(intro.TitleKey), rows, L("GotIt"));
    }

    /// <summary>
    /// Any accent outside these three cases throws.
    /// </summary>
    private static (Color Hue, double Alpha) AccentChip(IntroAccent accent) =>
      accent switch
      {
        IntroAccent.Green => (AccentColor("Green.500"), 0.14),
        IntroAccent.Purple => (AccentColor("Purple.500"), 0.14),
        IntroAccent.Yellow => (AccentColor("Yellow.500"), 0.18),
        _ => throw new ArgumentOutOfRangeException(nameof(accent), accent, null),
      };

    /// <summary>
    /// When there is no application, or the resource is missing or not a Color, the colour falls
    /// back to white.
    /// </summary>
    private static Color AccentColor(string resourceKey) =>
      Application.Current?.TryGetResource(
        resourceKey,
        Application.Current.ActualThemeVariant,
        out var value) == true && value is Color hue
          ? hue
          : Colors.White;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);
      topLevel = TopLevel.GetTopLevel(this);
      // Tunnelling from the top level sees Escape before the focused control does, so it works
      // wherever focus is.
      topLevel?.AddHandler(
        InputElement.KeyDownEvent,
        OnHostKeyDown,
        RoutingStrategies.Tunnel,
        handledEventsToo: false);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
      topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnHostKeyDown);
      topLevel = null;
      base.OnDetachedFromVisualTree(e);
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
    {
      if (e.Key != Key.Escape)
      {
        return;
      }
      e.Handled = true;
      Dismiss();
    }

    private void Dismiss()
    {
      // The "leaving" class keeps a second trigger from acting again.
      if (Classes.Contains("leaving") || Parent is not Panel host)
      {
        return;
      }
      Classes.Add("leaving");
      // Removing the handler now stops Escape from acting during the exit delay.
      topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnHostKeyDown);
      Dismissed?.Invoke(this, EventArgs.Empty);
      if (Classes.Contains("still"))
      {
        host.Children.Remove(this);
        return;
      }
      // The timer fires on the local scheduler, so removal is moved to the main thread scheduler
      // before the panel's children change.
      Observable.Timer(AutoDismissAfter, localScheduler)
        .ObserveOn(RxApp.MainThreadScheduler)
        .Subscribe(_ => host.Children.Remove(this));
    }
  }
}
