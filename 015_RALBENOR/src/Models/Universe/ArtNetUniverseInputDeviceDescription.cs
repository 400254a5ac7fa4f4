/*
 * Wraps an Art-Net device description as a universe input, renaming it to the given name and
 * exposing an editable Port. The record is immutable, so edits are applied by swapping in copies
 * made with `with` expressions. Port changes stay on this object until InputDevice is read, and
 * that getter copies them into the stored description. The min and max values give UDP port bounds
 * as doubles.
 */
using System;
using System.ComponentModel;
using RALBENOR.Data.Models.Devices;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Models.Universe
{
    public sealed partial class ArtNetUniverseInputDeviceDescription : ReactiveObject, IUniverseInputDeviceDescription, INotifyPropertyChanged
    {
        [Reactive] private ushort _port;
        private readonly double _artNetUdpPortMin = 1;
        private readonly double _artNetUdpPortMax = 65535;

        private ArtNetDeviceDescription _deviceDescription;

        public ArtNetUniverseInputDeviceDescription(ArtNetDeviceDescription deviceDescription, string name)
        {
            _deviceDescription = deviceDescription ?? throw new ArgumentNullException(nameof(deviceDescription));

            // Only the copy is stored, so the caller's description keeps its old ShortName.
            _deviceDescription = _deviceDescription with { ShortName = name };

            // A stored port of 0 means unset and falls back to 6454, the standard Art-Net port.
            Port = _deviceDescription.Port == 0 ? Convert.ToUInt16(6454) : _deviceDescription.Port;
        }

        public string Name => InputDevice.Name;
        public string NetworkAddress => _deviceDescription.NetworkAddress.ToString();
        public string NetworkMask => _deviceDescription.NetworkMask.ToString();

        public double ArtNetUdpPortMin => _artNetUdpPortMin;
        public double ArtNetUdpPortMax => _artNetUdpPortMax;

        public IDeviceDescription InputDevice
        {
            get
            {
                // Reading this getter is what writes the edited port back, so callers get the
                // current port.
                if (Port != _deviceDescription.Port)
                    _deviceDescription = _deviceDescription with { Port = Port };

                return _deviceDescription;
            }
        }
    }
}
