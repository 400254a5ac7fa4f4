/*
 * Turns one channel of a footswitch's boolean status array into single-click, double-click and
 * click-and-hold events. Each status change takes this channel's entry, inverts it for normally
 * closed switches, logs it and passes the pressed state to a press-to-event converter. That
 * converter's events are re-raised with this object as sender. Assigning a new footswitch drops
 * the old subscription before subscribing to the new one. Timing settings are passed straight
 * through to the inner converter.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;

namespace RALBENOR.Output.Footswitch;

/// <summary>
///     Manages the status of a footswitch.
/// </summary>
public sealed class FootswitchChannelStatusToClickConverter : IFootswitchChannelStatusToClickConverter, IDisposable
{
    /// <summary>
    ///     Single click.
    /// </summary>
    public event EventHandler? SingleClick;

    /// <summary>
    ///     Double click.
    /// </summary>
    public event EventHandler? DoubleClick;

    /// <summary>
    ///     Click and hold event.
    /// </summary>
    public event EventHandler? ClickAndHold;

    private readonly int _channelIndex;
    private readonly IPressToEventConverter _pressToEventConverter;
    private CompositeDisposable _disposables = new();
    private IFootswitch? _footswitch;
    /// <summary>
    /// Static, so one counter is shared by every instance and numbers their log lines in a single
    /// sequence.
    /// </summary>
    private static int _statusLogCount;
    private FootswitchType _type;

    /// <summary>
    ///     Footswitch channel index.
    /// </summary>
    public int ChannelIndex => _channelIndex;

    /// <summary>
    ///     The footswitch providing updates.
    /// </summary>
    public IFootswitch Footswitch
    {
        get => _footswitch!;
        set
        {
            Guard.IsNotNull(value);
            SetFootswitch(value);
        }
    }

    private void SetFootswitch(IFootswitch footswitch)
    {
        Guard.IsNotNull(footswitch);

        _footswitch = footswitch;

        // The old container is disposed and then replaced, because a disposed CompositeDisposable
        // would immediately dispose any subscription added to it later.
        _disposables.Dispose();
        _disposables = [];

        Initialize();
    }

    private void Initialize()
    {
        var footswitch = _footswitch;
        if (footswitch is null) return;

        // Status arrays too short for this channel are skipped; for example, channel index 2 needs
        // a length of at least 3. ChannelType is read on every event, so changing it applies to
        // later events without resubscribing.
        Observable.FromEventPattern<bool[]>(
                a => footswitch.FootswitchStatusChanged += a,
                a => footswitch.FootswitchStatusChanged -= a)
            .Where(a => a.EventArgs.Length > ChannelIndex)
            .Select(a => a.EventArgs[ChannelIndex])
            .Select(a => ConvertStatus(a, ChannelType))
            .Subscribe(a => _pressToEventConverter.Process(a))
            .DisposeWith(_disposables);
    }

    private static bool ConvertStatus(bool status, FootswitchType type)
    {
        SerilogLogger.Instance.LogDeviceInterop($"{_statusLogCount++} {status} {type}");

        // For a normally closed switch a raw true means released, so the value is inverted to give
        // a uniform pressed flag.
        return type switch
        {
            FootswitchType.NormallyOpen => status,
            FootswitchType.NormallyClosed => !status,
            _ => throw new NotSupportedException($"Not supported: {type}")
        };
    }

    /// <summary>
    ///     Dispose.
    /// </summary>
    public void Dispose()
    {
        // Ends the subscription to the current footswitch's status events.
        _disposables.Dispose();
    }

    /// <summary>
    ///     Foot switch channel type.
    /// </summary>
    public FootswitchType ChannelType
    {
        get => _type;
        set => _type = value;
    }

    /// <summary>
    ///     Double click time.
    /// </summary>
    public TimeSpan DoubleClickTime
    {
        get => _pressToEventConverter.DoubleClickTime;
        set => _pressToEventConverter.DoubleClickTime = value;
    }

    /// <summary>
    ///     Click and hold time.
    /// </summary>
    public TimeSpan ClickAndHoldTime
    {
        get => _pressToEventConverter.ClickAndHoldTime;
        set => _pressToEventConverter.ClickAndHoldTime = value;
    }

    /// <summary>
    ///     Constructor
    /// </summary>
    public FootswitchChannelStatusToClickConverter(int channelIndex, IFootswitch footswitch,
        FootswitchType channelType, TimeSpan clickAndHoldTime, TimeSpan doubleClickTime) : this(channelIndex,
        footswitch, channelType, clickAndHoldTime, doubleClickTime, new PressToEventConverter())
    {
    }

    /// <summary>
    ///     Constructor
    /// </summary>
    public FootswitchChannelStatusToClickConverter(int channelIndex, IFootswitch footswitch,
        FootswitchType channelType, TimeSpan clickAndHoldTime,
        TimeSpan doubleClickTime, IPressToEventConverter pressToEventConverter)
    {
        Guard.IsNotNull(footswitch);
        Guard.IsNotNull(pressToEventConverter);

        _pressToEventConverter = pressToEventConverter;
        // Each handler re-raises the inner converter's event with this instance as sender, keeping
        // the original event arguments.
        _pressToEventConverter.SingleClick += (a, b) => SingleClick?.Invoke(this, b);
        _pressToEventConverter.DoubleClick += (a, b) => DoubleClick?.Invoke(this, b);
        _pressToEventConverter.ClickAndHold += (a, b) => ClickAndHold?.Invoke(this, b);

        _channelIndex = channelIndex;
        _footswitch = footswitch;
        // Type and times are set before SetFootswitch subscribes, so the first status event is
        // already converted with these settings.
        ChannelType = channelType;
        ClickAndHoldTime = clickAndHoldTime;
        DoubleClickTime = doubleClickTime;

        SetFootswitch(_footswitch!);
    }
}
