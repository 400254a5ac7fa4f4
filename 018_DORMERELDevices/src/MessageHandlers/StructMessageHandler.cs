using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.Serialization;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// Implements the structure serializer handler for the DormerelDmx message handler.
/// </summary>
/// <remarks>
/// The message filter does not have to be the same message filter object that the payload converter uses. So these are de-attached objects.
/// </remarks>
/// <typeparam name="T"></typeparam>
public sealed class StructMessageHandler<T> : IMessageDeviceHandler<T>
    where T : struct
{
    #region Fields
    private readonly IDataSerializer _serializer;
    private readonly IMessageFilter _filter;
    private bool _messageReady;
    
    private T _lastMessage;
    #endregion Fields

    #region Constructor
    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="filter">Message search filter object</param>
    /// <param name="dataSerializer">Data serializer support object. For different serialize approaches.</param>
    public StructMessageHandler(IMessageFilter filter, IDataSerializer dataSerializer)
    {
        // No null check here; a null filter or serializer fails only when a message is handled.
        _filter = filter;
        _serializer = dataSerializer;
    }
    #endregion Constructor

    #region Properties

    private IDataSerializer Serializer => _serializer;

    public IMessageFilter Filter => _filter;

    public bool MessageReady { get => _messageReady; set => _messageReady = value; }

    #endregion Properties

    #region Methods
    public T GetLastMessage() => _lastMessage;

    public void Reset()
    {
        MessageReady = false;
        _lastMessage = default;
    }

    public void HandleMessage(byte[] message)
    {
        ( int Start, int End) = Filter.FindMessage(message);
        // When no reply is found nothing changes and no event is raised.
        if ((Start, End) != DeviceConstants.InvalidIndexes)
        {
            var startIndex = Start;
            var endIndex = End;
            T answer;
            try
            {
                // The end index is exclusive. For example, Start 2 and End 6 pass bytes 2 to 5,
                // four bytes, to the serializer.
                var buffer = message[new Range(startIndex, endIndex)];
                answer = Serializer.ToStruct<T>(buffer);
            }
            catch (Exception exception) when (exception is not InvalidDeviceAnswerException)
            {
                // Slicing and deserialization errors are wrapped with the full buffer; state is
                // unchanged on failure.
                throw new InvalidDeviceAnswerException(message);
            }

            _lastMessage = answer;
            MessageReady = true;
            NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<T>.NewMessageEventArgs { Message = answer });
        }
    }
    #endregion Methods

    #region Events
    public event EventHandler<IMessageDeviceHandler<T>.NewMessageEventArgs>? NewMessageArrived;
    #endregion Events
}
