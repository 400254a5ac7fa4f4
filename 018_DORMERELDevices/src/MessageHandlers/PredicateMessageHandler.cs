/*
 * Passes each raw buffer to a caller-supplied predicate and keeps the buffer only when the
 * predicate returns true, also setting MessageReady. It raises no events, so callers poll
 * MessageReady and Message.
 */
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class PredicateMessageHandler : IMessageHandler
{
    #region Fields
    private readonly IMessageFilter _filter;
    private readonly Func<byte[], bool> _handler;
    bool _messageReady;
    byte[] _message = [];
    #endregion Fields

    #region Constructor
    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="messageFilter"></param>
    /// <param name="handler"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public PredicateMessageHandler(IMessageFilter messageFilter, Func<byte[], bool> handler)
    {
        _filter = messageFilter ?? throw new ArgumentNullException(nameof(messageFilter));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }
    #endregion Constructor
    #region Properties

    public IMessageFilter Filter => _filter;

    private Func<byte[], bool> MessageHandler => _handler;

    public bool MessageReady { get => _messageReady; set => _messageReady = value; }
    
    public byte[] Message { get => _message; private set => _message = value; }
    
    #endregion Properties
    #region Methods
    public void HandleMessage(byte[] message)
    {
        // The stored filter is exposed through Filter but not consulted here; only the predicate
        // decides whether a buffer counts.
        var notify = MessageHandler.Invoke(message);
        // A false result leaves the earlier Message and MessageReady untouched, so a previous
        // match stays readable.
        if (notify)
        {
            Message = message;
            MessageReady = notify;
        }
    }
    #endregion Methods
}
