/*
 * Previews and performs universe bindings while items are dragged onto the universe entries of an
 * Avalonia ItemsControl. Drag-over reads the drag payload, asks the page view model for candidate
 * universes and sets Preview on every universe from that answer. Drop reads the payload the same
 * way and calls the matching bind method. Drag events also feed a throttled subject, observed on
 * the main thread, that clears previews only once dragging has settled outside. OnAttached wires
 * the handlers and the subscription, and OnDetaching removes them.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Universe;
using RALBENOR.ViewModels;

namespace RALBENOR.Behaviors;

public sealed class UniversesBindingBehavior: Behavior<ItemsControl>
{
  public static readonly StyledProperty<DevicesPageViewModel> DevicesPageViewModelProperty =
      AvaloniaProperty.Register<UniversesBindingBehavior, DevicesPageViewModel>(nameof(DevicesPageViewModel), default, true);

  public DevicesPageViewModel DevicesPageViewModel
  {
    get => GetValue(DevicesPageViewModelProperty);

    set => SetValue(DevicesPageViewModelProperty, value);
  }

  /// <summary>
  /// Starts as Disposable.Empty so OnAttached can dispose it unconditionally before subscribing
  /// again.
  /// </summary>
  private IDisposable _disposable = Disposable.Empty;

  /// <summary>
  /// Receives true on drag-over and false on drag-leave. Throttle passes on only the last value
  /// after a quiet period, so a leave followed quickly by another drag-over clears nothing.
  /// </summary>
  private readonly Subject<bool> _pointerOver = new Subject<bool>();

  private void OnDragLeave(object sender, DragEventArgs e)
  {
    _pointerOver.OnNext(false);
  }

  private void OnDragOver(object sender, DragEventArgs e)
  {
    _pointerOver.OnNext(true);

    var devicesPageViewModel = DevicesPageViewModel;

    if (devicesPageViewModel == null) return;

    RalbenorUniverseDescription[] candidates;

    // Only elements whose DataContext is a universe description count as targets. Other elements
    // leave the event unhandled and the previews unchanged.
    if (e.Source is not Control control || control.DataContext is not RalbenorUniverseDescription universe)
      return;

    // Payload keys are tried in a fixed order: device list item, then rebind card, then universe
    // descriptions. The first match wins, and an unknown payload gives no candidates, so every
    // preview is cleared.
    switch (e.Data.Get(ConstStrings.DeviceListItemViewModel))
    {
      case IDeviceListItemViewModel device: candidates = devicesPageViewModel.GetBindingUniverseCandidates(universe, device);
        break;

      default:
        switch (e.Data.Get(nameof(DeviceUniverseRebindDescription)))
        {
          // A rebind card moves its one binding, so the universe under it is the one candidate.
          case DeviceUniverseRebindDescription _: candidates = devicesPageViewModel.GetBindingUniverseCandidates(universe, 1);
            break;

          default:
            switch (e.Data.Get(ConstStrings.UniverseDescriptions))
            {
              case OutputUniverseDescriptions outputPort: candidates = devicesPageViewModel.GetBindingUniverseCandidates(universe, outputPort);
                break;

              default: candidates = Array.Empty<RalbenorUniverseDescription>();
                break;
            }

            break;
        }

        break;
    }

    e.Handled = true;

    // Every universe is written, with true only for those found in candidates by default equality.
    foreach (var existingUniverse in devicesPageViewModel.Universes)
    {
      existingUniverse.Preview = candidates.Contains(existingUniverse);
    }
  }

  private void OnDrop(object sender, DragEventArgs e)
  {
    var devicesPageViewModel = DevicesPageViewModel;

    if (devicesPageViewModel == null) return;

    if (e.Source is not Control control || control.DataContext is not RalbenorUniverseDescription universe)
      return;

    // Checks the same keys in the same order as drag-over, with one more key checked last. Each
    // match calls the bind method for that payload type.
    switch (e.Data.Get(ConstStrings.DeviceListItemViewModel))
    {
      case IDeviceListItemViewModel device: devicesPageViewModel.BindFromUniverse(universe, device);
        break;
      default:

        switch (e.Data.Get(nameof(DeviceUniverseRebindDescription)))
        {
          case DeviceUniverseRebindDescription card: devicesPageViewModel.BindToUniverse(universe, card);
            break;

          default:
            switch (e.Data.Get(ConstStrings.UniverseDescriptions))
            {
              case OutputUniverseDescriptions outputPort: devicesPageViewModel.BindFromUniverse(universe, outputPort);
                break;

              default:
                if (e.Data.Get(nameof(SelectableDeviceOutputUniverseDescription)) is SelectableDeviceOutputUniverseDescription cardPortIndex)
                {
                  devicesPageViewModel.BindToUniverse(universe, cardPortIndex);
                }

                break;
            }

            break;
        }

        break;
    }

    e.Handled = true;

    // Clears previews at once instead of waiting for the throttled false.
    OnPointerMoved(false);
  }

  protected override void OnAttached()
  {
    base.OnAttached();

    if (AssociatedObject is not ItemsControl itemsControl)
      return;

    itemsControl.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Bubble);
    itemsControl.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble);
    itemsControl.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble);

    // The interval is chosen once, at attach time. If the view model is not yet set, 100 ms is
    // used.
    var throttle = DevicesPageViewModel is not null ? RALBENOR.Data.AppConstraints.UserInteractionThrottle : TimeSpan.FromMilliseconds(100);
    _disposable.Dispose();
    // Throttle emits on a timer, so ObserveOn moves the Preview changes back to the UI thread.
    _disposable = _pointerOver.Throttle(throttle).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(OnPointerMoved);
  }

  /// <summary>
  /// True values are dropped, so only a settled false clears the previews.
  /// </summary>
  private void OnPointerMoved(bool flag)
  {
    if (!flag)
    {
      OnPointerMoved();
    }
  }

  private void OnPointerMoved()
  {
    if (DevicesPageViewModel is { } devicesPageViewModel)
    {
      foreach (var existingUniverse in devicesPageViewModel.Universes)
      {
        existingUniverse.Preview = false;
      }
    }
  }

  protected override void OnDetaching()
  {
    base.OnDetaching();

    if (AssociatedObject is not ItemsControl itemsControl)
      return;

    itemsControl.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);
    itemsControl.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
    itemsControl.RemoveHandler(DragDrop.DropEvent, OnDrop);

    _disposable.Dispose();
  }
}
