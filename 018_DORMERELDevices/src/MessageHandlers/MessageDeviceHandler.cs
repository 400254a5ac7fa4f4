/*
 * Base class for handlers that turn raw device bytes into a typed message. A derived class
 * implements HandleMessage and calls OnNewMessageArrived with its result, which stores it, sets
 * MessageReady and raises NewMessageArrived. Reset sets MessageReady back to false and clears the
 * stored message.
 */
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// Message handler for the device where callback can be specified. (Do NOT use any EEP)
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class MessageDeviceHandler<T> : IMessageDeviceHandler<T>
{
    #region Fields
    private readonly IMessageFilter _filter;
    private bool _messageReady;
    protected T? _lastMessage;
    #endregion Fields

    #region Constructor
    public MessageDeviceHandler(IMessageFilter filter)
    {
        // Guard throws when filter is null, so Filter is never null after construction.
        Guard.IsNotNull(filter);
        _filter = filter;
    }
    #endregion Constructor
    
    #region Events
    public event EventHandler<IMessageDeviceHandler<T>.NewMessageEventArgs>? NewMessageArrived;
    #endregion Events

    #region Properties
    public IMessageFilter Filter => _filter;
    public bool MessageReady { get => _messageReady; set => _messageReady = value; }
    #endregion Properties
    
    #region Methods
    public T GetLastMessage() => _lastMessage;

    public virtual void Reset()
    {
        MessageReady = false;
        _lastMessage = default;
    }

    public abstract void HandleMessage(byte[] message);

    /// <summary>
    /// Fire off the new message handler
    /// </summary>
    /// <param name="message"></param>
    protected void OnNewMessageArrived(T message)
    {
        _lastMessage = message;
        MessageReady = true;
        // A null message is still stored and still sets MessageReady, but subscribers are notified
        // only of non-null values.
        if (message is not null)
        {
            NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<T>.NewMessageEventArgs { Message = message });
        }
    }

    #endregion Methods
}
