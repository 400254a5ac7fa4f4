/*
 * Generic handler that converts each message to T with a function supplied by the caller, keeps
 * the latest value, marks itself ready and raises NewMessageArrived. After Reset, GetLastMessage
 * returns default(T) instead of throwing, unlike ByteHandler.
 */
using System;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class DeviceMessageTypeHandler<T> : IMessageDeviceHandler<T>
{
    private readonly IMessageFilter _messageFilter;
    private bool _ready;
    private readonly Func<byte[], T> _converter;
    private T? _lastMessage;

    public DeviceMessageTypeHandler(IMessageFilter messageFilter, Func<byte[], T> converter)
    {
        _messageFilter = messageFilter ?? throw new ArgumentNullException(nameof(messageFilter));
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
    }

    public IMessageFilter Filter => _messageFilter;

    public bool MessageReady
    {
        get => _ready; 
        set
        {
            _ready = value;
        }
    }

    public Func<byte[], T> Converter => _converter;

    public T GetLastMessage() => _lastMessage!;

    public void Reset()
    {
        MessageReady = false;
        _lastMessage = default(T);
    }

    public void HandleMessage(byte[] message)
    {
        // If the converter throws, the exception propagates before any state changes, so the
        // previous value and flag remain.
        var value = Converter(message);
        _lastMessage = value;
        MessageReady = true;
        NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<T>.NewMessageEventArgs(){Message = value});
    }
    
    public event EventHandler<IMessageDeviceHandler<T>.NewMessageEventArgs>? NewMessageArrived;
}
