/*
 * Accepts every buffer it is given: HandleMessage stores it unchanged as Message and sets
 * MessageReady, replacing any earlier buffer.
 */
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class ReturnAllMessageHandler : IMessageHandler
{
    #region Fields
    private readonly IMessageFilter _filter;
    bool _messageReady;
    byte[] _message = [];
    #endregion Fields

    #region Constructor
    public ReturnAllMessageHandler()
    {
        // The filter is only exposed through Filter; HandleMessage does not use it.
        _filter = new ReturnAllMessageFilter();
    }
    #endregion Constructor
    #region Properties

    public IMessageFilter Filter => _filter;

    public bool MessageReady { get => _messageReady; set => _messageReady = value; }
    
    public byte[] Message { get => _message; private set => _message = value; }
    #endregion Properties
    #region Methods
    public void HandleMessage(byte[] message)
    {
        Message = message;
        MessageReady = true;
    }
    #endregion Methods
}
