/*
 * Turns raw channel changes from one footswitch device into gesture-driven actions on two
 * channels, 0 and 1. UseFootswitch stores the device and rebuilds one click converter per channel.
 * Each converter's SingleClick, DoubleClick and ClickAndHold events are subscribed through Rx into
 * a shared CompositeDisposable and dispatched to the matching per-channel FootswitchListAction.
 * Timing and type settings live in fields, so converters built later pick them up, and live
 * converters receive them at once. ConfigureService sets a channel's type and swaps the
 * container-provided action for each gesture, leaving actions added directly through the Add
 * methods in place.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Footswitch;
using RALBENOR.Utils.Extensions;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Footswitch
{
    /// <summary>
    /// FootswitchService contains actions for footswitch.
    /// </summary>
    internal sealed class FootswitchService : IFootswitchService
    {
        /// <summary>
        /// Holds every event subscription of the current converters; RecreateFootswitchObservers
        /// replaces it rather than clearing it.
        /// </summary>
        private CompositeDisposable Disposables { get; set; } = new();

        /// <summary>
        /// Static, so one number is shared by all instances; it only numbers the single-click log
        /// lines.
        /// </summary>
        private static int Counter = 0;

        /// <summary>
        /// Default timings in milliseconds used when converters are built; the public properties
        /// change them.
        /// </summary>
        private int _footswitchDoubleClickTimeMs = 150;
        private int _footswitchClickAndHoldTimeMs = 250;

        /// <summary>
        /// Kept here so a type set before any device exists is applied when the converters are
        /// created.
        /// </summary>
        private FootswitchType _footswitch0Type;
        private FootswitchType _footswitch1Type;

        /// <summary>
        /// Only keys 0 and 1 exist, so the Add and Remove methods throw KeyNotFoundException for
        /// any other channel index.
        /// </summary>
        private readonly Dictionary<int, FootswitchListAction> SingleClickActions = new()
        {
            { 0, new FootswitchListAction() },
            { 1, new FootswitchListAction() },
        };

        private readonly Dictionary<int, FootswitchListAction> DoubleClickActions = new()
        {
            { 0, new FootswitchListAction() },
            { 1, new FootswitchListAction() },
        };

        private readonly Dictionary<int, FootswitchListAction> ClickAndHoldActions = new()
        {
            { 0, new FootswitchListAction() },
            { 1, new FootswitchListAction() },
        };

        private IFootswitch FootswitchDevice { get; set; }

        /// <inheritdoc/>
        public void UseFootswitch(IFootswitch footswitch)
        {
            // Passing the same device again keeps the current converters and subscriptions; any
            // other device causes a full rebuild.
            if (FootswitchDevice != null && FootswitchDevice.Equals(footswitch))
            {
                return; /* Already using footswitch */
            }

            /* Use footswitch */
            FootswitchDevice = footswitch;
            RecreateFootswitchObservers();
        }

        /// <summary>
        /// Create observers for events of the Footswitch class
        /// </summary>
        private void RecreateFootswitchObservers()
        {
            /* Dispose current subscription */
            Disposables.Dispose();
            // A disposed CompositeDisposable disposes anything added to it later right away, so
            // new subscriptions need a fresh instance.
            Disposables = new CompositeDisposable();

            /* Dispose current FootswitchChannelStatusChangeToClickInterpreter */
            Footswitch0?.Dispose();
            // Old converters are disposed before being replaced; the null-conditional covers the
            // first call, when none exist yet.
            Footswitch1?.Dispose();

            if (FootswitchDevice != null)
            {
                // Converters are built with the current type and timing fields, so settings made
                // before UseFootswitch take effect here.
                Footswitch0 = CreateInterpreter(0, FootswitchDevice, Footswitch0Type);
                Footswitch1 = CreateInterpreter(1, FootswitchDevice, Footswitch1Type);
            }
            else
            {
                // Without a device both converters are null, so the property setters below only
                // store their values.
                Footswitch0 = null;
                Footswitch1 = null;
            }
        }

        /// <summary>
        /// Crate a new interpreter for footswitch
        /// </summary>
        /// <param name="channelIndex"></param>
        /// <param name="footswitch"></param>
        /// <returns></returns>
        private IFootswitchChannelStatusToClickConverter CreateInterpreter(
            int channelIndex,
            IFootswitch footswitch,
            FootswitchType footswitchType)
        {
            /* Create interpreter for one footswitch */
            var footswitchInterpreter = new FootswitchChannelStatusToClickConverter(
                channelIndex,
                footswitch,
                footswitchType,
                TimeSpan.FromMilliseconds(FootswitchClickAndHoldTimeMs),
                TimeSpan.FromMilliseconds(FootswitchDoubleClickTimeMs));

            // Each subscription is added to Disposables, and that is how the next rebuild detaches
            // these handlers from the old converter.
            Observable.FromEventPattern(
                    o => footswitchInterpreter.SingleClick += o,
                    o => footswitchInterpreter.SingleClick -= o)
                .Subscribe(_ => SingleClickHandler(footswitchInterpreter))
                .AddToCompositeDisposable(Disposables);

            // The action task is started and not awaited; unlike the single-click path, no handler
            // here catches or logs its exceptions.
            Observable.FromEventPattern(
                    o => footswitchInterpreter.DoubleClick += o,
                    o => footswitchInterpreter.DoubleClick -= o)
                .Subscribe(_ => DoubleClickActions[footswitchInterpreter.ChannelIndex].ExecuteActionAsync(CancellationToken.None))
                .AddToCompositeDisposable(Disposables);

            Observable.FromEventPattern(
                    o => footswitchInterpreter.ClickAndHold += o,
                    o => footswitchInterpreter.ClickAndHold -= o)
                .Subscribe(_ => ClickAndHoldActions[footswitchInterpreter.ChannelIndex].ExecuteActionAsync(CancellationToken.None))
                .AddToCompositeDisposable(Disposables);

            return footswitchInterpreter;
        }

        /// <summary>
        /// Runs as async void from the Rx subscriber, so this try/catch is what turns exceptions
        /// from the actions into log entries instead of letting them escape.
        /// </summary>
        private async void SingleClickHandler(FootswitchChannelStatusToClickConverter footswitchInterpreter)
        {
            try
            {
                SerilogLogger.Instance.LogDeviceInterop($"{Counter++} SingleClickHander");
                // ChannelIndex picks the list, so converter 0 fires channel 0 actions;
                // ConfigureAwait(false) lets the rest run on any thread.
                await SingleClickActions[footswitchInterpreter.ChannelIndex].ExecuteActionAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SerilogLogger.Instance.LogException(ex);
            }
        }

        /// <inheritdoc/>
        public IFootswitchChannelStatusToClickConverter Footswitch0 { get; private set; }

        /// <inheritdoc/>
        public IFootswitchChannelStatusToClickConverter Footswitch1 { get; private set; }

        /// <inheritdoc/>
        public int FootswitchDoubleClickTimeMs
        {
            get => _footswitchDoubleClickTimeMs;
            set
            {
                // The field is stored first so later converters use it, then live converters get
                // it as a TimeSpan; for example, 150 becomes 150 ms.
                _footswitchDoubleClickTimeMs = value;
                if (Footswitch0 is not null)
                {
                    Footswitch0.DoubleClickTime = TimeSpan.FromMilliseconds(_footswitchDoubleClickTimeMs);
                }
                if (Footswitch1 is not null)
                {
                    Footswitch1.DoubleClickTime = TimeSpan.FromMilliseconds(_footswitchDoubleClickTimeMs);
                }
            }
        }

        /// <inheritdoc/>
        public int FootswitchClickAndHoldTimeMs
        {
            get => _footswitchClickAndHoldTimeMs;
            set
            {
                // Same pattern as the double-click time: the value is stored for later converters
                // and pushed to the live ones.
                _footswitchClickAndHoldTimeMs = value;
                if (Footswitch0 is not null)
                {
                    Footswitch0.ClickAndHoldTime = TimeSpan.FromMilliseconds(_footswitchClickAndHoldTimeMs);
                }
                if (Footswitch1 is not null)
                {
                    Footswitch1.ClickAndHoldTime = TimeSpan.FromMilliseconds(_footswitchClickAndHoldTimeMs);
                }
            }
        }

        /// <inheritdoc/>
        public FootswitchType Footswitch0Type
        {
            get => _footswitch0Type;
            set
            {
                // Stored for later converters and pushed to the channel 0 converter if one exists;
                // channel 1 mirrors this below.
                _footswitch0Type = value;
                if (Footswitch0 != null)
                    Footswitch0.ChannelType = _footswitch0Type;
            }
        }

        /// <inheritdoc/>
        public FootswitchType Footswitch1Type
        {
            get => _footswitch1Type;
            set
            {
                _footswitch1Type = value;
                if (Footswitch1 != null)
                    Footswitch1.ChannelType = _footswitch1Type;
            }
        }

        /// <inheritdoc/>
        public void AddSingleClickAction(int channelIndex, IFootswitchAction action)
        {
            // channelIndex must be 0 or 1; the action joins the list that runs on every single
            // click of that channel.
            SingleClickActions[channelIndex].AddAction(action);
        }

        /// <inheritdoc/>
        public void RemoveSingleClickAction(int channelIndex, IFootswitchAction action)
        {
            // Removing an action that is not in the list leaves the list unchanged.
            SingleClickActions[channelIndex].RemoveAction(action);
        }

        /// <inheritdoc/>
        public void AddDoubleClickAction(int channelIndex, IFootswitchAction action)
        {
            DoubleClickActions[channelIndex].AddAction(action);
        }

        /// <inheritdoc/>
        public void RemoveDoubleClickAction(int channelIndex, IFootswitchAction action)
        {
            DoubleClickActions[channelIndex].RemoveAction(action);
        }

        /// <inheritdoc/>
        public void AddClickAndHoldAction(int channelIndex, IFootswitchAction action)
        {
            ClickAndHoldActions[channelIndex].AddAction(action);
        }

        /// <inheritdoc/>
        public void RemoveClickAndHoldAction(int channelIndex, IFootswitchAction action)
        {
            ClickAndHoldActions[channelIndex].RemoveAction(action);
        }

        /// <inheritdoc/>
        public void ConfigureService(FootswitchConfig config, IFootswitchActionsContainer actionsContainer)
        {
            Guard.IsNotNull(config, nameof(config));
            Guard.IsNotNull(actionsContainer, nameof(actionsContainer));

            int channelIndex = config.ChannelIndex;
            // Only channels 0 and 1 are accepted; any other index throws before any action list is
            // touched.
            switch (channelIndex)
            {
                case 0:
                    Footswitch0Type = config.SelectedType;
                    break;
                case 1:
                    Footswitch1Type = config.SelectedType;
                    break;
                default:
                    // Not supported
                    throw new NotSupportedException($"Not supported channel: {config.ChannelIndex}");
            }

            // Each gesture is handled the same way. For example, SingleClickAction = X on channel
            // 1 removes every container action from channel 1's single-click list and then adds X.
            // Actions added through AddSingleClickAction that did not come from the container
            // remain.
            ConfigureAction(channelIndex, config.SingleClickAction, SingleClickActions, actionsContainer);
            ConfigureAction(channelIndex, config.DoubleClickAction, DoubleClickActions, actionsContainer);
            ConfigureAction(channelIndex, config.ClickAndHoldAction, ClickAndHoldActions, actionsContainer);
        }

        /// <summary>
        /// This method take ActionType, channelIndex, channelActions, actionsContainer and replace actions in actionsContainer and in channelActions
        /// </summary>
        /// <param name="channelIndex"></param>
        /// <param name="actionType"></param>
        /// <param name="channelActions"></param>
        /// <param name="actionsContainer"></param>
        private static void ConfigureAction(
            int channelIndex,
            ActionType actionType,
            IDictionary<int, FootswitchListAction> channelActions,
            IFootswitchActionsContainer actionsContainer)
        {
            /* Remove all actions */
            RemoveAllActionContainerActionsFromChannel(channelIndex, channelActions, actionsContainer);

            /* Add action from action list in action type */
            if (actionType != ActionType.DoNothing)
            {
                // Reached only for types other than DoNothing; with DoNothing the gesture keeps no
                // container action after the removal above.
                var action = actionsContainer.GetAction(actionType);
                channelActions[channelIndex].AddAction(action);
            }
        }

        /// <summary>
        /// Remove all actions of actionsContainer from channelActions
        /// </summary>
        /// <param name="channelIndex"></param>
        /// <param name="channelActions"></param>
        /// <param name="actionsContainer"></param>
        private static void RemoveAllActionContainerActionsFromChannel(
            int channelIndex,
            IDictionary<int, FootswitchListAction> channelActions,
            IFootswitchActionsContainer actionsContainer)
        {
            // Asks the container for the action of every ActionType value and removes each one, so
            // the previously configured action is gone without being tracked.
            foreach (var actionType in Enum.GetValues<ActionType>())
            {
                var actionContainerAction = actionsContainer.GetAction(actionType);

                channelActions[channelIndex].RemoveAction(actionContainerAction);
            }
        }
    }
}
