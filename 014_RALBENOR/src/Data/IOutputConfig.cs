/*
 * Declares the per-device output settings as read-write properties, except OutputMethodName, which
 * is read-only.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RALBENOR.Data;

/// <summary>
/// Settings for one output device (<see cref="OutputConfig"/>).
/// </summary>
public interface IOutputConfig
{
    string DeviceId { get; set; }
    bool CanBeEnabledByUser { get; set; }
    bool IsConfigurable { get; set; }
    bool IsEnabled { get; set; }
    bool IsConnected { get; set; }
    ushort UniverseCount { get; set; }
    /// <summary>
    /// ObservableCollection lets bound views follow binding changes; OutputUniverseNumbers is a
    /// plain List and raises no change notifications.
    /// </summary>
    ObservableCollection<UniverseBindingDescription> UniverseBindings { get; set; }
    List<ushort> OutputUniverseNumbers { get; set; }
    string Name { get; set; }
    ushort MaxUniverse { get; set; }
    OutputMethod Method { get; set; }
    string OutputMethodName { get; }
    DeviceType Type { get; set; }
    string DeviceName { get; set; }
    string Address { get; set; }
    string NetworkMask { get; set; }
    string AddressForOutput { get; set; }
    string MacAddress { get; set; }
    string SerialNumber { get; set; }
}
