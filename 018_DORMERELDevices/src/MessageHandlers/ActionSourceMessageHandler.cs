/*
 * For each received buffer, uses the given filter to find one message and passes that slice,
 * together with its source endpoint, to a callback. A buffer in which the filter reports the
 * invalid index pair is dropped without calling the callback.
 */
using System;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class ActionSourceMessageHandler : ISourceMessageHandler
{
    private readonly IMessageFilter _messageFilter;
    private readonly Action<IDeviceEndpointDescription, byte[]> _action;

    public ActionSourceMessageHandler(IMessageFilter filter, Action<IDeviceEndpointDescription, byte[]> action)
    {
        Guard.IsNotNull(filter);
        Guard.IsNotNull(action);
        _messageFilter = filter;
        _action = action;
    }

    private IMessageFilter MessageFilter => _messageFilter;
    private Action<IDeviceEndpointDescription, byte[]> Action => _action;


    public void Handle(IDeviceEndpointDescription source, byte[] data)
    {
        var (start, end) = MessageFilter.FindMessage(data);
        if ((start, end) != DeviceConstants.InvalidIndexes)
        {
            // end is exclusive, so the callback gets bytes start through end - 1 as a new array.
            var message = data[start..end];
            Action(source, message);
        }
    }
}
