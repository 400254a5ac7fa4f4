/*
 * Turns a byte-array handler into a single-byte handler. Each message goes through the inner
 * handler, whose result must be exactly one byte. That byte is stored, marked ready and raised
 * through NewMessageArrived, and Reset clears both the byte and the ready flag.
 */
using System;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class ByteHandler : IMessageDeviceHandler<byte>
{
    private readonly IMessageDeviceHandler<byte[]> _handler;
    private bool _ready;
    private readonly IMessageFilter _filter;
    private byte? _lastMessage;

    public ByteHandler(IMessageDeviceHandler<byte[]> previousHandler)
    {
        Guard.IsNotNull(previousHandler);

        _handler = previousHandler;
        // Uses the inner handler's filter, or falls back to ReturnAllMessageFilter when the inner
        // handler has none.
        _filter = _handler.Filter ?? new ReturnAllMessageFilter();
    }

    private IMessageDeviceHandler<byte[]> Handler => _handler;

    public bool MessageReady
    {
        get => _ready; 
        set
        {
            _ready = value;
        }
    }

    public IMessageFilter Filter => _filter;

    /// <summary>
    /// Throws until a message has been handled, and throws again after Reset.
    /// </summary>
    public byte GetLastMessage()
    {
        if( _lastMessage == null)
        {
            throw new InvalidOperationException("No message available.");
        }
        return _lastMessage.Value;
    }

    public void HandleMessage(byte[] message)
    {
        Handler.HandleMessage(message);
        if (!Handler.MessageReady)
        {
            // If the inner handler did not mark itself ready after handling, the answer is
            // rejected.
            throw new InvalidDeviceAnswerException(message);
        }

        var lastMessage = Handler.GetLastMessage();

        // A null, empty or multi-byte payload is rejected, e.g. {0x01,0x02}.
        if (lastMessage == null || lastMessage.Length != 1)
        {
            throw new InvalidDeviceAnswerException(message);
        }

        _lastMessage = lastMessage[0];
        MessageReady = true;
        NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<byte>.NewMessageEventArgs { Message = lastMessage[0] });
    }

    public void Reset()
    {
        MessageReady = false;
        _lastMessage = null;
    }

    public event EventHandler<IMessageDeviceHandler<byte>.NewMessageEventArgs>? NewMessageArrived;
}
