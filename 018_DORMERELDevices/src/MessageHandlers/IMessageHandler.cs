using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public interface IMessageHandler
{
    /// <summary>
    ///     Handles the given message from an unknown source.
    /// </summary>
    /// <param name="message">The message to handle.</param>
    void HandleMessage(byte[] message);

    /// <summary>
    ///     Specifies whether the message handler is handling a set message type; messages that are good to deserialize.
    /// </summary>
    bool MessageReady { get; set; }

    /// <summary>
    ///     Gets the filter used to filter messages in the stream.
    /// </summary>
    IMessageFilter Filter { get; }
}
