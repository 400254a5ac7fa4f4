using System.ComponentModel;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Models.Devices;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.ViewModels;

namespace RALBENOR.Models.Universe;

#nullable enable

/// <summary>
/// Grid cell look: idle, selected, or previewed while hovering.
/// </summary>
public enum CellDisplayState
{
    Idle,
    Selected,
    Preview
}

// only those which selected in device patch and not used with other RALBENOR Universe down there
public interface IRalbenorUniverseDescription
{
    /// <summary>
    /// Device universe shown in the list, as display text.
    /// </summary>
    string DeviceUniverse { get; }

    bool Preview { get; set; }

    bool Selected { get; set; }

    /// <summary>
    /// True once bound to a device universe, which hides it from other RALBENOR universes.
    /// </summary>
    bool Used { get; }

    string UniverseName { get; }
    ushort UniverseNumber { get; }

    IEnumerable<ushort> GetDeviceUniverseNumbers(IDeviceListItemViewModel device);
    string GetDeviceUniverseNumberString(ushort? deviceUniverseNumber);
    string GetDeviceUniverseNumberString(IEnumerable<ushort> deviceUniverseNumbers);
    /// <summary>
    /// A null argument passes no device universe number.
    /// </summary>
    void Use(ushort? deviceUniverseNumber);
    void Use(IEnumerable<ushort> ralbenorUniverseNumbers);
    void UpdateDevice(IDeviceListItemViewModel device);

    IEnumerable<UniverseBindingDescription> GetOutputBindingDescriptions(IDeviceListItemViewModel device);
}

/// <summary>
/// Universe listener that captures frames for a standalone show until Done.
/// </summary>
public interface IFrameRecorder : IUniverseListener
{
    bool Done { get; }

    int RecordedFramesCount { get; }

    IEnumerable<StandaloneShowFrame> RecordedFrames { get; }
}

public interface IUniverseInputDeviceDescription : INotifyPropertyChanged
{
    string Name { get; }

    IDeviceDescription InputDevice { get; }
}
