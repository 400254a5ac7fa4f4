/*
 * Contract for an observable list of proxy devices, with calls that add or remove single device
 * entries and whole hardware hosts that report devices.
 */
using RALBENOR.Data;
using RALBENOR.Data.Devices;
using System.Collections.ObjectModel;
using System.Reactive;

namespace RALBENOR.Output.DeviceProviders
{
    public interface IOutputDeviceProvider
    {
        ObservableCollection<IProxyDevice> Devices { get; }

        void AddDevice(OutputConfig parent, OutputConfig config);

        void RemoveDevice(OutputConfig config);

        void AddDeviceProviderHost(OutputConfig config);

        void RemoveDeviceProviderHost(OutputConfig config);
    }
}
