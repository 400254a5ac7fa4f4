/*
 * Maps each action type to one action. SetAction stores or replaces the entry, and GetAction
 * returns it or throws FootswitchActionNotFoundException when the type is missing or maps to null.
 */
using RALBENOR.Data.Footswitch;
using RALBENOR.Exceptions;

namespace RALBENOR.Output.Footswitch;

public sealed class FootswitchActionsContainer : IFootswitchActionsContainer
{
	private readonly IDictionary<RALBENOR.Data.Footswitch.ActionType, IFootswitchAction> _actions = new Dictionary<RALBENOR.Data.Footswitch.ActionType, IFootswitchAction>();

	public IFootswitchAction GetAction(RALBENOR.Data.Footswitch.ActionType actionType)
	{
		if (!_actions.ContainsKey(actionType) || _actions[actionType] == null)
		{
			throw new FootswitchActionNotFoundException(actionType.ToString());
		}
		return _actions[actionType]!;
	}

	public void SetAction(RALBENOR.Data.Footswitch.ActionType actionType, IFootswitchAction action)
	{
		// A second call for the same type overwrites the earlier action.
		_actions[actionType] = action;
	}
}
