/*
 * Describes a serial endpoint by its COM port name, exposed both as Endpoint and as PortName;
 * because it is a record, two descriptions with the same port name compare equal.
 */
using System;
using DORMEREL.Devices;
using RALBENOR.Data;
using System.Runtime.CompilerServices;

namespace RALBENOR.Output.OutputDevices
{
    internal sealed record SerialDeviceEndpointDescription:IDeviceEndpointDescription
    {
        /// <summary>
        /// The COM port name
        /// </summary>
        public string Endpoint { get => PortName; }

        private string _portName;
        public string PortName { get => _portName;
            private set => _portName = value; 
        }

        public SerialDeviceEndpointDescription(string portName)
        {
            // A null port name throws at construction, so Endpoint is never null.
            PortName = portName ?? throw new ArgumentNullException(nameof(portName));
        }
    }
}
