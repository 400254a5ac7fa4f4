/*
 * Untyped handler that passes each message to a callback and then marks itself ready. The filter
 * is only stored so callers can read it. The ready flag changes only through HandleMessage or by
 * assigning MessageReady directly.
 */
using System;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public class DeviceMessageHandler : IMessageHandler
{
    private readonly IMessageFilter _messageFilter;
    private readonly Action<byte[]> _hander;
    private bool _ready;

    public DeviceMessageHandler(IMessageFilter messageFilter, Action<byte[]> hander)
    {
        _messageFilter = messageFilter ?? throw new ArgumentNullException(nameof(messageFilter));
        _hander = hander ?? throw new ArgumentNullException(nameof(hander));
    }

    public IMessageFilter Filter => _messageFilter;
    private Action<byte[]> Handler => _hander;

    public bool MessageReady
    {
        get => _ready; 
        set
        {
            _ready = value;
        }
    }

    public void HandleMessage(byte[] message)
    {
        // If the callback throws, MessageReady is not set.
        Handler(message);
        MessageReady = true;
    }
}
