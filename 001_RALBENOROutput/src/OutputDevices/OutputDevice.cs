/*
 * Serves as the common base for output devices. Subclasses supply the connection, the sending and
 * the locking, and call ReceiveData when bytes arrive. ReceiveData logs the bytes, appends them to
 * one long-lived input buffer and then raises DataReceived with the port name and that buffer.
 * Reconnecting closes and then reopens the device while holding an output lock, which is either
 * passed in by the caller or created for the call.
 */
namespace RALBENOR.Output.OutputDevices;

using RALBENOR.Data;
using RALBENOR.Output.Footswitch;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;

public abstract class OutputDevice : IOutputDevice
{
    /// <summary>
    /// One buffer serves the whole life of the device. Every DataReceived handler gets this same
    /// buffer with everything it has accumulated, not only the latest bytes.
    /// </summary>
    private readonly IMessageBuffer _inputMessageBuffer = new MessageBuffer( nameof(OutputDevice) );

    private DataReceivedHandler _DataReceived;
    private DeviceType _DeviceType = DeviceType.Unknown;
    private IOutputDeviceLogger _DeviceInteropLogger;
    private IFootswitch _Footswitch;
    private string _PortName = string.Empty;

    protected OutputDevice() { }

    public abstract ICollection<OutputMethod> GetSupportedMethods();
    public abstract string GetName();
    public abstract bool IsConnected { get; }
    public abstract void Close();
    public abstract void Open();
    public abstract ValueTask<IOutputDeviceLocker> CreateOutputLockAsync( CancellationToken cancellationToken );
    public abstract ValueTask SendRawDataAsync( byte[] data, CancellationToken cancellationToken );
    public abstract ValueTask SendRawDataAsync( byte[] data, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken );
    public abstract ValueTask<byte[]> SendRawRequestAsync( byte[] request, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken );
    public abstract ValueTask<byte[]> SendRawRequestAsync( byte[] request, Func<byte[], bool> expectingDataPredicate, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken );
    public abstract ValueTask<byte[]> SendRawRequestAsync( byte[] request, IMessageFilter messageFilter, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken );

    public IMessageBuffer InputMessageBuffer => _inputMessageBuffer;

    /// <summary>
    /// Subclasses call this for each chunk of incoming bytes. The bytes are appended before the
    /// event is raised, so handlers already find them in the buffer. Nothing is raised if no
    /// handler is subscribed.
    /// </summary>
    protected void ReceiveData( byte[] data )
    {
        DeviceInteropLogger?.LogReceive( this, data );
        InputMessageBuffer.AddData( data );
        DataReceivedEventArgs args = new DataReceivedEventArgs( PortName, InputMessageBuffer );
        _DataReceived?.Invoke( args );
    }

    /// <summary>
    /// The explicit accessors keep a private delegate field so that ReceiveData can invoke it
    /// directly.
    /// </summary>
    public event DataReceivedHandler DataReceived
    {
        add => _DataReceived += value;
        remove => _DataReceived -= value;
    }

    public DeviceType DeviceType { get => _DeviceType; set => _DeviceType = value; }
    public IOutputDeviceLogger DeviceInteropLogger { get => _DeviceInteropLogger; set => _DeviceInteropLogger = value; }
    public IFootswitch Footswitch { get => _Footswitch; protected set => _Footswitch = value; }
    public string PortName { get => _PortName; protected set => _PortName = value; }

    /// <summary>
    /// Passing a null lock makes the other overload create its own lock and dispose of it.
    /// </summary>
    public virtual Task ReconnectAsync( CancellationToken cancellationToken )
    {
        return ReconnectAsync( null, cancellationToken );
    }

    /// <summary>
    /// A lock passed in by the caller stays owned by the caller and is not disposed here. A lock
    /// created here is disposed in the finally block, even when Close or Open throws.
    /// </summary>
    public virtual async Task ReconnectAsync( IOutputDeviceLocker deviceLock, CancellationToken cancellationToken )
    {
        IOutputDeviceLocker localLock = deviceLock ?? await CreateOutputLockAsync( cancellationToken ).ConfigureAwait( false );
        try
        {
            // Close and Open run one after the other on the thread pool. If the token is cancelled
            // after Close has finished, Open does not start and the device stays closed.
            await Task.Run( Close, cancellationToken ).ConfigureAwait( false );
            await Task.Run( Open, cancellationToken ).ConfigureAwait( false );
        }
        finally
        {
            if ( deviceLock == null )
            {
                localLock.Dispose();
            }
        }
    }
}
