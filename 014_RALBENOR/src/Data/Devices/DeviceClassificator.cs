namespace RALBENOR.Data.Devices;

/// <summary>
/// Helps distinguish if the item in question is or needs to be
/// known as a device list binding.
/// </summary>
public sealed class DeviceClassificator : IDeviceClassificator
{
    #region Construction

    /// <summary>
    /// Initializes an instance of the <see cref="DeviceClassificator"/> class.
    /// </summary>
    public DeviceClassificator()
    {
    }

    #endregion

    /// <summary>
    /// Finds all the patched devices.
    /// </summary>
    /// <param name="devices">The devices to find the patched ones from.</param>
    /// <returns>
    /// The devices which are enabled or have at least one universe binding.
    /// </returns>
    public IEnumerable<OutputConfig> GetPatchedDevices(
        IEnumerable<OutputConfig> devices)
    {
        // The result is copied into a collection, so later changes to the source do not affect it.
        return [.. devices.Where(this.IsPatched)];
    }

    /// <summary>
    /// Finds whether the given output device is classed as a patched device;
    /// i.e. it is enabled or has any <see cref="UniverseBindingDescription"/>.
    /// </summary>
    /// <param name="config">An instance to be tested.</param>
    /// <returns>True if the device is enabled or has at least one universe binding.</returns>
    public bool IsPatched(IOutputConfig config)
    {
        // An enabled device counts as patched even with no universe bindings, and a disabled one
        // counts when it has any binding.
        return config.IsEnabled || config.UniverseBindings.Any();
    }
}
