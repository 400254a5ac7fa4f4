/*
 * View model for one RALBENOR universe in a device's universe list, holding its number, a
 * localized name and reactive flags. UpdateDevice reads the device's bindings to this universe
 * from DevicePatchStore.Current, turns their output universe numbers into the DeviceUniverse text
 * and sets Selected and Used. Both queries filter on UniverseNumber, so Use gets only matching
 * numbers and any binding turns the flags on. OutputUniverses is replaced as a whole through
 * Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.Models.Devices;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Models.Universe;

public sealed partial class RalbenorUniverseDescription : RalbenorBaseViewModel, IRalbenorUniverseDescription
{
    private readonly ushort _universeNumber;
    private readonly string _universeName;
    [Reactive] private bool _enabled;
    [Reactive] private bool _selected;
    [Reactive] private bool _used;
    [Reactive] private bool _preview;
    [Reactive] private string _deviceUniverse;
    public ushort UniverseNumber => _universeNumber;
    public string UniverseName => _universeName;
    [Reactive] private IEnumerable<SelectableDeviceOutputUniverseDescription> _outputUniverses = Array.Empty<SelectableDeviceOutputUniverseDescription>();

    public RalbenorUniverseDescription(ViewModelServices services, ushort universeNumber) : base(services)
    {
        _universeNumber = universeNumber;
        // Built once in the constructor, so the name does not change later.
        _universeName = $"{FindLocalizedStringOrReturnTheKey("RalbenorUniverse")}: {universeNumber}";
        // Starts empty rather than null, so the text is a string before UpdateDevice runs.
        DeviceUniverse = string.Empty;
    }

    public void UpdateDevice(IDeviceListItemViewModel device)
    {
        // For bindings (device D, universe 3 to output 0) and (D, 3 to 1) on universe 3,
        // DeviceUniverse gets the label line, then "0" and "1", and Use gets [3, 3], which sets
        // both flags. With no bindings the text is empty and both flags are cleared.
        var deviceUniverseNumbers = GetDeviceUniverseNumbers(device);
        DeviceUniverse = GetDeviceUniverseNumberString(deviceUniverseNumbers);

        var ralbenorUniverseNumbers = GetOutputBindingDescriptions(device).Select(e => e.RalbenorUniverseNumber);

        Use(ralbenorUniverseNumbers);
    }

    /// <summary>
    /// Returns an empty sequence for a null device; otherwise only bindings of this device that
    /// target this RALBENOR universe.
    /// </summary>
    public IEnumerable<UniverseBindingDescription> GetOutputBindingDescriptions(IDeviceListItemViewModel device)
    {
        // Starts as an empty array, so a null device returns an empty sequence and never null.
        var result = Array.Empty<UniverseBindingDescription>();

        if (device is not null)
        {
            // The collection expression builds an array, so the result is a snapshot of the store
            // at call time.
            result =
                [
                    .. Services.DevicePatchStore.Current.Bindings
                        .Where(b => b.DeviceId == device.DeviceId && b.RalbenorUniverseNumber == UniverseNumber)
                        .Select(b => new UniverseBindingDescription
                        {
                            RalbenorUniverseNumber = b.RalbenorUniverseNumber,
                            OutputUniverseOffset = b.OutputUniverseNumber
                        })
                ];
        }

        return result;
    }

    /// <summary>
    /// Same filter as the binding query, projected to output universe numbers; several numbers are
    /// possible when one RALBENOR universe feeds several outputs.
    /// </summary>
    public IEnumerable<ushort> GetDeviceUniverseNumbers(IDeviceListItemViewModel device)
    {
        // Empty for a null device, and the result is likewise a snapshot array.
        var result = Array.Empty<ushort>();

        if (device is not null)
        {
            result =
                [
                    .. Services.DevicePatchStore.Current.Bindings
                        .Where(b => b.DeviceId == device.DeviceId && b.RalbenorUniverseNumber == UniverseNumber)
                        .Select(b => b.OutputUniverseNumber)
                ];
        }

        return result;
    }

    public string GetDeviceUniverseNumberString(ushort? deviceUniverseNumber)
    {
        var result = string.Empty;

        // Null returns an empty string. A value gives the label, a newline and the number, with no
        // trailing newline.
        if (deviceUniverseNumber.HasValue)
        {
            var universeLabel = FindLocalizedStringOrReturnTheKey("OutUni");
            result = $"{universeLabel}{Environment.NewLine}{deviceUniverseNumber}";
        }

        return result;
    }

    public string GetDeviceUniverseNumberString(IEnumerable<ushort> deviceUniverseNumbers)
    {
        var sb = new System.Text.StringBuilder();

        // An empty sequence returns an empty string with no label. Otherwise every line, the last
        // one too, ends with AppendLine's newline.
        if (deviceUniverseNumbers.Any())
        {
            var universeLabel = FindLocalizedStringOrReturnTheKey("OutUni");
            sb.AppendLine(universeLabel);

            foreach (var universeNumber in deviceUniverseNumbers)
            {
                sb.AppendLine(universeNumber.ToString());
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The chained assignment gives both flags the same value, and null never matches, so it clears
    /// both.
    /// </summary>
    public void Use(ushort? universeNumber) => Selected = Used = universeNumber == UniverseNumber;

    public void Use(IEnumerable<ushort> ralbenorUniverseNumbers)
    {
        Guard.IsNotNull(ralbenorUniverseNumbers, nameof(ralbenorUniverseNumbers));
        // Guard throws on null, and both flags are set only if this universe's number is in the
        // sequence.
        Selected = Used = ralbenorUniverseNumbers.Contains(UniverseNumber);
    }

    /// <summary>
    /// Replaces the whole sequence, which raises one change notification for the property.
    /// </summary>
    public void Update(IEnumerable<SelectableDeviceOutputUniverseDescription> outputUniverses) => OutputUniverses = outputUniverses;
}
