using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.Serialization;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// Handler for creating the message of Struct Type T.
/// </summary>
/// <typeparam name="T"></typeparam>
/// <remarks>
/// Call to the constructor passing the filter.
/// The message filter is indeed the problem since this filter is going to locate the message in the
/// given array of bytes, then call to the request serializer sends the location of the message and the array
/// received by the callback.
/// </remarks>
public sealed class DmxUsbProDeviceMessageStructHandler<T> : IMessageDeviceHandler<T>
    where T : struct
{
    #region Fields
    private readonly IMessageDeviceHandler<byte[]> _previousHandler;
    private readonly IDataSerializer _serializer;
    private readonly IMessageFilter _filter;

    private bool _messageReady;
    private T _lastMessage;
    #endregion Fields

    #region Constructor
    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="filter">Message filter object</param>
    public DmxUsbProDeviceMessageStructHandler(IMessageFilter filter)
    {
        // The payload extractor is built here, so the filter passed in locates replies and this
        // handler only deserializes what the extractor returns.
        _previousHandler = new DmxUsbProDevicePayloadExtractor(filter);
        // The filter is read back from the extractor so both report the same object.
        _filter = PreviousHandler.Filter;
        _serializer = DataSerializer.Instance;
    }
    #endregion Constructor

    #region Properties

    private IMessageDeviceHandler<byte[]> PreviousHandler => _previousHandler;

    private IDataSerializer Serializer => _serializer;

    public IMessageFilter Filter => _filter;

    public bool MessageReady { get => _messageReady; set => _messageReady = value; }

    #endregion Properties

    #region Events
    public event EventHandler<IMessageDeviceHandler<T>.NewMessageEventArgs>? NewMessageArrived;
    #endregion Events

    #region Methods
    public T GetLastMessage() => _lastMessage;

    public void Reset()
    {
        MessageReady = false;
        _lastMessage = default;
        PreviousHandler.Reset();
    }

    public void HandleMessage(byte[] message)
    {
        // On an unrecognised reply this throws before any state changes, so the previous message
        // and MessageReady stay as they were.
        var payload = ValidateDeviceAnswer(message);
        _lastMessage = payload;
        MessageReady = true;
        NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<T>.NewMessageEventArgs { Message = payload });
    }

    public T ValidateDeviceAnswer(byte[] answer)
    {
        // This default is overwritten before any use; the exception raised below reports the whole
        // raw answer, not this payload.
        var payload = Array.Empty<byte>();
        try
        {
            PreviousHandler.HandleMessage(answer);
            payload = PreviousHandler.GetLastMessage();
            // Failures from extraction or deserialization all leave as
            // InvalidDeviceAnswerException carrying the raw answer; one already of that type
            // passes through unchanged.
            return Serializer.ToStruct<T>(payload);
        }
        catch (Exception exception) when (exception is not InvalidDeviceAnswerException)
        {
            throw new InvalidDeviceAnswerException(answer);
        }
    }
    #endregion Methods
}
