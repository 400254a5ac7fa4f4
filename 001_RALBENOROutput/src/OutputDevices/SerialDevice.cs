/*
 * Connected-device wrapper over an ISerial port. Bytes arriving on the port are logged and
 * appended to a message buffer, and outgoing data is logged and written after making sure the port
 * is connected. The receive handler is attached in the constructor and detached on Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using RALBENOR.Data;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using RALBENOR.Data.Logger;
using System.IO.Ports;
using System.Buffers;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices
{
    public sealed class SerialDevice : IConnectedDevice, IDisposable
    {
        public SerialDevice(ISerial serial, IMessageBuffer messageBuffer)
        {
            Serial = SetupSerial(serial);
            // If no buffer is supplied, a default one is created with a one-second span, a fresh
            // TimingProvider and the port's name.
            IncomedMessages = messageBuffer ?? new MessageBuffer(TimeSpan.FromSeconds(1), new TimingProvider(), Serial.Name);
        }

        private ISerial SetupSerial(ISerial serial)
        {
            Guard.IsNotNull(serial);
            serial.DataReceived += Serial_DataReceived;
            return serial;
        }

        /// <summary>
        /// Reconnect and Connect both just call Open.
        /// </summary>
        public void Reconnect()
        {
            Serial.Open();
        }

        private void Serial_DataReceived(object sender, byte[] e)
        {
            DeviceInteropLogger?.LogReceive(Serial.Name, e);
            SerilogLogger.Instance.LogDeviceInterop($"SerialDevice Serial_DataReceived: {Serial.Name}");
            IncomedMessages.AddData(e);
        }

        public ISerial Serial { get; }

        IOutputDeviceLogger _logger;
        public IOutputDeviceLogger DeviceInteropLogger
        {
            get => _logger;
            set
            {
                _logger = value;
                // Setting a logger also passes it to the message buffer, so both use the same one.
                IncomedMessages.ChangeLogger(_logger);
            }
        }

        public IMessageBuffer IncomedMessages { get; }

        public bool CheckConnected()
        {
            return Serial.IsConnected;
        }

        public void Connect()
        {
            Serial.Open();
        }

        public void Send(byte[] data)
        {
            DeviceInteropLogger?.LogSend(Serial.Name, data);

            // A disconnected port gets one Connect attempt by name; if that also fails, nothing is
            // written and an exception is thrown. The send is logged before this check, so failed
            // sends still appear in the log.
            if (!Serial.IsConnected && !Serial.Connect(Serial.Name))
            {
                throw new Exception($"The device {Serial.Name} is not connectd");
            }

            Serial.Send(data);
        }

        #region IDisposable Support

        private bool _disposedValue;

        private void Dispose(bool disposing)
        {
            if (_disposedValue)
            {
                return;
            }

            if (disposing)
            {
                // Only the data handler is detached, and the port itself is not closed here;
                // repeat calls return early.
                Serial.DataReceived -= Serial_DataReceived;
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
