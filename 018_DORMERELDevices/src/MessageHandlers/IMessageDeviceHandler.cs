using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// Specializes a typical message handler to do more on-the-fly detections. This interfaces specifies
/// a generic parameter T to allow the response to be the desirable type.
/// </summary>
/// <remarks>
/// This can be used for notification methods that both, the <see cref="DmxUsbProDeviceMessageStructHandler{T}"/>
/// a <see cref="StructMessageHandler{T}"/> and the <see cref="StringAsciiHandler"/> implemets to handle
/// the notification message with the corresponding message handler instance.
/// </remarks>
/// <typeparam name="T"></typeparam>
public interface IMessageDeviceHandler<T> : IMessageHandler
{
    #region Events
    /// <summary>
    /// Raised once per reply that is found and decoded.
    /// </summary>
    event EventHandler<NewMessageEventArgs>? NewMessageArrived;
    #endregion Events

    #region Methods
    /// <summary>
    /// Returns default until a message arrives and again after Reset.
    /// </summary>
    T GetLastMessage();
    
    void Reset();
    
    /// <summary>
    /// Object used for notification handling for sending the array of byte to the application
    /// through the EventHandler event object.
    /// </summary>
    public record NewMessageEventArgs
    {
        /// <summary>
        /// For struct handlers this is a copy of the decoded value.
        /// </summary>
        public T Message { get; init; }
    }
    #endregion Methods
}

/// <summary>
/// Device base notification message.
/// </summary>
public record DeviceMessageEventArgs
{
    /// <summary>
    /// Byte array of the whole device response.
    /// </summary>
    public byte[] Message { get; init; } = [];
}
