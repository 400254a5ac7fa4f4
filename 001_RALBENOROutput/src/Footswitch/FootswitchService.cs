/*
 * Turns raw footswitch port states into click gestures and runs the actions bound to them, for
 * channels 0 and 1. UseFootswitch attaches a device and rebuilds one click converter per channel.
 * Each converter's single-click, double-click and click-and-hold events are wired to per-channel
 * ActionsContainer lists. Timing and channel-type settings are stored in fields, pushed to the
 * converters that exist now, and read again by converters built later. ConfigureService binds one
 * configured action per gesture to a channel, resolving each action type through an
 * IFootswitchActionsContainer.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.Footswitch;
using RALBENOR.Utils.Extensions;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Fans one gesture out to every action in its list and runs them all at once. The task completes
/// when all of them finish and faults if any fails, and an empty list gives an already completed
/// task. Duplicates run once per entry, and RemoveAction drops only the first match.
/// </summary>
internal sealed class ActionsContainer : IFootswitchAction
{
	private readonly List<IFootswitchAction> _actions = [];

	public void AddAction(IFootswitchAction action)
	{
		_actions.Add(action);
	}

	public void RemoveAction(IFootswitchAction action)
	{
		_actions.Remove(action);
	}

	public Task ExecuteActionAsync(CancellationToken cancellationToken)
	{
		// ToList copies the list, so adding or removing actions while they run does not disturb
		// this enumeration.
		return Task.WhenAll(_actions.ToList().Select(action => action.ExecuteActionAsync(cancellationToken)));
	}
}

internal sealed class FootswitchService : IFootswitchService
{
	private CompositeDisposable _disposable = new();
	private IFootswitch? _footswitch;
	public void UseFootswitch(IFootswitch footswitch)
	{
		// Passing the same device again, as judged by Equals, keeps the current converters and
		// subscriptions. Any other device, the first one included, triggers a rebuild.
		if (_footswitch != null)
		{
			if (_footswitch.Equals(footswitch))
				return;
		}
		_footswitch = footswitch;
		InitFootswitches();
	}

	private void InitFootswitches()
	{
		// Disposing first unsubscribes every gesture handler of the old converters. A new
		// CompositeDisposable is then needed, because a disposed one would dispose anything added
		// to it at once.
		_disposable.Dispose();
		_disposable = new CompositeDisposable();
		_footswitch0?.Dispose();
		_footswitch1?.Dispose();
		if (_footswitch != null)
		{
			// Converters take the current channel types and timing values, so settings made before
			// a device is attached still apply.
			_footswitch0 = CreateFootswitchChannelStatusToClickConverter(0, _footswitch, _channelType0);
			_footswitch1 = CreateFootswitchChannelStatusToClickConverter(1, _footswitch, _channelType1);
		}
		else
		{
			_footswitch0 = null;
			_footswitch1 = null;
		}
	}

	private IFootswitchChannelStatusToClickConverter CreateFootswitchChannelStatusToClickConverter(int channelIndex, IFootswitch footswitch,
		FootswitchType channelType)
	{
		var footswitchChannelConverter = new FootswitchChannelStatusToClickConverter(channelIndex, footswitch, channelType,
			TimeSpan.FromMilliseconds(FootswitchClickAndHoldTimeMs), TimeSpan.FromMilliseconds(FootswitchDoubleClickTimeMs));

		// Single clicks go through a wrapper that logs and catches failures. The double-click and
		// hold handlers start the container's actions directly and discard the returned task.
		Observable
			.FromEventPattern(h => footswitchChannelConverter.SingleClick += h, h => footswitchChannelConverter.SingleClick -= h)
			.Subscribe(_ => ExecuteSingleClickActionAsync(footswitchChannelConverter))
			.AddToCompositeDisposable(_disposable);

		Observable.
			FromEventPattern(h => footswitchChannelConverter.DoubleClick += h, h => footswitchChannelConverter.DoubleClick -= h)
			.Subscribe(_ => _doubleClickActions[footswitchChannelConverter.ChannelIndex].ExecuteActionAsync(CancellationToken.None))
			.AddToCompositeDisposable(_disposable);

		Observable.
			FromEventPattern(h => footswitchChannelConverter.ClickAndHold += h, h => footswitchChannelConverter.ClickAndHold -= h)
			.Subscribe(_ => _clickAndHoldActions[footswitchChannelConverter.ChannelIndex].ExecuteActionAsync(CancellationToken.None))
			.AddToCompositeDisposable(_disposable);

		return footswitchChannelConverter;
	}

	/// <summary>
	/// Static, so the count is shared by every service instance; it only numbers the log lines.
	/// </summary>
	private static int _executeCount;


	/// <summary>
	/// Async void lets the Subscribe callback start it without a task. The catch logs any exception
	/// the actions throw, so none leaves this method.
	/// </summary>
	private async void ExecuteSingleClickActionAsync(FootswitchChannelStatusToClickConverter converter)
	{
		try
		{
			SerilogLogger.Instance.LogDeviceInterop($"{_executeCount++} Execute");
			await _singleClickActions[converter.ChannelIndex].ExecuteActionAsync(CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			SerilogLogger.Instance.LogException(ex);
		}
	}

	private IFootswitchChannelStatusToClickConverter? _footswitch0;
	public IFootswitchChannelStatusToClickConverter? Footswitch0 => _footswitch0;

	private IFootswitchChannelStatusToClickConverter? _footswitch1;
	public IFootswitchChannelStatusToClickConverter? Footswitch1 => _footswitch1;

	/// <summary>
	/// Setting the value re-times the converters that already exist; later converters read the
	/// stored value when they are created. For example, setting 250 makes DoubleClickTime 250 ms on
	/// both channels.
	/// </summary>
	public int FootswitchDoubleClickTimeMs
	{
		get => _footswitchDoubleClickTimeMs;
		set
		{
			_footswitchDoubleClickTimeMs = value;
			if (Footswitch0 != null)
			{
				Footswitch0.DoubleClickTime = TimeSpan.FromMilliseconds(_footswitchDoubleClickTimeMs);
			}
			if (Footswitch1 != null)
			{
				Footswitch1.DoubleClickTime = TimeSpan.FromMilliseconds(_footswitchDoubleClickTimeMs);
			}
		}
	}

	private int _footswitchDoubleClickTimeMs = 119;

	public int FootswitchClickAndHoldTimeMs
	{
		get => _footswitchClickAndHoldTimeMs;
		set
		{
			_footswitchClickAndHoldTimeMs = value;
			if (Footswitch0 != null)
			{
				Footswitch0.ClickAndHoldTime = TimeSpan.FromMilliseconds(_footswitchClickAndHoldTimeMs);
			}
			if (Footswitch1 != null)
			{
				Footswitch1.ClickAndHoldTime = TimeSpan.FromMilliseconds(_footswitchClickAndHoldTimeMs);
			}
		}
	}

	private int _footswitchClickAndHoldTimeMs = 189;

	/// <summary>
	/// One container per channel and gesture exists from the start, for keys 0 and 1 only. Any
	/// other channel index passed to the Add or Remove methods throws KeyNotFoundException.
	/// </summary>
	private readonly Dictionary<int, ActionsContainer> _singleClickActions = new()
	{
		{0, new ActionsContainer() },
		{1, new ActionsContainer() }
	};

	private readonly Dictionary<int, ActionsContainer> _doubleClickActions = new()
	{
		{0, new ActionsContainer() },
		{1, new ActionsContainer() }
	};

	private readonly Dictionary<int, ActionsContainer> _clickAndHoldActions = new()
	{
		{0, new ActionsContainer() },
		{1, new ActionsContainer() }
	};

	private FootswitchType _channelType0;
	private FootswitchType _channelType1;

	/// <summary>
	/// The value is stored even when no device is attached, so InitFootswitches can use it later;
	/// otherwise it also goes to the live converter.
	/// </summary>
	public FootswitchType ChannelType0
	{
		get => _channelType0;
		set
		{
			_channelType0 = value;
			if (Footswitch0 != null)
			{
				Footswitch0.ChannelType = _channelType0;
			}
		}
	}

	public FootswitchType ChannelType1
	{
		get => _channelType1;
		set
		{
			_channelType1 = value;
			if (Footswitch1 != null)
			{
				Footswitch1.ChannelType = _channelType1;
			}
		}
	}

	/// <summary>
	/// Actions added here sit alongside those bound by ConfigureService. A later ConfigureService
	/// call on the same channel removes any of them that the actions container also holds.
	/// </summary>
	public void AddSingleClickAction(int channelIndex, IFootswitchAction action)
	{
		_singleClickActions[channelIndex].AddAction(action);
	}

	public void RemoveSingleClickAction(int channelIndex, IFootswitchAction action)
	{
		_singleClickActions[channelIndex].RemoveAction(action);
	}

	public void AddDoubleClickAction(int channelIndex, IFootswitchAction action)
	{
		_doubleClickActions[channelIndex].AddAction(action);
	}

	public void RemoveDoubleClickAction(int channelIndex, IFootswitchAction action)
	{
		_doubleClickActions[channelIndex].RemoveAction(action);
	}

	public void AddClickAndHoldAction(int channelIndex, IFootswitchAction action)
	{
		_clickAndHoldActions[channelIndex].AddAction(action);
	}

	public void RemoveClickAndHoldAction(int channelIndex, IFootswitchAction action)
	{
		_clickAndHoldActions[channelIndex].RemoveAction(action);
	}

	/// <summary>
	/// The channel type is set before the actions change, and an unsupported index throws before
	/// any action changes. For example, SingleClickAction X on channel 1 clears every
	/// container-known action from channel 1's single-click list and then adds the action for X.
	/// </summary>
	public void ConfigureService(FootswitchConfig config, IFootswitchActionsContainer footswitchActionsContainer)
	{
		Guard.IsNotNull(config);
		Guard.IsNotNull(footswitchActionsContainer);

		var channelIndex = config.ChannelIndex;
		if (channelIndex == 0)
		{
			ChannelType0 = config.SelectedType;
		}
		else if (channelIndex == 1)
		{
			ChannelType1 = config.SelectedType;
		}
		else
		{
			throw new NotSupportedException($"Неподдерживаемый индекс педали {config.ChannelIndex}");

		}
		AssignActionsToChannel(channelIndex, config.SingleClickAction, _singleClickActions, footswitchActionsContainer);
		AssignActionsToChannel(channelIndex, config.DoubleClickAction, _doubleClickActions, footswitchActionsContainer);
		AssignActionsToChannel(channelIndex, config.ClickAndHoldAction, _clickAndHoldActions, footswitchActionsContainer);
	}

	private static void AssignActionsToChannel(int channelIndex, ActionType actionType, IDictionary<int, ActionsContainer> destination,
		IFootswitchActionsContainer footswitchActionsContainer)
	{
		// Clearing first means that applying the same config twice does not add the action twice.
		RemoveExistingActions(channelIndex, destination, footswitchActionsContainer);
		// NoAction leaves the gesture empty and is never added to the list.
		if (actionType != ActionType.NoAction)
		{
			var action = footswitchActionsContainer.GetAction(actionType);
			destination[channelIndex].AddAction(action);
		}
	}

	private static void RemoveExistingActions(int channelIndex, IDictionary<int, ActionsContainer> destination,
		IFootswitchActionsContainer actions)
	{
		// Every enum value, NoAction included, is looked up, so the container needs an entry for
		// each or GetAction throws. Removing an action that is not in the list does nothing.
		var actionTypes = Enum.GetValues<ActionType>();
		for (int i = 0; i < actionTypes.Length; i++)
		{
			ActionType selectedAction = actionTypes[i];
			var action = actions.GetAction(selectedAction);
			destination[channelIndex].RemoveAction(action);
		}
	}
}
