/*
 * Wraps a System.IO.Ports SerialPort. Connect creates and opens the port at 115200 baud, with 8
 * data bits, no parity, one stop bit and no handshake, retrying for up to 500 ms. It then
 * subscribes to the port so each chunk of incoming bytes is read and raised through DataReceived.
 * Send writes bytes and rethrows write errors. The first error sets a flag that makes IsConnected
 * false until a later successful Connect. Connect and Close share a lock, and Close disposes the
 * port, so a later Connect builds a fresh one.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using RALBENOR.Data;
using Serilog.Filters;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Exceptions;
using RALBENOR.Utils;
using ILogger = RALBENOR.Data.Logger.IRalbenorLogger;


namespace RALBENOR.Output
{
    public class Serial : ISerial
    {
        public string Name => _name;
        public event EventHandler<byte[]> DataReceived;
        private SerialPort _port;
        public const string MacOsDevicesFolder = "/dev";

        private readonly object _openLock = new();

        /// <summary>
        /// Attempts repeat back to back, with no pause, until this much time has passed.
        /// </summary>
        private TimeSpan ConnectTimeout { get; } = TimeSpan.FromMilliseconds(500);
        private string _name;
        /// <summary>
        /// Set by the first failed Send and cleared by a successful Connect. While it is set, Send
        /// logs nothing more and IsConnected reports false.
        /// </summary>
        private bool _disconnectedErrorReported;

        public Serial()
        {
            SerilogLogger.Instance.LogInfo("Serial constructor");
        }

        ~Serial()
        {
            // Close logs and takes _openLock even when run from the finalizer.
            Close();
        }

        public void Open()
        {
            Log.Debug($"Open port: {Name}. IsConnected: {IsConnected}");
            if ( IsConnected )
                return;

            //try to connect to the port
            if ( !Connect(Name) )
            {
                throw new CannotOpenSerialPortException($"Can't open serial port {Name} try again later");
            }
        }

        public bool Connect(string portName)
        {
            Guard.IsNotNull(portName, nameof(portName));
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The name is stored before trying, so Name and Close logs show the requested port
            // even when opening fails.
            _name = portName;
            var exceptions = new List<string>();

            lock ( _openLock )
            {
                while ( stopWatch.Elapsed < ConnectTimeout )
                {
                    try
                    {
                        _port ??= new SerialPort(portName)
                        {
                            Parity = Parity.None,
                            DtrEnable = false,
                            RtsEnable = false,
                            DataBits = 8,
                            Handshake = Handshake.None,
                            StopBits = StopBits.One,
                            ReadTimeout = (int) Math.Ceiling(AppConstraints.UsbDeviceReadWriteTimeout.TotalMilliseconds),
                            WriteTimeout = (int) Math.Ceiling(AppConstraints.UsbDeviceReadWriteTimeout.TotalMilliseconds),
                            BaudRate = 115200,
                        };

                        if ( !_port.IsOpen )
                        {
                            var message = $"Opening serial port '{portName}'...";
                            Log.Debug(message);
                            _port.Open();
                            SerilogLogger.Instance.LogInfo($"Opened serial port {portName} with baud rate: {_port.BaudRate}");
                            // The handler is attached only when this call opened the port, so a
                            // port that was already open does not get a second subscription.
                            _port.DataReceived += PortOnDataReceived;
                            Log.Debug(message + "Succeeded.");
                        }
                        else
                        {
                            SerilogLogger.Instance.LogInfo($"Serial port {portName} with baud rate: {_port.BaudRate} was open already");
                        }

                        // Reaching here even with a port that was already open clears the
                        // write-error flag, which lets Open recover after a failed Send.
                        _disconnectedErrorReported = false;
                        return true;
                    }
                    catch ( Exception e )
                    {
                        var exceptionMessage = e.Message;
                        if ( !exceptions.Contains(exceptionMessage) )
                            exceptions.Add(exceptionMessage);

                        Log.Debug($"Elapsed: {stopWatch.Elapsed} Failed: {e}");
                    }
                }
            }

            Log.Information($"Serial. Cant connect: {portName}. Elapsed: {stopWatch.Elapsed}");
            // Disposes any port object left over from the failed attempts.
            Close();

            return false;
        }

        public void Close()
        {
            SerilogLogger.Instance.LogInfo($"Close port: {Name}, Port is null: {_port == null}. Port state: {_port?.IsOpen}");

            lock ( _openLock )
            {
                // A port that is already closed is disposed and cleared from the field, so the
                // next Connect builds a new one.
                if ( _port == null || _port.IsOpen == false )
                {
                    _port?.Dispose();
                    _port = null;
                    return;
                }

                var retryNumber = 0;
                try
                {
                    _port.Close();
                }
                catch ( Exception e )
                {
                    // A failing Close is only logged, and the handler is still detached and the
                    // port disposed below.
                    Log.Debug(e, "Error on closing the port");
                }

                retryNumber++;
                _port.DataReceived -= PortOnDataReceived;
                SerilogLogger.Instance.LogInfo($"Port {Name} closed. Port is open: {_port.IsOpen}. Retry number: {retryNumber}");
                _port.Dispose();
                _port = null;
            }
        }

        private void PortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if ( IsConnected )
                {
                    // All bytes available at this moment are read in one go. With none available,
                    // an empty array is still raised.
                    var count = _port.BytesToRead;
                    var buffer = count == 0 ? Array.Empty<byte>() : new byte[count];
                    _port.Read(buffer, 0, count);
                    DataReceived?.Invoke(this, buffer);
                }
            }
            catch ( Exception exception )
            {
                // Errors are logged here so they do not escape on the port's event thread.
                Log.Error(exception, "Error at PortOnDataReceived");
            }
        }

        public void Send(byte[] byteArray)
        {
            if ( IsConnected == false )
                return;

            try
            {
                _port.Write(byteArray, 0, byteArray.Length);
            }
            catch ( Exception e )
            {
                if ( !_disconnectedErrorReported )
                {
                    SerilogLogger.Instance.LogInfo("Can't write to the port " + Name);
                    SerilogLogger.Instance.LogException(e);
                    _disconnectedErrorReported = true;
                }

                // The caller still sees every write error, even after logging stops.
                throw;
            }
        }

        public static string[] Ports(in IFilesystemProvider filesystemProvider, in ITimingProvider timingProvider, in ILogger logger)
        {
            // The providers are only null-checked. The names come from SerialPort.GetPortNames,
            // and an error yields an empty array.
            Guard.IsNotNull(filesystemProvider, nameof(filesystemProvider));
            Guard.IsNotNull(timingProvider, nameof(timingProvider));
            Guard.IsNotNull(logger, nameof(logger));

            var ports = Array.Empty<string>();
            try
            {
                ports = SerialPort.GetPortNames();
            }
            catch ( Exception exception )
            {
                logger.LogException(exception);
            }

            return ports;
        }

        public bool IsConnected => _disconnectedErrorReported == false && _port?.IsOpen == true;
    }
}
