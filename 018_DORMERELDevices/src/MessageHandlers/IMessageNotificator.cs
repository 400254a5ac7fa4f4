/*
 * Adds an event for newly arrived messages to IMessageHandler.
 */
using System;
using DORMEREL.Devices;

namespace DORMEREL.Devices.MessageHandlers;

public interface IMessageNotificator : IMessageHandler
{
    event EventHandler<DeviceMessageEventArgs> NewMessageArrived;
}
