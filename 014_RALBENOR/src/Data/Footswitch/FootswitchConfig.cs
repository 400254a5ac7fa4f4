/*
 * Holds one footswitch's settings as an immutable record: its type, the action for each of single
 * click, double click and click-and-hold, and a channel index, all set only during initialisation.
 */
namespace RALBENOR.Data.Footswitch;

public record FootswitchConfig
{
    private readonly FootswitchType _selectedType;
    private readonly ActionType _singleClickAction;
    private readonly ActionType _doubleClickAction;
    private readonly ActionType _clickAndHoldAction;
    private readonly int _channelIndex;

    public FootswitchType SelectedType { get => _selectedType; init => _selectedType = value; }

    public ActionType SingleClickAction { get => _singleClickAction; init => _singleClickAction = value; }

    public ActionType DoubleClickAction { get => _doubleClickAction; init => _doubleClickAction = value; }

    public ActionType ClickAndHoldAction { get => _clickAndHoldAction; init => _clickAndHoldAction = value; }

    /// <summary>
    /// No range is checked here, so any int, including a negative one, is stored as given.
    /// </summary>
    public int ChannelIndex { get => _channelIndex; init => _channelIndex = value; }
}
