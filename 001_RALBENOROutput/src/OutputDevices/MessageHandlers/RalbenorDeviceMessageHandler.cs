/*
 * Takes raw messages already framed by its filter, deserializes them, and keeps only those whose
 * payload type matches the response given at construction. A match is announced through
 * NewMessageArrived, then stored as the last message and flagged through MessageReady until Reset
 * clears the flag.
 */
using RALBENOR.Output.OutputDevices.MessageFilters;
using DORMEREL.Devices.MessageFilters;
using System;
using DeviceApi;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.OutputDevices.MessageHandlers
{
    public sealed class RalbenorDeviceMessageHandler : IMessageDeviceHandler<MessageFromDevice>
    {

        public IMessageFilter Filter { get; } = new RalbenorDeviceMessageFilter();


        #region New message arrived

        ResponseBody _expectedResponse;

        MessageFromDevice _message;

        public RalbenorDeviceMessageHandler(ResponseBody expectedResponse)
        {
            _expectedResponse = expectedResponse;
        }

        public bool MessageReady { get; set; }


        public event EventHandler<IMessageDeviceHandler<MessageFromDevice>.NewMessageEventArgs>
            NewMessageArrived;


        public MessageFromDevice GetLastMessage()
        {
            return _message;
        }


        public void HandleMessage(byte[] message)
        {
            var deserializedMessage = RalbenorDeviceUtils.DeserializeMessage(message);

            // A non-matching payload leaves both the stored message and MessageReady untouched.
            if (_expectedResponse != deserializedMessage.PayloadType)
            {
                return;
            }

            var args = new IMessageDeviceHandler<MessageFromDevice>.NewMessageEventArgs
            {
                Message = deserializedMessage
            };

            // Subscribers run before _message and MessageReady are updated, so calling
            // GetLastMessage inside a handler still returns the previous match.
            NewMessageArrived?.Invoke(this, args);

            _message = deserializedMessage;
            MessageReady = true;
        }

        #endregion

        public void Reset()
        {
            // Only the flag is cleared; GetLastMessage keeps returning the last matched message.
            MessageReady = false;
        }
    }
}
