using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class MessageNotificator : IMessageNotificator
{
    #region Fields
    private readonly IMessageFilter _filter;
    private bool _messageReady;
    #endregion Fields

    #region Constructor
    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="filter"></param>
    public MessageNotificator(IMessageFilter filter)
    {
        // A null filter fails at construction rather than on the first message.
        Guard.IsNotNull(filter);
        _filter = filter;
    }
    #endregion Constructor
    #region Properties

    public IMessageFilter Filter => _filter;
    public bool MessageReady { get => _messageReady; set => _messageReady = value; }
    #endregion Properties
    
    #region Events
    /// <summary>
    /// Subscribe/Unsubscribe the new message arrival handler.
    /// </summary>
    public event EventHandler<DeviceMessageEventArgs>? NewMessageArrived;
    #endregion Events
    #region Methods
    /// <summary>
    /// Implementation of the new message handler method where the filter is invoked and
    /// a whole byte[] answer
    /// </summary>
    /// <param name="message"></param>
    public void HandleMessage(byte[] message)
    {
        // Only presence matters here; the located range is ignored and listeners receive the whole
        // buffer.
        var index = Filter.FindMessage(message);
        // if answer is found fire off the event handler
        if (index != DeviceConstants.InvalidIndexes)
        {
            // Listeners run before MessageReady is set, so a handler that reads MessageReady sees
            // the earlier value. Nothing here clears the flag; callers reset it by hand.
            NewMessageArrived?.Invoke(this, new DeviceMessageEventArgs { Message = message });
            MessageReady = true;
        }
    }
    #endregion Methods
}
