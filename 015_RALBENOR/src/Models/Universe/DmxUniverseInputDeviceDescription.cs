/*
 * Adapts a DMX input device description to the universe input interface, passing through its name,
 * the device itself and the serial number from its config. The constructor rejects null, so each
 * member can dereference the wrapped description.
 */
using System;
using System.ComponentModel;
using RALBENOR.Data.Models.Devices;
using ReactiveUI;

namespace RALBENOR.Models.Universe
{
    public sealed class DmxUniverseInputDeviceDescription : ReactiveObject, IUniverseInputDeviceDescription, INotifyPropertyChanged
    {
        private readonly DmxInputDeviceDescription _dmxInputDeviceDescription;

        public DmxUniverseInputDeviceDescription(DmxInputDeviceDescription dmxInputDeviceDescription)
        {
            _dmxInputDeviceDescription = dmxInputDeviceDescription ?? throw new ArgumentNullException(nameof(dmxInputDeviceDescription));
        }

        public string Name => _dmxInputDeviceDescription.Name;
        public IDeviceDescription InputDevice => _dmxInputDeviceDescription;

        public string SerialNumber => _dmxInputDeviceDescription.Config.SerialNumber;

        /// <summary>
        /// The universe id is ignored, and every universe counts as selected.
        /// </summary>
        public bool CheckUniverseSelected(ushort universeId) => true;
    }
}
