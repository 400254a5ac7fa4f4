/*
 * Watches left-button presses on the attached control and, once the pointer has moved far enough,
 * converts the bound custom fixture into a fixture and starts a copy drag carrying it. A press
 * arms the flags, each move checks the distance and starts at most one drag, and a release or the
 * end of the drag clears them. Before dragging, the fixtures view model from App.Services receives
 * the fixture's name, fader mapping names and id. No drag starts unless Provider and Localization
 * are both set.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Behaviors
{
    // Turns a press+move on a custom fixture into an OS drag
    // carrying a "Fixture" payload.
    public sealed class CustomFixtureDragBehavior : Behavior<Control>
    {
        // Pixels of movement before a press counts as a drag.
        private const double ThresholdPx = 6.0;

        public static readonly StyledProperty<ICustomFixtureProvider?> ProviderProperty =
            AvaloniaProperty.Register<CustomFixtureDragBehavior, ICustomFixtureProvider?>(nameof(Provider));

        public static readonly StyledProperty<ILocalizationViewModel?> LocalizationProperty =
            AvaloniaProperty.Register<CustomFixtureDragBehavior, ILocalizationViewModel?>(nameof(Localization));

        public ICustomFixtureProvider? Provider
        {
            get => GetValue(ProviderProperty);
            set => SetValue(ProviderProperty, value);
        }

        public ILocalizationViewModel? Localization
        {
            get => GetValue(LocalizationProperty);
            set => SetValue(LocalizationProperty, value);
        }

        private Point _pressPoint;
        /// <summary>
        /// Set only by a left-button press and cleared by Reset, so moves without a fresh press
        /// never start a drag.
        /// </summary>
        private bool _armed;
        /// <summary>
        /// Stays true while DoDragDrop is awaited, so moves during the drag return early instead of
        /// starting a second drag.
        /// </summary>
        private bool _dragStarted;

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is null) return;

            // With handledEventsToo false, a press already handled by a child control does not arm
            // a drag.
            AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
                RoutingStrategies.Bubble, handledEventsToo: false);
            AssociatedObject.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
                RoutingStrategies.Bubble, handledEventsToo: false);
            AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
                RoutingStrategies.Bubble, handledEventsToo: false);
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject is not null)
            {
                AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
                AssociatedObject.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
                AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
            }
            base.OnDetaching();
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (AssociatedObject is null) return;
            // Other buttons return here and leave the previous flags unchanged.
            if (!e.GetCurrentPoint(AssociatedObject).Properties.IsLeftButtonPressed) return;

            _pressPoint = e.GetPosition(AssociatedObject);
            _armed = true;
            _dragStarted = false;
        }

        private async void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_armed || _dragStarted || AssociatedObject is null) return;

            // Only items carrying a V2 payload in the DataContext can start a drag.
            if (AssociatedObject.DataContext is not SelectableItem<CustomFixtureV2> { Value: { } v2 }) return;
            if (Provider is null || Localization is null) return;

            var position = e.GetPosition(AssociatedObject);
            // Uses the sum of the X and Y offsets: pressing at (10,10) and moving to (13,12) gives
            // 5, still below 6, while (14,12) gives 6 and starts the drag.
            if (Math.Abs(position.X - _pressPoint.X) + Math.Abs(position.Y - _pressPoint.Y) < ThresholdPx)
                return;

            // Set before the await so that move events arriving during the drag are ignored.
            _dragStarted = true;

            var fixture = Provider.ConvertV2ToFixture(v2, Localization);
            (App.Services.GetService(typeof(IFixturesViewModel)) as IFixturesViewModel)
                ?.OnGetInformation(null, new FixtureInformationEventArgs(fixture.FixtureName,
                    fixture.DisplayFaders.Select(f => f.MappingName).ToArray(), fixture.FixtureId, false));

            var data = new DataObject();
            data.Set("Fixture", fixture);

            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
            // Runs once the drag finishes, whether or not it ended in a drop.
            Reset();
        }

        /// <summary>
        /// Also clears the flags after a press that never became a drag.
        /// </summary>
        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e) => Reset();

        private void Reset()
        {
            _armed = false;
            _dragStarted = false;
        }
    }
}
