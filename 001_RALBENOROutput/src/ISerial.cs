/*
 * Declares a serial link that connects by port name, opens and closes, sends byte arrays and
 * raises DataReceived with incoming bytes.
 */
using System;

namespace RALBENOR.Output
{
    public interface ISerial
    {
        bool IsConnected { get; }

        string Name { get; }

        event EventHandler<byte[]>? DataReceived;

        void Close();

        bool Connect(string portName);

        void Open();

        void Send(byte[] byteArray);
    }
}
