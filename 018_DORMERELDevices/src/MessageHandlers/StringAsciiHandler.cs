using System.Buffers;
using System.Text;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.Serialization;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// Specialized handler message for converting an array of bytes of labels 12 (Device info serial number), 20 (device name) and 
/// 21(Build metadata) into their corresponding string value. This depends on the message filter object.
/// </summary>
/// <code>
/// // create a string hander
/// var handler = devices.StringHandler(filter);
/// handler.NewMessageArrived += (_, args) =>
/// {
///     // extract the string
///     var message = args.Message;
/// };
/// </code>
/// <remarks>
/// This class is typically used by outside users. The handlers creates the string representation of the device information
/// serial number, device name and build metadata like commit information.
/// </remarks>
public sealed class StringAsciiHandler : IMessageDeviceHandler<string>
{
    #region Fields
    private readonly IMessageDeviceHandler<byte[]> _previousHandler;

    private bool _messageReady;

    private readonly IMessageFilter _filter;
    private string? _lastMessage;
    #endregion Fields

    #region Constructor
    
    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="previousHandler"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public StringAsciiHandler(IMessageDeviceHandler<byte[]> previousHandler)
    {
        Guard.IsNotNull(previousHandler);
        _previousHandler = previousHandler;
        // Filter always mirrors the wrapped handler, so it locates the reply and this class only
        // converts text.
        _filter = previousHandler.Filter;
    }
    #endregion Constructor
    #region Properties

    private IMessageDeviceHandler<byte[]> PreviousHandler => _previousHandler;

    public bool MessageReady { get => _messageReady; set => _messageReady = value; }

    public IMessageFilter Filter => _filter;
    #endregion Properties
    
    #region Events
    public event EventHandler<IMessageDeviceHandler<string>.NewMessageEventArgs>? NewMessageArrived;
    #endregion
    #region Methods
    /// <inheritdoc />
    public string? GetLastMessage() => _lastMessage;

    /// <inheritdoc />
    public void HandleMessage(byte[] message)
    {
        // Exceptions from the wrapped handler propagate unchanged and leave this handler's state
        // untouched.
        PreviousHandler.HandleMessage(message);
        // if message arrive then extract the parameter
        if (PreviousHandler.MessageReady)
        {
            var dataMessage = PreviousHandler.GetLastMessage();
            if (dataMessage is not null)
            {
                // The text ends at the first null byte. For example, a payload of 'A','B',0,'C'
                // gives "AB".
                var nullByteLocation = Array.FindIndex(dataMessage, DeviceConstants.NullByte.Equals);
                // With no null byte the whole payload is used.
                nullByteLocation = nullByteLocation == -1 ? dataMessage.Length : nullByteLocation;

                dataMessage = dataMessage[..nullByteLocation];
                // ASCII decoding replaces bytes above 127 with '?'.
                var answer = Encoding.ASCII.GetString(dataMessage);
                _lastMessage = answer;
                MessageReady = true;
                NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<string>.NewMessageEventArgs { Message = answer });
            }
        }
    }

    public void Reset()
    {
        // The wrapped handler is reset as well, so an old payload cannot be announced again.
        PreviousHandler.Reset();
        MessageReady = false;
        _lastMessage = null;
    }
    #endregion Methods
}
